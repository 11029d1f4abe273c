/*
 * How a driver gets backed up, or why it does not.
 */
namespace Vallevan.Windows.Rules;

public enum DriverBackupKind
{
    ExportCurrent,
    ExportExtensions,
    NotNeeded,
    NotPossible,
}
