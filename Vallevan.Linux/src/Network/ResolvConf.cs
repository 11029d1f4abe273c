/*
 * Parses text from Linux DNS tools into typed values: nameserver lines from resolv.conf,
 * resolvectl status blocks, and nmcli terse output. It also builds nmcli argument lists.
 * ParseStatus yields ResolvectlLink records, which CurrentServers orders and merges into unique
 * DnsCurrentServer entries. On the NetworkManager side, ParseActiveConnections and
 * ParseConnectionDns both split lines with SplitTerse, and IsCandidate combines their results. No
 * method here runs a process or reads a file; callers pass the text in.
 */
using System.Net;
using System.Text.RegularExpressions;
using Vallevan.Core.Network;

namespace Vallevan.Linux.Network;

public static class ResolvConf
{
    public const string Path = "/etc/resolv.conf";

    public static IReadOnlyList<IPAddress> ParseNameservers(string text)
    {
        var outList = new List<IPAddress>();
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == '#' || line[0] == ';') continue;
            // A null separator splits on any whitespace, so tab-separated lines parse too.
            var parts = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2 && parts[0] == "nameserver")
            {
                var ip = DnsProviders.ParseServer(parts[1]);
                if (ip is not null && !outList.Contains(ip)) outList.Add(ip);
            }
        }
        return outList;
    }
}

public sealed record ResolvectlLink(
    int Index, string Name,
    IPAddress? CurrentServer, IReadOnlyList<IPAddress> Servers,
    bool? DefaultRoute);

public static partial class Resolvectl
{
    [GeneratedRegex(@"^Link\s+(\d+)\s+\((.+)\)\s*$")]
    private static partial Regex LinkHeader();
    [GeneratedRegex(@"^\s*([A-Za-z][A-Za-z .\-]*?):(?:\s+(.*))?$")]
    private static partial Regex KeyValue();

    /// <summary>
    /// Works line by line as a state machine. A "Global" header at column zero, or a "Link N
    /// (name)" header, closes the previous block and resets every per-block value. Global is stored
    /// with index 0. Lines before the first header are ignored.
    /// </summary>
    public static IReadOnlyList<ResolvectlLink> ParseStatus(string text)
    {
        var links = new List<ResolvectlLink>();
        int? index = null;
        string name = "";
        IPAddress? current = null;
        var servers = new List<IPAddress>();
        bool? defaultRoute = null;
        // Holds the last key seen, so an indented line without a key, such as a further server
        // address, is applied to that same field.
        string? field = null;

        // Emits a record only once a header has set index. A fresh servers list is created at each
        // header, so no two records share one list.
        void Flush()
        {
            if (index is int i)
                links.Add(new ResolvectlLink(i, name, current, servers, defaultRoute));
        }

        foreach (var raw in text.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            if (line.Trim().Length == 0) continue;

            if (line.Trim() == "Global" && !char.IsWhiteSpace(line[0]))
            {
                Flush();
                index = 0; current = null; servers = new(); defaultRoute = null; field = null;
                name = "Global";
                continue;
            }
            var link = LinkHeader().Match(line);
            if (link.Success)
            {
                Flush();
                index = int.Parse(link.Groups[1].Value);
                name = link.Groups[2].Value;
                current = null; servers = new(); defaultRoute = null; field = null;
                continue;
            }
            if (index is null) continue;

            string value;
            // The key must start with a letter and may contain only letters, spaces, dots and
            // hyphens before the first colon. A key with nothing after it gives an empty value.
            var kv = KeyValue().Match(line);
            if (kv.Success) { field = kv.Groups[1].Value.Trim(); value = kv.Groups[2].Value.Trim(); }
            else value = line.Trim();

            switch (field)
            {
                case "Current DNS Server":
                    // The ??= keeps the first current server that parses.
                    current ??= DnsProviders.ParseServer(value);
                    break;
                case "DNS Servers":
                    foreach (var tok in value.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                        if (DnsProviders.ParseServer(tok) is { } ip && !servers.Contains(ip)) servers.Add(ip);
                    break;
                case "Default Route":
                case "DefaultRoute setting":
                    // An explicit setting overwrites the value, while the Protocols flags below
                    // only fill an unset value. The explicit line therefore wins whichever comes
                    // first.
                    defaultRoute = value.Equals("yes", StringComparison.OrdinalIgnoreCase);
                    break;
                case "Protocols":
                    if (value.Contains("+DefaultRoute")) defaultRoute ??= true;
                    else if (value.Contains("-DefaultRoute")) defaultRoute ??= false;
                    break;
            }
        }
        Flush();
        return links;
    }

    /// <summary>
    /// Drops links whose DefaultRoute is false but keeps unknown (null) ones, and puts the global
    /// block last. Within a link, the current server moves to the front only if it is also in
    /// Servers. Each address is kept with its first label. Example: link 2 has [A,B] with current
    /// B, and global has [B,C]; the result is B and A labelled with link 2's name, then C labelled
    /// as global.
    /// </summary>
    public static IReadOnlyList<DnsCurrentServer> CurrentServers(IReadOnlyList<ResolvectlLink> links)
    {
        var result = new List<DnsCurrentServer>();
        var ordered = links.Where(l => l.Index != 0 && l.DefaultRoute != false)
                           .Concat(links.Where(l => l.Index == 0)); // global last
        foreach (var link in ordered)
        {
            var servers = link.Servers;
            if (link.CurrentServer is { } current && servers.Contains(current))
                servers = new[] { current }.Concat(servers.Where(s => !s.Equals(current))).ToList();
            foreach (var server in servers)
                if (!result.Any(x => x.Address.Equals(server)))
                    result.Add(new DnsCurrentServer(server,
                        link.Index == 0 ? Vallevan.Core.Localization.L.C("dns", "genel") : link.Name));
        }
        return result;
    }
}

public sealed record NmActiveConnection(string Name, string Uuid, string Type, string Device, string State);

public sealed record NmConnectionDns(
    IReadOnlyList<string> ConfiguredDns, bool IgnoreAutoDns,
    string? Gateway, IReadOnlyList<string> EffectiveDns);

public static class Nmcli
{
    /// <summary>
    /// Matched case-insensitively against the connection type in IsCandidate.
    /// </summary>
    public static readonly IReadOnlySet<string> ExcludedTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    { "loopback", "tun", "wireguard", "vpn", "dummy", "ip-tunnel", "veth", "wifi-p2p", "macsec" };

