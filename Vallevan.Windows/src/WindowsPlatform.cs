/*
 * Assembles the Windows host in two steps. CreateServices builds the shared services first, and as
 * a side effect it may change paths.DownloadsDirectory. The constructor then takes those services
 * and builds system info, the performance sampler, the scheduler and the module list. The
 * constructor creates one registry wrapper and one set of known folders and passes them to every
 * module that needs them. These are separate instances from the registry made inside
 * CreateServices.
 */
using System.Runtime.Versioning;
using Vallevan.Core.GameMode;
using Vallevan.Core.Journal;
using Vallevan.Core.Modules;
using Vallevan.Core.Modules.Common;
using Vallevan.Core.Platform;
using Vallevan.Core.Settings;
using Vallevan.Core.Trends;
using Vallevan.Windows.Diagnostics;
using Vallevan.Windows.GameMode;
using Vallevan.Windows.Hardware;
using Vallevan.Windows.Migration;
using Vallevan.Windows.Modules;
using Vallevan.Windows.Network;
using Vallevan.Windows.Platform;
using Vallevan.Windows.Shredding;
using Vallevan.Windows.UpdateRemoval;

namespace Vallevan.Windows;

/// <summary>
/// Windows platform host'u: bakım modüllerini, sistem bilgisini, performans örnekleyicisini,
/// zamanlayıcıyı ve platform servislerini bir araya getirir.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsPlatform : IPlatform
{
    public string Name => "Windows";

    public IReadOnlyList<ICareModule> Modules { get; }

    public ISystemInfoProvider SystemInfo { get; }

    public IPerformanceSampler Performance { get; }

    public IMaintenanceScheduler Scheduler { get; }

    public PlatformServices Services { get; }

    /// <summary>
    /// Extra modules are added after all built-in ones; passing null adds none.
    /// </summary>
    public WindowsPlatform(PlatformServices services, IEnumerable<ICareModule>? extraModules = null)
    {
        Services = services;
        var registry = new WindowsRegistry();
        var folders = KnownFolders.FromEnvironment();
        SystemInfo = new WindowsSystemInfoProvider(registry);
        Performance = new WindowsPerformanceSampler();
        // The scheduler runs its commands through the same runner as the services.
        Scheduler = new WindowsScheduler(services.Commands);
        var modules = new List<ICareModule>
        {
            new JunkModule(services, folders, registry),
            new LeftoversModule(services, registry, folders),
            new PrivacyModule(registry, folders, services.Settings),
            new BrokenShortcutsModule(services, folders),
            new RegistryCleanerModule(services, registry, folders),
            new PreinstalledAppsModule(services),
            new StartupModule(services, registry, folders),
            new ProcessesModule(services),
            new ServicesModule(services, registry),
            new ContextMenuModule(services, registry, folders),
            new UpdatesModule(services, registry, folders),
            new UpdateRemovalModule(new WindowsUpdateRemovalBackend(services, registry)),
            new SecurityModule(services, registry, folders),
            new NetworkAuditModule(new WindowsLanEnvironment(services.Commands)),
            new AntiTrackingModule(services, registry),
            new HealthModule(services, registry, folders),
            new BackupModule(services, registry, folders),
            new DriversModule(services, folders),
            new DriverStoreModule(services, folders),
            new UninstallModule(services, registry, folders),
            new RepairModule(services, registry, folders),
        };
        // Core modules with their Windows backends.
        modules.Add(new DnsModule(services.Settings, new WindowsDnsConfigurator(services, registry)));
        // The core modules below get their Windows behaviour only from the backends passed in;
        // several of those backends share the command runner or the registry wrapper.
        modules.Add(new SystemInfoModule(new WindowsHardwareInventory(services.Commands, registry)));
        modules.Add(new ProgramMigrationModule(new WindowsProgramMigrator(services, folders, registry)));
        modules.Add(new CrashHistoryModule(new WindowsCrashHistory(services.Commands, folders)));
        // The file shredder's guard is the real Windows guard built from the services.
        modules.Add(new FileShredderModule(WindowsShredGuard.Real(services), new WindowsShredPlatform()));
        modules.Add(new GameModeModule(services.Paths, new WindowsGameModeBackend(services)));
        modules.AddRange(extraModules ?? Array.Empty<ICareModule>());
        // The list is kept in the order it was built.
        Modules = modules;
    }

    /// <summary>
    /// The services must exist before a WindowsPlatform can be constructed, because the constructor
    /// takes them.
    /// </summary>
    public static PlatformServices CreateServices(AppPaths paths, ISettingsProvider settings)
    {
        // This one command runner is passed to the privileged runner, the restore point service,
        // the trend sampler and the auto-care host.
        var commands = new CommandRunner();
        // User Shell Folders values may contain environment variables such as %USERPROFILE%, which
        // is why the Downloads value is expanded. A missing or empty value leaves the default path
        // as it is.
        var registry = new WindowsRegistry();
        // The Downloads folder may be moved; Explorer keeps its place under User Shell Folders.
        if (registry.GetString(RegistryRoot.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders",
                "{374DE290-123F-4565-9164-39C4925E467B}") is { Length: > 0 } downloads)
            paths.DownloadsDirectory = Environment.ExpandEnvironmentVariables(downloads);
        // One privileged runner is shared, so restore points go through the same elevation path.
        var privileged = new WindowsPrivilegedRunner(commands);
        // Deletions go through a recording wrapper around the Recycle Bin. Trend history is stored
        // in paths.TrendsFile.
        return new PlatformServices
        {
            Paths = paths,
            Settings = settings,
            Commands = commands,
            Trash = new RecordingTrashService(new RecycleBinTrashService()),
            Privileged = privileged,
            Snapshots = new RestorePointService(commands, privileged, registry),
            Trends = new HealthTrends(new TrendStore(paths.TrendsFile), new WindowsTrendSampler(commands, paths.ConfigDir)),
            AutoCare = new WindowsAutoCareHost(commands, privileged),
        };
    }
}
