using System.Globalization;
using System.Net;
using Vallevan.Core.Localization;

namespace Vallevan.Core.PhoneLink;

/// <summary>
/// Telefon bağlantısı için güvenlik duvarı kuralının gerekip gerekmediği.
/// </summary>
public enum FirewallNeed
{
    /// <summary>Etkin güvenlik duvarı yok; ekleyecek bir şey de yok.</summary>
    NotNeeded,

    /// <summary>Güvenlik duvarı etkin ve Vallevan'ın kendi kuralı yok.</summary>
    RuleNeeded,

    /// <summary>Güvenlik duvarı etkin ve Vallevan'ın eklediği kural var.</summary>
    RulePresent,

    /// <summary>Vallevan'ın dokunmadığı bir durum (firewalld vb.).</summary>
    Unknown,
}

public sealed record PhoneFirewallStatus(FirewallNeed Need, string Text)
{
    /// <summary>Otomatik ekleme yalnız ufw etkin ve kural yokken var.</summary>
    public bool CanAdd => Need == FirewallNeed.RuleNeeded;
}

/// <summary>
/// Güvenlik duvarı komutlarının argümanları: boru/kabuk yok, parametreler
/// teker teker geçiriliyor.
/// </summary>
public static class PhoneFirewallCommands
{
    public const string UfwKind = "ufw";
    public const string WindowsKind = "windows";

    /// <summary>
    /// The port is written with invariant culture so the rule name is identical on every locale;
    /// delete and show depend on matching it exactly.
    /// </summary>
    public static string WindowsRuleName(int port) =>
        $"Vallevan - telefon baglantisi ({port.ToString(CultureInfo.InvariantCulture)})";

    public static IReadOnlyList<string> UfwAllow(string subnet, int port)
    {
        // The subnet is checked before it goes into the argument list, so a public range never
        // reaches ufw.
        ValidateSubnet(subnet);
        return ["allow", "from", subnet, "to", "any", "port", port.ToString(CultureInfo.InvariantCulture), "proto", "tcp"];
    }

    /// <summary>
    /// The delete command is the allow command with "delete" in front, so it matches only a rule
    /// created with the same subnet and port.
    /// </summary>
    public static IReadOnlyList<string> UfwDelete(string subnet, int port) =>
        ["delete", .. UfwAllow(subnet, port)];

    public static IReadOnlyList<string> NetshAdd(int port, string programPath)
    {
        // A quote in the path is rejected because it could end the program= value early inside a
        // netsh argument.
        if (string.IsNullOrWhiteSpace(programPath) || programPath.Contains('"'))
        {
            throw new ArgumentException("Program yolu geçersiz.", nameof(programPath));
        }
        return
        [
            "advfirewall", "firewall", "add", "rule",
            $"name={WindowsRuleName(port)}",
            "dir=in", "action=allow", "protocol=TCP", $"localport={port.ToString(CultureInfo.InvariantCulture)}",
            "remoteip=LocalSubnet", $"program={programPath}",
            "profile=private,domain", "enable=yes",
        ];
    }

    public static IReadOnlyList<string> NetshDelete(string ruleName) =>
        ["advfirewall", "firewall", "delete", "rule", $"name={ruleName}"];

    public static IReadOnlyList<string> NetshShow(string ruleName) =>
        ["advfirewall", "firewall", "show", "rule", $"name={ruleName}"];

    /// <summary>
    /// Durum şeridi metni: Vallevan'ın kendi eklediği kural, kaydedilmiş
    /// ufw kurallarına bakılarak bulunuyor (elle eklenen kural bize ait değil).
    /// </summary>
    public static PhoneFirewallStatus LinuxStatus(
        bool ufwInstalled,
        bool ufwEnabled,
        bool ufwActive,
        bool firewalldActive,
        IReadOnlyList<PhoneFirewallRule> recorded,
        int port)
    {
        string portText = port.ToString(CultureInfo.InvariantCulture);
        // ufw takes precedence: all three conditions must hold, and only then can a rule be
        // offered.
        if (ufwInstalled && ufwEnabled && ufwActive)
        {
            // Only rules recorded by Vallevan count; when several match, the last one recorded is
            // reported.
            PhoneFirewallRule? ownRule = recorded.LastOrDefault(
                r => r.Kind == UfwKind && r.Port == port);
            if (ownRule is null)
            {
                return new PhoneFirewallStatus(
                    FirewallNeed.RuleNeeded,
                    L.T($"ufw etkin: telefonların bağlanabilmesi için yerel ağdan {portText}/tcp'ye " +
                        $"izin veren bir kural gerekiyor.") + " " +
                    L.T("Vallevan bunu sorarak ekleyebilir (yalnızca yerel alt ağa, yönetici parolasıyla; " +
                        "Değişiklikler'den geri alınır).") + " " +
                    L.T("Kuralı daha önce kendiniz eklediyseniz gerek yok."));
            }
            return new PhoneFirewallStatus(
                FirewallNeed.RulePresent,
                L.T($"ufw etkin; Vallevan'ın eklediği kural yalnızca yerel ağdan ({ownRule.Subnet}) " +
                    $"{portText}/tcp'ye izin veriyor."));
        }
        // A firewalld-only system gets an instruction instead, and CanAdd stays false.
        if (firewalldActive)
        {
            return new PhoneFirewallStatus(
                FirewallNeed.Unknown,
                L.T($"firewalld etkin; Vallevan ona dokunmaz. Gerekirse yalnızca ev ağı bölgesine izin " +
                    $"verin: firewall-cmd --zone=home --add-port={portText}/tcp (yönetici olarak)."));
        }
        return new PhoneFirewallStatus(FirewallNeed.NotNeeded,
            L.T("Güvenlik duvarı (ufw) etkin değil; ek kural gerekmiyor."));
    }

    /// <summary>
    /// Yalnız 8–32 önekli yerel (özel) IPv4'e izin: komut dizesi insan
    /// girdisi değil, ama yanlışlıkla herkese açık (ör. 8.8.8.0) bir kural
    /// yine de reddediliyor.
    /// </summary>
    static void ValidateSubnet(string subnet)
    {
        string[] slash = subnet.Split('/');
        bool bad = slash.Length != 2 || !IPAddress.TryParse(slash[0], out var ip) ||
                   !LanAddressRules.IsPrivateIPv4(ip) ||
                   !int.TryParse(slash[1], System.Globalization.NumberStyles.None,
                                 CultureInfo.InvariantCulture, out int bits) ||
                   bits < 8 || bits > 32;
        if (bad)
        {
            throw new ArgumentException(
                $"Yerel alt ağ geçersiz: {subnet}", nameof(subnet));
        }
    }
}
