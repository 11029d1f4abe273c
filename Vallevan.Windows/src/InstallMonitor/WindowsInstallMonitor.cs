using System.Runtime.Versioning;
using Vallevan.Core.Journal;
using Vallevan.Core.Platform;
using Vallevan.Core.Scanning;
using Vallevan.Windows.Platform;
using Vallevan.Windows.Removal;

namespace Vallevan.Windows.InstallMonitor;

/// <summary>Windows kurulum-oturumu: bütün gerçek işletim-sistemi parçalarını
/// <see cref="InstallMonitorSession"/>'a enjekte eder — kayıt defteri
/// (<see cref="WindowsRegistry"/>), dosya sistemi, Windows yükleyicisi ve
/// zamanlanmış görevler.</summary>
[SupportedOSPlatform("windows")]
public static class WindowsInstallMonitor
{
    /// <summary>Gerçek Windows parçalarıyla bir kurulum-oturumu kurar.</summary>
    /// <param name="services">Platform hizmeti paketi.</param>
    /// <param name="journal">Değişiklik günlüğü (isteğe bağlı).</param>
    /// <param name="moduleName">Oturumu açan modülün adı (isteğe bağlı).</param>
    public static InstallMonitorSession CreateSession(PlatformServices services, ChangeJournal? journal,
        string? moduleName)
    {
        // A single registry object is shared by the removal environment, the snapshot collector
        // and the program list, so all three read through the same instance.
        var registry = new WindowsRegistry();
        var removal = new WindowsRemovalEnvironment(services, registry);

        // Scheduled tasks are read through the removal environment, so snapshots list tasks the
        // same way removal sees them.
        var collector = new SnapshotCollector(
            new RealSnapshotFileSystem(),
            registry,
            ct => removal.ReadScheduledTasksAsync(ct),
            null);

        var runner = new WindowsInstallerRunner();
        var log = new InstallLogStore(services.Paths);
        // includeSystemComponents keeps entries flagged as system components in the list that the
        // session compares.
        Func<IReadOnlyList<Scanning.InstalledProgram>> listPrograms =
            () => Scanning.UninstallEntryReader.Read(registry, includeHidden: true);

        // File.Exists is handed over as a delegate, so the session checks paths only through what
        // it is given.
        return new InstallMonitorSession(collector, runner, log, listPrograms, File.Exists,
            InstallWatchScope.For(removal.Locations, 400000), new() { Journal = journal, ModuleName = moduleName });
    }
}
