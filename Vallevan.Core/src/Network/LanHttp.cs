using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Net.Http.Headers;
using System.Net.Security;

namespace Vallevan.Core.Network;

/// <summary>
/// Yerel ağ yoklamaları için HTTP istemcisi oluşturur. Proxy, çerezler, kimlik bilgileri ve
/// otomatik yönlendirme kapalıdır; ev yönlendiricileri kendi imzaladıkları sertifikayla
/// konuştuğu için sertifika doğrulaması yapılmaz.
/// </summary>
public static class LanHttp
{
    /// <summary>
    /// Builds a client whose handler ignores proxies, cookies, redirects and certificate errors, so
    /// a 3xx surfaces as its status and Location.
    /// </summary>
    [SuppressMessage("Major Code Smell", "S4830:Server certificates should be verified during SSL/TLS connections",
        Justification = "Kasıtlı: ev yönlendiricileri/cihazları kendi imzaladıkları sertifikayla konuşur.")]
    public static HttpClient CreateClient(LanProbeOptions options, HttpMessageHandler? handler = null) => new(
        handler ?? new SocketsHttpHandler
        {
            UseProxy = false,       // ortam proxy'si yerel ağ trafiğini yakalamasın
            UseCookies = false,     // yönlendirici çerezleri bu testin parçası değil
            AllowAutoRedirect = false,
            Credentials = null,
            PreAuthenticate = false,
            AutomaticDecompression = DecompressionMethods.None,
            ConnectTimeout = options.Timeout,
            PooledConnectionLifetime = TimeSpan.FromSeconds(30),
            SslOptions = { RemoteCertificateValidationCallback = static (_, _, _, _) => true },
        })
        {
            // zaman aşımı her istekte ayrı uygulanır
            Timeout = Timeout.InfiniteTimeSpan,
            DefaultRequestHeaders = { UserAgent = { new ProductInfoHeaderValue("Vallevan", null) } },
        };
}
