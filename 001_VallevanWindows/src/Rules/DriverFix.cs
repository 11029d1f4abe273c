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
    // Names the update rules use for installing an offered Windows Update driver.
    ApplySafe = InstallUpdate,
    CheckWindowsUpdate = InstallUpdate,
}
