/*
 * Checks whether a password appears in a breach range API without sending the password itself.
 * CheckAsync hashes and splits it through PwnedPasswordRules, wiping the caller's buffer either
 * way. FetchRangeAsync sends only the prefix with the padding header, under its own 20-second
 * deadline and a byte cap, and CountFor then matches the suffix. A non-success status, an oversize
 * body, a timeout, a connection error or a response with no valid line is raised as
 * PasswordCheckException rather than turned into a verdict.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using Vallevan.Core.Localization;
using Vallevan.Core.Update;

namespace Vallevan.Core.Security;

/// <summary>One lookup's verdict. An absent hash is not proven safe: the range API only
/// reports what it has ingested.</summary>
public sealed record PasswordCheckResult(long Count, string SentPrefix)
{
    /// <summary>
    /// Count is 0 when the suffix is absent from the response, so Seen is then false.
    /// </summary>
    public bool Seen => Count > 0;

    public string Text => Seen
        ? $"{L.T($"Bu parola bilinen veri sızıntılarında {Count:N0} kez görülmüş.")} {L.T("Kullandığınız her yerde değiştirin ve bir daha kullanmayın.")}"
        : L.T("Bu parola bilinen sızıntılarda görülmedi (bu, güçlü olduğu anlamına gelmez).");
}

/// <summary>Every failure is reported as such: folding failures into "safe" would turn a
/// server or decoder fault into a security verdict.</summary>
public sealed class PasswordCheckException(string message, Exception? inner = null) : Exception(message, inner);

public sealed class PasswordLeakChecker : IDisposable
{
    static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(20);
    readonly HttpClient _http;

    public PasswordLeakChecker(string appVersion, HttpMessageHandler? handler = null)
    {
        // No redirects, no cookies; decompression off so the size cap is exact.
        HttpMessageHandler h = handler ?? new SocketsHttpHandler
        {
            UseCookies = false,
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.None,
            ConnectTimeout = TimeSpan.FromSeconds(10),
        };
        // The client timeout is disabled because each request gets its own 20-second deadline
        // through a linked token in FetchRangeAsync.
        _http = new(h) { Timeout = Timeout.InfiniteTimeSpan };
        _http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", HttpUpdateService.UserAgent(appVersion, null));
    }

    /// <summary>The password stays a <c>char[]</c>: the caller's buffer is wiped once hashed.</summary>
    public async Task<PasswordCheckResult> CheckAsync(char[] password, CancellationToken ct)
    {
        PwnedPasswordRules.HashParts parts;
        try
        {
            parts = PwnedPasswordRules.Split(password);
        }
        finally
        {
            // Wiping in finally clears the caller's characters even when hashing throws.
            PwnedPasswordRules.Wipe(password);
        }
        // Disposing parts wipes the suffix copy once matching ends, whether it returns or throws.
        using (parts)
        {
            string response = await FetchRangeAsync(parts.Prefix, ct).ConfigureAwait(false);
            long? count = PwnedPasswordRules.CountFor(response, parts.Suffix);
            // A null count means no valid "suffix:count" line was found; it is reported as
            // unreadable rather than read as 0.
            return count is null
                ? throw new PasswordCheckException(L.T("Sunucunun yanıtı okunamadı; sonuç bilinmiyor."))
                : new PasswordCheckResult(count.Value, parts.Prefix);
        }
    }

    async Task<string> FetchRangeAsync(string prefix, CancellationToken ct)
    {
        using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Only cts gets the deadline, so the catch filter below can tell a timeout from the
        // caller's own cancellation, which propagates unchanged.
        cts.CancelAfter(RequestTimeout);
        try
        {
            using HttpRequestMessage request = new(HttpMethod.Get, PwnedPasswordRules.RangeUri(prefix));
            request.Headers.TryAddWithoutValidation(PwnedPasswordRules.PaddingHeader, PwnedPasswordRules.PaddingValue);
            using HttpResponseMessage reply = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
            if (!reply.IsSuccessStatusCode)
            {
                throw new PasswordCheckException(L.T($"Sunucu {(int)reply.StatusCode} yanıtı verdi; sonuç bilinmiyor."));
            }
            // ContentLength can be null, in which case this lifted comparison is false and only
            // the read loop's cap applies.
            if (reply.Content.Headers.ContentLength > PwnedPasswordRules.MaxResponseBytes)
            {
                throw new PasswordCheckException(L.T("Sunucunun yanıtı beklenenden büyük; okunmadı."));
            }
            await using Stream stream = await reply.Content.ReadAsStreamAsync(cts.Token).ConfigureAwait(false);
            using MemoryStream buffer = new();
            byte[] chunk = new byte[16384];
            int read;
            // The size check comes before each write, so the buffer never passes the cap: with
            // 1,040,000 bytes held, a 16,384-byte read would reach 1,056,384, above 1,048,576, and
            // throws.
            while ((read = await stream.ReadAsync(chunk.AsMemory(), cts.Token).ConfigureAwait(false)) > 0)
            {
                // An endless response is cut off at the cap.
                if (buffer.Length + read > PwnedPasswordRules.MaxResponseBytes)
                {
                    throw new PasswordCheckException(L.T("Sunucunun yanıtı beklenenden büyük; okunmadı."));
                }
                buffer.Write(chunk, 0, read);
            }
            // GetBuffer can be longer than the data written, so the length bounds the decode.
            return Encoding.ASCII.GetString(buffer.GetBuffer(), 0, (int)buffer.Length);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only the 20-second deadline reaches here, since the filter excludes cancellation
            // requested by the caller.
            throw new PasswordCheckException(L.T("Sunucu 20 saniyede yanıt vermedi; internet bağlantınızı denetleyin."));
        }
        catch (HttpRequestException e)
        {
            throw new PasswordCheckException(L.T($"Sunucuya bağlanılamadı ({e.GetBaseException().Message})."), e);
        }
    }

    /// <summary>
    /// The one-argument HttpClient constructor owns its handler, so this also disposes a handler
    /// the caller passed in.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
