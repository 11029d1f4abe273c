namespace Vallevan.Linux;

/// <summary>
/// Which restore-point tool, if any, is installed.
/// </summary>
public enum LinuxSnapshotTool
{
    /// <summary>
    /// None means neither tool was found.
    /// </summary>
    None,
    Timeshift,
    Snapper,
}
