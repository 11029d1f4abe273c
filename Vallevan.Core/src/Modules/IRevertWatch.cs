namespace Vallevan.Core.Modules;

/// <summary>A module that can notice one of its own fixes coming back on its own.</summary>
public interface IRevertWatch
{
    /// <summary>
    /// Lets a revert be linked to an OS build change.
    /// </summary>
    string CurrentOsBuild();

    bool IsWatching { get; }

    /// <summary>
    /// Of this scan's own findings, the ones whose fix has been reverted.
    /// </summary>
    IReadOnlyList<Finding> RevertedFindings(ScanResult result);
}
