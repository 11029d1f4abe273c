/*
 * Scans for browser and Windows privacy traces and deletes the findings the user selects. `Scan`
 * walks the file groups from `PrivacyCatalog`, then the registry trace groups, and turns each
 * non-empty group into a `Finding` whose payload type later decides how `FixOneAsync` cleans it.
 * Cookie groups with a configured keep list get a special finding that deletes only the non-kept
 * cookies inside the database instead of deleting the file. Whether a browser process is running
 * is checked at scan time for the detail text, and again at fix time before anything is touched.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Privacy;
using Vallevan.Core.Scanning;
using Vallevan.Core.Settings;
using Vallevan.Windows.Platform;
using Vallevan.Windows.Rules;
using Vallevan.Windows.Scanning;

namespace Vallevan.Windows.Modules;

/// <summary>
/// İnternet ve sistem gizlilik izleri: tarayıcı önbellekleri, geçmiş ve çerezler, Windows'un
/// son kullanılanlar / etkinlik / bildirim / arama / Çalıştır geçmişi, Office son belgeleri.
///
/// Tarayıcı burada kapatılmaz: açık bir tarayıcının dosyaları temizlenmez;
/// kullanıcı istediği zaman kapatıp yeniden tarayabilir.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class PrivacyModule : CareModuleBase, ICookieSource
{
    /// <summary>
    /// Action id that `GetActions` offers and `RunActionAsync` matches to open the finding's
    /// folder.
    /// </summary>
    private const string ActionReveal = "reveal";

    private readonly IRegistry _registry;
    private readonly KnownFolders _folders;
    /// <summary>
    /// Optional; when null the cookie keep list is treated as empty, so cookie groups fall back to
    /// whole-file deletion.
    /// </summary>
    private readonly ISettingsProvider? _settings;

    public PrivacyModule(IRegistry registry, KnownFolders folders, ISettingsProvider? settings = null)
    {
        _registry = registry;
        _folders = folders;
        _settings = settings;
    }

    public override string Id => "privacy";
    public override string Name => L.T("Gizlilik İzleri");
    public override string Description => L.T(
        "Tarayıcı önbelleklerini, geçmişi ve çerezleri, Windows'un son kullanılanlar / " +
        "etkinlik / bildirim / arama / Çalıştır geçmişi ile Office son belgeler gibi izlerini temizler.");
    public override ModuleCategory Category => ModuleCategory.Cleanup;

    protected override Task<IReadOnlyList<Finding>> ScanCoreAsync(
        IProgress<ScanProgress>? progress, List<string> warnings, CancellationToken ct)
    {
        // Passing `ct` to `Task.Run` means the work never starts if cancellation was already
        // requested.
        return Task.Run<IReadOnlyList<Finding>>(() => Scan(progress, warnings, ct), ct);
    }

    private IReadOnlyList<Finding> Scan(IProgress<ScanProgress>? progress, List<string> warnings, CancellationToken ct)
    {
        var findings = new List<Finding>();
        IReadOnlyList<PrivacyFileGroup> groups = PrivacyCatalog.Build(_folders);
        // Caches one process lookup per locking process name, case-insensitively, because several
        // profiles of the same browser share it.
        var running = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        for (int i = 0; i < groups.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            PrivacyFileGroup g = groups[i];
            // Progress is split into `groups.Count + 1` slots, with the last slot reserved for the
            // registry step. For 4 groups it reports 0, 0.2, 0.4 and 0.6, then 0.8 for the
            // registry and 1 when done.
            progress?.Report(new ScanProgress($"{g.Group}: {g.Title}", (double)i / (groups.Count + 1)));

            List<FileEntry> files = FileGroupSupport.Collect(g.Sources, null, ct, out int inaccessibleDirs);
            if (inaccessibleDirs > 0)
                warnings.Add(L.T($"{g.Group} — {g.Title}: {inaccessibleDirs} klasöre erişilemedi."));
            // Empty groups produce no finding at all.
            if (files.Count == 0) continue;

            string detail = g.Detail;
            bool isRunning = false;
            if (g.LockingProcess is not null)
            {
                // On a cache miss the lookup result is stored and assigned to `isRunning` in one
                // expression.
                if (!running.TryGetValue(g.LockingProcess, out isRunning))
                    running[g.LockingProcess] = isRunning = IsProcessRunning(g.LockingProcess);
                if (isRunning)
                    detail += " " + L.T($"{g.Group} şu an açık; kapatmadan temizlenemez.");
            }

            // When the except-variant handles a cookie group it returns true and the standard
            // whole-file row is skipped. A null `exceptFinding` still means handled: either
            // nothing remains to delete or the database could not be read.
            if (g.Id.EndsWith(":cookies", StringComparison.Ordinal) && g.LockingProcess is not null
                && TryCookieExceptFinding(g, files.Select(f => f.Path).ToList(), isRunning, warnings, out Finding? exceptFinding))
            {
                if (exceptFinding is not null) findings.Add(exceptFinding);
                continue;
            }

            // Recursive sources are passed for empty-directory cleanup after deletion. The first
            // source's directory becomes the finding path that the reveal action opens.
            findings.Add(FileGroupSupport.ToFinding(
                Id, g.Id, g.Group, g.Title, detail, files, g.SelectedByDefault, requiresElevation: false,
                directoriesForEmptyCleanup: g.Sources.Where(s => s.Recursive).Select(s => s.Directory),
                lockingProcess: g.LockingProcess,
                path: g.Sources[0].Directory));
        }

        progress?.Report(new ScanProgress(L.T("Kayıt defteri izleri"), (double)groups.Count / (groups.Count + 1)));
        // A registry value with an empty name is the key's default value, so it is listed under a
        // localized placeholder label.
        foreach (RegistryTraceGroup group in PrivacyRegistryTraces.Collect(_registry))
            findings.Add(new Finding
            {
                Id = $"reg:{group.Id}",
                ModuleId = Id,
                Group = group.Group,
                Title = group.Title,
                Detail = group.Detail,
                Path = group.Key,
                ItemCount = group.Values.Count,
                Items = group.Values.Select(v => v.Name.Length == 0 ? L.T("(varsayılan)") : v.Name).ToList(),
                Severity = Severity.Low,
                SelectedByDefault = group.SelectedByDefault,
                Payload = new RegistryValuesPayload(group.Values),
            });

        progress?.Report(new ScanProgress(L.T("Bitti"), 1));
        return findings;
    }

    /// <summary>
    /// Prefers a `Cookies` file inside a `Network` folder, then any `Cookies` file (both Chromium),
    /// then `cookies.sqlite` (Firefox). For example, given `Default\Cookies` and
    /// `Default\Network\Cookies`, the `Network` one is chosen. It returns null when none match.
    /// </summary>
    private static (string File, CookieDbKind Kind)? CookieDatabaseOf(IEnumerable<string> files)
    {
        var list = files.ToList();
        string? chromium = list.FirstOrDefault(f =>
            Path.GetFileName(f).Equals("Cookies", StringComparison.OrdinalIgnoreCase) &&
            (Path.GetFileName(Path.GetDirectoryName(f))?.Equals("Network", StringComparison.OrdinalIgnoreCase) ?? false))
            ?? list.FirstOrDefault(f => Path.GetFileName(f).Equals("Cookies", StringComparison.OrdinalIgnoreCase));
        if (chromium is not null) return (chromium, CookieDbKind.Chromium);
        string? firefox = list.FirstOrDefault(f => Path.GetFileName(f).Equals("cookies.sqlite", StringComparison.OrdinalIgnoreCase));
        return firefox is not null ? (firefox, CookieDbKind.Firefox) : null;
    }

    /// <summary>
    /// Çerezler için "istisnalar hariç temizle" varyantı. True, bulgunun belirlendiğini
    /// anlatır — satır bu yolla üretildiği için standart üreticiye yeniden düşülmez, aksi
    /// halde aynı veritabanı için hem istisnalı hem istisnasız bir satır çıkardı.
    /// </summary>
    private bool TryCookieExceptFinding(PrivacyFileGroup g, IReadOnlyList<string> files, bool running,
        List<string> warnings, out Finding? finding)
    {
        finding = null;
        // The browser key selects that browser's entries from the keep list and is stored in the
        // payload, so the fix step rereads the same browser's list.
        string key = CookieBrowsers.KeyOf(g.Group);
        IReadOnlyList<string> keepDomains = CookieFilter.KeepDomainsFor(_settings?.Current.CookieKeepList ?? [], key);
        // Returning false here means no keep domains or no cookie database, so the caller makes
        // the ordinary whole-file finding.
        if (keepDomains.Count == 0) return false;
        (string File, CookieDbKind Kind)? database = CookieDatabaseOf(files);
        if (database is null) return false;

        string title = L.T("Çerezler (istisnalar hariç)") + (g.Profile.Length == 0 ? "" : " — " + g.Profile);
        // Without SQLite the database cannot be filtered, so a non-fixable, unselected row
        // explains why. Returning true also blocks the whole-file row that would erase the kept
        // cookies.
        if (!SqliteDatabase.IsAvailable)
        {
            finding = new Finding
            {
                Id = g.Id, ModuleId = Id, Group = g.Group, Title = title,
                Path = database.Value.File, CanFix = false, SelectedByDefault = false,
                Detail = L.T($"Çerez istisnası tanımlı ({string.Join(", ", keepDomains)}) ama Windows'un SQLite kitaplığı (winsqlite3.dll) yüklenemedi; " +
                             $"istisnalar korunarak temizlenemiyor. Dosyayı bütünüyle silmek istisnaları da sileceği için dokunulmadı."),
            };
            return true;
        }

        CookiePreview preview;
        try
        {
            preview = CookieStore.Preview(database.Value.File, database.Value.Kind, keepDomains);
        }
        catch (Exception ex) when (ex is SqliteException or IOException or UnauthorizedAccessException)
        {
            // A read failure only adds a warning; returning true still suppresses the whole-file
            // row for this database.
            warnings.Add(L.T($"{g.Group} — {g.Title}: çerez veritabanı okunamadı ({ex.Message}); tarayıcıyı kapatıp yeniden tarayın."));
            return true;
        }

        // Hiç çerez yok ya da hepsi istisna: satır göstermeye gerek yok.
        if (preview.DeleteCount == 0) return true;

        // `LockingProcess` is non-null here because the caller only calls this for groups that
        // have one. `Items` lists at most 500 hosts, while `ItemCount` carries the full delete
        // count.
        finding = new Finding
        {
            Id = g.Id, ModuleId = Id, Group = g.Group, Title = title,
            Path = database.Value.File,
            Detail = preview.Describe(keepDomains) + (running ? " " + L.T($"{g.Group} şu an açık; kapatmadan temizlenemez.") : ""),
            ItemCount = preview.DeleteCount,
            Items = preview.DeleteHosts.Take(500).ToList(),
            Severity = Severity.Low,
            SelectedByDefault = false,
            Payload = new CookieExceptPayload(database.Value.File, database.Value.Kind, key, g.LockingProcess!),
        };
        return true;
    }

    /// <summary>
    /// Çapraz bulgu için çerez veritabanları. Bu liste temizleyiciyle aynı katalogdan gelir.
    /// </summary>
    public IReadOnlyList<CookieDatabase> FindCookieDatabases()
    {
        var found = new List<CookieDatabase>();
        // Uses the same cookie-group filter as `Scan`, so these databases match the ones the
        // cleaner would handle.
        IEnumerable<PrivacyFileGroup> groups = PrivacyCatalog.Build(_folders)
            .Where(g => g.Id.EndsWith(":cookies", StringComparison.Ordinal) && g.LockingProcess is not null);
        foreach (PrivacyFileGroup group in groups)
        {
            // Only sources with a pattern are considered, and only when the directory plus pattern
            // names an existing file.
            IEnumerable<string> candidates = group.Sources
                .Where(s => s.Pattern is not null)
                .Select(s => Path.Combine(s.Directory, s.Pattern!))
                .Where(File.Exists);
            (string File, CookieDbKind Kind)? database = CookieDatabaseOf(candidates);
            if (database is null) continue;
            found.Add(new CookieDatabase(group.Group, group.Profile, database.Value.File,
                database.Value.Kind, new[] { group.LockingProcess! }));
        }
        return found;
    }

    protected override async Task<FixOutcome> FixOneAsync(Finding finding, CancellationToken ct)
    {
        // Kayıt defteri izleri dosya değil; seçilen değerleri teker teker siler.
        if (finding.Payload is RegistryValuesPayload regPayload)
        {
            return await Task.Run(() => DeleteValues(finding, regPayload, ct), ct).ConfigureAwait(false);
        }

        // Çerezler "istisnalar hariç temizle" varyantı: istisna listesindeki sitelerin çerezleri korunur.
        if (finding.Payload is CookieExceptPayload cookiePayload)
        {
            // The browser may have been opened since the scan, so the running check is repeated
            // before the database is edited.
            if (IsProcessRunning(cookiePayload.LockingProcess))
                return new FixOutcome(finding, false, 0,
                    L.T($"Tarayıcı açıkken temizlenmez; önce {finding.Group} kapatılmalı."));

            // Keep domains are read from the current settings at fix time, so keep-list changes
            // made after the scan still apply.
            IReadOnlyList<string> keepDomains =
                CookieFilter.KeepDomainsFor(_settings?.Current.CookieKeepList ?? [], cookiePayload.BrowserKey);
            try
            {
                await Task.Run(() => CookieStore.DeleteExcept(cookiePayload.Database, cookiePayload.Kind,
                    keepDomains), ct).ConfigureAwait(false);
            }
            catch (SqliteException ex)
            {
                // A locked database gets a specific hint to close the browser; other SQLite errors
                // report their message.
                return new FixOutcome(finding, false, 0, ex.IsLocked
                    ? L.T("Çerez veritabanı kilitli; tarayıcıyı kapatıp yeniden deneyin.")
                    : L.T($"Çerezler temizlenemedi: {ex.Message}"));
            }
            return new FixOutcome(finding, true, 0);
        }

        // Any other payload type cannot be fixed by this module and is reported as unrecognized.
        if (finding.Payload is not FileGroupPayload payload)
            return new FixOutcome(finding, false, 0, L.T("Bu bulgunun verisi tanınmadı."));

        // Açık bir tarayıcının profil dosyalarına hiç dokunmayız: çoğu zaten kilitli olur ve
        // yarım kalmış bir temizlik oturumları bozabilir.
        if (payload.LockingProcess is not null && IsProcessRunning(payload.LockingProcess))
            return new FixOutcome(finding, false, 0,
                L.T($"Tarayıcı açıkken temizlenmez; önce {finding.Group} kapatılmalı."));

        return await Task.Run(() => FileGroupSupport.Delete(finding, payload, ct), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Deletes each value independently and keeps going after a failure. Success requires every
    /// deletion to succeed; otherwise the message gives the counts and the first error. For 3
    /// values with one failure it reports 2 deleted and 1 failed. Cancellation stops the loop, but
    /// values already deleted stay deleted.
    /// </summary>
    private FixOutcome DeleteValues(Finding finding, RegistryValuesPayload payload, CancellationToken ct)
    {
        var failures = new List<string>();
        int deleted = 0;
        foreach (RegistryValueRef value in payload.Values)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                _registry.DeleteValue(value.Root, value.Key, value.Name);
                deleted++;
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException or ArgumentException)
            {
                failures.Add($"{value}: {ex.Message}");
            }
        }
        return failures.Count == 0
            ? new FixOutcome(finding, true, 0)
            : new FixOutcome(finding, false, 0, L.T($"{deleted} değer silindi, {failures.Count} silinemedi: {failures[0]}"));
    }

    public override IReadOnlyList<FindingAction> GetActions(Finding finding)
    {
        var list = new List<FindingAction>();
        // Only file-group findings with a path get the folder action; registry and cookie-except
        // findings get none.
        if (finding.Payload is FileGroupPayload && !string.IsNullOrEmpty(finding.Path))
            list.Add(new FindingAction(ActionReveal, L.T("Klasörü aç")));
        return list;
    }

    public override Task<ActionResult> RunActionAsync(Finding finding, FindingAction action, CancellationToken ct)
    {
        // The non-null path assertion relies on `GetActions` having offered this action only when
        // a path exists.
        return Task.FromResult(action.Id == ActionReveal
            ? ShellLauncher.OpenFolder(finding.Path!)
            : ActionResult.Fail(L.T("Bu modülde böyle bir eylem yok.")));
    }

    /// <summary>
    /// Each returned `Process` is disposed to release its handle. Any exception counts as not
    /// running, so the scan and fix continue as if the process were closed.
    /// </summary>
    private static bool IsProcessRunning(string processName)
    {
        try
        {
            Process[] processes = Process.GetProcessesByName(processName);
            bool any = processes.Length > 0;
            foreach (Process process in processes) process.Dispose();
            return any;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
