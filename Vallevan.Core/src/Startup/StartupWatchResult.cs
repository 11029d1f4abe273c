namespace Vallevan.Core.Startup;

/// <summary>
/// One check: the entries found new this time, all entries still pending (these included), and a
/// warning when the inventory or the state file could not be fully read or written.
/// </summary>
public sealed record StartupWatchResult(IReadOnlyList<StartupWatchPending> NewlyDetected, IReadOnlyList<StartupWatchPending> Pending, string? Error);
