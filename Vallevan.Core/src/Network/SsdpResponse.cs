/*
 * Turns an SSDP reply into its ST, USN, LOCATION and SERVER headers, flags Internet gateway
 * devices, and exposes the location only when it points back at the replying address.
 */
using System.Net;
using System.Net.Sockets;

namespace Vallevan.Core.Network;

public sealed record SsdpResponse(IPAddress From, string? St, string? Usn, string? Location, string? Server)
{
    public bool IsInternetGateway =>
        St?.Contains(":device:InternetGatewayDevice:", StringComparison.OrdinalIgnoreCase) == true
        || Usn?.Contains(":device:InternetGatewayDevice:", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// Location'ı yalnızca güvenli olduğunda döndürür: mutlak bir http adresi olmalı, izin verilen
    /// bir yerel ağ hedefini göstermeli ve cevabı gönderen adresle aynı IP'yi taşımalıdır.
    /// Aksi halde null döner.
    /// </summary>
    public Uri? SafeLocation(bool allowLoopback = false)
    {
        if (Location is null || !Uri.TryCreate(Location.Trim(), UriKind.Absolute, out var uri)) return null;
        if (uri.Scheme != Uri.UriSchemeHttp || !LanAddresses.IsAllowedTarget(uri, allowLoopback)) return null;
        // Brackets are trimmed so an IPv6 literal can parse; a DNS name fails TryParse and yields
        // null.
        if (!IPAddress.TryParse(uri.IdnHost.Trim('[', ']'), out var host) || !LanAddresses.SameAddress(host, From)) return null;
        return uri;
    }

    public static SsdpResponse? Parse(string text, IPAddress from)
    {
        var lines = text.Replace("\r\n", "\n").Split('\n');
        // Only a response status line is accepted, so incoming requests such as NOTIFY return
        // null.
        if (lines.Length == 0 || !lines[0].StartsWith("HTTP/1.", StringComparison.OrdinalIgnoreCase)) return null;
        // At most three parts keep a multi-word reason phrase whole; the code must be exactly
        // "200".
        var parts = lines[0].Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2 || parts[1] != "200") return null;
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines.Skip(1))
        {
            // A blank line ends the headers; any body is ignored.
            if (line.Length == 0) break;
            int colon = line.IndexOf(':');
            // Splitting at the first colon keeps URL values intact; TryAdd keeps a repeated
            // header's first value.
            if (colon > 0) dict.TryAdd(line[..colon].Trim(), line[(colon + 1)..].Trim());
        }
        return new SsdpResponse(from, dict.GetValueOrDefault("ST"), dict.GetValueOrDefault("USN"), dict.GetValueOrDefault("LOCATION"), dict.GetValueOrDefault("SERVER"));
    }
}
