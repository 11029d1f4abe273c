/*
 * Turns M3U8 text into an HlsPlaylist record without any network access, resolving each relative
 * URI against the given base Uri. Parse reads the lines once and keeps state from tags (stream
 * attributes, pending duration, byte range) until the next URI line. That URI line then becomes
 * either a master variant or a media segment. Attributes and ByteRange are shared helpers that
 * several tags use to split their values.
 */
using System.Globalization;
using Vallevan.Core.Localization;

namespace Vallevan.Core.Downloads;

/// <summary>Bir HLS varyantı (#EXT-X-STREAM-INF): Uri + bant genişliği + çözünürlük.</summary>
public sealed record HlsVariant(Uri Uri, long Bandwidth, string? Resolution);

/// <summary>
/// Bir HLS segmenti (.ts / fMP4 parçası). <paramref name="Length"/> / <paramref name="Offset"/>:
/// #EXT-X-BYTERANGE ile verilmişse — null ise segment tüm dosyadır.
/// </summary>
public sealed record HlsSegment(Uri Uri, double Duration, long? Length = null, long? Offset = null);

/// <summary>
/// Çözümlenmiş HLS listesi. Master listede Variants doludur (Segments boş);
/// media listede Segments doludur.
/// </summary>
public sealed record HlsPlaylist
{
    public bool IsMaster { get; init; }
    public IReadOnlyList<HlsVariant> Variants { get; init; } = Array.Empty<HlsVariant>();
    public IReadOnlyList<HlsSegment> Segments { get; init; } = Array.Empty<HlsSegment>();

    /// <summary>fMP4 başlığı (#EXT-X-MAP).</summary>
    public HlsSegment? Init { get; init; }

    /// <summary>Şifreleme (#EXT-X-KEY METHOD değeri; şifresiz ise null).</summary>
    public string? Encryption { get; init; }

    /// <summary>#EXT-X-ENDLIST yok → canlı akış (sonsuz liste).</summary>
    public bool IsLive { get; init; }

    /// <summary>
    /// Adds up the EXTINF durations of the segments; a duration that could not be parsed counts as
    /// 0.
    /// </summary>
    public double TotalDuration => Segments.Sum(s => s.Duration);

    /// <summary>En yüksek bant genişlikli varyant.</summary>
    public HlsVariant? Best => Variants.OrderByDescending(v => v.Bandwidth).FirstOrDefault();
}

/// <summary>M3U8 çözümleme — yalnız parse, ağ yok (Uri'ler mutlak çözümlenmiş gelir).</summary>
public static class HlsParser
{
    public static bool LooksLikePlaylist(string text)
    {
        foreach (var line in text.Split('\n'))
        {
            var l = line.Trim().TrimStart('\uFEFF');
            if (l.Length == 0) continue;
            return l.StartsWith("#EXTM3U", StringComparison.Ordinal);
        }
        return false;
    }

