using Vallevan.Windows.Platform;

namespace Vallevan.Windows.Removal;

// What came of running the uninstaller the publisher shipped.
public enum UninstallStatus
{
    /// <summary>
    /// Completed is the default value, so a result has to be set deliberately to mean anything
    /// else.
    /// </summary>
    Completed,
    Cancelled,
    Failed,
    Unknown,
    Skipped,
    // The uninstaller ran past its time limit; the program was already gone before anything ran.
    TimedOut,
    AlreadyAbsent,
}

// What registering or unregistering Vallevan's own context menu entry did
// to the computer.
public enum VerbSyncResult
{
    /// <summary>
    /// Unchanged is the default, reported when the menu entry already matched.
    /// </summary>
    Unchanged,
    Registered,
    Removed,
}
