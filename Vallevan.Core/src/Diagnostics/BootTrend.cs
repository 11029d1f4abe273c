namespace Vallevan.Core.Diagnostics;

/// <summary>
/// Trend over the recorded boot duration history (Event 100).
/// </summary>
/// <param name="Count">Boot samples used.</param>
/// <param name="LastMs">Most recent boot, milliseconds.</param>
/// <param name="MedianMs">Median across the whole window.</param>
/// <param name="OlderMedianMs">Median of the older half (null when too few samples).</param>
/// <param name="NewerMedianMs">Median of the newer half (null when too few samples).</param>
/// <param name="Direction">Coarse classification of the change.</param>
public sealed record BootTrend(
    int Count,
    int LastMs,
    int MedianMs,
    int? OlderMedianMs,
    int? NewerMedianMs,
    BootTrendDirection Direction);
