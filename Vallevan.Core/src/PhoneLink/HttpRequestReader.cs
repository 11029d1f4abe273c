/*
 * Parses a single HTTP/1.x POST request from a stream into an HttpRequest, or into an
 * HttpReadResult carrying the status code and reason to send back. ReadAsync first calls
 * ReadHeadAsync to collect bytes up to the blank line. It then checks the request line, each
 * header line and the framing headers in a fixed order, and only then reads exactly Content-Length
 * body bytes from the same stream. Limits come from PhoneLinkProtocol constants. Headers built by
 * ReadAsync are stored ignoring case, so HttpRequest.Header lookups on them are case-insensitive.
 */
using System.Text;

namespace Vallevan.Core.PhoneLink;

/// <summary>Başlıktan çözülmüş istek; gövde <see cref="Body"/>'de.</summary>
public sealed record HttpRequest(string Path, IReadOnlyDictionary<string, string> Headers, byte[] Body)
{
    /// <summary>Başlık değeri; yoksa null.</summary>
    public string? Header(string name)
        => Headers.TryGetValue(name, out var v) ? v : null;

    /// <summary>Bearer ögesi.</summary>
    public string? BearerToken()
    {
        var auth = Header("Authorization");
        // The scheme prefix is matched case-sensitively, so a header of "bearer x" yields null.
        if (auth == null || !auth.StartsWith("Bearer ", StringComparison.Ordinal))
            return null;
        // Example: "Bearer  abc " gives "abc"; a header that is only "Bearer " trims to empty and
        // returns null.
        var tok = auth["Bearer ".Length..].Trim();
        return tok.Length == 0 ? null : tok;
    }
}

/// <summary>Okuma sonucu: ya bir istek ya da aktarılacak durum kodu bir gerekçeyle.</summary>
public sealed record HttpReadResult(HttpRequest? Request, int Status, string? Error)
{
    /// <summary>Tamam.</summary>
    public static HttpReadResult Ok(HttpRequest r) => new(r, 200, null);
    /// <summary>Hata.</summary>
    public static HttpReadResult Fail(int status, string error) => new(null, status, error);
}

/// <summary>Eşleştirme uçları için küçük ve katı bir HTTP/1.x istek okuyucusu.</summary>
public static class HttpRequestReader
{
    /// <summary>Kabul edilen istek yolları.</summary>
    public static readonly IReadOnlyList<string> Paths = ["/eslestir", "/durum"];

    /// <summary>
    /// Akıştan tek bir POST isteğini sınırlar içinde okur; kurallara uymayan istekte durum kodu ve gerekçe döner.
    /// </summary>
    public static async Task<HttpReadResult> ReadAsync(Stream stream, CancellationToken ct)
    {
        // A null head means the size limit was hit or the stream ended partway. An empty array
        // means the stream closed before any byte arrived, or the head was only CRLF CRLF.
        var head = await ReadHeadAsync(stream, ct).ConfigureAwait(false);
        if (head == null)
            return HttpReadResult.Fail(431, "Başlıklar çok büyük ya da bağlantı erken kapandı.");
        if (head.Length == 0)
            return HttpReadResult.Fail(400, "İstek boş.");

        string text;
        try
        {
            text = new ASCIIEncoding().GetString(head);
            // Non-ASCII input is rejected by scanning the raw bytes rather than the decoded text.
            if (head.Any(b => b > 127))
                return HttpReadResult.Fail(400, "Başlıkta ASCII dışı bayt.");
        }
        catch (DecoderFallbackException)
        {
            return HttpReadResult.Fail(400, "Başlık okunamadı.");
        }

        var lines = text.Split("\r\n");
        // Splitting on single spaces requires exactly three parts, so a doubled space or a space
        // inside the target fails.
        var request = lines[0].Split(' ');
        if (request.Length != 3)
            return HttpReadResult.Fail(400, "İstek satırı geçersiz.");

        var (method, target, version) = (request[0], request[1], request[2]);
        if (version is not "HTTP/1.1" and not "HTTP/1.0")
            return HttpReadResult.Fail(505, "Yalnızca HTTP/1.1.");
        if (method != "POST")
            return HttpReadResult.Fail(405, "Yalnızca POST.");
        // The target must equal a listed path exactly, so "/durum?x=1" gets 404.
        if (!Paths.Contains(target))
            return HttpReadResult.Fail(404, "Bilinmeyen adres.");

        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        int count = 0;
        int contentLengths = 0;
        for (int i = 1; i < lines.Length; i++)
        {
            var line = lines[i];
            if (line.Length == 0)
                continue;
            // Lines are split only on CRLF, so a lone CR or LF left inside a line rejects the
            // request.
            if (line.Contains('\n') || line.Contains('\r'))
                return HttpReadResult.Fail(400, "Satır sonu CRLF olmalı.");
            if (line[0] is '\t' or ' ')
                return HttpReadResult.Fail(400, "Katlanmış başlık desteklenmiyor.");
            // The count is taken after empty lines are skipped, so only real header lines count
            // toward the limit.
            if (++count > PhoneLinkProtocol.MaxHeaderCount)
                return HttpReadResult.Fail(431, "Çok fazla başlık.");

            int colon = line.IndexOf(':');
            if (colon <= 0)
                return HttpReadResult.Fail(400, "Başlık satırı geçersiz.");

            var name = line[..colon];
            // Başlık adı yalnızca token karakterlerinden oluşmalı.
            if (!name.All(IsTokenChar))
                return HttpReadResult.Fail(400, "Başlık adı geçersiz.");
            var value = line[(colon + 1)..].Trim(' ', '\t');
            // Tab is the only control character allowed in a value; DEL is refused as well.
            if (value.Any(c => (c < 0x20 && c != '\t') || c == 0x7f))
                return HttpReadResult.Fail(400, "Başlık değeri geçersiz.");

            // The dictionary compares names ignoring case, so a second Content-Length in any
            // casing is counted and then rejected below as a duplicate.
            if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                contentLengths++;
            // Yinelenen başlıklar (ör. iki Content-Length) reddedilir.
            if (headers.ContainsKey(name))
                return HttpReadResult.Fail(400, "Yinelenen başlık: " + name);
            headers[name] = value;
        }

        // Transfer-Encoding is refused outright, so the body length always comes from
        // Content-Length.
        if (headers.ContainsKey("Transfer-Encoding"))
            return HttpReadResult.Fail(501, "Transfer-Encoding desteklenmiyor.");
        if (contentLengths == 0 || !headers.TryGetValue("Content-Length", out var rawLength))
            return HttpReadResult.Fail(411, "Content-Length gerekli.");

        // Allowing at most nine digits keeps the value at or below 999,999,999, which fits in an
        // int. NumberStyles.None together with the digit check rules out signs, spaces and
        // non-ASCII digits.
        if (rawLength.Length > 9 || rawLength.Length == 0
            || !rawLength.All(char.IsAsciiDigit)
            || !int.TryParse(rawLength, System.Globalization.NumberStyles.None,
                             System.Globalization.CultureInfo.InvariantCulture, out int length))
        {
            return HttpReadResult.Fail(400, "Content-Length geçersiz.");
        }
        // Size is checked before Content-Type, so an oversized non-JSON request gets 413, not 415.
        if (length > PhoneLinkProtocol.MaxBodyBytes)
            return HttpReadResult.Fail(413, "Gövde çok büyük.");

        var contentType = headers.GetValueOrDefault("Content-Type");
        if (contentType == null || !IsJson(contentType))
            return HttpReadResult.Fail(415, "Content-Type application/json olmalı.");

        // A Content-Length of 0 gives an empty body and skips the read loop.
        var body = new byte[length];
        int read = 0;
        while (read < length)
        {
            // A stream read can return fewer bytes than requested, so the loop keeps filling from
            // offset read until length bytes have arrived.
            int n = await stream.ReadAsync(body.AsMemory(read, length - read), ct).ConfigureAwait(false);
            if (n == 0)
                return HttpReadResult.Fail(400, "Gövde eksik geldi.");
            read += n;
        }

        return HttpReadResult.Ok(new HttpRequest(target, headers, body));
    }

