namespace Vallevan.Core.Downloads;

/// <summary>An incoming download request — from the manual dialog, an extension hand-off, or the queue.</summary>
public sealed record DownloadRequest
{
    public required string Url { get; init; }
    public string? FileName { get; init; }
    public string? Folder { get; init; }
    public string? Referrer { get; init; }
    public string? Cookies { get; init; }
    public string? UserAgent { get; init; }
    /// <summary>
    /// Null when the size is not known up front.
    /// </summary>
    public long? Size { get; init; }
    /// <summary>
    /// Null leaves the connection count to the manager rather than forcing one.
    /// </summary>
    public int? Connections { get; init; }
    /// <summary>
    /// Not nullable, so zero is the default when the caller gives no limit.
    /// </summary>
    public long SpeedLimit { get; init; }
    public string? Sha256 { get; init; }
    public DownloadPriority Priority { get; init; } = DownloadPriority.Normal;
    /// <summary>Start forbidden until explicitly <c>Force</c>d. Absent when not given.</summary>
    public bool? Scheduled { get; init; }
    /// <summary>Per-download remux override; <c>null</c> defers to the global setting.</summary>
    public bool? RemuxToMp4 { get; init; }
    /// <summary>
    /// Marks the URL as a page rather than a direct file; quality, subtitle and title fields sit
    /// alongside it.
    /// </summary>
    public bool IsPage { get; init; }
    public string? VideoQuality { get; init; }
    public string? SubtitleLanguage { get; init; }
    public string? Title { get; init; }
    /// <summary>
    /// Defaults to the manual source; hand-offs and the queue should set their own.
    /// </summary>
    public string Source { get; init; } = DownloadSources.Manual;
    public bool StartPaused { get; init; }
}
