namespace Vallevan.Core.Downloads;

/// <summary>
/// One entry of the download list. Mutable: the manager changes it under its lock and hands out
/// clones (snapshots, the runner, the store), never the live instance.
/// </summary>
public sealed class DownloadItem
{
    public string Id { get; set; } = "";
    public string Url { get; set; } = "";
    public DownloadKind Kind { get; set; }
    /// <summary>Name offered by the page or the user; the server's name is used when null.</summary>
    public string? SuggestedFileName { get; set; }
    public string? FileName { get; set; }
    public string? FilePath { get; set; }
    /// <summary>Target folder chosen for this download; null lets the category rules decide.</summary>
    public string? Folder { get; set; }
    /// <summary>Category key (see <see cref="DownloadCategories"/>).</summary>
    public string? Category { get; set; }
    public long? TotalBytes { get; set; }
    public long DownloadedBytes { get; set; }
    public DownloadPriority Priority { get; set; } = DownloadPriority.Normal;
    /// <summary>Runs only inside the schedule window.</summary>
    public bool Scheduled { get; set; }
    public int Connections { get; set; } = DownloadSettings.DefaultConnectionCount;
    /// <summary>Bytes per second; 0 is unlimited.</summary>
    public long SpeedLimit { get; set; }
    public string? Sha256 { get; set; }
    public string? Referrer { get; set; }
    public string? UserAgent { get; set; }
    public bool RemuxToMp4 { get; set; }
    /// <summary>Video quality key (see <see cref="VideoQualityRules.Key"/>); video downloads only.</summary>
    public string? VideoQuality { get; set; }
    public string? SubtitleLanguage { get; set; }
    public string? Title { get; set; }
    /// <summary>Where the request came from (see <see cref="DownloadSources"/>).</summary>
    public string Source { get; set; } = DownloadSources.Manual;
    public DateTimeOffset AddedAt { get; set; }
    public DateTimeOffset? CompletedAt { get; set; }
    /// <summary>Ever-increasing list position.</summary>
    public long Order { get; set; }
    public DownloadStatus Status { get; set; }
    public string? Error { get; set; }
    public string? Note { get; set; }
    /// <summary>Whether the server can continue a stopped transfer where it left off.</summary>
    public bool Resumable { get; set; }

    /// <summary>Every member is a value or an immutable string, so a shallow copy is independent.</summary>
    public DownloadItem Clone() => (DownloadItem)MemberwiseClone();
}
