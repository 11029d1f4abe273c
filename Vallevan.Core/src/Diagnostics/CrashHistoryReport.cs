namespace Vallevan.Core.Diagnostics;

/// <summary>
/// Full crash-history report assembled by <see cref="ICrashHistoryService"/>.
/// </summary>
public sealed record CrashHistoryReport
{
    /// <summary>When this report was produced.</summary>
    public DateTimeOffset ReadAt { get; init; } = DateTimeOffset.Now;

    /// <summary>Number of days the event/crash reads covered.</summary>
    public int WindowDays { get; init; } = 30;

    /// <summary>Keep window used for dump housekeeping.</summary>
    public int DumpKeepDays { get; init; } = 7;

    /// <summary>Parsed BugCheck events (HP Sure View / WMI GUID collision recognized).</summary>
    public IReadOnlyList<BlueScreenRecord> BlueScreens { get; init; } = [];

    /// <summary>Unexpected-shutdown events (6008) joined with dumps and error events.</summary>
    public IReadOnlyList<UnexpectedShutdownRecord> UnexpectedShutdowns { get; init; } = [];

    /// <summary>On-disk crash artifacts (minidumps and per-process CLR dumps).</summary>
    public IReadOnlyList<DumpFileRecord> Dumps { get; init; } = [];

    /// <summary>Aggregated Application-Error (1000) per faulting module/exception.</summary>
    public IReadOnlyList<AppCrashSummary> AppCrashes { get; init; } = [];

    /// <summary>Where the app-crash aggregation came from: <c>Event 1000</c> or a fallback label.</summary>
    public string AppCrashSource { get; init; } = string.Empty;

    /// <summary>Recent boot duration records (Event 100), newest first.</summary>
    public IReadOnlyList<BootRecord> Boots { get; init; } = [];

    /// <summary>Boot apps and drivers Windows resolved slowly (Diagnostics-Performance 505/339/508).</summary>
    public IReadOnlyList<SlowBootItem> SlowBootItems { get; init; } = [];

    /// <summary>Notes describing missed reads or fallbacks.</summary>
    public IReadOnlyList<string> Notes { get; init; } = [];
}
