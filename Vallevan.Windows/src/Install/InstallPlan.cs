using System.Globalization;
using Vallevan.Core.Localization;
using Vallevan.Core.Update;
using Vallevan.Windows.Platform;

namespace Vallevan.Windows.Install;

/// <summary>Vallevan'ın kendi kurulum planı: nereye konur, hangi dosyalar, hangi
/// kaldırma kaydı değerleri — hepsi saf hesap, işletim sistemine dokunmaz.</summary>
public sealed class InstallPlan
{
    /// <summary>Uygulama adı — masaüstü kısayolu/sistem listesi/Başlat klasörü.</summary>
    public const string AppName = "Vallevan";

    /// <summary>Yayıncı.</summary>
    public const string Publisher = "Evvozo";

    /// <summary>Çalışan dosyanın adı (hedefte aynen).</summary>
    public const string ExeName = "vallevan.exe";

    /// <summary>Komut satırı aracı dosya adı.</summary>
    public const string CliName = "vallevan-cli.exe";

    /// <summary>Eklenti yerel ana bilgisayarı (native host) dosya adı.</summary>
    public const string NativeHostName = "vallevan-nativehost.exe";

    /// <summary>Markalama simge dosyası.</summary>
    public const string IconName = "vallevan.ico";

    /// <summary>Başlat-menüsü/masaüstü kısayol adı.</summary>
    public const string ShortcutName = "Vallevan.lnk";

    /// <summary>Kaldırma kaydına yazılan komut satırı argümanı — kaldırma modu.</summary>
    public const string UninstallArgument = "--kaldir";

    /// <summary>İlerleme penceresi olmadan kaldırma (otomasyon).</summary>
    public const string QuietArgument = "--sessiz";

    /// <summary>Kaldırma kaydı altyolu — kullanıcı altında (HKCU).</summary>
    public const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Vallevan";

    /// <summary>Kullanıcı ortam değişkenleri anahtarı (PATH için).</summary>
    public const string EnvironmentKey = "Environment";

    /// <summary>Dosya değiştirmede bırakılan yan dosyanın ad işareti — kullanıcı
    /// dosyası DEĞİL.</summary>
    public const string AsideMarker = ".eski-";

    /// <summary>Kısayolun açıklaması (kısayol özellikleri).</summary>
    public static string ShortcutDescription
        => L.T("Vallevan — bilgisayar bakım aracı");

    /// <param name="localAppData">Yerel uygulama verisi (programlar).</param>
    /// <param name="roamingAppData">Dolaşım uygulama verisi (Başlat-menüsü
    /// klasörü).</param>
    /// <param name="desktop">Masaüstü (isteğe bağlı kısayol).</param>
    public InstallPlan(string localAppData, string roamingAppData, string desktop)
    {
        InstallRoot = WinPath.Combine(WinPath.Combine(localAppData, "Programs"), AppName);
        StartMenuShortcut = WinPath.Combine(
            WinPath.Combine(roamingAppData, @"Microsoft\Windows\Start Menu\Programs"),
            ShortcutName);
        // An empty desktop path gives null, and the desktop shortcut is then skipped.
        DesktopShortcut = string.IsNullOrEmpty(desktop) ? null : WinPath.Combine(desktop, ShortcutName);
    }

    /// <summary>Kurulum dizini (sabit — tüm yollar buradan).</summary>
    public string InstallRoot { get; }

    /// <summary>Başlat-menüsü klasöründeki tam kısayol yolu.</summary>
    public string StartMenuShortcut { get; }

    /// <summary>Masaüstü kısayol yolu (bulunamadıysa null — kısayol atlanır).</summary>
    public string? DesktopShortcut { get; }

    /// <summary>Kurulan ana dosyanın yolu.</summary>
    public string InstalledExe => WinPath.Combine(InstallRoot, ExeName);

    /// <summary>Kurulan komut satırı aracının yolu.</summary>
    public string InstalledCli => WinPath.Combine(InstallRoot, CliName);

    /// <summary>Kurulan eklenti yerel ana bilgisayarının yolu.</summary>
    public string InstalledNativeHost => WinPath.Combine(InstallRoot, NativeHostName);

    /// <summary>Kurulan markalama simgesinin yolu.</summary>
    public string InstalledIcon => WinPath.Combine(InstallRoot, IconName);

