namespace Vallevan.Windows.Rules;

// What is done before a driver is installed.
public enum DriverGuardKind
{
    /// <summary>
    /// Either one can guard an install.
    /// </summary>
    RestorePoint,
    Backup,
}
