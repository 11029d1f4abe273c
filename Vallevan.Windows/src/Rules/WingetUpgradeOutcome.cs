namespace Vallevan.Windows.Rules;

/// <summary>Bir winget yükseltmesinin sonucu, kullanıcı mesajı ve yükleyici kodu.</summary>
public sealed record WingetUpgradeOutcome(
    WingetUpgradeStatus Status,
    string? Message,
    long? InstallerExitCode = null)
{
    /// <summary>Güncelleme uygulandı (yeniden başlatma gerekse bile).</summary>
    public bool Success =>
        Status is WingetUpgradeStatus.Success or WingetUpgradeStatus.SuccessRebootRequired;
}