    /// <summary>Kaldırma komutu: kaldırma modu (--kaldir), exe tırnak içinde.</summary>
    public string UninstallCommand => "\"" + InstalledExe + "\" " + UninstallArgument;

    /// <summary>Sessiz kaldırma komutu: ilerleme penceresi yok (QuietUninstallString).</summary>
    public string QuietUninstallCommand => UninstallCommand + " " + QuietArgument;

    /// <summary>Dosya çifti tablosu — kaynak (paketteki) → hedef.</summary>
    /// <param name="sourceDir">Paketin bulunduğu dizin.</param>
    public IReadOnlyList<InstallFile> FilesFrom(string sourceDir)
        =>
        [
            new(WinPath.Combine(sourceDir, ExeName), InstalledExe, true),
            new(WinPath.Combine(sourceDir, CliName), InstalledCli, false),
            new(WinPath.Combine(sourceDir, NativeHostName), InstalledNativeHost, false),
            new(WinPath.Combine(sourceDir, IconName), InstalledIcon, false),
        ];

    /// <summary>Kaldırma kaydı altyolundaki değerler (HKCU).</summary>
    /// <param name="version">Gösterilecek sürüm — normalize edilerek
    /// DisplayVersion'a yazılır.</param>
    /// <param name="installedBytes">Kurulan dosyaların TOPLAM boyutu —
    /// EstimatedSize'a kB olarak yazılır.</param>
    /// <param name="hasIcon">Markalama simgesi yerleşti mi — DisplayIcon simgenin
    /// yolunu, yoksa yürütülebilir dosyanın ilk simgesini gösterir.</param>
    /// <param name="installedAt">Kuruluş zamanı — InstallDate (yyyymmdd).</param>
    public IReadOnlyList<RegistryValueSpec> UninstallValues(
        string version, long installedBytes, bool hasIcon, DateTimeOffset installedAt)
        =>
        [
            new("DisplayName", AppName, RegistryValueType.String),
            new("DisplayVersion", NormalizeVersion(version), RegistryValueType.String),
            new("Publisher", Publisher, RegistryValueType.String),
            new("DisplayIcon", hasIcon ? InstalledIcon : InstalledExe + ",0", RegistryValueType.String),
            new("InstallLocation", InstallRoot, RegistryValueType.String),
            new("InstallDate", installedAt.ToString("yyyyMMdd", CultureInfo.InvariantCulture), RegistryValueType.String),
            new("EstimatedSize", EstimatedSizeKb(installedBytes), RegistryValueType.DWord),
            new("NoModify", 1, RegistryValueType.DWord),
            new("NoRepair", 1, RegistryValueType.DWord),
            new("UninstallString", UninstallCommand, RegistryValueType.String),
            new("QuietUninstallString", QuietUninstallCommand, RegistryValueType.String),
        ];

    /// <summary>Baytı yukarı yuvarlanmış kB'ye çevirir (EstimatedSize).</summary>
    /// <param name="bytes">Toplam bayt — 0 ve altı → 0 ("bilinmiyor").</param>
    /// <returns>kB cinsinden EstimatedSize — üst sınır int.MaxValue.</returns>
    public static int EstimatedSizeKb(long bytes)
    {
        // Zero or a negative size means "unknown" and is written as 0.
        if (bytes <= 0) return 0;
        // The value is rounded up: 1 byte gives 1, 1024 gives 1, and 1025 gives 2.
        var kb = (bytes + 1023) / 1024;
        // EstimatedSize is written as a DWord, so the value is capped at int.MaxValue kB instead
        // of wrapping to a negative number.
        return kb > int.MaxValue ? int.MaxValue : (int)kb;
    }

    /// <summary>Kaldırma artığı: kısa bir gecikmeden (ping) sonra kurulum dizinini
    /// bütünüyle silen cmd argümanları — gecikme, çalışan süreçlerin kapanmasına
    /// zaman tanır. Dizin tırnak içinde yazılır.</summary>
    public string CleanupArguments => @"/c ping -n 3 127.0.0.1 >nul & rd /s /q """ + InstallRoot + "\"";

