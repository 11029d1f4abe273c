using Vallevan.Core.Localization;

namespace Vallevan.Core.Network;

/// <summary>
/// Who usually owns a port. This is what turns 'something is listening on 137' into 'Windows is
/// advertising a file share', which is the whole point of printing the list in the report.
/// </summary>
public static class WellKnownPorts
{
    /// <summary>
    /// Keys are plain port numbers with no protocol, so a TCP and a UDP listener on the same number
    /// share one label. Entries wrapped in L.N are looked up again through L.T in Describe;
    /// protocol and product names are stored bare and pass through that lookup as written.
    /// </summary>
    private static readonly Dictionary<int, string> Names = new()
    {
        [21] = "FTP",
        [22] = L.N("SSH (uzaktan kabuk)"),
        [23] = "Telnet",
        [25] = L.N("e-posta (SMTP)"),
        [53] = "DNS",
        [67] = L.N("DHCP sunucusu"),
        [68] = L.N("DHCP istemcisi"),
        [80] = L.N("web sunucusu (HTTP)"),
        [111] = "rpcbind (NFS)",
        [123] = L.N("saat eşitleme (NTP)"),
        [135] = "Windows RPC",
        [137] = L.N("NetBIOS ad hizmeti"),
        [138] = "NetBIOS",
        [139] = L.N("dosya paylaşımı (NetBIOS)"),
        [443] = L.N("web sunucusu (HTTPS)"),
        [445] = L.N("dosya paylaşımı (SMB)"),
        [548] = L.N("dosya paylaşımı (AFP)"),
        [631] = L.N("yazıcı paylaşımı (IPP / CUPS)"),
        [1716] = "KDE Connect / GSConnect",
        [1900] = L.N("UPnP keşfi (SSDP)"),
        [2049] = "NFS",
        [3000] = L.N("geliştirme sunucusu"),
        [3306] = "MySQL / MariaDB",
        [3389] = L.N("Uzak Masaüstü (RDP)"),
        [3390] = L.N("Uzak Masaüstü (RDP)"),
        [3702] = L.N("ağ keşfi (WS-Discovery)"),
        [5000] = L.N("geliştirme sunucusu / UPnP"),
        [5353] = L.N("yerel ad çözümleme (mDNS)"),
        [5355] = L.N("yerel ad çözümleme (LLMNR)"),
        [5357] = L.N("Windows ağ keşfi (WSD)"),
        [5432] = "PostgreSQL",
        [5900] = L.N("ekran paylaşımı (VNC)"),
        [5901] = L.N("ekran paylaşımı (VNC)"),
        [6379] = "Redis",
        [7680] = L.N("Teslim İyileştirme (Windows Update)"),
        [8000] = L.N("web sunucusu (geliştirme)"),
        [8080] = L.N("web sunucusu (HTTP, alternatif)"),
        [8443] = L.N("web sunucusu (HTTPS, alternatif)"),
        [9100] = L.N("yazıcı (JetDirect)"),
        [27017] = "MongoDB",
        [27036] = L.N("Steam yerel aktarım"),
    };

    /// <summary>The localized name of whatever usually listens on this port, or null if nobody
    /// ever claimed it.</summary>
    /// <remarks>Goes through <see cref="L.T"/> at the point of use: the dictionary is a constant,
    /// and resolving it at class-init would bake one language into it forever.</remarks>
    public static string? Describe(int port) => Names.TryGetValue(port, out var label) ? L.T(label) : null;
}