    /// <summary>application/json'u, isteğe bağlı charset=utf-8 parametresiyle birlikte kabul eder.</summary>
    public static bool IsJson(string contentType)
    {
        // Example: "application/json; charset=UTF-8" yields two trimmed parts and passes. A
        // trailing ";" adds an empty part, which is allowed, while "charset = utf-8" with inner
        // spaces fails.
        var parts = contentType.Split(';', StringSplitOptions.TrimEntries);
        if (!parts[0].Equals("application/json", StringComparison.OrdinalIgnoreCase))
            return false;
        return parts.Skip(1).All(p => p.Length == 0 || p.Equals("charset=utf-8", StringComparison.OrdinalIgnoreCase) || p.Equals("charset=\"utf-8\"", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Başlık sonundaki boş satıra (CRLF CRLF) kadar baytları tek tek okur; gövdeden bayt tüketmez. Sınır aşılırsa ya da akış erken biterse null, hiç veri gelmezse boş dizi döner.</summary>
    private static async Task<byte[]?> ReadHeadAsync(Stream stream, CancellationToken ct)
    {
        var buffer = new byte[PhoneLinkProtocol.MaxHeaderBytes];
        var one = new byte[1];
        int length = 0;
        do
        {
            // Reading one byte at a time stops exactly after the terminator, so the body's first
            // byte is still unread in the stream.
            if (await stream.ReadAsync(one.AsMemory(0, 1), ct).ConfigureAwait(false) == 0)
                return length == 0 ? Array.Empty<byte>() : null;
            // The check runs before storing, so the head, including its terminating CRLF CRLF, can
            // fill at most MaxHeaderBytes.
            if (length >= buffer.Length)
                return null;
            buffer[length++] = one[0];
        }
        while (length < 4
               || buffer[length - 4] != '\r' || buffer[length - 3] != '\n'
               || buffer[length - 2] != '\r' || buffer[length - 1] != '\n');

        // The four terminator bytes are dropped from the returned head.
        return buffer.AsSpan(0, length - 4).ToArray();
    }

    /// <summary>
    /// The allowed characters are the HTTP token set: ASCII letters, digits and the listed symbols.
    /// </summary>
    private static bool IsTokenChar(char c)
        => c is >= 'A' and <= 'Z'
               or >= 'a' and <= 'z'
               or >= '0' and <= '9'
               or '!' or '#' or '$' or '%' or '&' or '\'' or '*' or '+'
               or '-' or '.' or '^' or '_' or '`' or '|' or '~';
}
