using System.ServiceProcess;
using System.Text.Json;
using Vallevan.Core.Journal;
using Vallevan.Windows;
using Vallevan.Windows.Rules;

namespace Vallevan.Windows.Modules;

// One stock driver INF, as `pnputil /enum-drivers` reports it.
public sealed record InstalledInf(string Name, string Version, DateOnly? Date);

// Everything needed to put a driver back: the published INFs that were live before the swap (by
// their stable oem#.inf names), where their driver files were backed up, and what is live now.
public sealed record DriverUndo(
    string UpdateId,
    string Title,
    string DeviceName,
    List<string> DeviceIds,
    string HardwareId,
    string DriverClass,
    List<string> PreviousInfs,
    string? PreviousVersion,
    DateOnly? PreviousDate,
    string BackupFolder,
    List<InstalledInf> NewInfs,
    string? NewVersion,
    DateOnly? NewDate,
    DateTimeOffset InstalledAt);

/// <summary>
/// Outcome of one driver install. Undo is what a later rollback needs, and Guard is set when a
/// guard check stopped the install. Both may be null.
/// </summary>
public sealed record DriverInstallResult(
    bool Success,
    string Message,
    DriverUndo? Undo = null,
    DriverGuardFailure? Guard = null,
    bool RebootRequired = false,
    string? RestorePointNote = null)
{
    /// <summary>
    /// Shorthand for a plain failure with only a message: no undo, no guard, no reboot needed and
    /// no restore-point note.
    /// </summary>
    public static DriverInstallResult Fail(string message) => new(false, message);
}

/// <summary>
/// Hidden is reported beside the undo outcome and whether a reboot is needed.
/// </summary>
public sealed record DriverRollbackResult(UndoResult Result, bool RebootRequired, bool Hidden);
