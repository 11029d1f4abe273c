namespace Vallevan.Core.Platform.Elevation;

/// <summary>needrestart -b çıktısından ayrıştırılan rapor.</summary>
public sealed record NeedrestartReport(
    IReadOnlyList<string> Services,
    IReadOnlyList<string> Sessions,
    IReadOnlyList<string> Containers,
    int? KernelStatus = null,
    string? KernelCurrent = null,
    string? KernelExpected = null,
    int? MicrocodeStatus = null)
{
    /// <summary>Çekirdek (durum 2 ya da 3) veya mikrokod (durum 2) güncel değilse sistemin yeniden başlatılması gerekir.</summary>
    public bool RebootPending => KernelStatus is 2 or 3 || MicrocodeStatus == 2;
}
