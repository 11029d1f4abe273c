using System.Diagnostics.CodeAnalysis;

namespace Vallevan.Core.Platform;

/// <summary>
/// Uygulamanın kullandığı dosya ve dizinler. Her yerde tanesi bir tane; hiçbir
/// bileşen bir dizini kendi başına birleştirmez. Tek doğruluk kaynağı burası.
/// </summary>
public sealed class AppPaths
{
    /// <summary>
    /// Güncelleme yükleyicilerinin iniş dizininin adı.
    /// </summary>
    public const string UpdateDownloadDirName = "guncelleme";

    /// <summary>
    /// Tests call this constructor directly, so nothing here reads the environment; when cacheDir
    /// is null, cache data shares the config directory.
    /// </summary>
    public AppPaths(string home, string configDir, string? cacheDir = null)
    {
        Home = home;
        ConfigDir = configDir;
        // Without a separate cache directory, UpdateDownloadDir falls under ConfigDir, next to the
        // settings and history files.
        CacheDir = cacheDir ?? configDir;
        DownloadsDirectory = Path.Combine(home, "Downloads");
    }

    /// <summary>
    /// Kullanıcının indirme klasörü; varsayılanı ~/Downloads, gerektiğinde değiştirilebilir.
    /// </summary>
    public string DownloadsDirectory { get; set; }

    public string Home { get; }

    /// <summary>
    /// Ayarlar ve geçmiş — yedeklenen, taşınan, kaybedilse sorun olan
    /// kalıcı veri. Linux'ta $XDG_CONFIG_HOME/vallevan, Windows'ta
    /// %APPDATA%\Vallevan.
    /// </summary>
    public string ConfigDir { get; }
    /// <summary>
    /// Data that can be rebuilt or downloaded again; it equals ConfigDir unless a separate
    /// directory was passed in.
    /// </summary>
    public string CacheDir { get; }

    public string SettingsFile => Path.Combine(ConfigDir, "ayarlar.json");
    public string HistoryFile  => Path.Combine(ConfigDir, "gecmis.json");
    public string JournalFile  => Path.Combine(ConfigDir, "degisiklikler.jsonl");
    public string TrendsFile   => Path.Combine(ConfigDir, "saglik-gecmisi.json");
    /// <summary>
    /// Güncelleme yükleyicilerinin indiği dizin. İndirilenler önbellek verisidir.
    /// </summary>
    public string UpdateDownloadDir => Path.Combine(CacheDir, UpdateDownloadDirName);

    /// <summary>
    /// XDG/Windows kurallarına göre varsayılan yollar. Testler yapıcıyı
    /// kullanarak gerçek ortam değişkenlerine bağımlı kalmaz.
    /// </summary>
    public static AppPaths Default()
    {
        // DoNotVerify returns the path even when the folder does not exist yet, so startup never
        // fails on a fresh profile.
        string home = Environment.GetFolderPath(
            Environment.SpecialFolder.UserProfile, Environment.SpecialFolderOption.DoNotVerify);
        string config = Path.Combine(
            Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
            OperatingSystem.IsWindows() ? "Vallevan" : "vallevan");
        string cache;
        if (OperatingSystem.IsWindows())
        {
            cache = Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
                "Vallevan");
        }
        else
        {
            // An empty XDG_CACHE_HOME is treated like an unset one, falling back to
            // ~/.cache/vallevan.
            string? xdgCache = Environment.GetEnvironmentVariable("XDG_CACHE_HOME");
            cache = Path.Combine(
                string.IsNullOrEmpty(xdgCache) ? Path.Combine(home, ".cache") : xdgCache,
                "vallevan");
        }
        return new AppPaths(home, config, cache);
    }

    /// <summary>Kullanıcı girdisindeki "~/..." ve ortam değişkenlerini çözer.</summary>
    public string Expand(string path)
    {
        // Only "~" and "~/..." are expanded; "~user/..." is left alone and passes on to
        // environment-variable expansion.
        if (path.StartsWith("~/", StringComparison.Ordinal) || path == "~")
        {
            // "~/notes" becomes Home/notes, while "~" alone gives Home with a trailing separator
            // from combining with an empty segment.
            return Path.Combine(Home, path.Length > 2 ? path[2..] : "");
        }
        return Environment.ExpandEnvironmentVariables(path);
    }

    /// <summary>Ev dizinini "~" ile kısaltır; listelerde daha okunur.</summary>
    public string Shorten(string path) =>
        path.StartsWith(Home, StringComparison.Ordinal)
            ? "~" + path[Home.Length..]
            : path;
}
