using System.Globalization;
using System.Text.RegularExpressions;

namespace Vallevan.Core.Downloads;

/// <summary>
/// A single, typed line of yt-dlp output.
///
/// yt-dlp reports nearly everything through text: progress, files written,
/// post-processing, errors.
///
/// Pure types; no process, no UI.
/// </summary>
public abstract record YtDlpLine
{
    /// <summary>Download progress for the part now being fetched.</summary>
    public sealed record Progress(
        double Percent,
        long? TotalBytes,
        long? BytesPerSecond,
        TimeSpan? Eta,
        bool Finished) : YtDlpLine;

    /// <summary>A file the download is being written to.</summary>
    public sealed record Destination(string Path) : YtDlpLine;

    /// <summary>The file was already there — nothing to fetch.</summary>
    public sealed record AlreadyDownloaded(string Path) : YtDlpLine;

    /// <summary>Ffmpeg is joining, converting, or tagging.</summary>
    public sealed record PostProcessing(string Step, string? Path) : YtDlpLine;

    /// <summary>The number of formats being downloaded, as listed joined by '+'.</summary>
    public sealed record Formats(int Count) : YtDlpLine;

    /// <summary>
    /// yt-dlp gave up.
    /// </summary>
    public sealed record Error(string Message, bool IsDrm) : YtDlpLine;
}

/// <summary>
/// Turns a line of yt-dlp output into a <see cref="YtDlpLine"/>.
/// </summary>
public static partial class YtDlpOutput
{
    // [download]   37.5% of   10.00MiB at    1.00MiB/s ETA 00:20   (in 00:00:02)
    // [download]  100.0% of   10.00MiB in 00:00:02
    // [download] 100% of ~60.00MiB at 8.00MiB/s ETA Unknown
    [GeneratedRegex(
        @"^\[download\]\s+(?<pct>\d+(?:\.\d+)?)%\s+of\s+~?\s*(?<total>\S+)" +
        @"(?:\s+at\s+(?<speed>\S+(?:\s+B/s)?))?" +
        @"(?:\s+ETA\s+(?<eta>\S+))?" +
        @"(?:\s+in\s+(?<took>\S+))?",
        RegexOptions.CultureInvariant)]
    private static partial Regex ProgressLine();

    // [Merger] / [ExtractAudio] / [FixupM3u8] / [Metadata] / [VideoConvertor] ...
    [GeneratedRegex(
        @"^\[(?<step>Merger|ExtractAudio|FixupM3u8|FixupM4a|FixupStretched|" +
        @"FixupDuplicateMoov|VideoConvertor|VideoRemuxer|SubtitlesConvertor|" +
        @"EmbedSubtitle|Metadata|MoveFiles)\]\s*(?<rest>.*)$",
        RegexOptions.CultureInvariant)]
    private static partial Regex PostLine();

    // [download] Downloading 2 format(s): 137+140
    [GeneratedRegex(
        @"Downloading\s+\d+\s+format\(s\):\s*(?<ids>\S+)",
        RegexOptions.CultureInvariant)]
    private static partial Regex FormatsLine();

