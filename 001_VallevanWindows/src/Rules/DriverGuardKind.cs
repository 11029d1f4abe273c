namespace Vallevan.Windows.Rules;

// What is done before a driver is installed.
public enum DriverGuardKind
{
    /// <summary>
    /// Either one can guard an install.
    /// </summary>
    RestorePoint,
    Backup,
    // Names the updater uses when that guard could not be put in place.
    RestorePointMissing = RestorePoint,
    BackupFailed = Backup,
}
