namespace Vallevan.Windows.Rules;

// What a winget upgrade came to.
//
// SuccessRebootRequired is an install reported as successful, so it sits beside Success rather than under the
// failures.
public enum WingetUpgradeStatus
{
    /// <summary>
    /// Success is the default value.
    /// </summary>
    Success,
    SuccessRebootRequired,
    AppRunning,
    InstallInProgress,
    NetworkError,
    NoApplicableUpdate,
    Pinned,
    Cancelled,
    BlockedByPolicy,
    DiskFull,
    CannotRunElevated,
    HashMismatch,
    RebootRequiredFirst,
    NotFound,
    InstallerFailed,
    TimedOut,
    /// <summary>
    /// Covers every outcome not mapped to one of the statuses above.
    /// </summary>
    Failed,
}
