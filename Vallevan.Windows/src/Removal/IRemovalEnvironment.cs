using Vallevan.Windows.Parsing;
using Vallevan.Windows.Platform;
using Vallevan.Windows.Rules;
using Vallevan.Windows.Scanning;

namespace Vallevan.Windows.Removal;

// What the removal module is allowed to look at on the machine.
//
// Comments
//
// Reads only. Nothing here changes the machine and the module does its writes
// through `IRemovalActions`, which is why the two are separate seams.
public interface IRemovalEnvironment
{
    /// <summary>
    /// Reads only; writes go through IRemovalActions.
    /// </summary>
    IRegistry Registry { get; }
    FileProbe Files { get; }
    RemovalLocations Locations { get; }

    // Whether Vallevan itself is elevated.
    bool IsElevated { get; }

    // Whether an elevation prompt could be answered by this user.
    bool CanElevateSameUser { get; }

    IReadOnlyList<InstalledProgram> ReadPrograms();
    Task<IReadOnlyList<AppxPackage>> ReadPackagesAsync(CancellationToken ct);

    Task<IReadOnlyList<ScheduledTaskRow>> ReadScheduledTasksAsync(CancellationToken ct);

    IReadOnlyList<RunningProcess> ReadProcesses();

    IEnumerable<string> ListDirectories(string directory);

    IEnumerable<string> ListShortcuts(string directory);

    ShellLinkInfo ReadShortcut(string path);

    // Size in bytes and file count.
    (long Size, int Files) Measure(string directory);

    /// <summary>
    /// Checked before DeleteEmptyDirectory so a folder with contents is never offered for deletion.
    /// </summary>
    bool IsEmptyDirectory(string directory);
}