    /// <summary>Kurulum kökünün silinmeye güvenli olup olmadığı. Geçerli kök:
    /// boş değil, kökten başlıyor, tırnak/%/joker/satır sonu TAŞIMAZ, adı
    /// <see cref="AppName"/>, üstü "Programs" ve o da disk kökünde değil.</summary>
    /// <param name="root">Kurulum kökü — <see cref="InstallRoot"/> ya da kayıtta
    /// bulunan yol.</param>
    /// <returns>Güvenli mi — false ise çağıran silmeyi UYGULAMAZ.</returns>
    public static bool IsSafeInstallRoot(string root)
    {
        // Relative paths are rejected, so the result never depends on the current directory.
        if (string.IsNullOrWhiteSpace(root) || !WinPath.IsRooted(root)) return false;
        // These characters would end the quoted path in CleanupArguments early, trigger cmd
        // variable expansion (%), or act as wildcards.
        if (root.IndexOfAny(['"', '%', '\r', '\n', '*', '?']) >= 0) return false;
        // Trailing separators are removed, so "...\Programs\Vallevan\" still has Vallevan as its last
        // name.
        var trimmed = root.TrimEnd('\\', '/');
        // Only the final component is compared, case-insensitively, against AppName.
        if (!WinPath.NameEquals(trimmed, AppName)) return false;
        // ...\Programs\Vallevan şeklinde bitiyor olmalı.
        var parent = WinPath.DirectoryName(trimmed);
        // The parent is null when the path is only a root, and such a path is rejected.
        if (parent is null || !WinPath.NameEquals(parent, "Programs")) return false;
        // Disk köküne inmiyor olmalı — C:\Programs\Vallevan gibi bir yol reddedilir.
        var grandparent = WinPath.DirectoryName(parent);
        // A drive root such as "C:\" is 3 characters long. So C:\Programs\Vallevan fails here, while
        // ...\AppData\Local\Programs\Vallevan passes.
        return grandparent is not null && grandparent.Length > 3;
    }

    /// <summary>Çalışan dosyanın kurulum kökünden çalışıp çalışmadığını söyler
    /// (dosya yolundan türetilir).</summary>
    /// <param name="processPath">Çalışan vallevan.exe'nin yolu.</param>
    public bool IsInstallRoot(string? processPath)
        => processPath is not null && SameDirectory(WinPath.DirectoryName(processPath) ?? "", InstallRoot);

