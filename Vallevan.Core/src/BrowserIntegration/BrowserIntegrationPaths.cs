using System.IO;

namespace Vallevan.Core.BrowserIntegration;

/// <summary>
/// Vallevan'in ayar klasoru altinda tarayici entegrasyonu verisinin yerlesimi.
/// </summary>
public static class BrowserIntegrationPaths
{
    /// <summary>Ayar klasorunun altindaki entegrasyon klasoru.</summary>
    public const string FolderName = "tarayici";

    /// <summary>Son eklenti baglantisinin damgasi.</summary>
    public const string StampFileName = "son-baglanti.json";

    /// <summary>Kullanicinin ayar ekranindaki ac/kapa anahtari.</summary>
    public const string StateFileName = "ayar.json";

    /// <summary>Bu klasorun altinda, magaza yayini olmadan yuklemek icin ayiklanan eklenti klasorleri durur.</summary>
    public const string ExtensionFolderName = "eklenti";

    /// <summary>
    /// Entegrasyon klasoru. Saf: dosya sistemine DOKUNMAZ.
    /// </summary>
    /// <param name="configDir">Vallevan'in ayar klasoru (<see cref="global::Vallevan.Core.Platform.AppPaths.ConfigDir"/>).</param>
    public static string Folder(string configDir) => Path.Combine(configDir, FolderName);

    /// <summary>Son baglanti damgasi.</summary>
    public static string StampFile(string configDir) => Path.Combine(Folder(configDir), StampFileName);

    /// <summary>Ac/kapa durumu.</summary>
    public static string StateFile(string configDir) => Path.Combine(Folder(configDir), StateFileName);

    /// <summary>Eklenti klasorleri (<see cref="ExtensionFolderName"/>).</summary>
    public static string ExtensionRoot(string configDir) => Path.Combine(Folder(configDir), ExtensionFolderName);
}
