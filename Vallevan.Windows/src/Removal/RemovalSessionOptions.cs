using Vallevan.Core.Journal;
using Vallevan.Windows.InstallMonitor;

namespace Vallevan.Windows.Removal;

/// <summary>
/// Optional collaborators are nullable with no defaults; the string settings default to empty
/// rather than null, so callers must set any they need.
/// </summary>
public sealed record RemovalSessionOptions
{
    /// <summary>
    /// Snapshot function for leftovers of the program being removed.
    /// </summary>
    public Func<string, CancellationToken, Task<SnapshotResult>>? Snapshot { get; init; }

    /// <summary>
    /// Runtime change journal.
    /// </summary>
    public ChangeJournal? Journal { get; init; }

    public string ModuleName { get; init; } = "";
    public string BackupDirectory { get; init; } = "";
    public string OriginalProfile { get; init; } = "";
    /// <summary>
    /// Defaults are twenty seconds of grace, checked once per second.
    /// </summary>
    public TimeSpan KeyRemovalGrace { get; init; } = TimeSpan.FromSeconds(20);
    public TimeSpan PollInterval { get; init; } = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Source of external installer logs, injectable for tests.
    /// </summary>
    public IInstallLogSource? InstallLogs { get; init; }

    /// <summary>
    /// Defaults to the system clock; tests can substitute a controllable provider.
    /// </summary>
    public TimeProvider Time { get; init; } = TimeProvider.System;
}
