namespace Vallevan.Core.Journal;

public interface ISnapshotService
{
    string Name { get; }

    /// <summary>
    /// When true, a snapshot is taken only before changes that need admin rights.
    /// </summary>
    bool OnlyForElevatedChanges { get; }

    Task<bool> IsAvailableAsync(CancellationToken ct);

    Task<SnapshotResult> CreateAsync(CancellationToken ct);
}

/// <summary>
/// How a snapshot request turned out, so the journal can record the truth.
/// </summary>
public enum SnapshotStatus
{
    Created,

    /// <summary>
    /// SkippedRecent is set apart from Skipped so the journal can show that a recent snapshot
    /// already existed.
    /// </summary>
    SkippedRecent,

    Skipped,
    Failed,

    TimedOut,
}
