using System.Net;
using Vallevan.Core.Localization;

namespace Vallevan.Core.Network;

/// <summary>A public DNS service the test compares and the user can switch to; Note is the untranslated text.</summary>
public sealed record DnsProvider(string Id, string Name, IReadOnlyList<string> Servers, DnsFilter Filter, string Note)
{
    /// <summary>The provider's servers with <paramref name="address"/> moved to the front (unchanged when it is not one of them).</summary>
    public IReadOnlyList<string> ServersStartingWith(string address) =>
        Servers.Contains(address) ? [address, .. Servers.Where(s => s != address)] : Servers;
}

/// <summary>The catalogue of public resolvers and the address rules around it.</summary>
public static class DnsProviders
{
    public static IReadOnlyList<DnsProvider> All { get; } =
    [
        new("cloudflare", "Cloudflare", ["1.1.1.1", "1.0.0.1"], DnsFilter.None, L.N("Filtresiz")),
        new("google", "Google", ["8.8.8.8", "8.8.4.4"], DnsFilter.None, L.N("Filtresiz")),
        new("quad9", "Quad9", ["9.9.9.9", "149.112.112.112"], DnsFilter.Malware, L.N("Zararlı alan adlarını engeller")),
        new("adguard", "AdGuard", ["94.140.14.14", "94.140.15.15"], DnsFilter.Ads, L.N("Reklam ve izleyicileri engeller")),
        new("cloudflare-aile", "Cloudflare (aile)", ["1.1.1.3", "1.0.0.3"], DnsFilter.Family, L.N("Zararlı ve yetişkin içerikli siteleri engeller")),
    ];

    public static DnsProvider? Find(string id) =>
        All.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A provider id gives its servers and name; a single address gives itself (under the provider's
    /// name when it belongs to one). False for anything else.
    /// </summary>
    public static bool TryResolve(string use, out IReadOnlyList<string>? resolvers, out string name)
    {
        if (Find(use.Trim()) is { } provider)
        {
            (resolvers, name) = (provider.Servers, provider.Name);
            return true;
        }
        if (ParseServer(use) is { } ip)
        {
            string text = ip.ToString();
            var owner = All.FirstOrDefault(p => p.Servers.Contains(text));
            (resolvers, name) = owner is null ? ([text], text) : (owner.ServersStartingWith(text), owner.Name);
            return true;
        }
        (resolvers, name) = (null, "");
        return false;
    }

    /// <summary>A resolver address as written in a config (IPv4 or IPv6, optional zone); null for anything else.</summary>
    public static IPAddress? ParseServer(string? text)
    {
        if (string.IsNullOrWhiteSpace(text) || !IPAddress.TryParse(text.Trim(), out var ip)) return null;
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        bool unusable = ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any) || ip.Equals(IPAddress.Broadcast)
                        || ip.IsIPv6Multicast
                        || (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && ip.GetAddressBytes()[0] >= 224);
        return unusable ? null : ip;
    }

    /// <summary>A resolver on this machine (a stub or cache such as systemd-resolved or dnsmasq).</summary>
    public static bool IsLocal(IPAddress ip) => LanAddresses.IsLoopback(ip);
}
