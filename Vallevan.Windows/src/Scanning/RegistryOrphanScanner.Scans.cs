/*
 * Finds registry entries that point at files or folders that no longer exist, and reports each one
 * as a RegistryOrphan record. ScanAll runs six scans in a fixed order, checks for cancellation and
 * reports a label before each one, and gathers all results into one list. Each scan walks fixed
 * key paths under LocalMachine and/or CurrentUser through _registry and asks OrphanRules whether
 * an entry is orphaned, with _files doing the expansion and existence checks. For each orphan it
 * yields a kind, root, key path, value name, display name, localized detail text and target path.
 * The scans are lazy iterators, so registry reads happen only while a caller enumerates them.
 */
using Vallevan.Core.Localization;
using Vallevan.Windows.Parsing;
using Vallevan.Windows.Platform;
using Vallevan.Windows.Rules;

namespace Vallevan.Windows.Scanning;

/// <summary>
/// Var olmayan dosyalara işaret eden artık kayıt defteri girdilerini bulur.
/// </summary>
public sealed class RegistryOrphanScanner
{
    /// <summary>
    /// Each plain path has a WOW6432Node twin, which is where 64-bit Windows keeps 32-bit programs'
    /// registrations. Scans pair them so that both views are checked.
    /// </summary>
    private const string UninstallPath = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
    private const string Wow64UninstallPath = "Software\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
    private const string AppPathsPath = "Software\\Microsoft\\Windows\\CurrentVersion\\App Paths";
    private const string Wow64AppPathsPath = "Software\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\App Paths";
    private const string SharedDllsPath = "Software\\Microsoft\\Windows\\CurrentVersion\\SharedDLLs";
    private const string Wow64SharedDllsPath = "Software\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\SharedDLLs";
    private const string MuiCachePath = "Software\\Classes\\Local Settings\\Software\\Microsoft\\Windows\\Shell\\MuiCache";
    private const string FontsPath = "Software\\Microsoft\\Windows NT\\CurrentVersion\\Fonts";
    private const string RunPath = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
    private const string RunOncePath = "Software\\Microsoft\\Windows\\CurrentVersion\\RunOnce";
    private const string Wow64RunPath = "Software\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Run";
    private const string Wow64RunOncePath = "Software\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\RunOnce";

    /// <summary>
    /// Every read goes through this abstraction, and no scan writes to the registry.
    /// </summary>
    private readonly IRegistry _registry;
    private readonly FileProbe _files;
    /// <summary>
    /// Passed to OrphanRules for the font orphan check and for building the font file path that is
    /// reported.
    /// </summary>
    private readonly string _fontsDirectory;

    public RegistryOrphanScanner(IRegistry registry, FileProbe files, string fontsDirectory)
    {
        _registry = registry;
        _files = files;
        _fontsDirectory = fontsDirectory;
    }

    /// <summary>Tüm taramaları sırayla çalıştırır.</summary>
    public IReadOnlyList<RegistryOrphan> ScanAll(
        Action<string>? progress = null,
        CancellationToken ct = default)
    {
        // Shared by the Step closure, which appends to it stage by stage.
        var all = new List<RegistryOrphan>();

        // Her aşamanın etiketi, o aşama taranmadan hemen önce bildirilir.
        void Step(string label, Func<IEnumerable<RegistryOrphan>> scan)
        {
            // Cancellation is checked only between stages. ct is not passed into the scans, so a
            // stage that has already started runs to completion.
            ct.ThrowIfCancellationRequested();
            progress?.Invoke(label);
            // AddRange fully enumerates the lazy scan here, so all of that stage's registry reads
            // happen inside this call.
            all.AddRange(scan());
        }

        // Stages run in this order, so results are grouped by kind in the same order: uninstall,
        // app paths, shared DLLs, MUI cache, fonts, startup.
        Step(L.T("Kaldırma girdileri"), ScanUninstallEntries);
        Step(L.T("Uygulama yolları"), ScanAppPaths);
        Step(L.T("Paylaşılan DLL'ler"), ScanSharedDlls);
        Step(L.T("MUI önbelleği"), ScanMuiCache);
        Step(L.T("Yazı tipleri"), ScanFonts);
        Step(L.T("Başlangıç girdileri"), ScanRunEntries);

        return all;
    }