    /// <summary>URL yolu .m3u8 mi.</summary>
    public static bool IsHlsUrl(Uri url) =>
        url.AbsolutePath.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase);

    /// <summary>Content-Type HLS listesi gösteriyor mu.</summary>
    public static bool IsHlsContentType(string? contentType)
    {
        // Cuts off parameters such as "; charset=utf-8" and lowercases the rest, so the match
        // ignores case; null input gives null, which matches no name and returns false.
        var ct = contentType?.Split(';')[0].Trim().ToLowerInvariant();
        return ct is "application/vnd.apple.mpegurl" or "application/x-mpegurl"
            or "audio/mpegurl" or "audio/x-mpegurl";
    }

    public static HlsPlaylist Parse(string text, Uri baseUri)
    {
        if (!LooksLikePlaylist(text))
            throw new FormatException(L.T("Bu bir HLS listesi değil (#EXTM3U yok)."));

        var variants = new List<HlsVariant>();
        var segments = new List<HlsSegment>();
        HlsSegment? init = null;
        string? encryption = null;
        var endList = false;
        var master = false;

        // These hold values from the latest tags until the URI line they describe, and are reset
        // once that URI is used.
        long? streamBandwidth = null;
        string? streamResolution = null;
        double pendingDur = 0;
        long? pendingLen = null, pendingOff = null;
        // Ofsetsiz #EXT-X-BYTERANGE: ofset atlanırsa bu segment aynı kaynakta,
        // bir önceki segmentin bittiği yerden başlar (RFC 8216 §4.3.2.2).
        var prevOff = new Dictionary<string, long>(StringComparer.Ordinal); // mutlak Uri → bir sonraki baytın konumu
        // A URI line is used only after an EXTINF or STREAM-INF; a URI with no such tag before it
        // is skipped.
        var sawInf = false;

        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim().TrimStart('\uFEFF');
            if (line.Length == 0) continue;

            if (!line.StartsWith('#')) // URI satırı
            {
                if (!sawInf) continue;
                // An absolute line keeps its own URI, and a relative one is joined to baseUri; a
                // malformed line makes the Uri constructor throw, which ends the whole parse.
                var uri = new Uri(baseUri, line);
                // A missing BANDWIDTH is stored as 0, not null, so every URI that follows a
                // STREAM-INF becomes a variant.
                if (master && streamBandwidth is not null)
                {
                    // Master varyant: #EXT-X-STREAM-INF + Uri
                    variants.Add(new HlsVariant(uri, streamBandwidth ?? 0, streamResolution));
                    streamBandwidth = null;
                    streamResolution = null;
                }
                else
                {
                    long? off = null;
                    if (pendingLen is { } len)
                    {
                        var key = uri.AbsoluteUri;
                        // Byte-range chaining per resource: "1000@0" on a.ts gives offset 0 and
                        // stores 1000; a following "500" with no offset gets 1000 and stores 1500.
                        // A first range with no offset and no earlier entry starts at 0.
                        off = pendingOff ?? prevOff.GetValueOrDefault(key);
                        prevOff[key] = off.Value + len;
                    }
                    segments.Add(new HlsSegment(uri, pendingDur, pendingLen, off));
                    // The reset stops the next segment from inheriting this one's duration or
                    // range when it has no tags of its own.
                    pendingDur = 0;
                    pendingLen = null;
                    pendingOff = null;
                }
                sawInf = false;
                continue;
            }

            // After the first STREAM-INF, master stays true for the rest of the text.
            if (line.StartsWith("#EXT-X-STREAM-INF:", StringComparison.Ordinal))
            {
                master = true;
                var attrs = Attributes(line["#EXT-X-STREAM-INF:".Length..]);
                // A missing or non-integer BANDWIDTH becomes 0.
                streamBandwidth = attrs.TryGetValue("BANDWIDTH", out var bw)
                                  && long.TryParse(bw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var b)
                    ? b : 0;
                streamResolution = attrs.GetValueOrDefault("RESOLUTION");
                sawInf = true; // URI gelince varyant eklenir
            }
            else if (line.StartsWith("#EXTINF:", StringComparison.Ordinal))
            {
                var v = line["#EXTINF:".Length..];
                var comma = v.IndexOf(',');
                // "9.009,Title" is reduced to "9.009"; the invariant culture makes the dot the
                // decimal separator whatever the system locale is.
                if (comma >= 0) v = v[..comma];
                pendingDur = double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;
                sawInf = true;
            }
            else if (line.StartsWith("#EXT-X-BYTERANGE:", StringComparison.Ordinal))
            {
                (pendingLen, pendingOff) = ByteRange(line["#EXT-X-BYTERANGE:".Length..]);
            }
            else if (line.StartsWith("#EXT-X-KEY:", StringComparison.Ordinal)
                     || line.StartsWith("#EXT-X-SESSION-KEY:", StringComparison.Ordinal))
            {
                // KEY and SESSION-KEY share this path, so the slice starts after the first colon
                // instead of after a fixed prefix.
                var attrs = Attributes(line[(line.IndexOf(':') + 1)..]);
                // Because of ??=, only the first non-NONE method is recorded; a key with no METHOD
                // is recorded as "?".
                var method = attrs.GetValueOrDefault("METHOD") ?? "";
                // NONE = şifresiz; diğer her yöntem şifreli sayılır
                if (!method.Equals("NONE", StringComparison.OrdinalIgnoreCase))
                    encryption ??= method.Length > 0 ? method : "?";
            }
            else if (line.StartsWith("#EXT-X-MAP:", StringComparison.Ordinal))
            {
                var attrs = Attributes(line["#EXT-X-MAP:".Length..]);
                if (attrs.TryGetValue("URI", out var u))
                {
                    attrs.TryGetValue("BYTERANGE", out var br);
                    var (blen, boff) = br is null ? (null, null) : ByteRange(br);
                    // The init segment has duration 0; a BYTERANGE without an offset starts at 0
                    // and ignores the segment offset chain.
                    init = new HlsSegment(new Uri(baseUri, u), 0, blen, blen is null ? null : (boff ?? 0));
                }
            }
            else if (line.StartsWith("#EXT-X-ENDLIST", StringComparison.Ordinal))
            {
                endList = true;
            }
        }

        // Only a media list without ENDLIST counts as live; a master list never does.
        return new HlsPlaylist
        {
            IsMaster = master,
            Variants = variants,
            Segments = segments,
            Init = init,
            Encryption = encryption,
            IsLive = !master && !endList,
        };
    }

    /// <summary>"length@offset" → (length, offset?).</summary>
    private static (long? Length, long? Offset) ByteRange(string value)
    {
        // The quotes are trimmed so the value works whether it arrives quoted or not. "1000@200"
        // gives (1000, 200), "1000" gives (1000, null), and a non-numeric length gives a null
        // length.
        var v = value.Trim().Trim('"');
        var at = v.IndexOf('@');
        return (long.TryParse(at >= 0 ? v[..at] : v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var len) ? len : null,
                at >= 0 && long.TryParse(v[(at + 1)..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var off) ? off : null);
    }

    /// <summary>
    /// HLS öznitelik listesi: ANAHTAR=DEĞER,ANAHTAR="DEĞER,ÖZ",... — tırnak içindeki
    /// virgüller KORUNUR.
    /// </summary>
    public static Dictionary<string, string> Attributes(string list)
    {
        // Keys are matched ignoring case, and a repeated key keeps its last value. E.g.
        // BANDWIDTH=800000,CODECS="avc1,mp4a" gives two entries, and CODECS keeps its inner comma.
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var i = 0;
        while (i < list.Length)
        {
            var eq = list.IndexOf('=', i);
            // Text after the last pair that has no '=' is ignored.
            if (eq < 0) break;
            // TrimStart(',') removes a separator left behind when spaces follow a closing quote,
            // e.g. A="x" ,B=1.
            var key = list[i..eq].Trim().TrimStart(',').Trim();
            i = eq + 1;
            string val;
            if (i < list.Length && list[i] == '"')
            {
                // An unclosed quote takes everything up to the end of the list.
                var end = list.IndexOf('"', i + 1);
                if (end < 0) end = list.Length;
                val = list[(i + 1)..end];
                i = Math.Min(list.Length, end + 1);
            }
            else
            {
                // An unquoted value runs up to the next comma.
                var end = list.IndexOf(',', i);
                if (end < 0) end = list.Length;
                val = list[i..end].Trim();
                i = end;
            }
            if (i < list.Length && list[i] == ',') i++;
            if (key.Length > 0) dict[key] = val;
        }
        return dict;
    }
}
