using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security;
using Vallevan.Core.Localization;
using Vallevan.Core.Update;
using Vallevan.Core.Util;
using Vallevan.Windows.Interop;
using Vallevan.Windows.Platform;
using Vallevan.Windows.Removal;

namespace Vallevan.Windows.Install;

/// <summary>
/// GUI'nin "Kur" butonunun yaptıkları: programı AppData'ya kurar, Başlat menüsü (ve varsa
/// masaüstü) kısayolu koyar, Ayarlar › Uygulamalar › Yüklü uygulamalar'a kendini yazar
/// ve kullanıcı PATH'ine ekler.
///
/// Çalıştığı yere bakmadan kurar: zaten kurulu klasörden açıldıysa kopya atlanır ama üst
/// veri yazılır/onarılır.
///
/// Bir Windows kısayolu (.lnk) ikilidir; .NET'in kütüphane sınıflarıyla yazılamıyor, bu
/// yüzden WScript.Shell üzerinden COM late-bind ile oluşturuluyor.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class SelfInstaller(InstallPlan plan, IRegistry registry, IUserPathStore path, string? processPath, string currentVersion)
{
    private readonly IRegistry _registry = registry;
    private readonly IUserPathStore _path = path;
    private readonly string? _processPath = processPath;

    /// <summary>Geçerli kullanıcının klasörleri, gerçek kayıt defteri ve gerçek PATH ile kurucu.</summary>
    public static SelfInstaller ForCurrentUser(string currentVersion) =>
        new(new InstallPlan(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)),
            new WindowsRegistry(),
            new WindowsUserPathStore(),
            Environment.ProcessPath,
            currentVersion);

    public InstallPlan Plan { get; } = plan;

    /// <summary>Uninstall girdisinin DisplayVersion'u bununla yazılır
    /// (bkz. <see cref="InstallPlan.NormalizeVersion"/>).</summary>
    public string CurrentVersion { get; } = InstallPlan.NormalizeVersion(currentVersion);

    public bool IsInstalled => File.Exists(Plan.InstalledExe);

    /// <summary>
    /// Yüklü uygulamalar girdisinde kayıtlı sürüm; kurulu değilken ya da kayıt okunamazsa null.
    /// </summary>
    public string? InstalledVersion => UninstallEntry.ReadVersion(_registry);

    /// <summary>Çalışan EXE kurulu klasörden mi? (kendi dosyalar kilitli olabilir)</summary>
    public bool IsRunningFromInstallRoot => Plan.IsInstallRoot(_processPath);

    /// <summary>Çalışan programın bulunduğu klasör; yolu bilinmiyorsa null.</summary>
    public string? SourceDirectory =>
        _processPath is null
            ? null
            : Path.GetDirectoryName(_processPath);

    /// <param name="iconSource">
    /// Kaynak klasörde simge dosyası yoksa simgenin yazılacağı akışı açan fabrika — en iyi çaba.
    /// Null ise ya da null döndürürse simge yazılmaz.
    /// </param>
    /// <param name="desktopShortcut">Masaüstüne de bir kısayol koyar.</param>
    /// <param name="explorerVerb">Sağ tık menüsü girdisinin kurulup kurulmayacağı; varsayılan <c>true</c>.</param>
    public InstallOutcome Install(
        Func<Stream>? iconSource = null,
        bool desktopShortcut = true,
        bool explorerVerb = true)
    {
        var root = Plan.InstallRoot;
        // The same root check guards the recursive delete in Uninstall, so nothing is written to
        // an unexpected folder either.
        if (!InstallPlan.IsSafeInstallRoot(root))
            return InstallOutcome.Fail(L.T($"Kurulum klasörü beklenmedik görünüyor, kurulmadı: {root}"));

        var source = SourceDirectory;
        if (source is null)
            return InstallOutcome.Fail(L.T("Çalışan programın yolu okunamadı; kurulum yapılamadı."));

        var warnings = new List<string>();
        // When launched from the install folder the files are already in place and may be locked,
        // so copying is skipped but shortcuts and registry entries are still rewritten.
        var copyFiles = !IsRunningFromInstallRoot; // zaten kurulu klasörden açıldıysa dosyalar kilitli, dokunma
        // Read before copying, because after the loop the installed EXE exists and every run would
        // look like an update.
        var wasInstalled = IsInstalled;

        long totalBytes = 0;
        var iconWritten = false;
        try
        {
            Directory.CreateDirectory(root);
            foreach (var file in Plan.FilesFrom(source))
            {
                // Existence is checked on the side that will be read: the source when copying,
                // otherwise the installed copy, since its size is counted either way.
                if (!File.Exists(copyFiles ? file.SourcePath : file.TargetPath))
                {
                    // Optional files that are missing are skipped silently; only a missing
                    // required file aborts the install before any shortcut or registry change.
                    if (!file.Required)
                        continue;
                    return InstallOutcome.Fail(L.T($"{Path.GetFileName(file.SourcePath)} bulunamadı: {file.SourcePath}"));
                }

                if (copyFiles)
                    CopyReplacing(file.SourcePath, file.TargetPath);
                // Size is read from the target so the total reflects what is actually installed,
                // whether or not it was copied on this run.
                totalBytes += new FileInfo(file.TargetPath).Length;
                // An icon already present among the plan's files makes the stream fallback
                // unnecessary.
                if (WinPath.NameEquals(file.TargetPath, "vallevan.ico"))
                    iconWritten = true;
            }

            // Simge dosyası kurulu klasöre gelmediyse çağıranın verdiği akıştan yazılır —
            // kısayolların ve DisplayIcon'un gerçekten var olan bir dosyaya ihtiyacı var.
            if (!iconWritten && iconSource is not null)
                iconWritten = TryWriteIcon(iconSource, ref totalBytes, warnings);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return InstallOutcome.Fail(L.T($"Dosyalar kopyalanamadı: {e.Message}"));
        }

        // Shortcuts get an icon path only when the file really exists; otherwise they fall back to
        // the EXE's own icon.
        var shortcutIcon = iconWritten ? Plan.InstalledIcon : null;
        TryShortcut(Plan.StartMenuShortcut, shortcutIcon, L.T("Başlat menüsü"), warnings);
        if (desktopShortcut && Plan.DesktopShortcut is { } desktop)
            TryShortcut(desktop, shortcutIcon, L.T("Masaüstü"), warnings);

        try
        {
            // Registry, verb and PATH failures only add warnings; once files are in place the
            // install counts as successful.
            UninstallEntry.Write(_registry, Plan, CurrentVersion, totalBytes, iconWritten, DateTimeOffset.Now);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or SecurityException)
        {
            warnings.Add(L.T($"Yüklü uygulamalar girdisi yazılamadı: {e.Message}"));
        }
        try
        {
            ExplorerVerb.Sync(_registry, explorerVerb, Plan.InstalledExe,
                iconWritten ? Plan.InstalledIcon : null);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or SecurityException or ArgumentException)
        {
            warnings.Add(L.T($"Sağ tık menüsü girdisi yazılamadı: {e.Message}"));
        }
        try
        {
            // The environment change is broadcast only when PATH actually changed, so a repeat
            // install sends no message.
            if (UserPath.Add(_path, root))
                Win32.BroadcastEnvironmentChange();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or SecurityException)
        {
            warnings.Add(L.T($"PATH'e eklenemedi (vallevan-cli yalnızca tam yoluyla çalışır): {e.Message}"));
        }

        var size = SizeFormatter.Format(totalBytes);
        // The fresh-install message needs both a previously absent EXE and a real copy; reruns
        // from the install folder always report an update.
        var message = !wasInstalled && copyFiles
            ? L.T($"Vallevan kuruldu: {root} ({size}). Başlat menüsünde ve Ayarlar › Uygulamalar › Yüklü uygulamalar'da görünür.")
            : L.T($"Vallevan {CurrentVersion} sürümüne güncellendi: {root} ({size}). Başlat menüsünde ve Ayarlar › Uygulamalar › Yüklü uygulamalar'da görünür.");
        return new InstallOutcome(true, message, warnings);
    }

    public InstallOutcome Uninstall()
    {
        var root = Plan.InstallRoot;
        var warnings = new List<string>();

        // Cleanup steps each catch their own errors so one failure does not stop the rest; the
        // result is always reported as success with warnings.
        TryDeleteFile(Plan.StartMenuShortcut, warnings);
        if (Plan.DesktopShortcut is { } desktop)
            TryDeleteFile(desktop, warnings);

        try
        {
            if (UserPath.Remove(_path, root))
                Win32.BroadcastEnvironmentChange();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or SecurityException)
        {
            warnings.Add(L.T($"PATH'ten çıkarılamadı: {e.Message}"));
        }

        try
        {
            UninstallEntry.Remove(_registry);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or SecurityException or ArgumentException)
        {
            warnings.Add(L.T($"Yüklü uygulamalar girdisi silinemedi: {e.Message}"));
        }

        try
        {
            ExplorerVerb.Unregister(_registry);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or SecurityException or ArgumentException)
        {
            warnings.Add(L.T($"Sağ tık menüsü girdisi silinemedi: {e.Message}"));
        }

        // Stays empty when the folder is gone, was deleted directly, or removal could not be
        // scheduled.
        var leftover = string.Empty;
        if (Directory.Exists(root))
        {
            // Son savunma hattı: bu özyineli siler; klasör beklenen kurulum klasörüne benzemiyorsa dokunma.
            if (!InstallPlan.IsSafeInstallRoot(root))
                warnings.Add(L.T($"Kurulum klasörü beklenmedik göründüğü için silinmedi: {root}"));
            else if (IsRunningFromInstallRoot)
                leftover = ScheduleFolderRemoval(warnings) ? " " + L.T("Kurulum klasörü Vallevan kapanınca silinecek.") : "";
            else
            {
                try
                {
                    Directory.Delete(root, recursive: true);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    // A failed direct delete, for example from a locked file, falls back to the
                    // same deferred removal.
                    leftover = ScheduleFolderRemoval(warnings) ? " " + L.T("Kurulum klasörü birkaç saniye içinde silinecek.") : "";
                }
            }
        }

        return new InstallOutcome(true,
            L.T($"Vallevan kaldırıldı: kısayollar, sağ tık menüsü girdisi, Yüklü uygulamalar girdisi ve PATH kaydı silindi.{leftover} Ayarlar ve bakım geçmişi (%APPDATA%\\Vallevan) duruyor; isterseniz elle silebilirsiniz."),
            warnings);
    }

    /// <summary>
    /// Kurulu vallevan.exe'yi kurulum klasöründe, işletim sistemine devrederek (UseShellExecute) açar.
    /// Başlatılamazsa sebebi döner; başarılıysa null.
    /// </summary>
    public string? LaunchInstalled()
    {
        try
        {
            // The Process object is only needed to start it; disposing does not stop the launched
            // program.
            using var process = Process.Start(new ProcessStartInfo(Plan.InstalledExe)
            {
                UseShellExecute = true,
                WorkingDirectory = Plan.InstallRoot,
            });
            return null;
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            return L.T($"Kurulu Vallevan başlatılamadı: {e.Message}");
        }
    }

    /// <summary>
    /// Kurulu klasörde dosya değişiminden arta kalan dosyaları süpürür; silinenlerin sayısını döner.
    /// </summary>
    public int CleanupAsideFiles() =>
        FileSwap.CleanupLeftovers(Plan.InstallRoot,
            ["vallevan.exe", "vallevan-cli.exe", "vallevan-nativehost.exe", "vallevan.ico"]);

    private static void CopyReplacing(string source, string target)
        => FileSwap.Replace(source, target, false);

    /// <summary>
    /// Kurulu program yeni sürüme güncellendikten sonra listede yazan sürümü düzeltir
    /// (bkz. <see cref="UninstallEntry.UpdateVersion"/>).
    /// </summary>
    public bool RecordUpdatedVersion(string version)
    {
        try
        {
            return UninstallEntry.UpdateVersion(_registry, version);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or SecurityException)
        {
            // The version in the list is informational, so failing to update it is reported only
            // through the return value.
            return false; // bkz. Install: bilgi amaçlı, kurulumu iptal etmez
        }
    }

    private bool TryWriteIcon(Func<Stream> iconSource, ref long totalBytes, List<string> warnings)
    {
        try
        {
            // The factory may return null, which means there is no icon to write and is not an
            // error.
            using var source = iconSource();
            if (source is null)
                return false;
            // The destination is closed before its length is read so the size includes all flushed
            // bytes.
            using (var destination = File.Create(Plan.InstalledIcon))
                source.CopyTo(destination);
            totalBytes += new FileInfo(Plan.InstalledIcon).Length;
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            warnings.Add(L.T($"Simge yazılamadı; kısayollar programın kendi simgesini kullanır: {e.Message}"));
            return false;
        }
    }

    private void TryShortcut(string path, string? icon, string label, List<string> warnings)
    {
        try
        {
            ShellShortcut.Create(path, Plan.InstalledExe, Plan.InstallRoot, icon, InstallPlan.ShortcutDescription);
        }
        catch (Exception e)
        {
            warnings.Add(L.T($"{label} kısayolu oluşturulamadı: {e.Message}"));
        }
    }

    private static void TryDeleteFile(string path, List<string> warnings)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            warnings.Add(L.T($"Silinemedi: {path} ({e.Message})"));
        }
    }

    /// <summary>
    /// Kurulum klasörü şu an silinemiyorsa (ör. program kendisi oradan çalışıyor) klasörü
    /// sildirecek bir cmd işi gizli pencerede başlatılır.
    /// </summary>
    private bool ScheduleFolderRemoval(List<string> warnings)
    {
        try
        {
            // Started detached; the returned process is not waited on, so it outlives this method
            // and this program.
            using var process = Process.Start(new ProcessStartInfo(
                Path.Combine(Environment.SystemDirectory, "cmd.exe"),
                Plan.CleanupArguments)
            {
                UseShellExecute = false,        // CreateNoWindow yalnız böyle çalışır
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = Path.GetTempPath(),
            });
            return true;
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException)
        {
            warnings.Add(L.T($"Kurulum klasörü silinmek üzere zamanlanamadı; elle silebilirsiniz: {Plan.InstallRoot} ({e.Message})"));
            return false;
        }
    }
}
