/*
 * Turns an installer path into the command that runs it, or a localized reason it can't, and reads
 * a finished run's exit code as success, cancellation or reboot.
 */
using Vallevan.Core.Localization;
using Vallevan.Windows.Platform;
using Vallevan.Windows.Removal;

namespace Vallevan.Windows.InstallMonitor;

public static class InstallerCommands
{
    /// Verilen kuruluma (.exe ya da .msi) göre çalıştırılacak komut. Hata durumunda (Command yok, neden dolu).
    public static (InstallerCommand? Command, string? Failed) For(string path, Func<string, bool> fileExists)
    {
        // A null cleaned target means nothing usable was given; every later check uses the cleaned
        // path.
        var target = RemovalArguments.CleanTarget(path);
        if (target is null) return (null, L.T("Kurulum dosyası verilmedi."));
        if (!WinPath.IsRooted(target)) return (null, L.T($"Tam bir yol değil: {target}"));
        // The existence check comes after the rooted check, so fileExists only sees full paths.
        if (!fileExists(target)) return (null, L.T($"Kurulum dosyası bulunamadı: {target}"));
        // macOS and Linux packages get their own messages here; otherwise the switch below would
        // give the generic one.
        var platform = Extensions.Of(WinPath.Extension(target));
        if (platform == ExecutablePlatform.Mac) return (null, L.T("Bu bir macOS yükleme dosyası (PKG); bu sihirbaz Windows'a kurar, burada işe yaramaz."));
        if (platform == ExecutablePlatform.Linux) return (null, L.T("Bu bir Linux paketi; bu sihirbaz Windows'a kurar, burada işe yaramaz."));
        return WinPath.Extension(target) switch
        {
            ".exe" => (new(target, Arguments: "", target, IsMsi: false), null),
            ".msi" => (new("msiexec.exe", Arguments: "/i " + ArgumentQuoter.Quote(target), target, IsMsi: true), null),
            ".msix" or ".msixbundle" or ".appx" or ".appxbundle"
                => (null, L.T("Microsoft Store / MSIX paketleri izlenmez: Windows onları kendi kaldırır, geride bir şey bırakmazlar.")),
            _ => (null, L.T("Yalnızca .exe ve .msi kurulum dosyaları izlenebilir.")),
        };
    }

    /// Kurulumun sonucunu yorumlar: başarılı mı, kullanıcı iptal mi etti, yeniden başlatma gerekiyor mu.
    public static (bool Succeeded, bool Cancelled, bool RebootRequired) Judge(InstallerRun? run)
    {
        if (run is null) return (false, false, false);
        // A run that never started can still count as cancelled: Started false with code 1223
        // gives (false, true, false).
        if (!run.Started) return (false, run.ExitCode == 1223, false);
        return run.ExitCode switch
        {
            null or 0 => (true, false, false),
            1223 or 1602 => (false, true, false),
            1641 or 3010 => (true, false, true),
            _ => (false, false, false),
        };
    }
}
