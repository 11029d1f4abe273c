namespace Vallevan.Windows.Parsing;

// What storage reckons a disk is. A hint rather than an answer.
public enum VolumeMediaHint
{
    /// <summary>
    /// Unknown is the default, so an unset hint never claims a disk type.
    /// </summary>
    Unknown,
    Ssd,
    Hdd,
}