    /// <summary>Boşluk, tırnak, sondaki ayraç ve ayraç yönü farkını yok sayarak,
    /// büyük/küçük harf duyarsız karşılaştırır.</summary>
    /// <param name="a">Birinci dizin (null → false).</param>
    /// <param name="b">Karşılaştırılacak dizin (null → false).</param>
    public static bool SameDirectory(string a, string b)
        => a is not null && b is not null && string.Equals(
            NormalizeDirectory(a), NormalizeDirectory(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Whitespace is trimmed first so that edge quotes can be reached; separators are unified
    /// before the trailing backslash is removed. Example: " \"C:/A/\" " becomes C:\A.
    /// </summary>
    private static string NormalizeDirectory(string path)
        => path.Trim().Trim('"').Replace('/', '\\').TrimEnd('\\');

    /// <summary>Kullanıcı PATH'inin SONUNA bir dizin ekler — zaten varsa tekrar
    /// eklemez.</summary>
    /// <param name="currentPath">Geçerli PATH (genişletilmemiş, kayıttaki aynısı).</param>
    /// <param name="directory">Eklenecek dizin.</param>
    /// <param name="expand">Ortam değişkeni genişletici — null ise girdiler
    /// olduğu gibi karşılaştırılır.</param>
    /// <returns>Yeni değer — zaten içinde ise null.</returns>
    public static string? PathWithDirectory(string? currentPath, string directory,
        Func<string, string>? expand = null)
    {
        // Entries are compared after expansion, so a folder already listed as %LOCALAPPDATA%\...
        // is not added a second time.
        if (ContainsDirectory(currentPath, directory, expand)) return null;
        // An empty PATH becomes just the directory, with no leading semicolon.
        if (string.IsNullOrEmpty(currentPath)) return directory;
        // Trailing semicolons are removed first so no empty entry is created: "A;B;" becomes
        // "A;B;dir".
        return currentPath.TrimEnd(';') + ";" + directory;
    }

    /// <summary>Kullanıcı PATH'inden SADECE bu dizini kaldırır (diğer girdilere
    /// dokunulmaz) — içinde değilse null.</summary>
    /// <param name="currentPath">Geçerli PATH (kayıttaki ham değer).</param>
    /// <param name="directory">Çıkarılacak dizin.</param>
    /// <param name="expand">Ortam değişkeni genişletici (isteğe bağlı).</param>
    /// <returns>Yeni değer (bu dizin çıkarılmış) — dokunulmadıysa null.</returns>
    public static string? PathWithoutDirectory(string? currentPath, string directory,
        Func<string, string>? expand = null)
    {
        // Null means there is nothing to write; callers get null both for an empty PATH and when
        // the folder is absent.
        if (string.IsNullOrEmpty(currentPath) || !ContainsDirectory(currentPath, directory, expand)) return null;
        // Blank segments are kept and the other entries stay unexpanded, so the rest of PATH is
        // preserved as written. Every matching entry is removed, including duplicates.
        var kept = currentPath.Split(';')
            .Where(p => p.Trim().Length == 0 || !SameDirectory(Expand(p, expand), directory));
        return string.Join(';', kept);
    }

    /// <summary>Dizinin PATH'te (genişletilmiş girdiler dahil) bulunup
    /// bulunmadığı.</summary>
    /// <param name="currentPath">Kayıttaki ham PATH.</param>
    /// <param name="directory">Aranacak dizin.</param>
    /// <param name="expand">Ortam değişkeni genişletici (isteğe bağlı).</param>
    public static bool ContainsDirectory(string? currentPath, string directory,
        Func<string, string>? expand = null)
        => !string.IsNullOrEmpty(currentPath) && currentPath.Split(';')
            .Any(p => p.Trim().Length > 0 && SameDirectory(Expand(p, expand), directory));

    private static string Expand(string entry, Func<string, string>? expand)
        => expand is null ? entry : expand(entry);

    /// <summary>Sürümü <see cref="AppVersion"/>'ın kurallarıyla normalize eder.</summary>
    /// <param name="informationalVersion">Sürüm (köken etiketi içerebilir).</param>
    public static string NormalizeVersion(string? informationalVersion)
        => AppVersion.Normalize(informationalVersion);

    /// <summary>İki sürümü karşılaştırır.</summary>
    /// <param name="a">Birinci sürüm.</param>
    /// <param name="b">İkinci sürüm.</param>
    /// <returns>Pozitif — a daha yeni. 0 — eşit. Negatif — a daha eski.</returns>
    public static int CompareVersions(string a, string b) => AppVersion.Compare(a, b);

    /// <summary>Ne teklif edileceğini belirler: kurulum kökünden çalışılıyorsa,
    /// geçerli sürüm reddedilen sürümden yeni değilse ya da kurulu sürümden yeni
    /// değilse teklif YOK; kurulu değilse KUR; aksi halde GÜNCELLE.
    /// <paramref name="declinedVersion"/>: reddedilen sürüm (yenisi çıkınca
    /// teklif yeniden döner).</summary>
    public static InstallOffer DecideOffer(
        bool runningFromInstallRoot, bool installed, string? installedVersion,
        string currentVersion, string? declinedVersion)
    {
        // A copy running from the install folder never offers to install itself.
        if (runningFromInstallRoot) return InstallOffer.None;
        // The current version must be strictly newer than the declined one; an equal version still
        // counts as declined.
        if (declinedVersion is not null && CompareVersions(currentVersion, declinedVersion) <= 0)
            return InstallOffer.None;
        // The install offer is checked before the version comparison, so installedVersion is only
        // read when installed is true.
        if (!installed) return InstallOffer.Install;
        // An equal or older current version gives no offer, so a downgrade is never offered.
        if (CompareVersions(currentVersion, installedVersion!) <= 0) return InstallOffer.None;
        return InstallOffer.Update;
    }

    /// <summary>Dosya değiştirmede kullanılan yan dosyanın adı
    /// (<see cref="FileSwap"/>'ın kuralı).</summary>
    /// <param name="target">Değiştirilecek hedef dosya.</param>
    /// <param name="ticks">Zaman damgası.</param>
    public static string AsideName(string target, long ticks)
        => FileSwap.AsideName(target, ticks);

    /// <summary>Bu dosya adı bir yan dosyaya mı ait.</summary>
    public static bool IsAsideFile(string fileName) => FileSwap.IsAsideFile(fileName);
}
