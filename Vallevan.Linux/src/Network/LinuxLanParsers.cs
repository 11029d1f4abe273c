using System.Globalization;
using System.Net;
using Vallevan.Core.Network;
using Vallevan.Linux.Native;

namespace Vallevan.Linux.Network;

/// <summary>
/// Pure parsers behind <see cref="LinuxLanEnvironment"/>: nmcli terse output, <c>ip route</c>
/// lines, /proc socket links and /etc/passwd. Every parser takes text and never throws on
/// malformed input; what it cannot read it leaves out.
/// </summary>
public static class LinuxLanParsers
{
    /// <summary>One <c>default</c> line of <c>ip -4 route show default</c>.</summary>
    public sealed record DefaultRoute(IPAddress? Via, string Device, IPAddress? Source, int Metric);

    /// <summary>
    /// The connected network from <c>nmcli -t -f ACTIVE,SSID,SECURITY,WPA-FLAGS,RSN-FLAGS dev
    /// wifi list</c>; null when no line is marked active.
    /// </summary>
    public static WifiLink? ParseActiveWifi(string output)
    {
        foreach (var raw in output.Split('\n'))
        {
            var f = Nmcli.SplitTerse(raw.TrimEnd('\r'));
            if (f.Count < 3 || f[0] != "yes") continue;
            string security = f[2].Trim();
            string flags = string.Join(' ', f.Skip(3)).ToLowerInvariant();
            var tokens = security.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            bool Has(string t) => tokens.Contains(t, StringComparer.OrdinalIgnoreCase);

            // A transition network (WPA2 + WPA3) still admits WPA2 clients, so it is rated WPA2.
            WifiSecurity kind = security is "" or "--" ? WifiSecurity.Open
                : Has("802.1X") ? WifiSecurity.Enterprise
                : Has("WEP") ? WifiSecurity.Wep
                : Has("OWE") && tokens.Length == 1 ? WifiSecurity.Owe
                : Has("WPA2") ? WifiSecurity.Wpa2
                : Has("WPA3") ? WifiSecurity.Wpa3
                : Has("WPA1") || Has("WPA") ? WifiSecurity.Wpa1
                : WifiSecurity.Unknown;
            bool tkipOnly = flags.Contains("pair_tkip", StringComparison.Ordinal)
                            && !flags.Contains("pair_ccmp", StringComparison.Ordinal);
            return new WifiLink(f[1], kind, security is "" or "--" ? "open" : security, tkipOnly,
                AlsoAcceptsWpa1: kind == WifiSecurity.Wpa2 && Has("WPA1"));
        }
        return null;
    }

    /// <summary><c>nmcli -t -f TYPE,DEVICE connection show --active</c> as (type, device) pairs.</summary>
    public static IReadOnlyList<(string type, string device)> ParseActiveConnections(string output) =>
        output.Split('\n', StringSplitOptions.RemoveEmptyEntries)
              .Select(l => Nmcli.SplitTerse(l.TrimEnd('\r')))
              .Where(f => f.Count >= 2 && f[0].Length > 0)
              .Select(f => (f[0], f[1]))
              .ToList();

    public static bool IsVpnConnectionType(string type) =>
        type is "vpn" or "wireguard" or "tun" or "ip-tunnel";

    private static readonly string[] VpnPrefixes =
        ["tun", "tap", "wg", "ppp", "tailscale", "nordlynx", "proton", "ipsec", "vti", "zt", "cscotun", "utun"];

    /// <summary>Interface names tunnel software creates (tun0, wg0, tailscale0, …).</summary>
    public static bool IsVpnInterfaceName(string name) =>
        VpnPrefixes.Any(p => name.StartsWith(p, StringComparison.Ordinal));

    /// <summary>Every <c>default …</c> line of <c>ip -4 route show default</c>.</summary>
    public static IReadOnlyList<DefaultRoute> ParseDefaultRoutes(string output)
    {
        var routes = new List<DefaultRoute>();
        foreach (var line in output.Split('\n'))
        {
            var w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0 || w[0] != "default") continue;
            string? Value(string key)
            {
                int i = Array.IndexOf(w, key);
                return i >= 0 && i + 1 < w.Length ? w[i + 1] : null;
            }
            if (Value("dev") is not { } dev) continue;
            IPAddress? via = IPAddress.TryParse(Value("via"), out var v) ? v : null;
            IPAddress? src = IPAddress.TryParse(Value("src"), out var s) ? s : null;
            int metric = int.TryParse(Value("metric"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var m) ? m : 0;
            routes.Add(new DefaultRoute(via, dev, src, metric));
        }
        return routes;
    }

    /// <summary>
    /// The physical way out: the lowest-metric default route with a gateway that does not run
    /// through a tunnel. Null when every default route is a tunnel's.
    /// </summary>
    public static DefaultRoute? SelectGateway(IReadOnlyList<DefaultRoute> routes, IReadOnlySet<string> vpnDevices) =>
        routes.Where(r => r.Via is not null && !vpnDevices.Contains(r.Device) && !IsVpnInterfaceName(r.Device))
              .OrderBy(r => r.Metric)
              .FirstOrDefault();

    /// <summary><c>socket:[12345]</c> (an fd link target) → 12345.</summary>
    public static long? SocketInode(string? linkTarget) =>
        linkTarget is { Length: > 9 } t && t.StartsWith("socket:[", StringComparison.Ordinal) && t.EndsWith(']')
        && long.TryParse(t.AsSpan(8, t.Length - 9), NumberStyles.None, CultureInfo.InvariantCulture, out var inode)
            ? inode : null;

    /// <summary>uid → user name from /etc/passwd text; the first line of a uid wins.</summary>
    public static IReadOnlyDictionary<int, string> ParsePasswd(string text)
    {
        var users = new Dictionary<int, string>();
        foreach (var line in text.Split('\n'))
        {
            var f = line.Split(':');
            if (f.Length >= 3 && f[0].Length > 0
                && int.TryParse(f[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var uid))
                users.TryAdd(uid, f[0]);
        }
        return users;
    }

    /// <summary>
    /// Listening TCP sockets (state 0A) and unconnected bound UDP sockets (state 07, no peer),
    /// with the owning process where its fd could be read and the owning user otherwise.
    /// </summary>
    public static IReadOnlyList<ListeningService> Listeners(
        IEnumerable<SocketEntry> entries,
        IReadOnlyDictionary<long, (int pid, string name)> inodeToProcess,
        IReadOnlyDictionary<int, string> users)
    {
        var result = new List<ListeningService>();
        foreach (var e in entries)
        {
            bool listening = e.Protocol == "tcp" ? e.State == "0A" : e.State == "07" && e.RemotePort == 0;
            if (!listening || e.Port == 0) continue;
            (int pid, string name)? process = inodeToProcess.TryGetValue(e.Inode, out var p) ? p : null;
            string? owner = e.Uid < 0 ? null : users.TryGetValue(e.Uid, out var u) ? u : e.Uid.ToString(CultureInfo.InvariantCulture);
            result.Add(new ListeningService(e.Protocol, e.Address, e.Port, process?.name, process?.pid, owner));
        }
        return result;
    }
}
