using Vallevan.Core.Platform;
using Vallevan.Windows.Parsing;
using Vallevan.Windows.Rules;

namespace Vallevan.Windows.Modules;

// The seam between the driver updates module and everything it reads or
// changes on the machine: Windows Update, pnputil, winget and the driver
// backup folders.
//
// Comments
//
// The methods that wait on Windows Update or another program are asynchronous
// because a Windows Update search can run for tens of seconds.
public interface IDriverUpdateBackend
{
    // Whether Vallevan itself is elevated.
    bool IsElevated { get; }

    // Where backups of driver packages are kept.
    string BackupRoot { get; }

    // When windows last started, to calculate the uptime.
    DateTimeOffset BootTime { get; }
    // The devices that have something wrong with them.
    Task<IReadOnlyList<PnpDevice>> ReadProblemDevicesAsync(CancellationToken ct);

    // Every installed driver package and the device instance each one serves.
    Task<DriverListRead> ReadDriversAsync(CancellationToken ct);

    // Driver updates Windows Update can give this machine.
    Task<WuSearchResult> SearchAsync(CancellationToken ct);

    // The device ids of every device currently present.
    Task<IReadOnlyList<PnpDeviceIds>> ReadDeviceIdsAsync(CancellationToken ct);

    // Whether system protection is on at all, or null when nothing can say.
    bool? SystemProtectionOn();

    // The runtime a driver install depends on.
    RuntimeProbe ReadRuntime();

    // Finds winget, or null where it is not there.
    string? FindWinget();

    // Installs one update by its identifier.
    Task<WuInstallOutcome> InstallAsync(string updateId, CancellationToken ct);

    // Hides an update so a later search stops reporting it.
    Task<bool> HideAsync(string updateId, CancellationToken ct);

    // Each device's driver as the system has it now, for checking a finished
    // install against something other than pnputil's own exit code.
    Task<IReadOnlyList<DeviceDriverState>> ReadDeviceDriversAsync(
        IReadOnlyList<string> deviceIds, CancellationToken ct);

    // Runs pnputil and reads what came back.
    Task<CommandResult> PnpUtilAsync(
        IReadOnlyList<string> args, TimeSpan timeout, CancellationToken ct);

    // Runs winget.
    Task<CommandResult> WingetAsync(
        string winget, IReadOnlyList<string> args, TimeSpan timeout, CancellationToken ct);

    // Every published name the system has, in the order it lists them.
    IReadOnlyList<string> ListOemInfs();

    // One package's file, or null where it could not be read.
    string? ReadInf(string publishedName);

    // Makes a folder under the backup root, returning its path, or null and an
    // error.
    string? CreateBackupFolder(string name, out string error);

    // Whether a path is a backup folder this module can trust.
    bool IsTrustedBackupFolder(string path);

    // Every *.inf under a folder, anywhere under it.
    IReadOnlyList<string> FindInfFiles(string folder);

    // The backup folders there are.
    IReadOnlyList<string> ListBackupFolders();

    // Writes a small file.
    void WriteText(string path, string content);

    // Deletes a folder and everything in it.
    void DeleteFolder(string path);
}
