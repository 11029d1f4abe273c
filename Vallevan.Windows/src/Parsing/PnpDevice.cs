using Vallevan.Core.Localization;

namespace Vallevan.Windows.Parsing;

/// <summary>Get-PnpDevice'tan: aygıtın adı, durumu, sınıfı.</summary>
public sealed record PnpDevice(string FriendlyName, string Status, string Class, string InstanceId)
{
    /// <summary>
    /// Falls back to InstanceId, then to a localized placeholder, so the display name is never
    /// blank.
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(FriendlyName)
        ? (InstanceId.Length > 0 ? InstanceId : L.T("Bilinmeyen aygıt"))
        : FriendlyName;

    /// <summary>
    /// "Error" ve "Degraded" durumları sorunludur.
    /// Windows bir aygıtı "Error" raporluyorsa bu kendi gözünde bir soruna işaret eder.
    /// </summary>
    public bool IsError =>
        Status.Equals("Error", StringComparison.OrdinalIgnoreCase)
        || Status.Equals("Degraded", StringComparison.OrdinalIgnoreCase);
}
