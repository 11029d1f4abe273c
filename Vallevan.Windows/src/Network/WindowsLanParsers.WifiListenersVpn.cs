/*
 * Turns raw Windows command output into network models: netsh wlan interface text becomes a Wi-Fi
 * link with a security level, the JSON from ListenersScript becomes non-loopback listening
 * services, and adapter lists become a VPN status or a chosen LAN adapter. The netsh path splits
 * the text into key/value blocks, finds authentication and cipher by localized key prefixes or by
 * the shape of the value, and grades them with Classify. VPN detection and LAN selection both use
 * IsVpnAdapter, so a VPN adapter is never chosen as the LAN adapter. Apart from read-only word
 * tables, nothing is shared between calls.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using Vallevan.Core.Localization;
using Vallevan.Core.Network;
using Vallevan.Windows.Parsing;

namespace Vallevan.Windows.Network;

/// <summary>
/// Windows adapter/Wi-Fi/listener/VPN parsing — pure string→model.
/// </summary>
public static class WindowsLanParsers
{
    /// <summary>
    /// Builds a pid-to-process-name table first, then gathers TCP listeners and every UDP endpoint
    /// into one list; @($r) with -InputObject keeps the output a JSON array even when it has zero
    /// or one entry.
    /// </summary>
    public const string ListenersScript =
        "$n=@{}; Get-Process -ErrorAction SilentlyContinue | ForEach-Object { $n[[int]$_.Id]=$_.ProcessName }; "
        + "$r=[System.Collections.Generic.List[object]]::new(); "
        + "Get-NetTCPConnection -State Listen -ErrorAction SilentlyContinue | ForEach-Object { $r.Add([pscustomobject]@{Protocol='tcp';LocalAddress=$_.LocalAddress;LocalPort=$_.LocalPort;OwningProcess=$_.OwningProcess;ProcessName=$n[[int]$_.OwningProcess]}) }; "
        + "Get-NetUDPEndpoint -ErrorAction SilentlyContinue | ForEach-Object { $r.Add([pscustomobject]@{Protocol='udp';LocalAddress=$_.LocalAddress;LocalPort=$_.LocalPort;OwningProcess=$_.OwningProcess;ProcessName=$n[[int]$_.OwningProcess]}) }; "
        + "ConvertTo-Json -InputObject @($r) -Compress";

    // MARK: - netsh wlan show interfaces

    /// <summary>
    /// Çıktı farklı locale'lerde gelebilir — anahtar kelime/değer setleri birkaç dilden de eşlenir.
    /// </summary>
    public static NetshWifi ParseNetshInterfaces(string output)
    {
        // Only the first block with an SSID or an authentication value becomes the result, so any
        // later interface is ignored.
        foreach (var block in Blocks(output))
        {
            var ssid = Find(block, k => k.Equals("SSID", StringComparison.OrdinalIgnoreCase));
            // If no key matched, every value in the block is checked for a known security term; a
            // block with misaligned keys but a value "WPA2-Personal" still yields it.
            var authentication = Find(block, IsAuthenticationKey)
                ?? block.Select(kv => kv.Value).FirstOrDefault(LooksLikeAuthentication);
            if (ssid is null && authentication is null) continue;

            // Uses the same fallback as authentication: the key first, then a cipher-shaped value
            // such as "CCMP".
            var cipher = Find(block, IsCipherKey)
                ?? block.Select(kv => kv.Value).FirstOrDefault(LooksLikeCipher);

            // Missing values are passed as empty strings so Classify always gets non-null input.
            var (level, isTkip) = Classify(authentication ?? "", cipher ?? "");
            // Authentication "WPA2-Personal" and cipher "CCMP" give "WPA2-Personal · CCMP"; if
            // both are blank, the detail becomes "?".
            var detail = string.Join(" · ",
                new[] { authentication, cipher }.Where(s => !string.IsNullOrWhiteSpace(s)));
            return new NetshWifi(
                new WifiLink(
                    string.IsNullOrWhiteSpace(ssid) ? null : ssid,
                    level,
                    detail.Length > 0 ? detail : "?",
                    isTkip,
                    false),
                null);
        }

        // When no block qualifies, text mentioning location is taken as Windows withholding Wi-Fi
        // security data, and an informational message is returned with no link.
        if (output.Contains("location", StringComparison.OrdinalIgnoreCase)
            || output.Contains("konum", StringComparison.OrdinalIgnoreCase))
        {
            return new NetshWifi(null,
                L.T("Windows, Wi-Fi güvenlik bilgisini konum izni kapalıyken vermiyor (Ayarlar › Gizlilik ve güvenlik › Konum). Vallevan konumu okumaz; izni açmanız gerekmez, bu satır yalnızca bilgi."));
        }
        return new NetshWifi(null, null);
    }

    /// <summary>
    /// Groups the indented "key : value" lines into one list per interface, in output order.
    /// </summary>
    private static List<List<KeyValuePair<string, string>>> Blocks(string output)
    {
        var blocks = new List<List<KeyValuePair<string, string>>>();
        List<KeyValuePair<string, string>>? current = null;
        string? firstKey = null;
        foreach (var raw in output.Replace("\r\n", "\n").Split('\n'))
        {
            // Lines that do not start with whitespace, such as headers, are skipped; only indented
            // rows are treated as fields.
            if (raw.Length == 0 || !char.IsWhiteSpace(raw[0])) continue;
            var colon = raw.IndexOf(':');
            // Splits at the first colon, so a value that contains colons, such as a MAC address,
            // stays whole.
            if (colon <= 0) continue;
            var key = raw[..colon].Trim();
            var value = raw[(colon + 1)..].Trim();
            if (key.Length == 0) continue;

            // The first key of the whole output is fixed here, and each later occurrence of it
            // starts a new block.
            firstKey ??= key;
            // Anahtar yerel dilde verildiği için yeni blok, belirli bir anahtar adıyla değil,
            // ilk görülen anahtarın tekrarıyla ayrılır.
            if (current is null || key == firstKey)
            {
                current = new List<KeyValuePair<string, string>>();
                blocks.Add(current);
            }
            current.Add(new KeyValuePair<string, string>(key, value));
        }
        return blocks;
    }

    /// <summary>
    /// Returns the first non-empty value whose key passes the predicate, so a blank entry does not
    /// hide a later filled one.
    /// </summary>
    private static string? Find(List<KeyValuePair<string, string>> block, Func<string, bool> key)
        => block.Where(kv => key(kv.Key) && kv.Value.Length > 0).Select(kv => kv.Value).FirstOrDefault();

    /// <summary>
    /// Matches on the lowercased key prefix, so case differences between locales do not matter.
    /// </summary>
    public static bool IsAuthenticationKey(string key)
    {
        var k = key.ToLowerInvariant();
        return k.StartsWith("authent", StringComparison.Ordinal)   // Authentication
            || k.StartsWith("kimlik", StringComparison.Ordinal)    // Kimlik Doğrulama
            || k.StartsWith("autenti", StringComparison.Ordinal);  // Spanish/Italian "autenticación"
    }

    public static bool IsCipherKey(string key)
    {
        var k = key.ToLowerInvariant();
        return k.StartsWith("cipher", StringComparison.Ordinal)
            || k.Contains("ifre", StringComparison.Ordinal)        // Şifreleme/Şifre
            || k.StartsWith("verschl", StringComparison.Ordinal)   // German "Verschlüsselung"
            || k.StartsWith("chiffr", StringComparison.Ordinal)    // French "chiffrement"
            || k.StartsWith("cifrado", StringComparison.Ordinal);  // Spanish "cifrado"
    }

    // Bozuk kodlanmış çıktıda anahtar/değer hizası kayabiliyor; bu yüzden değer, anahtardan
    // bağımsız olarak bilinen bir güvenlik teriminin şekliyle de eşleştirilir.
    private static readonly string[] OpenWords = { "OPEN", "AÇIK", "ACIK", "OFFEN", "OUVERT", "ABIERTA", "APERTA" };
    private static readonly string[] SharedWords = { "SHARED", "PAYLAŞILAN", "PAYLASILAN", "GEMEINSAM", "PARTAG" };
    private static readonly string[] NoneWords = { "NONE", "YOK", "HİÇBİRİ", "HIÇBIRI", "HICBIRI", "KEINE", "AUCUN", "NINGUNO" };

    /// <summary>
    /// "WPA2-Personal" matches by prefix, "WEP" and "OWE" match exactly, and "Açık" uppercases to
    /// "AÇIK", which is in OpenWords.
    /// </summary>
    private static bool LooksLikeAuthentication(string value)
    {
        // ToUpperInvariant + ordinal karşılaştırma, Türkçe culture'daki i/ı/İ dönüşümünden etkilenmez.
        var u = value.ToUpperInvariant();
        return u.StartsWith("WPA", StringComparison.Ordinal)
            || u == "WEP" || u == "OWE"
            || OpenWords.Contains(u);
    }

    /// <summary>
    /// "GCMP-256" matches by prefix, while TKIP and WEP must match exactly.
    /// </summary>
    private static bool LooksLikeCipher(string value)
    {
        var u = value.ToUpperInvariant();
        return u.StartsWith("CCMP", StringComparison.Ordinal) || u.StartsWith("GCMP", StringComparison.Ordinal)
            || u == "TKIP" || u == "WEP";
    }

    /// <summary>
    /// Shared (paylaşılan anahtar) kimlik doğrulaması WEP sınıfına düşer; açık ağ ya da şifresiz
    /// bağlantı Open olarak sınıflandırılır.
    /// </summary>
    public static (WifiSecurity Level, bool IsTkip) Classify(string authentication, string cipher)
    {
        // Values are trimmed and uppercased so " wpa2-personal " grades the same as
        // "WPA2-PERSONAL".
        var a = authentication.Trim().ToUpperInvariant();
        var c = cipher.Trim().ToUpperInvariant();
        var isTkip = c == "TKIP";

        // The order matters: "WPA2" and "WPA3" also contain "WPA", so the specific versions are
        // tested first; "WPA3-Personal" gives Wpa3.
        if (a.Contains("WPA3", StringComparison.Ordinal)) return (WifiSecurity.Wpa3, isTkip);
        if (a.Contains("WPA2", StringComparison.Ordinal)) return (WifiSecurity.Wpa2, isTkip);
        // Plain WPA always reports IsTkip as false; only the WPA2 and WPA3 branches pass the TKIP
        // flag through.
        if (a.Contains("WPA", StringComparison.Ordinal)) return (WifiSecurity.Wpa1, false);
        // Gives WEP when authentication is exactly WEP, starts with a shared-key word, or the
        // cipher is WEP.
        if (a == "WEP" || SharedWords.Any(w => a.StartsWith(w, StringComparison.Ordinal)) || c == "WEP")
            return (WifiSecurity.Wep, false);
        // OWE is checked only after the WPA and WEP cases have failed.
        if (a.Contains("OWE", StringComparison.Ordinal) || a.Contains("ENHANCED", StringComparison.Ordinal))
            return (WifiSecurity.Owe, false);
        // Gives Open for an exact open word, for any 3–5 character value that starts with A and
        // ends with K (such as "AÇIK" with garbled middle letters), or for a cipher of "none" in
        // any listed language.
        if (OpenWords.Contains(a) || ((a is ['A', .. var _, 'K']) && a.Length is >= 3 and <= 5)
            || NoneWords.Contains(c))
        {
            return (WifiSecurity.Open, false);
        }
        // Anything unrecognised, including empty input, is graded Unknown.
        return (WifiSecurity.Unknown, false);
    }

    // MARK: - Get-NetTCPConnection/Get-NetUDPEndpoint listeners (ListenersScript)

    /// <summary>
    /// loopback adresi elenir; güvenlik/VPN değerlendirmesi çağırana ait (ListenerPolicy).
    /// </summary>
    public static IReadOnlyList<ListeningService>? ParseListeners(string json)
    {
        // A null result means the JSON could not be parsed and is returned as null, which differs
        // from an empty list.
        using var doc = JsonOutput.Parse(json);
        if (doc is null) return null;
        var services = new List<ListeningService>();
        foreach (var item in JsonOutput.Items(doc.RootElement))
        {
            // Skips non-object items and protocols other than tcp and udp.
            if (item.ValueKind != System.Text.Json.JsonValueKind.Object) continue;
            var protocol = JsonOutput.Text(JsonOutput.Property(item, "Protocol")).ToLowerInvariant();
            if (protocol is not ("tcp" or "udp")) continue;
            // Entries whose address fails to parse are dropped rather than reported.
            if (!IPAddress.TryParse(JsonOutput.Text(JsonOutput.Property(item, "LocalAddress")), out var address))
            {
                continue;
            }
            if (LanAddresses.IsLoopback(address)) continue;
            // Only ports from 1 to 65535 are kept; 0 and out-of-range values are skipped.
            if (!int.TryParse(JsonOutput.Text(JsonOutput.Property(item, "LocalPort")), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out var port) || port is <= 0 or > 65535)
            {
                continue;
            }
            // The pid is optional: a missing or unparsable value becomes null and does not drop
            // the entry.
            int? pid = int.TryParse(JsonOutput.Text(JsonOutput.Property(item, "OwningProcess")), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var p) ? p : null;
            var process = JsonOutput.Text(JsonOutput.Property(item, "ProcessName"));

            // An empty process name falls back to "System" for pid 4, and to null otherwise.
            services.Add(new ListeningService(
                protocol,
                address,
                port,
                process.Length > 0 ? process : pid == 4 ? "System" : null,
                pid,
                null));
        }
        return services;
    }

    // MARK: - VPN

    /// <param name="adapters">Sistemdeki ağ adaptörleri.</param>
    /// <param name="bestIndex">Varsayılan rotanın adaptör indeksi; bir VPN adaptörü bu indeksle
    /// eşleşiyorsa trafik tünelden geçiyor sayılır. Bilinmiyorsa bu bilgi boş bırakılır.</param>
    public static VpnStatus Vpn(IReadOnlyList<WindowsLanAdapter> adapters, int? bestIndex)
    {
        // Only adapters that are up count as VPN candidates.
        var candidates = adapters.Where(a => a.IsUp && IsVpnAdapter(a)).ToList();
        if (candidates.Count == 0) return VpnStatus.None;
        // Without a best-route index it is unknown whether traffic uses the tunnel, so that flag
        // is null and the first candidate is named.
        if (bestIndex is null) return new VpnStatus(true, null, candidates[0].Name);
        var match = candidates.FirstOrDefault(a => a.IPv4Index == bestIndex);
        // With an index, the flag reports whether any candidate owns the default route; that
        // adapter is named if one does, otherwise the first candidate.
        return new VpnStatus(true, match is not null, (match ?? candidates[0]).Name);
    }

    /// <summary>
    /// A Ppp type alone qualifies; otherwise a marker must appear in the name or description,
    /// ignoring case.
    /// </summary>
    public static bool IsVpnAdapter(WindowsLanAdapter a)
        => a.Type == "Ppp" || VpnMarkers.Any(m =>
            a.Name.Contains(m, StringComparison.OrdinalIgnoreCase)
            || a.Description.Contains(m, StringComparison.OrdinalIgnoreCase));

    private static readonly string[] VpnMarkers =
    {
        "VPN", "TAP-Windows", "TAP-", "Wintun", "WireGuard", "OpenVPN", "Tailscale", "ZeroTier",
        "NordLynx", "Cisco AnyConnect", "Fortinet", "GlobalProtect", "PANGP", "Juniper", "Pulse Secure",
        "SonicWall", "Mullvad", "ProtonVPN", "Cloudflare WARP",
    };

    /// <summary>
    /// VPN tünelini, loopback/tunnel ve sanal adaptörleri atlayarak IPv4 ağ geçidi olan gerçek LAN
    /// adaptörünü seçer: best-route (IPv4) indeksi bir adaptörle eşleşiyorsa o, yoksa Wi-Fi, sonra
    /// Ethernet, sonra kalan ilk adaptör. Sanal adaptör ayıklaması DNS tarafındaki kuralla aynıdır.
    /// </summary>
    public static WindowsLanAdapter? SelectLanAdapter(IReadOnlyList<WindowsLanAdapter> adapters, int? bestIndex)
    {
        var eligible = adapters
            .Where(a => a is { IsUp: true, Type: not ("Loopback" or "Tunnel") }
                        && !IsVpnAdapter(a)
                        && a.Gateways.Any(g => g.AddressFamily == AddressFamily.InterNetwork && !g.Equals(IPAddress.Any))
                        && !WindowsDnsRules.IsVirtual(new WindowsAdapter(a.Name, "", a.Description, a.Type, a.IsUp, a.Gateways,
                            Array.Empty<IPAddress>(), Array.Empty<string>())))
            .ToList();

        // A null bestIndex never matches here, so selection falls back to Wi-Fi, then Ethernet,
        // then others; OrderBy is stable, so ties keep the input order, and an empty list gives
        // null.
        return eligible.FirstOrDefault(a => a.IPv4Index is not null && a.IPv4Index == bestIndex)
            ?? eligible.OrderBy(a => a.Type switch { "Wireless80211" => 0, "Ethernet" => 1, _ => 2 }).FirstOrDefault();
    }
}
