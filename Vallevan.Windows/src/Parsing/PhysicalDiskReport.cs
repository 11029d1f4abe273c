using Vallevan.Core.Localization;

namespace Vallevan.Windows.Parsing;

/// <summary>
/// <c>Get-PhysicalDisk</c> kaydı — bağlantı tipi (IDE/SATA/NVMe/USB) alanı
/// YOKTUR.
/// </summary>
public sealed record PhysicalDisk(
    string DeviceId,
    string FriendlyName,
    string MediaType,
    string HealthStatus,
    string OperationalStatus,
    long SizeBytes)
{
    /// <summary>Sağlık "Healthy"?</summary>
    public bool IsHealthy => HealthStatus.Equals("Healthy", StringComparison.OrdinalIgnoreCase);

    /// <summary>Sağlık bilgisi yok (ör. sanal disk)?</summary>
    public bool IsUnknownHealth => HealthStatus.Length == 0
                                   || HealthStatus.Equals("Unknown", StringComparison.OrdinalIgnoreCase);

    /// <summary>Medya katı hâl mı (SSD/SCM)?</summary>
    public bool IsSsd => MediaType.Equals("SSD", StringComparison.OrdinalIgnoreCase)
                          || MediaType.Equals("SCM", StringComparison.OrdinalIgnoreCase);

    /// <summary>Medya tipi yerelleştirilmiş etiket.</summary>
    public string TypeLabel => MediaType.ToUpperInvariant() switch
    {
        "SSD" => "SSD",
        "HDD" => L.T("Sabit disk (HDD)"),
        "SCM" => L.T("Kalıcı bellek (SCM)"),
        _ => "Disk",
    };
}

/// <summary>
/// <c>Get-StorageReliabilityCounter</c> kaydı. Alanlar null ise sayaç
/// okunamadı.
/// </summary>
public sealed record DiskReliability(
    string DeviceId,
    int? TemperatureCelsius,
    int? WearPercent,
    long? ReadErrorsTotal)
{
    /// <summary>Düzeltilemeyen okuma hataları.</summary>
    public long? ReadErrorsUncorrected { get; init; }

    /// <summary>Düzeltilemeyen yazma hataları.</summary>
    public long? WriteErrorsUncorrected { get; init; }

    /// <summary>Çalışma saati.</summary>
    public long? PowerOnHours { get; init; }
}

/// <summary>Fiziksel diskler ve güvenilirlik sayaçları.</summary>
/// <param name="Disks">Fiziksel diskler.</param>
/// <param name="Counters">Güvenilirlik sayaçları.</param>
public sealed record PhysicalDiskReport(
    IReadOnlyList<PhysicalDisk> Disks,
    IReadOnlyList<DiskReliability> Counters)
{
    /// <summary>Diske karşılık gelen sayaç (varsa).</summary>
    public DiskReliability? CountersFor(PhysicalDisk disk) =>
        Counters.FirstOrDefault(c => c.DeviceId == disk.DeviceId);
}