    /// <summary>
    /// Kaldırıcısı ve kurulum klasörü bulunmayan kaldırma girdileri.
    /// Windows Installer girdileri atlanır.
    /// </summary>
    public IEnumerable<RegistryOrphan> ScanUninstallEntries()
    {
        // CurrentUser is read only at the plain path, with no WOW6432Node variant.
        foreach (var (root, baseKey) in new[]
        {
            (RegistryRoot.LocalMachine, UninstallPath),
            (RegistryRoot.LocalMachine, Wow64UninstallPath),
            (RegistryRoot.CurrentUser, UninstallPath),
        })
        {
            foreach (var subKey in _registry.GetSubKeyNames(root, baseKey))
            {
                var path  = $"{baseKey}\\{subKey}";
                // A missing value is not 1, so the entry is still checked. Only entries explicitly
                // marked with 1 are skipped.
                if (_registry.GetInt32(root, path, "WindowsInstaller") == 1)
                    continue;

                var uninstallString = _registry.GetString(root, path, "UninstallString");
                var installLocation = _registry.GetString(root, path, "InstallLocation");
                // Either string may be null when the value is absent. The orphan decision for both
                // uninstaller and install folder is left to OrphanRules.
                if (!OrphanRules.IsUninstallEntryOrphan(uninstallString, installLocation, _files))
                    continue;

                // Works out the executable part of the command line, using _files for environment
                // expansion and file existence tests. The result is both shown in the detail text
                // and reported as the target.
                var target = RegistryPathResolver.ExtractExecutable(
                    uninstallString,
                    _files.Expand,
                    _files.FileExists);
                var displayName = _registry.GetString(root, path, "DisplayName");

                yield return new RegistryOrphan(
                    RegistryOrphanKind.UninstallEntry,
                    root,
                    path,
                    null,
                    !string.IsNullOrWhiteSpace(displayName) ? displayName.Trim() : subKey,
                    L.T($"Kaldırıcı yok: {target} · Kurulum klasörü yok: {WinPath.Clean(installLocation)}"),
                    target);
            }
        }
    }

    /// <summary>
    /// Varsayılan değeri var olmayan bir dosyaya işaret eden App Paths anahtarları.
    /// </summary>
    public IEnumerable<RegistryOrphan> ScanAppPaths()
    {
        foreach (var (root, baseKey) in new[]
        {
            (RegistryRoot.LocalMachine, AppPathsPath),
            (RegistryRoot.LocalMachine, Wow64AppPathsPath),
            (RegistryRoot.CurrentUser,  AppPathsPath),
        })
        {
            foreach (var subKey in _registry.GetSubKeyNames(root, baseKey))
            {
                var path = $"{baseKey}\\{subKey}";
                // The empty value name reads the key's default value, which holds the application
                // path.
                var value = _registry.GetString(root, path, "");
                if (!OrphanRules.IsAppPathOrphan(value, _files))
                    continue;

                var target = RegistryPathResolver.ExtractExecutable(
                    value,
                    _files.Expand,
                    _files.FileExists);

                yield return new RegistryOrphan(
                    RegistryOrphanKind.AppPath,
                    root,
                    path,
                    null,
                    subKey,
                    L.T($"İşaret ettiği dosya yok: {target}"),
                    target);
            }
        }
    }

    /// <summary>
    /// 64 bit ve 32 bit SharedDLLs listelerinde dosyası bulunmayan değerler.
    /// </summary>
    public IEnumerable<RegistryOrphan> ScanSharedDlls()
    {
        // Only LocalMachine is scanned for SharedDLLs, in both the 64-bit and 32-bit views.
        foreach (var sharedDlls in new[]
        {
            SharedDllsPath,
            Wow64SharedDllsPath,
        })
            foreach (var value in _registry.GetValueNames(
                RegistryRoot.LocalMachine,
                sharedDlls))
            {
                // The empty name is the key's default value. Here the value name itself is the
                // file path, so an empty name has nothing to check.
                if (value.Length == 0)
                    continue;
                if (!OrphanRules.IsSharedDllOrphan(value, _files))
                    continue;

                // The reference count is read only for orphans. When it cannot be read, the count
                // part is left out of the detail text.
                var refCount = _registry.GetInt32(
                    RegistryRoot.LocalMachine,
                    sharedDlls,
                    value);
                // The value name is expanded and cleaned into a full path, and its last component
                // becomes the display name.
                var full = WinPath.Clean(_files.Expand(value));
                var name = WinPath.FileName(full);

                yield return new RegistryOrphan(
                    RegistryOrphanKind.SharedDll,
                    RegistryRoot.LocalMachine,
                    sharedDlls,
                    value,
                    name,
                    refCount is { } count
                        ? L.T($"Dosya yok: {full} · referans sayısı {count}")
                        : L.T($"Dosya yok: {full}"),
                    full);
            }
    }

