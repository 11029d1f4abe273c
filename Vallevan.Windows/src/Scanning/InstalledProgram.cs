using Vallevan.Windows.Platform;

namespace Vallevan.Windows.Scanning;

/// <summary>
/// Tek bir kurulu program girdisi: Uninstall anahtarı altındaki bir alt anahtar.
/// </summary>
public sealed record InstalledProgram(
    RegistryRoot Root,                    // Hangi kök
    string Key,                           // Tam alt-anahtar (Uninstall yolu + alt-anahtar adı)
    string KeyName,                       // Yalnızca alt-anahtar adı (Guid / isim)
    string DisplayName,                   // Görünen ad
    string? Version,                      // DisplayVersion
    string? Publisher,                    // Yayıncı ("Microsoft Corporation" vb.)
    DateTimeOffset? InstallDate,          // InstallDate — parse edilmiş; bozuksa null
    long SizeBytes,                       // EstimatedSize (KB → byte'a çevrilmiş; yoksa 0)
    string? InstallLocation,              // InstallLocation
    string? UninstallString,              // UninstallString — kaldırma komutu
    string? QuietUninstallString,         // QuietUninstallString (varsa)
    bool WindowsInstaller,                // WindowsInstaller = 1 → MSI ürünü
    string? DisplayIcon                   // DisplayIcon — simge referansı (varsa)
)
{
    /// <summary>
    /// Kök + alt-anahtardan oluşan benzersiz kimlik.
    /// </summary>
    public string Id => RegistryRootNames.Short(Root) + "\\" + Key;

    /// <summary>Kayıt Defteri <c>WOW6432Node</c> altından okundu mu? (32-bit uygulamalar)</summary>
    public bool Is32Bit => Key.Contains(@"WOW6432Node", StringComparison.OrdinalIgnoreCase);

    /// <summary>Yalnızca geçerli kullanıcıya mı kuruldu (HKCU)?</summary>
    public bool IsPerUser => Root == RegistryRoot.CurrentUser;

    /// <summary>SystemComponent = 1 — sistem bileşeni. Okuyucu varsayılan olarak atlar.</summary>
    public bool IsSystemComponent { get; init; }

    /// <summary>ParentKeyName dolu — parent paketin alt-bileşeni; okuyucu varsayılan olarak atlar.</summary>
    public string? ParentKeyName { get; init; }

    /// <summary>NoRemove = 1 — Windows bu girdinin kaldırılmasını istemiyor.</summary>
    public bool NoRemove { get; init; }
}
