namespace Vallevan.Core.Downloads;

/// <summary>
/// HTTP yoklama sonucu — tek GET "Range: bytes=0-0" yanıtından türetilir.
/// 206 → <c>TotalBytes</c> Content-Range toplamı, <c>AcceptsRanges</c>: Content-Range çözüldüyse;
/// 200 → aralık desteklenmiyor, yanıt <see cref="OpenResponse"/> olarak devredilir;
/// 416 → Content-Range toplamı 0 ise boş kaynak, değilse hata.
/// <see cref="OpenResponse"/> sahipsizken <see cref="Dispose"/> ile bırakılır.
/// </summary>
public sealed class ProbeResult : IDisposable
{
    public required Uri FinalUrl { get; init; }
    public System.Net.HttpStatusCode Status { get; init; }
    public long? TotalBytes { get; init; }
    public bool AcceptsRanges { get; init; }
    public string? ETag { get; init; }
    public string? LastModified { get; init; }
    public string? ContentDisposition { get; init; }
    public string? ContentType { get; init; }

    /// <summary>Güçlü validatör (W/ tanıtıcısı YOK).</summary>
    public bool StrongETag => ETag is not null && !ETag.StartsWith("W/", StringComparison.Ordinal);

    /// <summary>200 yolunda açık akış yanıtı — motor bunu doldurup parça olarak kullanabilir.</summary>
    public HttpResponseMessage? OpenResponse { get; set; }

    /// <summary>
    /// Disposes only a response nobody has taken; a consumer that took OpenResponse and set it to
    /// null keeps its own copy alive.
    /// </summary>
    public void Dispose() => OpenResponse?.Dispose();

    /// <summary>Kaynağı yoklar: tek küçük aralık isteği.</summary>
    public static async Task<ProbeResult> RunAsync(
        HttpClient client, RequestContext ctx, CancellationToken ct)
    {
        // A one-byte range request: a server that honours ranges answers 206 with the total size
        // in Content-Range, without sending the body.
        var (resp, final) = await DownloadHttp.SendAsync(
            client, ctx, ctx.FinalUrl ?? ctx.Url,
            r => r.Headers.TryAddWithoutValidation("Range", "bytes=0-0"),
            ct).ConfigureAwait(false);
        try
        {
            var status = resp.StatusCode;
            var etag = DownloadHttp.Header(resp, "ETag");
            var lastMod = DownloadHttp.Header(resp, "Last-Modified");
            var cd = DownloadFileNames.FixMojibake(DownloadHttp.Header(resp, "Content-Disposition"));
            var contentType = resp.Content.Headers.ContentType?.ToString();

            if (status == System.Net.HttpStatusCode.PartialContent)
            {
                var cr = DownloadHttp.ParseContentRange(DownloadHttp.Header(resp, "Content-Range"));
                // The response is released here because the 206 result never exposes it; only the
                // 200 path hands it on.
                resp.Dispose();
                return new ProbeResult
                {
                    FinalUrl = final, Status = status,
                    // Content-Range çözülemezse toplam bilinmez — null
                    TotalBytes = cr?.Total,
                    AcceptsRanges = cr is not null,
                    ETag = etag, LastModified = lastMod,
                    ContentDisposition = cd, ContentType = contentType,
                };
            }
            if (status == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable)
            {
                var cr = DownloadHttp.ParseContentRange(DownloadHttp.Header(resp, "Content-Range"));
                resp.Dispose();
                var total = cr?.Total;
                if (total == 0) // "bytes */0" — gerçekten boş kaynak
                    return new ProbeResult
                    {
                        FinalUrl = final, Status = status, TotalBytes = 0, AcceptsRanges = true,
                        ETag = etag, LastModified = lastMod, ContentDisposition = cd, ContentType = contentType,
                    };
                throw new DownloadException(Localization.L.T(
                    "Sunucu istenen aralığı veremedi (416)."));
            }
            // On 200 the body is the whole file; the response is handed over unread so the caller
            // can keep streaming it instead of asking again. From here, the result's Dispose owns
            // releasing it.
            if (status == System.Net.HttpStatusCode.OK)
            {
                // 200 geldi = aralık desteklenmiyor: gövde açılmaz, yanıt
                // OpenResponse olarak çağırana devredilir.
                return new ProbeResult
                {
                    FinalUrl = final, Status = status,
                    TotalBytes = resp.Content.Headers.ContentLength, // indirilen = tam dosya
                    AcceptsRanges = false,
                    ETag = etag, LastModified = lastMod,
                    ContentDisposition = cd, ContentType = contentType,
                    OpenResponse = resp,
                };
            }
            // Any other status is converted to an exception before the response is released, so
            // Classify can still read it.
            var ex = DownloadHttp.Classify(resp);
            resp.Dispose();
            throw ex;
        }
        catch
        {
            // Any failure, including the 416 and Classify throws, releases the response once more;
            // a second Dispose of the same response is harmless.
            resp.Dispose();
            throw;
        }
    }
}
