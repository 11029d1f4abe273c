namespace Vallevan.Core.Downloads;

/// <summary>
/// Decides whether clipboard text is worth offering for download. The popup must never
/// appear for an ordinary copied sentence, so the bar is deliberately high: a single-line http(s)
/// address that parses cleanly and names a real file.
/// </summary>
public static class ClipboardUrlDetector
{
    /// <summary>Longer than any address a person would ever copy by hand; protects the parser from junk.</summary>
    public const int MaxLength = 4096;

    public static Uri? Detect(string? text, DownloadSettings? settings = null)
    {
        // The length limit is checked before trimming, so surrounding whitespace counts toward it.
        if (string.IsNullOrWhiteSpace(text) || text.Length > MaxLength) return null;

        var trimmed = text.Trim();
        // A copied sentence ("www.siteyle gez ve…") must never match: one line, no spaces.
        if (trimmed.Contains('\n') || trimmed.Contains(' ') || trimmed.Contains('\t')) return null;

        // Requires an absolute address with a supported scheme and a non-empty host. Relative
        // paths, and absolute addresses without a host, never match.
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri) || !DownloadHttp.IsSupported(uri) || string.IsNullOrEmpty(uri.Host))
        {
            return null;
        }

        // Not every address points at a file — a bare origin has no file name at all. HLS is the
        // exception: its playlists have no extension, and HlsParser recognises them by name.
        var name = DownloadFileNames.FromUrl(uri);
        // A bare origin has no file name and is rejected here, before the HLS check.
        if (name is null) return null;
        if (HlsParser.IsHlsUrl(uri)) return uri;
        // Apart from HLS, a name without an extension never counts as a file.
        if (DownloadFileNames.SplitExtension(name).Ext.Length == 0) return null;

        // The Diğer bucket holds everything unrecognized, which a random copied link mostly is.
        return DownloadCategories.KeyFor(name, settings) == "diger" ? null : uri;
    }
}
