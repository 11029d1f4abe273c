namespace Vallevan.Windows.Rules;

// How a driver was said to fit, carried along with the match rather than only
// reported in the reason.
public enum DriverMatchKind
{
    HardwareId,
    CompatibleId,
    DriverHardwareId,
    /// <summary>
    /// None is last, so it is not the default value.
    /// </summary>
    None,
}