    /// <summary>
    /// Programı artık bulunmayan MUI önbelleği girdileri.
    /// </summary>
    public IEnumerable<RegistryOrphan> ScanMuiCache()
    {
        foreach (var value in _registry.GetValueNames(
            RegistryRoot.CurrentUser,
            MuiCachePath))
        {
            // The program path is derived from the value name. A null result means no path could
            // be derived, and that entry is skipped.
            var programPath = OrphanRules.MuiCacheFilePath(value);
            // PathExists is used here instead of FileExists as in other scans, so an existing path
            // of either kind counts as present.
            if (programPath is null || _files.PathExists(programPath))
                continue;

            yield return new RegistryOrphan(
                RegistryOrphanKind.MuiCache,
                RegistryRoot.CurrentUser,
                MuiCachePath,
                value,
                WinPath.FileName(programPath),
                L.T($"Program artık yok: {programPath}"),
                programPath);
        }
    }

    /// <summary>Yazı tipi dosyası bulunmayan yazı tipi kayıtları.</summary>
    public IEnumerable<RegistryOrphan> ScanFonts()
    {
        // Machine-wide and per-user font registrations are both checked at the same key path.
        foreach (var root in new[] { RegistryRoot.LocalMachine, RegistryRoot.CurrentUser })
            foreach (var valueName in _registry.GetValueNames(
                root,
                FontsPath))
            {
                // The default value is not a font registration, so the empty name is skipped.
                if (valueName.Length == 0)
                    continue;
                var fileName = _registry.GetString(root, FontsPath, valueName);
                if (!OrphanRules.IsFontOrphan(fileName, _fontsDirectory, _files))
                    continue;

                // The ! operator suppresses the nullable warning. This line is reached only after
                // IsFontOrphan accepted this fileName.
                var fontFile = OrphanRules.FontFilePath(fileName!, _fontsDirectory);
                yield return new RegistryOrphan(
                    RegistryOrphanKind.Font,
                    root,
                    FontsPath,
                    valueName,
                    valueName,
                    L.T($"Yazı tipi dosyası yok: {fontFile}"),
                    fontFile);
            }
    }

    /// <summary>
    /// Çalıştırılacak dosyası bulunmayan Run ve RunOnce girdileri.
    /// </summary>
    public IEnumerable<RegistryOrphan> ScanRunEntries()
    {
        // The six locations are Run and RunOnce for the current user, and both 64-bit and 32-bit
        // views under LocalMachine.
        foreach (var (root, baseKey) in new[]
        {
            (RegistryRoot.CurrentUser,  RunPath),
            (RegistryRoot.CurrentUser,  RunOncePath),
            (RegistryRoot.LocalMachine, RunPath),
            (RegistryRoot.LocalMachine, RunOncePath),
            (RegistryRoot.LocalMachine, Wow64RunPath),
            (RegistryRoot.LocalMachine, Wow64RunOncePath),
        })
        {
            foreach (var value in _registry.GetValueNames(root, baseKey))
            {
                if (value.Length == 0)
                    continue;

                var command = _registry.GetString(root, baseKey, value);
                // command may be null when the value is not a string. OrphanRules decides for that
                // case too.
                if (!OrphanRules.IsRunEntryOrphan(command, _files))
                    continue;

                var target = RegistryPathResolver.ExtractExecutable(
                    command,
                    _files.Expand,
                    _files.FileExists);

                // The value name serves as both value identifier and display name. The detail text
                // also shows the raw command, so arguments stay visible next to the extracted
                // target.
                yield return new RegistryOrphan(
                    RegistryOrphanKind.StartupEntry,
                    root,
                    baseKey,
                    value,
                    value,
                    L.T($"Başlangıçta çalıştırılmak istenen dosya yok: {target} · Komut: {command}"),
                    target);
            }
        }
    }
}
