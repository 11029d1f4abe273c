using System;
using System.IO;
using Vallevan.Core.Localization;

namespace Vallevan.Core.BrowserIntegration;

/// <summary>
/// 'Vallevan nin calistigi klasorden yerel aracin tam yolunu cikarir. Saf: dosya
/// sistemi/disk yoklamasi disaridan gelir (<c>fileExists</c>).</summary>
public static class NativeHostLocator
{
    /// <summary>Windows'ta aracin adi; manifest'teki <c>path</c> degerinin bu olmasi gerekir.</summary>
    public const string WindowsFileName = "vallevan-nativehost.exe";

    /// <summary>Linux'ta aracin adi (uzantisiz).</summary>
    public const string LinuxFileName = "vallevan-nativehost";

    /// <summary>Gelistirme kisayolu: ayarlanirsa yerel araci bu yol alir ve 'Vallevan nin yaninda ara konusu' atlanir.</summary>
    public const string OverrideVariable = "VALLEVAN_NATIVEHOST";

    /// <summary>
    /// Aracin dosya adi.
    /// </summary>
    /// <param name="windows">Windows mu (aksi halde Linux).</param>
    public static string FileName(bool windows)
    {
        return windows ? WindowsFileName : LinuxFileName;
    }

    /// <summary>
    /// Yerel aracin tam yolu. Saf.
    /// </summary>
    /// <param name="processPath">Calisan Vallevan in yolu (<c>Environment.ProcessPath</c>); null/bossa hata.</param>
    /// <param name="windows">Windows mu; yol karsilastirmasi buyuk/kucuk harfe dusmez.</param>
    /// <param name="tempDirectory">Ayiklama/gecici klasoru; null/bossa zip siniri denetlenmez.</param>
    /// <param name="fileExists">Dosya varlik yoklamasi (gercekte File.Exists); enjekte, boylece test dosya sistemi gerektirmez.</param>
    /// <param name="overridePath"><c>VALLEVAN_NATIVEHOST</c> ortam degiskeninin degeri; verilmisse ve yok ise HATA (sessizce varsayilana dusulmez).</param>
    /// <returns>Bulunan arac yolu ya da neden kullanilamadigi; digeri null.</returns>
    public static (string? path, string? error) Locate(
        string? processPath, bool windows, string? tempDirectory, Func<string, bool> fileExists, string? overridePath)
    {
        // An override path wins over every other rule, including the temp-folder check; if it does
        // not exist the caller gets an error rather than falling back to the folder next to the
        // process.
        if (!string.IsNullOrWhiteSpace(overridePath))
        {
            return fileExists(overridePath)
                ? (overridePath, null)
                : (null, L.T($"VALLEVAN_NATIVEHOST ile verilen araç bulunamadı: {overridePath}"));
        }

        // Path.GetDirectoryName returns null for a root path or for null input, so both cases end
        // up in the same "folder unreadable" error below.
        var directory = string.IsNullOrEmpty(processPath) ? null : Path.GetDirectoryName(processPath);
        if (string.IsNullOrEmpty(directory))
            return (null, L.T("Vallevan'ın çalıştığı klasör okunamadı."));

        // Ayiklayip calistirilmis zip'in ICINDEKI bir yol manifest'e gomulurse
        // zip kaldirilinca tarayici araci bulamaz.
        if (!string.IsNullOrEmpty(tempDirectory) && IsUnder(directory, tempDirectory, windows))
        {
            return (null, L.T("Vallevan geçici bir klasörden (zip'in içinden) çalışıyor; tarayıcı kaydı yapılmadı. " +
                              "Zip'i bir klasöre çıkarın ya da Vallevan'ı kurun."));
        }

        // The helper is looked up only beside the running executable, under the platform's own
        // file name; no other folder is searched.
        var candidate = Path.Combine(directory, FileName(windows));
        return fileExists(candidate)
            ? (candidate, null)
            : (null, L.T($"Tarayıcı eklentisinin yerel aracı bulunamadı: {candidate}. " +
                         $"Vallevan'ı yeni sürümün paketinden yeniden kurun."));
    }

    private static bool IsUnder(string directory, string root, bool windows)
    {
        var comparison = windows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        // Trailing separators are trimmed on both sides so that "C:\Temp\" and "C:\Temp" compare
        // equal. For example, "/tmp/" and "/tmp/x" give "/tmp" and "/tmp/x".
        var dir = directory.TrimEnd('/', '\\');
        var where = root.TrimEnd('/', '\\');
        // An empty root, such as "/" trimmed away to nothing, would make every path count as
        // "under" it, so it is rejected here.
        if (where.Length == 0) return false;
        // Matching on the separator stops "/tmpfoo" from counting as inside "/tmp". Both the
        // platform separator and '/' are accepted, because either one can appear in a Windows
        // path.
        return string.Equals(dir, where, comparison)
               || dir.StartsWith(where + Path.DirectorySeparatorChar, comparison)
               || dir.StartsWith(where + '/', comparison);
    }
}
