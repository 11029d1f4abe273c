using System.Net.Http;

namespace Vallevan.Core.Downloads;

/// <summary>How <c>DownloadManager</c> is wired.</summary>
public sealed record DownloadManagerOptions
{
    public required string ConfigDir { get; init; }
    /// <summary>
    /// A function rather than a path, so the folder is read each time it is needed.
    /// </summary>
    public required Func<string> DefaultDownloadsFolder { get; init; }
    public required string TempDir { get; init; }

    /// <summary>Transfer transport.</summary>
    public HttpMessageHandler? Handler { get; init; }
    /// <summary>
    /// Replaceable clock, so timing can be driven by a fake provider.
    /// </summary>
    public TimeProvider Time { get; init; } = TimeProvider.System;

    /// <summary>Engine behavior overrides.</summary>
    public TransferOptions? TransferOverrides { get; init; }

    /// <summary>Media tool discovery.</summary>
    public Func<string?> FindYtDlp { get; init; } = MediaTools.FindYtDlp;
    /// <summary>
    /// Each lookup may return null when the tool is not found.
    /// </summary>
    public Func<string?> FindFfmpeg { get; init; } = MediaTools.FindFfmpeg;

    /// <summary>How often the event pump wakes on no signal.</summary>
    public TimeSpan PumpInterval { get; init; } = TimeSpan.FromMilliseconds(500);
}
