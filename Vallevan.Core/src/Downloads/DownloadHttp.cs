using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Vallevan.Core.Localization;

namespace Vallevan.Core.Downloads;

/// <summary>
/// The HTTP layer of the downloads: the shared client, one request with the download's headers
/// (redirects followed here, so the final address is known and a login never travels to another
/// host), response headers, Content-Range and status classification.
/// </summary>
public static class DownloadHttp
{
    /// <summary>Redirects followed per request at most.</summary>
    public const int MaxRedirects = 10;

    /// <summary>User agent sent when the request brings none; hosting adds the version.</summary>
    public static string DefaultUserAgent { get; set; } = "Vallevan";

    /// <summary>Multiplies every retry wait; tests shorten the waits with it.</summary>
    public static double BackoffScale { get; set; } = 1.0;

    /// <summary>Client for all downloads. Redirects are not followed by the handler (see <see cref="SendAsync"/>),
    /// and nothing is decompressed, so byte ranges match the file on the server.</summary>
    public static HttpClient CreateClient(HttpMessageHandler? handler = null)
    {
        handler ??= new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.None,
            UseCookies = false,
            ConnectTimeout = TimeSpan.FromSeconds(30),
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            MaxConnectionsPerServer = 32,
        };
        // The timeout covers the wait for the response headers only; body reads have their own.
        return new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(60) };
    }

    public static bool IsSupported(Uri uri) =>
        uri.IsAbsoluteUri && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

    /// <summary>Takes "user:password@" out of an address; the login is returned separately.</summary>
    public static (string Url, NetworkCredential? Credential) SplitCredentials(string url)
    {
        var text = url.Trim();
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.UserInfo))
            return (text, null);
        var info = uri.UserInfo;
        var colon = info.IndexOf(':');
        var user = Uri.UnescapeDataString(colon < 0 ? info : info[..colon]);
        var password = colon < 0 ? "" : Uri.UnescapeDataString(info[(colon + 1)..]);
        var clean = new UriBuilder(uri) { UserName = "", Password = "" }.Uri.AbsoluteUri;
        return (clean, new NetworkCredential(user, password));
    }

    /// <summary>
    /// Sends a GET for <paramref name="url"/> with the context's headers and follows redirects.
    /// Cookies and the login go only to the host of the download's own address. Returns the
    /// response (headers read, body unread) and the address that answered.
    /// </summary>
    public static async Task<(HttpResponseMessage Response, Uri FinalUrl)> SendAsync(
        HttpClient client, RequestContext ctx, Uri url, Action<HttpRequestMessage>? from, CancellationToken ct)
    {
        var current = url;
        for (var hop = 0; ; hop++)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, current);
            request.Headers.TryAddWithoutValidation("User-Agent",
                string.IsNullOrWhiteSpace(ctx.UserAgent) ? DefaultUserAgent : ctx.UserAgent);
            if (!string.IsNullOrWhiteSpace(ctx.Referrer))
                request.Headers.TryAddWithoutValidation("Referer", ctx.Referrer);
            var sameHost = string.Equals(current.Host, ctx.Url.Host, StringComparison.OrdinalIgnoreCase);
            if (sameHost && !string.IsNullOrWhiteSpace(ctx.Cookies))
                request.Headers.TryAddWithoutValidation("Cookie", ctx.Cookies);
            if (sameHost && ctx.Credential is { } login)
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                    Convert.ToBase64String(Encoding.UTF8.GetBytes(login.UserName + ":" + login.Password)));
            from?.Invoke(request);

            HttpResponseMessage response;
            try
            {
                response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException e) when (!ct.IsCancellationRequested)
            {
                throw new TransientDownloadException(L.T("Sunucu zamanında yanıt vermedi."), null, e);
            }

            var code = (int)response.StatusCode;
            if (code is 301 or 302 or 303 or 307 or 308 && response.Headers.Location is { } location)
            {
                response.Dispose();
                if (hop >= MaxRedirects)
                    throw new DownloadException(L.T("Sunucu çok fazla yönlendirme yaptı."));
                var next = location.IsAbsoluteUri ? location : new Uri(current, location);
                if (!IsSupported(next))
                    throw new DownloadException(L.T("Sunucu desteklenmeyen bir adrese yönlendirdi."));
                current = next;
                continue;
            }
            return (response, current);
        }
    }

    /// <summary>A header from the response or its content, values joined by ", "; null when absent.</summary>
    public static string? Header(HttpResponseMessage response, string name)
    {
        if (response.Headers.TryGetValues(name, out var values) ||
            response.Content.Headers.TryGetValues(name, out values))
            return string.Join(", ", values);
        return null;
    }

    /// <summary>A parsed "Content-Range: bytes first-last/total" (null parts for "*").</summary>
    public sealed record ContentRange(long? First, long? Last, long? Total);

    /// <summary>Parses "bytes 0-99/1000", "bytes 0-99/*" and "bytes */1000"; null when it is none of them.</summary>
    public static ContentRange? ParseContentRange(string? value)
    {
        if (value is null) return null;
        var text = value.Trim();
        if (!text.StartsWith("bytes", StringComparison.OrdinalIgnoreCase)) return null;
        text = text[5..].Trim();
        var slash = text.IndexOf('/');
        if (slash < 0) return null;
        var range = text[..slash].Trim();
        var totalText = text[(slash + 1)..].Trim();
        long? total = null;
        if (totalText != "*")
        {
            if (!long.TryParse(totalText, NumberStyles.None, CultureInfo.InvariantCulture, out var t)) return null;
            total = t;
        }
        if (range == "*") return total is null ? null : new ContentRange(null, null, total);
        var dash = range.IndexOf('-');
        if (dash <= 0 ||
            !long.TryParse(range[..dash], NumberStyles.None, CultureInfo.InvariantCulture, out var first) ||
            !long.TryParse(range[(dash + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var last) ||
            last < first || (total is { } all && last >= all))
            return null;
        return new ContentRange(first, last, total);
    }

    /// <summary>The exception for an answer that is not the file: passing troubles (408, 429, 5xx)
    /// are <see cref="TransientDownloadException"/>s that carry Retry-After.</summary>
    public static Exception Classify(HttpResponseMessage response)
    {
        var code = (int)response.StatusCode;
        return code switch
        {
            401 => new DownloadException(L.T("Sunucu oturum açmayı istiyor (401).")),
            403 => new DownloadException(L.T("Sunucu erişimi reddetti (403); bağlantının süresi dolmuş olabilir.")),
            404 or 410 => new DownloadException(L.T($"Dosya sunucuda bulunamadı ({code}).")),
            408 or 429 or >= 500 => new TransientDownloadException(
                L.T($"Sunucu şu an yanıt veremiyor ({code})."), RetryAfter(response)),
            _ => new DownloadException(L.T($"Sunucu beklenmedik bir yanıt verdi ({code})."))
        };
    }

    private static TimeSpan? RetryAfter(HttpResponseMessage response)
    {
        var header = response.Headers.RetryAfter;
        var wait = header?.Delta ?? (header?.Date is { } at ? at - DateTimeOffset.UtcNow : null);
        // A server asking for more than two minutes is not waited for that long.
        return wait is { } w ? TimeSpan.FromTicks(Math.Clamp(w.Ticks, 0, TimeSpan.FromMinutes(2).Ticks)) : null;
    }

    /// <summary>Wait before retry <paramref name="attempt"/> (0-based): 1, 2, 4, 8 ... seconds, at most 30.</summary>
    public static TimeSpan Backoff(int attempt) =>
        TimeSpan.FromSeconds(Math.Min(30, Math.Pow(2, Math.Clamp(attempt, 0, 10))));
}
