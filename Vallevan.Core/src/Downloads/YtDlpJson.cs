using System.Globalization;
using System.Text.Json;
using Vallevan.Core.Localization;

namespace Vallevan.Core.Downloads;

/// <summary>Reads yt-dlp's <c>-J</c> output into a <see cref="VideoInfo"/> or a <see cref="VideoPlaylist"/>.</summary>
public static class YtDlpJson
{
    /// <summary>A <see cref="VideoPlaylist"/> for "_type": "playlist", else a <see cref="VideoInfo"/>.</summary>
    public static object Parse(string json)
    {
        JsonDocument doc;
        // Invalid JSON gives the same DownloadException as a root that is not an object.
        try { doc = JsonDocument.Parse(json); }
        catch (JsonException) { throw new DownloadException(L.T("yt-dlp'nin yanıtı okunamadı.")); }
        // The document is disposed once the records are built, so no JsonElement may outlive this
        // block.
        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                throw new DownloadException(L.T("yt-dlp'nin yanıtı okunamadı."));
            var id = Text(root, "id") ?? "";
            // A missing title falls back to the id, which may itself be empty.
            var title = Text(root, "title") ?? id;
            if (Text(root, "_type") == "playlist")
            {
                var entries = new List<PlaylistEntry>();
                if (root.TryGetProperty("entries", out var list) && list.ValueKind == JsonValueKind.Array)
                    foreach (var e in list.EnumerateArray())
                    {
                        // An entry without a page address is skipped; its id and title fall back
                        // to that address.
                        var url = Text(e, "webpage_url") ?? Text(e, "url");
                        if (e.ValueKind != JsonValueKind.Object || url is null) continue;
                        var entryId = Text(e, "id") ?? url;
                        entries.Add(new PlaylistEntry(entryId, Text(e, "title") ?? entryId, url, Number(e, "duration")));
                    }
                return new VideoPlaylist(id, title, entries);
            }

            var formats = new List<VideoFormat>();
            if (root.TryGetProperty("formats", out var fs) && fs.ValueKind == JsonValueKind.Array)
                foreach (var f in fs.EnumerateArray())
                {
                    // Non-object items in formats are skipped instead of failing the whole parse.
                    if (f.ValueKind != JsonValueKind.Object) continue;
                    // Height and width come as doubles and are cast; the size takes filesize, else
                    // filesize_approx.
                    formats.Add(new VideoFormat(
                        Text(f, "format_id") ?? "", Text(f, "ext") ?? "",
                        (int?)Number(f, "height"), (int?)Number(f, "width"), Number(f, "fps"),
                        Text(f, "vcodec"), Text(f, "acodec"),
                        (long?)(Number(f, "filesize") ?? Number(f, "filesize_approx")), Number(f, "tbr"),
                        Text(f, "format_note"),
                        // yt-dlp writes true, false or "maybe"; only a sure true counts.
                        f.TryGetProperty("has_drm", out var drm) && drm.ValueKind == JsonValueKind.True));
                }
            var subtitles = new List<string>();
            if (root.TryGetProperty("subtitles", out var subs) && subs.ValueKind == JsonValueKind.Object)
                subtitles.AddRange(subs.EnumerateObject().Select(p => p.Name).Where(n => n != "live_chat"));

            // An upcoming stream also counts as live, so it is refused together with live ones.
            return new VideoInfo
            {
                Id = id,
                Title = title,
                Uploader = Text(root, "uploader") ?? Text(root, "channel"),
                Site = Text(root, "extractor_key") ?? Text(root, "extractor"),
                Duration = Number(root, "duration"),
                WebpageUrl = Text(root, "webpage_url"),
                IsLive = root.TryGetProperty("is_live", out var live) && live.ValueKind == JsonValueKind.True
                         || Text(root, "live_status") is "is_live" or "is_upcoming",
                Formats = formats,
                SubtitleLanguages = subtitles,
            };
        }
    }

    /// <summary>"4:05" or "1:02:03"; empty when the length is unknown.</summary>
    public static string FormatDuration(double? seconds)
    {
        // Null, zero, negative, NaN and infinite lengths all give an empty string.
        if (seconds is not { } s || s <= 0 || double.IsNaN(s) || double.IsInfinity(s)) return "";
        // Rounded first, so 59.6 s shows as "1:00" and 3723 s as "1:02:03".
        var t = TimeSpan.FromSeconds(Math.Round(s));
        // TotalHours rather than Hours, so 90000 s shows as "25:00:00".
        return t.TotalHours >= 1
            ? string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}:{2:00}", (int)t.TotalHours, t.Minutes, t.Seconds)
            : string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}", t.Minutes, t.Seconds);
    }

    /// <summary>
    /// Missing or wrongly typed properties read as null instead of throwing.
    /// </summary>
    private static string? Text(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    private static double? Number(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
            ? v.GetDouble() : null;
}
