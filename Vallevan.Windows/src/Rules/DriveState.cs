namespace Vallevan.Windows.Rules;

// What a drive is at the moment it is asked.
public enum DriveState
{
    /// <summary>
    /// Missing is the default; NotReady means the drive exists but did not answer.
    /// </summary>
    Missing,
    NotReady,
    Fixed,
    Removable,
    CdRom,
    Network,
    Other,
    Unknown,
}