    /// <summary>Split line on unescaped colons (machine-readable field separator).</summary>
    public static IReadOnlyList<string> SplitTerse(string line)
    {
        // A backslash adds the next character literally, so "\:" stays inside a field. A backslash
        // at the very end is kept as-is. "a:" gives ["a",""], and an empty line gives one empty
        // field.
        var fields = new List<string>();
        var current = new System.Text.StringBuilder();
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (c == '\\' && i + 1 < line.Length) { current.Append(line[++i]); continue; }
            if (c == ':') { fields.Add(current.ToString()); current.Clear(); continue; }
            current.Append(c);
        }
        fields.Add(current.ToString());
        return fields;
    }

    public static bool ParseRunning(string output) => output.Trim().Equals("running", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Fields are name, uuid, type, device and an optional state, which is "" when absent. Lines
    /// with fewer than four fields are dropped.
    /// </summary>
    public static IReadOnlyList<NmActiveConnection> ParseActiveConnections(string output)
    {
        var list = new List<NmActiveConnection>();
        foreach (var raw in output.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0))
        {
            var f = SplitTerse(raw);
            if (f.Count >= 4) list.Add(new NmActiveConnection(f[0], f[1], f[2], f[3], f.Count > 4 ? f[4] : ""));
        }
        return list;
    }

    /// <summary>
    /// The first field is the key. The other fields are joined back with ':' so a value split at
    /// colons is restored. "--" placeholders are dropped, and duplicates are kept.
    /// </summary>
    public static NmConnectionDns ParseConnectionDns(string output)
    {
        var configured = new List<string>();
        var effective = new List<string>();
        bool ignoreAuto = false;
        string? gateway = null;
        foreach (var raw in output.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0))
        {
            var f = SplitTerse(raw);
            if (f.Count < 2) continue;
            string key = f[0], val = string.Join(":", f.Skip(1)).Trim();
            switch (key)
            {
                case "ipv4.dns":
                    configured.AddRange(val.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Where(v => v != "--"));
                    break;
                case "ipv4.ignore-auto-dns":
                    ignoreAuto = val.Equals("yes", StringComparison.OrdinalIgnoreCase);
                    break;
                case "IP4.GATEWAY":
                    gateway = val.Length == 0 || val == "--" ? null : val;
                    break;
                default:
                    // Catches every key that begins with IP4.DNS, not only one exact name.
                    if (key.StartsWith("IP4.DNS", StringComparison.Ordinal))
                        effective.AddRange(val.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Where(v => v != "--"));
                    break;
            }
        }
        return new NmConnectionDns(configured, ignoreAuto, gateway, effective);
    }

    /// <summary>
    /// An empty state counts as active. A connection with no gateway is never a candidate.
    /// </summary>
    public static bool IsCandidate(NmActiveConnection c, NmConnectionDns dns) =>
        !ExcludedTypes.Contains(c.Type) && c.Device.Length > 0 &&
        (c.State.Length == 0 || c.State.Equals("activated", StringComparison.OrdinalIgnoreCase)) &&
        dns.Gateway is not null;

    /// <summary>
    /// All servers are joined by spaces into a single argument after "ipv4.dns".
    /// </summary>
    public static IReadOnlyList<string> ModifyArgs(DnsConnectionSetting setting) =>
        new[] { "connection", "modify", setting.Id, "ipv4.dns", string.Join(' ', setting.Servers),
                "ipv4.ignore-auto-dns", setting.IgnoreAutoDns ? "yes" : "no" };

    public static IReadOnlyList<string> ReapplyArgs(string device) => new[] { "device", "reapply", device };
    public static IReadOnlyList<string> UpArgs(string uuid) => new[] { "connection", "up", uuid };
}
