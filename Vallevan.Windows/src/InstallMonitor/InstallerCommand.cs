namespace Vallevan.Windows.InstallMonitor;

/// <summary>
/// Verilen kurulum dosyasından elde edilen, çalıştırılacak şey. .exe dosyanın kendisi, .msi
/// <c>msiexec.exe /i "kurulum.msi"</c> biçiminde çalıştırılır. .msix/.appx
/// (Store/MSIX paketleri) izleme kapsamı dışıdır:
/// <see cref="InstallerCommands"/> onlarda <c>Command</c>'ı null döndürür.
/// </summary>
/// <param name="File">Çalıştırılan program: .exe dosyanın kendisi, .msi için <c>msiexec.exe</c>.</param>
/// <param name="Arguments">Komut satırı argümanları; <c>.exe</c> için boş.</param>
/// <param name="Installer">Asıl kurulum dosyasının tam yolu (.exe ya da .msi).</param>
/// <param name="IsMsi">.msi kurulumu mu.</param>
public sealed record InstallerCommand(
    string File,
    string Arguments,
    string Installer,
    bool IsMsi);
