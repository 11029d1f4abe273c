using System.Net;
using System.Threading;
using Vallevan.Core.Localization;
using System.Net.Http;

namespace Vallevan.Core.Network;

public sealed partial record RouterWebStatus(int? HttpStatus, string? HttpLocation, int? HttpsStatus, string? Skipped = null)
{
    public bool RedirectsToHttps => HttpStatus is >= 300 and < 400 && HttpLocation?.StartsWith("https://", StringComparison.OrdinalIgnoreCase) == true;
    /// <summary>HTTP cevap veriyor ama HTTPS'in aksine — sessiz şifrelenmemiş erişim.</summary>
    public bool HttpOnly => HttpAnswered && !HttpsAnswered && !RedirectsToHttps;
}

/// <summary>
/// Ağ geçidinin web arayüzünü yoklar — HEAD, düşük zaman aşımı. HTTP ve HTTPS birlikte
/// yoklanır; yalnızca yerel ağ adreslerine gidilir.
/// </summary>
public static class RouterProbe
{
    public static async Task<RouterWebStatus> ProbeAsync(HttpClient http, IPAddress gateway, LanProbeOptions options, CancellationToken ct)
    {
        // Non-local targets are never contacted; the result carries only the localized skip
        // reason.
        if (!LanAddresses.IsAllowedTarget(gateway, options.AllowLoopback))
            return new RouterWebStatus(null, null, null, L.T($"{gateway} yerel ağ adresi değil; yoklanmadı."));
        var host = LanAddresses.HostText(gateway);

        // iki yoklama paralel: ikisi de cevap vermezse zaman aşımı bir kez beklenir
        var httpTask = HeadAsync(http, new Uri($"http://{host}:{options.HttpPort}/"), options.Timeout, ct);
        var httpsTask = HeadAsync(http, new Uri($"https://{host}:{options.HttpsPort}/"), options.Timeout, ct);
        // Both tasks are already running here, so the total wait is about one timeout, not two.
        var (httpStatus, httpLocation) = await httpTask.ConfigureAwait(false);
        var (httpsStatus, _) = await httpsTask.ConfigureAwait(false);
        return new RouterWebStatus(httpStatus, httpLocation, httpsStatus);
    }

    /// <summary>
    /// HEAD isteği gönderir; sunucu 405/501 dönerse GET ile yeniden dener. GET cevap
    /// vermezse ilk sonuç döner.
    /// </summary>
    public static async Task<(int? Status, string? Location)> HeadAsync(HttpClient http, Uri uri, TimeSpan timeout, CancellationToken ct)
    {
        // Some devices reject HEAD with 405 or 501, so GET is tried; if GET gets no answer, the
        // HEAD status is kept.
        var (status, location) = await SendAsync(http, HttpMethod.Head, uri, timeout, ct).ConfigureAwait(false);
        if (status is 405 or 501)
        {
            var (getStatus, getLocation) = await SendAsync(http, HttpMethod.Get, uri, timeout, ct).ConfigureAwait(false);
            if (getStatus is not null) return (getStatus, getLocation);
        }
        return (status, location);
    }

    private static async Task<(int? Status, string? Location)> SendAsync(HttpClient http, HttpMethod method, Uri uri, TimeSpan timeout, CancellationToken ct)
    {
        // The linked source makes each attempt time out on its own while still honouring the
        // caller's token.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        try
        {
            using var request = new HttpRequestMessage(method, uri);
            // yalnızca başlıklar okunur; gövde hiç indirilmez
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
            var location = response.Headers.Location;
            var absolute = location is null ? null : location.IsAbsoluteUri ? location : new Uri(uri, location);
            return ((int)response.StatusCode, absolute?.ToString());
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return (null, null); }
        catch (HttpRequestException) { return (null, null); }
    }
}
