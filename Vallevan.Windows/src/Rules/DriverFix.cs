namespace Vallevan.Windows.Rules;

// A direct fix for the driver and nothing else.
public enum DriverFix
{
    /// <summary>
    /// None is the default, so an unset fix does nothing.
    /// </summary>
    None,
    ExportAll,
    InstallUpdate,
    InstallRuntime,
}
