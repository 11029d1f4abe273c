namespace Vallevan.Windows.Rules;

// When a service is set to start.
//
// The numbers 0 to 4 are the registry's own.
public enum ServiceStart
{
    /// <summary>
    /// Set apart so it cannot collide with the registry's 0 to 4 values, which the members below
    /// take in order.
    /// </summary>
    Unknown = -1,

    Boot,
    System,
    Automatic,
    Manual,
    Disabled,
}
