using System.Globalization;
using System.Text.RegularExpressions;

namespace Vallevan.Core.Platform.Elevation;

/// <summary>
/// needrestart'ın eski kod çalıştırdığını bildirdiği servisleri ayrıştırır ve hangilerinin güvenle yeniden
/// başlatılabileceğine karar verir. Masaüstü oturumunu, ağı ya da konteynerleri düşürebilecek hizmetler asla listelenmez.
/// </summary>
public static partial class OutdatedServices
{
    /// <summary>
    /// needrestart'ı toplu kipte ve yalnızca listeleyecek biçimde çalıştıran argümanlar.
    /// </summary>
    public static IReadOnlyList<string> ListArgs { get; } = ["-b", "-r", "l"];

    /// <summary>
    /// Yeniden başlatılması masaüstü oturumunu, ağ bağlantısını ya da konteynerleri düşürebilecek hizmetlerin
    /// adları ve önekleri. '@' ya da '.' ile bitenler önek olarak eşleşir.
    /// </summary>
    static readonly string[] ProtectedPrefixes =
        [
            // giriş yöneticileri
            "display-manager", "gdm", "sddm", "lightdm", "lxdm", "xdm", "kdm",
            "nodm", "slim", "greetd", "ly", "cosmic-greeter",
            // oturum ve sistem hizmetleri
            "systemd-logind", "systemd-manager",
            "user@", "user-runtime-dir@",
            "getty@", "serial-getty@", "autovt@", "console-getty", "container-getty@",
            "dbus", "dbus-broker", "emergency", "rescue",
            "polkit",
            // ag & baglanti
            "NetworkManager", "network-manager", "systemd-networkd", "wpa_supplicant", "iwd",
            "openvpn", "strongswan", "wg-quick@",
            // uzak masaüstü ve bluetooth
            "bluetooth", "gnome-remote-desktop", "xrdp", "xrdp-sesman",
            // konteyner çalışma zamanları
            "docker", "containerd", "libvirtd", "lxd", "incus", "snap.lxd.",
        ];

    /// <summary>
    /// A leading letter or digit keeps a name from being read as a command option; the class also
    /// allows a backslash, as in systemd's escaped names. The whole name is capped at 255
    /// characters.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9@._:\\\\-]{0,254}$", RegexOptions.CultureInvariant)]
    private static partial Regex UnitNameRegex();

    /// <summary>Dışarıdan gelen birim adı bir komuta güvenle verilebilir mi?</summary>
    public static bool IsValidUnitName(string? unit)
        => !string.IsNullOrEmpty(unit) && UnitNameRegex().IsMatch(unit);

    /// <summary>
    /// Bilinen bir uzantısı olmayan birim adına ".service" ekler; böylece `nginx` ile `nginx.service`
    /// listede aynı birim sayılır.
    /// </summary>
    public static string Normalize(string unit)
    {
        string u = unit.Trim();
        int dot = u.LastIndexOf('.');
        // "dot > 0" means a leading-dot name like ".service" gets the suffix again. An unknown
        // extension keeps its text, so "foo.bar" becomes "foo.bar.service".
        bool hasKnownSuffix = dot > 0 && u[(dot + 1)..] is "service" or "socket" or "target"
                                                          or "timer" or "scope" or "mount" or "path";
        return hasKnownSuffix ? u : u + ".service";
    }

    /// <summary>Birim yeniden başlatılmamalıysa (korunan bir hizmet ya da .service dışı bir birim) true döner.</summary>
    public static bool IsProtected(string unit)
    {
        string u = Normalize(unit);
        // Anything with a known non-service suffix (socket, timer, mount and so on) counts as
        // protected, so only plain services are ever offered for restart.
        if (!u.EndsWith(".service", StringComparison.Ordinal))
            return true;                    // .service dışı: bilinmeyen birime dokunma
        string name = u[..^".service".Length];

        foreach (string prefix in ProtectedPrefixes)
        {
            // A prefix ending in '@' or '.' matches any instance or suffix. Other names match
            // themselves or their "-" and "@" variants, so "dbus" also covers "dbus-broker" and
            // "dbus@x", while "docker" does not cover "dockerd".
            bool exact = prefix.EndsWith('@') || prefix.EndsWith('.')
                ? name.StartsWith(prefix, StringComparison.Ordinal)               // sablon/id desen-eşleşmesi
                : name == prefix || name.StartsWith(prefix + "-", StringComparison.Ordinal)
                                 || name.StartsWith(prefix + "@", StringComparison.Ordinal)
                                 || prefix == "gdm" && name.StartsWith("gdm", StringComparison.Ordinal);
            if (exact)
                return true;
        }
        return false;
    }

    /// <summary>
    /// needrestart -b çıktısını ayrıştırır. Geçersiz ya da yinelenen servis adları atlanır.
    /// </summary>
    public static NeedrestartReport Parse(string output)
    {
        var services = new List<string>();
        var sessions = new List<string>();
        var containers = new List<string>();
        int? ksta = null, ucsta = null;
        string? kcur = null, kexp = null;

        foreach (string raw in output.Split('\n'))
        {
            string line = raw.TrimEnd('\r');
            int colon = line.IndexOf(':');
            // Lines without a NEEDRESTART- key before a colon are skipped, so stray text mixed
            // into the batch output cannot add a service.
            if (colon <= 0 || !line.StartsWith("NEEDRESTART-", StringComparison.Ordinal))
                continue;

            string key = line[..colon];
            string val = line[(colon + 1)..].Trim();
            if (val.Length == 0)
                continue;

            switch (key)
            {
                case "NEEDRESTART-SVC":
                    string unit = Normalize(val);
                    // The name is normalized before it is checked and deduplicated, so "nginx" and
                    // "nginx.service" end up as one entry.
                    if (IsValidUnitName(unit) && !services.Contains(unit, StringComparer.Ordinal))
                        services.Add(unit);
                    break;
                case "NEEDRESTART-SESS": sessions.Add(val); break;
                case "NEEDRESTART-CONT": containers.Add(val); break;
                // A status that is not an integer is stored as null, not zero, so RebootPending
                // stays false for it.
                case "NEEDRESTART-KSTA": ksta = int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out int k) ? k : null; break;
                case "NEEDRESTART-UCSTA": ucsta = int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out int u) ? u : null; break;
                case "NEEDRESTART-KCUR": kcur = val; break;
                case "NEEDRESTART-KEXP": kexp = val; break;
            }
        }
        return new NeedrestartReport(services, sessions, containers, ksta, kcur, kexp, ucsta);
    }

    /// <summary>
    /// İstenen birimlerden geçerli adlı, korunmayan ve needrestart'ın hâlâ eski olarak bildirdiği olanları
    /// yinelenmeden döndürür.
    /// </summary>
    public static IReadOnlyList<string> Restartable(IEnumerable<string> requested, IEnumerable<string> reported)
    {
        // Reported names are normalized the same way, so a request for "nginx" still matches a
        // report of "nginx.service".
        var now = new HashSet<string>(reported.Select(Normalize), StringComparer.Ordinal);
        return requested
            .Where(IsValidUnitName)
            .Select(Normalize)
            .Distinct(StringComparer.Ordinal)
            .Where(u => !IsProtected(u) && now.Contains(u))
            .ToList();
    }
}
