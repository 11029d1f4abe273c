/*
 * Reads a UPnP gateway's device description over HTTP, picks the first WANIPConnection or
 * WANPPPConnection service that has a usable control URL, and then reads the port mapping table
 * one index at a time with SOAP POSTs. ReadDescriptionAsync produces the UpnpGateway that
 * ListPortMappingsAsync consumes. Both go through GetTextAsync, which caps the body size and
 * applies a per-request timeout, and every parse goes through LoadXml, which refuses DTDs.
 * Failures come back as localized reason strings, but GetTextAsync does not catch cancellation
 * from the caller's token.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Vallevan.Core.Localization;

namespace Vallevan.Core.Network;

/// <summary>
/// Minimal UPnP IGD (InternetGatewayDevice v1) istemcisi: aygıt tanımını oku, port
/// yönlendirme tablosunu sonuna kadar (SOAP GetGenericPortMappingEntry) oku. Yönlendirme
/// eklenmez ya da silinmez; yalnızca okunur. Yanıtlar DOCTYPE reddedilerek ayrıştırılır;
/// tüm isteklerde zaman aşımı ve boyut sınırı uygulanır.
/// </summary>
public static class UpnpClient
{
    /// <summary>Aygıt tanımı (XML) üst sınırı.</summary>
    private const int MaxDescriptionBytes = 131072;

    /// <summary>SOAP yanıtı üst sınırı.</summary>
    private const int MaxSoapBytes = 32768;

    /// <summary>
    /// Aygıt tanımını okur ve WANIPConnection/WANPPPConnection denetim adresini çıkarır.
    /// Başarısızlıklar gerekçeyle döner.
    /// </summary>
    public static async Task<(UpnpGateway? Gateway, string? Error)> ReadDescriptionAsync(
        HttpClient http, Uri location, LanProbeOptions options, CancellationToken ct)
    {
        // The location is checked before any request is made, so a non-local description URL is
        // never fetched.
        if (!LanAddresses.IsAllowedTarget(location, options.AllowLoopback))
        {
            return (null, L.T("Aygıt tanımının adresi yerel ağda değil; okunmadı."));
        }

        var (xml, error) = await GetTextAsync(http, new HttpRequestMessage(HttpMethod.Get, location), MaxDescriptionBytes, options.Timeout, ct).ConfigureAwait(false);
        if (error != null)
        {
            return (null, error);
        }

        // When GetTextAsync returns no error it always returns text, so xml is non-null here.
        UpnpGateway? gateway = ParseDescription(xml!, location);
        if (gateway == null)
        {
            return (null, L.T("Aygıt tanımı okunamadı."));
        }

        // controlURL yerel ağda ve aygıt tanımıyla aynı konakta olmalı; değilse kullanılmaz.
        if (gateway.ControlUrl is { } control
            && (!LanAddresses.IsAllowedTarget(control, options.AllowLoopback) || control.IdnHost != location.IdnHost))
        {
            gateway = gateway with { ControlUrl = null };
        }

        return (gateway, null);
    }

    /// <summary>
    /// Port yönlendirme tablosunu GetGenericPortMappingEntry ile indeks 0'dan tükenene
    /// kadar okur (SOAP istekleri POST ile); sınıra takılan ya da yarım okunan tablo
    /// görünür bir nedenle döner. Toplam okuma süresi üst sınırı
    /// (LanProbeOptions.Timeout × 5) aşılırsa okunanlar işaretlenerek döner.
    /// </summary>
    public static async Task<PortMappingList> ListPortMappingsAsync(
        HttpClient http, UpnpGateway gateway, LanProbeOptions options, CancellationToken ct)
    {
        Uri? control = gateway.ControlUrl;
        string? serviceType = gateway.ServiceType;
        if (control == null || serviceType == null)
        {
            return new PortMappingList(Array.Empty<PortMapping>(), false, L.T("Modem port yönlendirme hizmeti (WANIPConnection) bildirmiyor."));
        }

        // This method accepts any UpnpGateway, including one not produced by ReadDescriptionAsync,
        // so the control address is checked again here.
        if (!LanAddresses.IsAllowedTarget(control, options.AllowLoopback))
        {
            return new PortMappingList(Array.Empty<PortMapping>(), false, L.T("Denetim adresi yerel ağda değil; okunmadı."));
        }

        var list = new List<PortMapping>();
        // With a Timeout of 2 s, the overall budget is 10 s. It is checked only at the start of
        // each index, so a request started just before the deadline can still run for one more
        // Timeout.
        DateTime deadline = DateTime.UtcNow + options.Timeout * 5d;
        for (int index = 0; index < options.MaxPortMappings; index++)
        {
            if (DateTime.UtcNow > deadline)
            {
                return new PortMappingList(list, false, L.T($"Modem yavaş yanıt veriyor; {(options.Timeout.TotalSeconds * 5d):0} saniyede {list.Count} yönlendirme okunabildi."));
            }

            using var request = new HttpRequestMessage(HttpMethod.Post, control);
            request.Content = new StringContent(BuildGetEntryRequest(serviceType, index), Encoding.UTF8, "text/xml");
            request.Content.Headers.ContentType!.CharSet = "utf-8";
            request.Headers.TryAddWithoutValidation("SOAPAction", $"\"{serviceType}#GetGenericPortMappingEntry\"");

            // 500/Fault gövdesi "boş tablo" değil bir denetim cevabıdır: ErrorCode 713
            // (SpecifiedArrayIndexInvalid) tabloyu bitirir; diğer Fault yarım okuma
            // nedeniyle görünür işaretlenir.
            var (body, error) = await GetTextAsync(http, request, MaxSoapBytes, options.Timeout, ct, acceptErrorStatus: true).ConfigureAwait(false);
            // A transport, status, timeout or size error stops the walk, but the entries read so
            // far are returned with the reason.
            if (error != null)
            {
                return new PortMappingList(list, false, error);
            }

            (PortMapping? entry, int? errorCode, string? errorText) = ParseGetEntryResponse(body!);
            if (entry != null)
            {
                list.Add(entry);
                continue;
            }

            // For `is 402 or 501`, the pattern binds to errorCode, so these two codes end the
            // table only after index 0 has succeeded. For example, 501 at index 3 returns three
            // entries as complete, while 402 at index 0 falls through to the error below.
            if (errorCode == 713 || (index > 0 && errorCode is 402 or 501))
            {
                return new PortMappingList(list, true);
            }

            // A code of 0 (a Fault without UPnPError, or without a numeric errorCode) and a null
            // code (an unparsable body) both give the generic "unreadable" reason.
            return new PortMappingList(list, false, errorCode is > 0
                ? errorText == null ? L.T($"Modem {errorCode} hatasıyla yanıt verdi.") : L.T($"Modem {errorCode} hatasıyla yanıt verdi ({errorText}).")
                : L.T("Yanıt okunamadı."));
        }

        // Every index below MaxPortMappings returned an entry. This is the only return that passes
        // true as the fourth argument, and it carries no reason text.
        return new PortMappingList(list, false, null, true);
    }

    /// <summary>GetGenericPortMappingEntry SOAP gövdesini üretir (tüm değerler metin).</summary>
    public static string BuildGetEntryRequest(string serviceType, int index)
    {
        // The escape keeps quotes, ampersands and angle brackets in the service type from breaking
        // the xmlns attribute.
        string service = SecurityElement.Escape(serviceType);
        string number = index.ToString(CultureInfo.InvariantCulture);
        return
            "<?xml version=\"1.0\"?>\r\n" +
            "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\">" +
            "<s:Body>" +
            $"<u:GetGenericPortMappingEntry xmlns:u=\"{service}\"><NewPortMappingIndex>" + number +
            "</NewPortMappingIndex></u:GetGenericPortMappingEntry>" +
            "</s:Body></s:Envelope>";
    }

    /// <summary>Aygıt tanımından (rootDesc) yönlendirme denetim adresini çıkarır.</summary>
    public static UpnpGateway? ParseDescription(string xml, Uri location)
    {
        XDocument? document = LoadXml(xml);
        XElement? root = document?.Root;
        if (root == null)
        {
            return null;
        }

        XElement? device = Child(root, "device");
        if (device == null)
        {
            return null;
        }

        Uri baseUri = location;
        string? urlBase = Child(root, "URLBase")?.Value.Trim();
        if (!string.IsNullOrEmpty(urlBase) && Uri.TryCreate(urlBase, UriKind.Absolute, out Uri? urlBaseUri))
        {
            baseUri = urlBaseUri;
        }

        // GetGenericPortMappingEntry WANIPConnection / WANPPPConnection üzerinden.
        Uri? controlUrl = null;
        string? serviceType = null;
        // Descendants also reaches services inside embedded devices. They are visited in document
        // order, and the first usable match wins.
        foreach (XElement service in root.Descendants().Where(e => e.Name.LocalName == "service"))
        {
            string? type = Child(service, "serviceType")?.Value.Trim();
            // The match is a case-insensitive substring test, so any service version is accepted.
            if (type == null
                || (!type.Contains(":service:WANIPConnection:", StringComparison.OrdinalIgnoreCase)
                    && !type.Contains(":service:WANPPPConnection:", StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            string? control = Child(service, "controlURL")?.Value.Trim();
            // An absolute controlURL is accepted as-is and may name another host;
            // ReadDescriptionAsync filters that case afterwards.
            if (string.IsNullOrEmpty(control) || !Uri.TryCreate(baseUri, control, out Uri? controlUri))
            {
                continue;
            }

            controlUrl = controlUri;
            serviceType = type;
            break;
        }

        // A description with no matching service still yields a gateway, with a null control URL
        // and service type.
        return new UpnpGateway(Text(device, "friendlyName"), Text(device, "manufacturer"), Text(device, "modelName"), controlUrl, serviceType);
    }

    /// <summary>
    /// GetGenericPortMappingEntry yanıtını okur: bir yönlendirme ya da UPnP hata kodu
    /// (713 indeks sonunda). Ayrıştırılamayan yanıt boş sonuç döner.
    /// </summary>
    public static (PortMapping? Entry, int? ErrorCode, string? ErrorText) ParseGetEntryResponse(string xml)
    {
        XElement? root = LoadXml(xml)?.Root;
        if (root == null)
        {
            return (null, null, null);
        }

        // SOAP Fault: UPnPError içinde errorCode.
        XElement? fault = root.Descendants().FirstOrDefault(e => e.Name.LocalName == "UPnPError");
        // A Fault with no UPnPError, or a UPnPError whose errorCode is not an integer, yields code
        // 0.
        if (fault != null || root.Descendants().Any(e => e.Name.LocalName == "Fault"))
        {
            int? code = int.TryParse(fault == null ? null : Child(fault, "errorCode")?.Value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : (int?)null;
            return (null, code ?? 0, fault != null ? Text(fault, "errorDescription") : null);
        }

        // The response element is matched by the end of its local name, so its namespace is not
        // checked.
        XElement? response = root.Descendants().FirstOrDefault(e => e.Name.LocalName.EndsWith("GetGenericPortMappingEntryResponse", StringComparison.Ordinal));
        if (response == null)
        {
            return (null, null, null);
        }

        // Arguments are looked up among direct children by local name only.
        static string? Arg(XElement element, string name) => element.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim();

        // The external port is the only required field. If it is missing or outside 0..65535, the
        // whole response counts as unparsable.
        if (!int.TryParse(Arg(response, "NewExternalPort"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int external)
            || external is < 0 or > 65535)
        {
            return (null, null, null);
        }

        // A failed parse leaves the internal port or lease at 0. The internal port gets no range
        // check.
        int.TryParse(Arg(response, "NewInternalPort"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int internalPort);
        long.TryParse(Arg(response, "NewLeaseDuration"), NumberStyles.Integer, CultureInfo.InvariantCulture, out long leaseSeconds);

        string? enabledText = Arg(response, "NewEnabled");
        // Only "0", "false" and "False" disable the entry. A missing element or a value such as
        // "FALSE" counts as enabled.
        bool enabled = !(enabledText == "0" || enabledText == "false" || enabledText == "False");

        string? client = Arg(response, "NewInternalClient");
        string? description = Arg(response, "NewPortMappingDescription");
        string? remote = Arg(response, "NewRemoteHost");

        string protocol = (Arg(response, "NewProtocol") ?? "?").ToUpperInvariant();
        // A missing client becomes an empty string, blank description and remote host become null,
        // and a negative lease is clamped to 0.
        return (new PortMapping(protocol, external, client ?? "", internalPort, string.IsNullOrWhiteSpace(description) ? null : description, enabled, string.IsNullOrWhiteSpace(remote) ? null : remote, Math.Max(0L, leaseSeconds)), null, null);
    }

    private static XElement? Child(XElement parent, string localName)
        => parent.Elements().FirstOrDefault(e => e.Name.LocalName == localName);

    /// <summary>
    /// Returns null for a missing element as well as for one that is empty or whitespace only.
    /// </summary>
    private static string? Text(XElement parent, string localName)
    {
        string? value = Child(parent, localName)?.Value.Trim();
        return string.IsNullOrEmpty(value) ? null : value;
    }

    /// <summary>DOCTYPE/DTD reddedilir, dış kaynak çözülmez (varlık genişletme / aşırı büyük girdiye karşı).</summary>
    private static XDocument? LoadXml(string xml)
    {
        try
        {
            // A DOCTYPE, malformed markup or more than 262,144 characters makes the reader throw
            // XmlException, which is turned into null below.
            using var reader = XmlReader.Create(new StringReader(xml), new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = 262_144,
                IgnoreComments = true,
            });
            return XDocument.Load(reader);
        }
        catch (XmlException)
        {
            return null;
        }
    }

    /// <summary>
    /// Metin GET/POST — boyut üst sınırı ve istek zaman aşımıyla.
    /// <paramref name="acceptErrorStatus"/> SOAP Fault (500 + gövde) gerektiğinde.
    /// </summary>
    private static async Task<(string? Text, string? Error)> GetTextAsync(
        HttpClient http, HttpRequestMessage request, int maxBytes, TimeSpan timeout, CancellationToken ct, bool acceptErrorStatus = false)
    {
        // This method takes ownership of the request and disposes it on every path.
        using var requestDispose = request;
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The timeout covers both the headers and the body read, and it is linked to the caller's
        // token.
        timeoutCts.CancelAfter(timeout);
        try
        {
            using HttpResponseMessage response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeoutCts.Token).ConfigureAwait(false);
            // A 500 response gets through only when acceptErrorStatus is set, so a SOAP Fault body
            // can be parsed. Every other non-success status becomes a reason string.
            if (!response.IsSuccessStatusCode && !(acceptErrorStatus && response.StatusCode == System.Net.HttpStatusCode.InternalServerError))
            {
                return (null, L.T($"Modem {(int)response.StatusCode} yanıtı verdi."));
            }

            long? length = response.Content.Headers.ContentLength;
            // A declared Content-Length over the cap is rejected before any body is read. When no
            // length is declared, the loop below enforces the cap.
            if (length > maxBytes)
            {
                return (null, L.T("Yanıt beklenenden büyük; okunmadı."));
            }

            await using Stream bodyStream = await response.Content.ReadAsStreamAsync(timeoutCts.Token).ConfigureAwait(false);
            // The extra byte detects overflow. With maxBytes 32768, a body of exactly 32768 bytes
            // ends on a zero-byte read and is accepted, while a 32769th byte makes total exceed
            // the cap and is rejected.
            byte[] buffer = new byte[maxBytes + 1];
            int total = 0;
            while (total <= maxBytes)
            {
                int read = await bodyStream.ReadAsync(buffer.AsMemory(total, buffer.Length - total), timeoutCts.Token).ConfigureAwait(false);
                if (read <= 0)
                {
                    break;
                }

                total += read;
            }

            if (total > maxBytes)
            {
                return (null, L.T("Yanıt beklenenden büyük; okunmadı."));
            }

            // The body is decoded as UTF-8 whatever charset the response declares.
            return (Encoding.UTF8.GetString(buffer, 0, total), null);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The filter separates the internal timeout from cancellation by the caller, which
            // propagates to the caller.
            return (null, L.T($"Modem {timeout.TotalSeconds:0} saniyede yanıt vermedi."));
        }
        catch (HttpRequestException error)
        {
            return (null, L.T($"Modeme bağlanılamadı ({error.Message})."));
        }
    }
}
