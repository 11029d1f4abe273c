namespace Vallevan.Core.Diagnostics;

/// <summary>
/// A boot app/driver that Windows resolved slowly (Event IDs 505/339/508).
/// </summary>
/// <param name="Kind"><c>App</c> (505), <c>Boot driver</c> (339) or <c>Driver</c> (508).</param>
/// <param name="Name">Module/driver name from the event body.</param>
/// <param name="FriendlyName">Description resolved via the local component catalog for known Windows
/// components; empty when unresolved (display falls back to the raw name).</param>
/// <param name="Count">How many slow-resolution events this item produced.</param>
/// <param name="MaxTotalMs">Worst total resolution time seen.</param>
/// <param name="MaxDegradationMs">Worst degradation on top of the healthy time.</param>
/// <param name="LastAt">Most recent occurrence.</param>
public sealed record SlowBootItem(
    string Kind,
    string Name,
    string FriendlyName,
    int Count,
    int MaxTotalMs,
    int MaxDegradationMs,
    DateTimeOffset LastAt)
{
    /// <summary>
    /// Name to show: the resolved friendly name when available, otherwise the raw name.
    /// </summary>
    public string DisplayName =>
        string.IsNullOrWhiteSpace(FriendlyName) || FriendlyName == Name
            ? Name
            : $"{FriendlyName} ({Name})";
}
