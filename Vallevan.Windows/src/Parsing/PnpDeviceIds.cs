namespace Vallevan.Windows.Parsing;

/// <summary>
/// Bir PnP aygıtının kimlik kaydı: aygıt kimliği, adı, sınıfı, hata kodu,
/// donanım ve uyumlu kimlikleri.
/// </summary>
public sealed record PnpDeviceIds(
    string DeviceId,
    string Name,
    string PnpClass,
    int ErrorCode,
    IReadOnlyList<string> HardwareIds,
    IReadOnlyList<string> CompatibleIds)
{
    /// <summary>
    /// Falls back to DeviceId; unlike PnpDevice there is no placeholder, since records without an
    /// id are never created.
    /// </summary>
    public string DisplayName => Name.Length > 0 ? Name : DeviceId;
}

/// <summary>Bir PnP InstanceId'nin şu an yüklü INF/version/date durumu.</summary>
public sealed record DeviceDriverState(string DeviceId, string InfName, string Version, DateOnly? Date);
