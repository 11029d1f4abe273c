/*
 * Holds one network connection's DNS configuration as a JSON-serializable object and derives
 * whether it is automatic, a readable description and a display label.
 */
using System.Text.Json.Serialization;
using Vallevan.Core.Localization;

namespace Vallevan.Core.Network;

/// <summary>Tek bir ağ bağlantısının DNS ayarı.</summary>
public sealed class DnsConnectionSetting
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Device { get; set; } = "";

    /// <summary>Elle girilen DNS sunucuları.</summary>
    public List<string> Servers { get; set; } = new();

    /// <summary>DHCP'nin verdiği DNS sunucularının yok sayıldığını işaretler.</summary>
    public bool IgnoreAutoDns { get; set; }

    /// <summary>Ayarın kaydedildiği an.</summary>
    public DateTimeOffset? SavedAt { get; set; }

    [JsonIgnore]
    public bool IsAutomatic => Servers.Count == 0 && !IgnoreAutoDns;

    public string Describe()
    {
        if (!IsAutomatic)
        {
            return Servers.Count > 0
                ? IgnoreAutoDns
                    ? L.T($"{string.Join(", ", Servers)} (elle)")
                    : L.T($"{string.Join(", ", Servers)} (elle, DHCP'ninkilerle birlikte)")
                : L.T("DNS yok (DHCP'ninkiler yok sayılıyor)");
        }

        return L.T("otomatik (DHCP)");
    }

    /// <summary>
    /// Servers is copied into a new list, so editing the copy leaves the original unchanged.
    /// </summary>
    public DnsConnectionSetting Copy() => new()
    {
        Id = Id,
        Name = Name,
        Device = Device,
        Servers = Servers.ToList(),
        IgnoreAutoDns = IgnoreAutoDns,
        SavedAt = SavedAt
    };

    /// <summary>
    /// IgnoreAutoDns is true exactly when servers are given, so an empty list returns to automatic;
    /// SavedAt is not carried over and stays null.
    /// </summary>
    public DnsConnectionSetting With(IReadOnlyList<string> servers) => new()
    {
        Id = Id,
        Name = Name,
        Device = Device,
        Servers = servers.ToList(),
        IgnoreAutoDns = servers.Count > 0
    };

    [JsonIgnore]
    public string Label => Device.Length == 0 || Device == Name ? Name : $"{Name} ({Device})";
}
