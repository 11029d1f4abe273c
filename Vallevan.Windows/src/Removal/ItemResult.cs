namespace Vallevan.Windows.Removal;

/// <summary>The outcome of processing one item — success or failure plus, for failures, the reason, and the
/// backup file when one was written.</summary>
public sealed record ItemResult(RemovalItem Item, bool Success, string? Error = null, string? BackupFile = null)
{
    /// <summary>
    /// The backup path is kept on success so the caller can point to what was written before
    /// removal.
    /// </summary>
    public static ItemResult Ok(RemovalItem item, string? backup = null) => new(item, true, BackupFile: backup);
    /// <summary>
    /// A failure always carries a reason and never a backup file.
    /// </summary>
    public static ItemResult Fail(RemovalItem item, string error) => new(item, false, error);
}

/// <summary>The outcome of running an item's uninstaller: whether it ran, its exit code, and whether it timed
/// out.</summary>
public sealed record UninstallerRun(bool Started, int? ExitCode, bool TimedOut, string? Error = null);

/// <summary>A running process: its PID and image path.</summary>
public sealed record RunningProcess(int Pid, string ImagePath);
