/*
 * Finds folders and registry keys left behind by uninstalled programs and removes them on request.
 * A scan builds one list of installed programs from the uninstall registry entries plus the Store
 * packages reported by PowerShell. It gathers the image paths of running processes and gives both
 * to a single LeftoverMatcher. That matcher judges the top-level folders under each root and is
 * then reused by the registry scanner. A fix moves folder findings to the Recycle Bin one by one,
 * exports each registry key, then deletes only the exported keys in one batch. The payload type
 * (FolderLeftover or RegistryLeftover) selects both the fix path and the actions offered for a
 * finding.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Platform;
using Vallevan.Core.Scanning;
using Vallevan.Core.Util;
using Vallevan.Windows.Interop;
using Vallevan.Windows.Parsing;
using Vallevan.Windows.Platform;
using Vallevan.Windows.Rules;
using Vallevan.Windows.Scanning;

namespace Vallevan.Windows.Modules;

/// <summary>
/// Program Kalıntıları: kaldırılmış programlardan geride kalan uygulama klasörleri ve kayıt defteri
/// anahtarları. Yüklü program listesinde (kayıt defteri ve Microsoft Store) karşılığı olmayan ve
/// çalışan bir süreçle eşleşmeyen öğeler bulgu olur; hepsi işaretsiz gelir.
///
/// Güvenlik kararları:
///  - Klasörler silinmez, Geri Dönüşüm Kutusu'na taşınır (geri alınabilir).
///  - Kayıt defteri anahtarları önce reg export ile yedeklenir; yedek alınamazsa anahtar silinmez.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class LeftoversModule : CareModuleBase
{
    /// <summary>
    /// Used as the Group of every registry finding and as the progress label of the registry phase.
    /// </summary>
    public static string GroupRegistry => L.T("Kayıt defteri anahtarları");

    // Bulgu eylemleri: bir program kalıntısını silmeden önce ne olduğu görülebilir: klasör veya yedekler.
    private const string ActionOpenFolder = "open-folder";
    private const string ActionShowBackups = "show-backups";

    /// <summary>
    /// Version is turned into a string so ConvertTo-Json writes it as text rather than as a nested
    /// object; -Compress keeps the JSON on one line for AppxPackageParser.
    /// </summary>
    private const string AppxScript = "Get-AppxPackage | Select-Object Name,PackageFullName,@{n='Version';e={$_.Version.ToString()}},InstallLocation,IsFramework,NonRemovable,SignatureKind | ConvertTo-Json -Compress";

    private readonly PlatformServices _services;
    private readonly IRegistry _registry;
    private readonly KnownFolders _folders;
    private readonly RegistryBackup _backup;
    private readonly RegistryEditor _editor;

    public LeftoversModule(PlatformServices services, IRegistry registry, KnownFolders folders)
    {
        _services = services;
        _registry = registry;
        _folders = folders;
        // One backup directory is shared by the exporter, the editor and the show-backups action,
        // so the folder the user opens is the one the exports were written to.
        var backupDir = RegistryBackup.DefaultDirectory(services.Paths);
        _backup = new RegistryBackup(backupDir, services.Commands);
        _editor = new RegistryEditor(registry, services.Privileged, backupDir);
    }

    public override string Id => "leftovers";

    public override string Name => L.T("Program Kalıntıları");

    public override string Description => L.T("Kaldırılmış programlardan kalan klasörleri ve kayıt defteri anahtarlarını bulur. Klasörler Geri Dönüşüm Kutusu'na taşınır, anahtarlar yedeklenip silinir; hepsi işaretsiz gelir.");

    public override ModuleCategory Category => ModuleCategory.Tools;

    public override bool IncludedInQuickCare => false;

    /// Bulguların nasıl giderilirleri: klasörler Geri Dönüşüm Kutusu'na taşınır (geri alınabilir);
    /// kayıt defteri anahtarları yedeklenip silinir.
    public override string FixVerb => L.T("Geri Dönüşüm Kutusu'na taşı");

    /// Taranan ağaçlar (ad, yol, yetki). Aynı dizin birden çok kez taranmasın diye yolu tekilleştirilir.
    public IReadOnlyList<(string Name, string Path, bool RequiresElevation)> Roots()
    {
        var candidates = new List<(string Name, string Path, bool RequiresElevation)>
        {
            ("Program Files", _folders.ProgramFiles, true),
            ("Program Files (x86)", _folders.ProgramFilesX86, true),
            ("ProgramData", _folders.ProgramData, true),
            (L.T("Yerel uygulama verisi (%LOCALAPPDATA%)"), _folders.LocalAppData, false),
            (L.T("Gezici uygulama verisi (%APPDATA%)"), _folders.RoamingAppData, false),
            (L.T("Kullanıcı programları (%LOCALAPPDATA%\\Programs)"), System.IO.Path.Combine(_folders.LocalAppData, "Programs"), false),
        };
        // Paths are compared case-insensitively after trailing backslashes are trimmed, so
        // "C:\Foo\" and "c:\foo" count as one root; the first candidate wins, so list order
        // decides which name and elevation flag survive.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Empty or null paths are dropped before they reach the set; ToList runs the filter once,
        // so the side effect of seen.Add happens exactly once per candidate.
        return candidates.Where(r => !string.IsNullOrEmpty(r.Path) && seen.Add(r.Path.TrimEnd('\\'))).ToList();
    }

    protected override async Task<IReadOnlyList<Finding>> ScanCoreAsync(IProgress<ScanProgress>? progress, List<string> warnings, CancellationToken ct)
    {
        progress?.Report(new ScanProgress(L.T("Yüklü programlar"), Fraction: 0.05));

        // The registry read is synchronous, so it runs on the thread pool; the token only stops it
        // before it starts.
        var installed = await Task.Run(() => UninstallEntryReader.Read(_registry, includeHidden: false), ct).ConfigureAwait(false);
        var keys = installed.Select(InstalledKey.FromProgram).ToList();

        // Store/MSIX uygulamaları uninstall anahtarlarında görünmez; Get-AppxPackage ile okunmazsa
        // klasörleri kalıntı sanılır.
        progress?.Report(new ScanProgress(L.T("Microsoft Store uygulamaları"), Fraction: 0.15));
        try
        {
            var result = await PowerShellRunner.RunAsync(_services.Commands, AppxScript, ct, TimeSpan.FromSeconds(120)).ConfigureAwait(false);
            var store = AppxPackageParser.Parse(result.StdOut);
            // A warning is added only when nothing was parsed and the command failed; partial
            // output from a failed run is still used without a warning.
            if (store.Count == 0 && !result.Success)
                warnings.Add(L.T($"Store uygulamaları listelenemedi; Store uygulamalarının klasörleri kalıntı sanılabilir: {result.ErrorSummary}"));
            keys.AddRange(store.Select(InstalledKey.FromStore));
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the general catch below does not turn it into a warning.
            throw;
        }
        catch (Exception ex)
        {
            warnings.Add(L.T($"Store uygulamaları listelenemedi: {ex.Message}"));
        }

        progress?.Report(new ScanProgress(L.T("Çalışan süreçler"), Fraction: 0.25));
        // The same matcher is passed to the registry scanner, so folders and keys are judged
        // against the same installed and running sets.
        var matcher = new LeftoverMatcher(keys, RunningExecutables());
        var now = DateTimeOffset.UtcNow;
        var findings = new List<Finding>();

        // ---- 1) Uygulama verisi klasörleri
        var roots = Roots();
        for (var i = 0; i < roots.Count; i++)
        {
            var (name, dir, requiresElevation) = roots[i];
            // Folder progress spans 0.3 to 0.8; with 6 roots, the root at index 2 reports 0.3 +
            // 0.5 * 2 / 6 ≈ 0.47.
            progress?.Report(new ScanProgress(name, Fraction: 0.3 + 0.5 * i / roots.Count));
            foreach (var entry in DirectoryWalker.TopLevelDirectories(dir))
            {
                ct.ThrowIfCancellationRequested();
                DateTimeOffset modified;
                // A folder whose timestamp cannot be read is skipped without a warning;
                // SpecifyKind makes the offset zero.
                try { modified = new DateTimeOffset(DateTime.SpecifyKind(entry.LastWriteTimeUtc, DateTimeKind.Utc)); }
                catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException) { continue; }
                // Only folders judged Candidate go on to be measured, so sizing cost is paid only
                // for findings.
                if (matcher.Judge(entry.FullName, modified, now) != LeftoverVerdict.Candidate) continue;

                // Erişilemeyen alt klasörler sayılır; boyutun eksik olabileceği not edilir.
                var errors = 0;
                // The error callback only counts failures; the walk goes on and the size is
                // reported as possibly short.
                var size = FolderSizer.Measure(entry.FullName, new WalkOptions { OnError = (_, _) => errors++ }, ct);
                var note = errors > 0
                    ? " (" + L.T($"{errors} alt klasöre erişilemedi; boyut eksik olabilir") + ")"
                    : "";
                findings.Add(new Finding
                {
                    Id = "folder:" + entry.FullName,
                    ModuleId = Id,
                    Group = name,
                    Title = entry.Name,
                    Detail = L.T($"Yüklü program listesinde ve Store uygulamalarında karşılığı yok, çalışan bir süreç kullanmıyor, son değişiklik {TimeFormatter.Relative(modified)}. {size.Files} dosya{note}. Emin değilseniz önce 'Klasörü aç' ile bakın; taşıma Geri Dönüşüm Kutusu'na gider, geri alınabilir."),
                    Path = entry.FullName,
                    SizeBytes = size.Bytes,
                    ItemCount = Math.Max(1, size.Files),
                    Severity = Severity.Medium,
                    SelectedByDefault = false,
                    RequiresElevation = requiresElevation,
                    CanFix = true,
                    Timestamp = modified.ToLocalTime(),
                    Payload = new FolderLeftover(entry.FullName, modified),
                });
            }
        }

        // ---- 2) Kayıt defteri anahtarları
        progress?.Report(new ScanProgress(GroupRegistry, Fraction: 0.85));
        try
        {
            var scanner = new RegistryLeftoverScanner(_registry, FileProbe.Real(), matcher);
            var found = await Task.Run(() => scanner.Scan(ct), ct).ConfigureAwait(false);
            // A registry scan failure becomes a warning, and the folder findings gathered so far
            // are still returned.
            findings.AddRange(found.Select(ToFinding));
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            warnings.Add(L.T($"Kayıt defteri taranamadı: {ex.Message}"));
        }

        progress?.Report(new ScanProgress(L.T("Bitti"), Fraction: 1.0));
        return findings;
    }

    private Finding ToFinding(RegistryLeftover o)
    {
        // For example, SubKeyCount 3 adds ", 3 alt anahtar" to the detail; zero adds nothing.
        var extra = o.SubKeyCount > 0 ? ", " + L.T($"{o.SubKeyCount} alt anahtar") : "";
        return new Finding
        {
            Id = o.Id,
            ModuleId = Id,
            Group = GroupRegistry,
            Title = o.Name,
            Detail = L.T($"{o.Location}{extra} · kurulum yolu artık yok: {o.MissingPath}. Yüklü program listesinde karşılığı yok. Silmeden önce anahtar reg export ile yedeklenir."),
            Path = o.Location,
            Severity = Severity.Medium,
            SelectedByDefault = false,
            RequiresElevation = o.Root == RegistryRoot.LocalMachine,
            CanFix = true,
            Payload = o,
        };
    }

    /// Çalışan süreçlerin yolları. Yolu okunamayan süreç atlanır; süreç listesi alınamazsa boş döner.
    private static List<string> RunningExecutables()
    {
        var paths = new List<string>();
        Process[] processes;
        try { processes = Process.GetProcesses(); }
        catch (Exception) { return paths; }
        try
        {
            foreach (var process in processes)
            {
                string? path = null;
                // The Win32 image path is tried first and MainModule is the fallback; any
                // exception leaves this process out.
                try { path = Win32.GetProcessImagePath(process.Id) ?? process.MainModule?.FileName; }
                catch (Exception) { }
                if (!string.IsNullOrEmpty(path)) paths.Add(path);
            }
        }
        finally
        {
            // Every process object is disposed, even if the loop throws.
            foreach (var process in processes) process.Dispose();
        }
        return paths;
    }

    // ---- Temizle -------------------------------------------------------------------

    /// Klasörler Geri Dönüşüm Kutusu'na taşınır (geri alınabilir); kayıt defteri anahtarları önce
    /// yedeklenir ve ancak yedek başarılıysa silinir.
    public override async Task<FixResult> FixAsync(IReadOnlyList<Finding> findings, IProgress<FixProgress>? progress, CancellationToken ct)
    {
        // Findings of other modules or not fixable are dropped without an outcome.
        var chosen = findings.Where(f => f.ModuleId == Id && f.CanFix).ToList();
        if (chosen.Count == 0) return FixResult.Empty(Id);

        var outcomes = new List<FixOutcome>(chosen.Count);
        // The counter runs across both phases, so progress rises steadily; done++ reports the
        // value before the increment.
        var done = 0;

        foreach (var folder in chosen.Where(f => f.Payload is FolderLeftover))
        {
            ct.ThrowIfCancellationRequested();
            progress?.Report(new FixProgress(folder.Title, done++, chosen.Count));
            var payload = (FolderLeftover)folder.Payload!;
            try
            {
                // On success the finding's SizeBytes is credited as freed; on failure the message
                // depends on whether the folder needed elevation.
                var moved = await _services.Trash.TryMoveToTrashAsync(payload.Directory, ct).ConfigureAwait(false);
                outcomes.Add(moved
                    ? new FixOutcome(folder, true, folder.SizeBytes)
                    : new FixOutcome(folder, false, 0, folder.RequiresElevation
                        ? L.T("Geri Dönüşüm Kutusu'na taşınamadı; bu klasör yönetici yetkisi ister. Vallevan'ı yönetici olarak çalıştırıp yineleyin ya da klasörü Gezgin'den silin.")
                        : L.T("Geri Dönüşüm Kutusu'na taşınamadı (kilitli dosya olabilir). Klasörü açıp kullanan programı kapatın.")));
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Other errors are recorded as a failed outcome and the loop moves on to the next
                // folder.
                outcomes.Add(new FixOutcome(folder, false, 0, ex.Message));
            }
        }

        var registryKeys = chosen.Where(f => f.Payload is RegistryLeftover).ToList();
        var deletions = new List<(Finding Finding, RegistryLeftover Leftover)>();
        foreach (var key in registryKeys)
        {
            ct.ThrowIfCancellationRequested();
            progress?.Report(new FixProgress(L.T($"Yedekleniyor: {key.Title}"), done++, chosen.Count));
            var leftover = (RegistryLeftover)key.Payload!;
            // A null path means the export failed, and that key is kept out of the deletion batch.
            var backupPath = await _backup.ExportAsync(leftover.Root, leftover.Key, ct).ConfigureAwait(false);
            if (backupPath == null)
            {
                // Yedek alınamadıysa bu anahtar silinmez.
                outcomes.Add(new FixOutcome(key, false, 0, L.T("Yedek alınamadı (reg export başarısız); güvenlik için silinmedi.")));
                continue;
            }
            deletions.Add((key, leftover));
        }

        if (deletions.Count > 0)
        {
            progress?.Report(new FixProgress(L.T("Anahtarlar siliniyor"), done, chosen.Count));
            // All backed-up keys go to the editor in one call.
            var edit = await _editor.DeleteAsync(deletions.Select(p => p.Leftover.Deletion).ToList(), ct).ConfigureAwait(false);
            foreach (var (finding, leftover) in deletions)
            {
                // Success is judged by whether the key is gone afterwards, not by the batch
                // result, so a deleted key counts as fixed even if the batch reported errors.
                if (!_registry.KeyExists(leftover.Root, leftover.Key))
                {
                    outcomes.Add(new FixOutcome(finding, true));
                    continue;
                }
                // The reason is the first error that names this key, otherwise the first error of
                // the batch, otherwise a generic message.
                var reason = edit.Errors.FirstOrDefault(e => e.Contains(leftover.Key, StringComparison.OrdinalIgnoreCase))
                             ?? edit.Errors.FirstOrDefault()
                             ?? L.T("Silinemedi.");
                outcomes.Add(new FixOutcome(finding, false, 0, reason));
            }
        }

        progress?.Report(new FixProgress(L.T("Bitti"), chosen.Count, chosen.Count));
        // Outcomes are ordered as folders, then failed backups, then deletions, not in the order
        // the findings came in.
        return new FixResult { ModuleId = Id, Outcomes = outcomes };
    }

    /// Tek bir bulguyu giderir.
    protected override async Task<FixOutcome> FixOneAsync(Finding finding, CancellationToken ct)
    {
        // The result is empty when the finding belongs to another module, is not fixable, or
        // carries an unknown payload; the fallback outcome covers that case.
        var result = await FixAsync(new[] { finding }, progress: null, ct).ConfigureAwait(false);
        return result.Outcomes.Count > 0
            ? result.Outcomes[0]
            : new FixOutcome(finding, false, 0, L.T("Bu bulgunun verisi tanınmadı."));
    }

    // ---- Bulgu eylemleri ------------------------------------------------------------

    public override IReadOnlyList<FindingAction> GetActions(Finding finding) => finding.Payload switch
    {
        FolderLeftover => new[]
        {
            new FindingAction(ActionOpenFolder, L.T("Klasörü aç")),
        },
        RegistryLeftover => new[]
        {
            new FindingAction(ActionShowBackups, L.T("Yedekleri göster")),
        },
        _ => Array.Empty<FindingAction>(),
    };

    /// <summary>
    /// Both actions run synchronously and are wrapped in completed tasks.
    /// </summary>
    public override Task<ActionResult> RunActionAsync(Finding finding, FindingAction action, CancellationToken ct)
    {
        switch (action.Id)
        {
            // The guard sends open-folder on a non-folder finding to the default failure.
            case ActionOpenFolder when finding.Payload is FolderLeftover folder:
                return Task.FromResult(ShellLauncher.OpenFolder(folder.Directory));

            // Does not look at the payload; the directory is created first so it can be opened
            // even before any export has run.
            case ActionShowBackups:
                try { System.IO.Directory.CreateDirectory(_backup.Directory); }
                catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
                {
                    return Task.FromResult(ActionResult.Fail(L.T($"Yedek klasörü açılamadı: {ex.Message}")));
                }
                return Task.FromResult(ShellLauncher.OpenFolder(_backup.Directory));

            default:
                // Unknown action ids fail instead of throwing.
                return Task.FromResult(ActionResult.Fail(L.T("Bu modülde böyle bir eylem yok.")));
        }
    }
}
