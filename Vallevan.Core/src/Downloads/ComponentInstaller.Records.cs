/*
 * Holds the release locations and checksum file names for fetching yt-dlp and FFmpeg, with
 * defaults that init accessors can override, plus a record of an installed component's path,
 * version, SHA-256 and size.
 */
using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;

namespace Vallevan.Core.Downloads;

public sealed record ComponentSources
{
    public Uri YtDlpLatest { get; init; }

    public string YtDlpDownload { get; init; }

    public string YtDlpSums { get; init; }

    public string FfmpegDownload { get; init; }

    public string FfmpegSums { get; init; }

    public ComponentSources()
    {
        YtDlpLatest = new Uri("https://github.com/yt-dlp/yt-dlp/releases/latest");
        // The {0} slot is a composite-format placeholder, so this value must be formatted before
        // it is a usable URL.
        YtDlpDownload = "https://github.com/yt-dlp/yt-dlp/releases/download/{0}/";
        // This and FfmpegSums are bare file names, not absolute URLs.
        YtDlpSums = "SHA2-256SUMS";
        FfmpegDownload = "https://github.com/BtbN/FFmpeg-Builds/releases/download/latest/";
        FfmpegSums = "checksums.sha256";
    }
}

public sealed record ComponentInstallResult(string Path, string Version, string Sha256, long Bytes);
