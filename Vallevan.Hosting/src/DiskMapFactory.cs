using Vallevan.Core;
using Vallevan.Core.DiskMap;
using Vallevan.Core.Localization;
using Vallevan.Core.Platform;

namespace Vallevan.Hosting;

/// <summary>
/// Diskin Haritası'nın işletim sistemine bağlı yarısı: tarayıcının OS-özgü yardımcıları (Linux'ta dosya sistemi kimliği ve
/// dizin okuyucu) ve OS-özgü korunan yol kuralları (Linux ev/XDG yolları, Windows <see cref="WindowsSystemFolders"/>).
/// </summary>
public static class DiskMapFactory
{
    /// <summary>Tarayıcı; Linux'ta dosya sistemi kimliği ve dizin okuyucu yerel yardımcılardan gelir, Windows'ta ortak yol kullanılır.</summary>
    public static DiskScanner CreateScanner(int topFiles = 100) =>
        new(new DiskScanOptions
        {
            TopFileCount = topFiles,
            FileSystemIdOf = OperatingSystem.IsLinux() ? Linux.Native.FileSystemId.Of : null,
            OpenStatReader = OperatingSystem.IsLinux() ? Linux.Native.DirectoryStat.Open : null,
        });

    /// <summary>Kendi yollarımız + o işletim sisteminin korunan alanları (Linux ev/XDG yolları veya Windows sistem ve kişisel klasörleri)
    /// + indirme klasörü.</summary>
    public static ProtectedPathRules CreateRules(AppPaths paths)
    {
        // kendi yollarımız — OS'ten bağımsız: programın klasörü ve ayarları asla silinmesin
        var ownRoots = new (string Path, string Label)[]
        {
            (AppContext.BaseDirectory, L.N("Vallevan'ın kendi klasörü")),
            (paths.ConfigDir, L.N("Vallevan'ın ayarları")),
        };
        // Windows protects system folders, the personal shell folders and the downloads folder, in
        // addition to our own roots.
        if (OperatingSystem.IsWindows())
        {
            var folders = Vallevan.Windows.Platform.KnownFolders.FromEnvironment();
            // kişisel klasörler korunur
            IEnumerable<string> personal = new[]
            {
                Environment.SpecialFolder.MyDocuments, Environment.SpecialFolder.Desktop,
                Environment.SpecialFolder.MyPictures, Environment.SpecialFolder.MyMusic,
                Environment.SpecialFolder.MyVideos,
            }.Select(Environment.GetFolderPath);
            return ProtectedPathRules.ForWindows(
                new WindowsSystemFolders(folders.SystemRoot, folders.ProgramFiles, folders.ProgramFilesX86,
                    folders.ProgramData, folders.UserProfile),
                personal.Append(paths.DownloadsDirectory), // indirme klasörümüz
                ownRoots);
        }
        // On non-Linux systems that reach this point the XDG list is empty, so only the downloads
        // folder and our own roots are protected.
        return ProtectedPathRules.ForLinux(paths.Home,
            (OperatingSystem.IsLinux() ? XdgFolders(paths.Home) : new List<string>()).Concat([paths.DownloadsDirectory]),
            ownRoots);
    }

    /// <summary>
    /// This attribute limits the native XDG lookup to Linux; callers guard it with
    /// OperatingSystem.IsLinux.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("linux")]
    private static List<string> XdgFolders(string home)
    {
        var dirs = new List<string>();
        foreach (var key in XdgUserDirKeys)
        {
            // Keys that do not resolve are skipped, so the list may hold fewer folders than there
            // are keys, or none.
            if (Linux.Native.XdgUserDirs.Resolve(key, home) is { } dir) dirs.Add(dir);
        }
        return dirs;
    }

    /// <summary>
    /// These are the standard user-dirs keys; each folder found is added to the protected paths.
    /// </summary>
    private static readonly string[] XdgUserDirKeys =
    [
        "XDG_DESKTOP_DIR", // masaüstü
        "XDG_DOCUMENTS_DIR", // belgelerim
        "XDG_DOWNLOAD_DIR", // indirilenler (tarayıcı vb.)
        "XDG_MUSIC_DIR", // müziklerim
        "XDG_PICTURES_DIR", // resimlerim
        "XDG_VIDEOS_DIR", // videolarım
        "XDG_PUBLICSHARE_DIR", // genelin paylaştığı
        "XDG_TEMPLATES_DIR", // şablonlar
    ];
}
