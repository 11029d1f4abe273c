/*
 * Assembles the Linux implementation of the platform. CreateServices builds the shared service
 * bundle, and the constructor then uses that bundle to create the system info provider, the
 * sampler, the scheduler and the ordered module list. The bundle has to exist first, because every
 * module and helper receives it or one of its members.
 */
using System.Net.Http;
using Vallevan.Core.Hardware;
using Vallevan.Core.Journal;
using Vallevan.Core.Migration;
using Vallevan.Core.Modules;
using Vallevan.Core.Modules.Common;
using Vallevan.Core.Network;
using Vallevan.Core.Platform;
using Vallevan.Core.Settings;
using Vallevan.Core.Trends;
using Vallevan.Linux.Hardware;
using Vallevan.Linux.Migration;
using Vallevan.Linux.Modules;
using Vallevan.Linux.Native;
using Vallevan.Linux.Network;

namespace Vallevan.Linux;

/// <summary>
/// Linux platform host'u: bakım modüllerini, sistem bilgisini, performans örnekleyicisini,
/// zamanlayıcıyı ve platform servislerini bir araya getirir.
/// </summary>
public sealed class LinuxPlatform : IPlatform
{
    public string Name => "Linux";

    public IReadOnlyList<ICareModule> Modules { get; }

    public ISystemInfoProvider SystemInfo { get; }

    public IPerformanceSampler Performance { get; }

    public IMaintenanceScheduler Scheduler { get; }

    public PlatformServices Services { get; }

    public LinuxPlatform(PlatformServices services, IEnumerable<ICareModule>? extraModules = null)
    {
        Services = services;
        SystemInfo = new LinuxSystemInfoProvider();
        Performance = new LinuxPerformanceSampler();
        // This scheduler is built without an explicit unit directory, unlike the one the auto-care
        // host creates to clean up the older timer.
        Scheduler = new LinuxScheduler(services.Commands, services.Paths);
        // Modules appear in this order, followed by the DNS, system info and program migration
        // modules, then any extra modules; null extras add nothing.
        var modules = new List<ICareModule>
        {
            new JunkModule(services),
            new PackageLeftoversModule(services),
            new PrivacyModule(services),
            new StartupModule(services),
            new ProcessesModule(services),
            new ServicesModule(services),
            new DiskOptimizeModule(services),
            new UpdatesModule(services),
            new SecurityModule(services),
            new NetworkAuditModule(new LinuxLanEnvironment(services.Commands)),
            new AntiTrackingModule(services),
            new FlatpakPermissionsModule(services),
            new HealthModule(services),
            new BackupModule(services),
            new DriversModule(services),
            new UninstallModule(services),
            new RepairModule(services)
        };
        modules.Add(new DnsModule(
            services.Settings,
            new LinuxDnsConfigurator(services.Commands)));
        modules.Add(new SystemInfoModule(new LinuxHardwareInventory(services.Commands)));
        modules.Add(new ProgramMigrationModule(new LinuxProgramMigrator(services)));
        modules.AddRange(extraModules ?? Array.Empty<ICareModule>());
        Modules = modules;
    }

    public static PlatformServices CreateServices(AppPaths paths, ISettingsProvider settings)
    {
        // A single command runner is shared by every service, and the privileged runner built on
        // it is also the one snapshots use.
        var commands = new CommandRunner();
        // Side effect: the passed paths object gets its downloads directory from the user's XDG
        // directories before it is stored.
        paths.DownloadsDirectory = XdgUserDirs.Download(paths.Home);
        var privileged = new LinuxPrivilegedRunner(commands);
        // Trash goes through FreedesktopTrashService wrapped in RecordingTrashService, and the
        // auto-care host uses the same runner and paths.
        return new PlatformServices
        {
            Paths = paths,
            Settings = settings,
            Commands = commands,
            Trash = new RecordingTrashService(new FreedesktopTrashService(paths, commands)),
            Privileged = privileged,
            Snapshots = new LinuxSnapshotService(privileged),
            Trends = new HealthTrends(new TrendStore(paths.TrendsFile),
                new LinuxTrendSampler(commands)),
            AutoCare = new LinuxAutoCareHost(commands, paths)
        };
    }
}
