namespace Vallevan.Core.Downloads;

/// <summary>Ephemeral per-download progress. Never persisted; recomputed every tick while running.</summary>
public sealed record DownloadSnapshot(
    DownloadItem Item,
    long BytesPerSecond,
    TimeSpan? Remaining,
    int ActiveConnections,
    string Phase,
    (int Done, int Total)? Parts = null)
{
    public string Id => Item.Id;

    /// <summary>
    /// Completed fraction in 0..1, or <c>null</c> when the total is unknown. A multi-part download with
    /// an unknown total still advances through its part count, clamped to 0..1.
    /// </summary>
    public double? Fraction
    {
        get
        {
            // Completed always reports 1, even when the byte total was never learned.
            if (Item.Status == DownloadStatus.Completed)
                return 1;
            // A known positive byte total wins over the part count; clamping keeps over-reported
            // downloaded bytes from exceeding 1.
            if (Item.TotalBytes is > 0 and var total)
                return Math.Clamp((double)Item.DownloadedBytes / total, 0, 1);
            if (Parts is (var done, var all) && all > 0)
                return Math.Clamp((double)done / all, 0, 1);
            // A zero total reports 0 rather than null, so an empty download shows as started
            // instead of unknown.
            return Item.TotalBytes == 0 ? 0 : (double?)null;
        }
    }
}