    // 10.00MiB   8.00MiB/s
    [GeneratedRegex(
        @"^(?<num>\d+(?:\.\d+)?)\s*(?<unit>[KMGTP]?i?B)(?:/s)?$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex SizeText();

    /// <summary>
    /// The localized notice shown when content is copy-protected (DRM).
    /// </summary>
    public static string DrmRefusal => Localization.L.T(
        "Bu içerik kopya korumalı (DRM); Vallevan indiremez.");

    /// <summary>Parses one line of yt-dlp output. Returns null for anything this layer ignores.</summary>
    public static YtDlpLine? Parse(string line)
    {
        if (string.IsNullOrWhiteSpace(line))
            return null;

        var trimmed = line.Trim();

        // Errors are checked before anything else, and only at the start of the trimmed line.
        if (trimmed.StartsWith("ERROR:", StringComparison.Ordinal))
        {
            var message = trimmed["ERROR:".Length..].Trim();
            return new YtDlpLine.Error(message, IsDrmMessage(message));
        }

        if (trimmed.StartsWith("[download]", StringComparison.Ordinal))
        {
            var rest = trimmed["[download]".Length..].Trim();

            if (rest.StartsWith("Destination:", StringComparison.Ordinal))
                return new YtDlpLine.Destination(rest["Destination:".Length..].Trim());

            // The suffix check compares ordinally and needs the leading space, so the path is
            // everything before it.
            if (rest.EndsWith(" has already been downloaded", StringComparison.Ordinal))
                return new YtDlpLine.AlreadyDownloaded(
                    rest[..^" has already been downloaded".Length].Trim());

            // Matched against the whole trimmed line, not rest, because the pattern is anchored on
            // the "[download]" tag. The formats-count line under that tag goes on to its check
            // below; other lines that fit none of these shapes fall through to null.
            var m = ProgressLine().Match(trimmed);
            if (m.Success)
            {
                var pct = double.Parse(m.Groups["pct"].Value, CultureInfo.InvariantCulture);

                // Finished is set either by the "in" elapsed-time suffix or by a percent of 100 or
                // more, so a "100% ... ETA Unknown" line also counts as done.
                return new YtDlpLine.Progress(
                    Percent: Math.Clamp(pct, 0.0, 100.0),
                    TotalBytes: ParseSize(m.Groups["total"].Value),
                    BytesPerSecond: m.Groups["speed"].Success ? ParseSize(m.Groups["speed"].Value) : null,
                    Eta: m.Groups["eta"].Success ? ParseEta(m.Groups["eta"].Value) : null,
                    Finished: m.Groups["took"].Success || pct >= 100);
            }

            if (!FormatsLine().IsMatch(trimmed)) return null;
        }

        var post = PostLine().Match(trimmed);
        if (post.Success)
        {
            var step = post.Groups["step"].Value;
            var rest = post.Groups["rest"].Value;
            string? path = null;

            // [Merger] Merging formats into "C:\...\file.mp4"
            // [ExtractAudio] Destination: C:\...\file.mp3
            var into = rest.IndexOf(" into \"", StringComparison.Ordinal);
            // A quoted path after " into " wins over a "Destination:" prefix; when neither appears
            // the step is still reported, with a null path.
            if (into >= 0)
                path = rest[(into + " into \"".Length)..].TrimEnd('"');
            else if (rest.StartsWith("Destination:", StringComparison.Ordinal))
                path = rest["Destination:".Length..].Trim();

            return new YtDlpLine.PostProcessing(step, path);
        }

        var formats = FormatsLine().Match(trimmed);
        if (formats.Success)
            return new YtDlpLine.Formats(formats.Groups["ids"].Value.Split('+').Length);

        return null;
    }

    /// <summary>Parses yt-dlp's size text ("10.00MiB", "8.00MiB/s") into bytes.</summary>
    public static long? ParseSize(string text)
    {
        // Total sizes can carry a leading '~' for an estimate; it is dropped so the estimate is
        // still read as a number.
        var cleaned = text.Trim().TrimStart('~').Trim();
        var m = SizeText().Match(cleaned);
        // Text such as "Unknown" or "N/A" fails the pattern and yields null rather than throwing.
        if (!m.Success)
            return null;

        var number = double.Parse(m.Groups["num"].Value, CultureInfo.InvariantCulture);
        var unit = m.Groups["unit"].Value.ToUpperInvariant();
        var binary = unit.Contains('I');

        int power;

        // Only the first letter picks the power; a bare "B" lands in the default and is taken as
        // plain bytes.
        switch (unit[0])
        {
            case 'K':
                power = 1;
                break;
            case 'M':
                power = 2;
                break;
            case 'G':
                power = 3;
                break;
            case 'T':
                power = 4;
                break;
            case 'P':
                power = 5;
                break;
            default:
                power = 0;
                break;
        }

        // Suffixes with 'i' scale by 1024, plain ones by 1000: "10.00MiB" is 10 × 1024² = 10485760
        // bytes, "10.00MB" is 10000000.
        var bytes = number * Math.Pow(binary ? 1024 : 1000, power);

        return (long)Math.Round(bytes);
    }

    /// <summary>Parses yt-dlp's ETA ("00:20", "1:02:03") into a span.</summary>
    public static TimeSpan? ParseEta(string text)
    {
        // Two parts are minutes:seconds and three are hours:minutes:seconds: "1:02:03" gives 1h 2m
        // 3s. Any other count, such as "Unknown", gives null.
        var parts = text.Trim().Split(':');
        if (parts.Length is < 2 or > 3)
            return null;

        var numbers = new int[parts.Length];
        for (var i = 0; i < parts.Length; i++)
            if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[i]))
                return null;

        return parts.Length == 2
            ? new TimeSpan(0, numbers[0], numbers[1])
            : new TimeSpan(numbers[0], numbers[1], numbers[2]);
    }

    /// <summary>
    /// "DRM" is matched case-sensitively so that words merely containing those letters in lower
    /// case do not count; the scheme names are matched in any case.
    /// </summary>
    public static bool IsDrmMessage(string message) =>
        message.Contains("DRM", StringComparison.Ordinal)
        || message.Contains("Widevine", StringComparison.OrdinalIgnoreCase)
        || message.Contains("PlayReady", StringComparison.OrdinalIgnoreCase)
        || message.Contains("FairPlay", StringComparison.OrdinalIgnoreCase);
}
