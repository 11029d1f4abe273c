namespace Vallevan.Windows.Parsing;

// What BitLocker says about a volume.
public enum BitLockerState
{
    /// <summary>
    /// Unavailable is distinct from Unknown: the first means no answer could be had, the second an
    /// answer that could not be read.
    /// </summary>
    Unavailable,
    Unknown,
    On,
    Off,
    // Not read (the default of a probe that never asked).
    Indeterminate,
}
