/*
 * Finds registry entries left behind by removed programs. Each entry is backed up to a .reg file,
 * and only backed-up entries are deleted, all in one batch. Scanning runs a RegistryOrphanScanner
 * on a worker thread and wraps each orphan as a Finding. The orphan rides in the Finding's
 * Payload, which the fix and undo paths read back. After the batch delete, a per-entry existence
 * check decides success. Undo imports the backup file that DescribeUndo located, elevated for
 * HKLM, and then checks that the entry came back.
 */
using System.Threading;
using Vallevan.Core.Journal;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Platform;
using Vallevan.Windows.Platform;
using Vallevan.Windows.Rules;
using Vallevan.Windows.Scanning;

namespace Vallevan.Windows.Modules;

/// <summary>
/// Kayıt Defteri temizleyicisi.
/// </summary>
/// <remarks>
/// ÖNCE YEDEK, SONRA SİL: bu modülde <see cref="ICareModule.FixAsync"/>
/// varsayılan uygulamasını EZIYORUZ. Her bulgu için sırayla şunlar yapılır:
/// <list type="number">
/// <item><description>Yedek: anahtar (değer silmede yalnızca anahtar) reg export ile
/// .reg dosyasına alınır. Yedek alınamazsa O BULGU SİLİNMEZ — güvenlik tercihi,
/// belirsiz durumda silmemek.</description></item>
/// <item><description>Bütün yedeği başarıyla alınmış bulgular TEK reg çağrısıyla
/// silinir.</description></item>
/// <item><description>Geri alma: reg import ile aynı dosya geri yüklenir.</description></item>
/// </list>
/// </remarks>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class RegistryCleanerModule : CareModuleBase, ICareModule, IReversibleModule
{
    /// <summary>
    /// The same id is offered by GetActions and is the only one RunActionAsync accepts.
    /// </summary>
    private const string ActionShowBackups = "show-backups";

    private readonly IRegistry _registry;
    private readonly KnownFolders _folders;
    private readonly RegistryBackup _backup;
    private readonly RegistryEditor _editor;
    private readonly PlatformServices _services;

    /// <summary>Kayıt defteri modülü. Üç platform parçası da DI'den gelir.</summary>
    public RegistryCleanerModule(
        PlatformServices services,
        IRegistry registry,
        KnownFolders folders)
    {
        _services = services;
        _registry = registry;
        _folders = folders;
        // The backup store and the editor get the same directory, so the folder opened by the
        // show-backups action is the one that holds the exported files.
        var backupDirectory = RegistryBackup.DefaultDirectory(services.Paths);
        _backup = new RegistryBackup(backupDirectory, services.Commands);
        _editor = new RegistryEditor(registry, services.Privileged, backupDirectory);
    }

    public override string Id => "registry";
    public override string Name => L.T("Kayıt Defteri Temizliği");

    public override string Description => L.T(
        "Kaldırılmış programlardan kalan, artık var olmayan dosyalara işaret eden kayıt " +
        "defteri girdilerini bulur. Silmeden önce yedek alınır.");

    public override ModuleCategory Category => ModuleCategory.Cleanup;
    public override string FixVerb => L.T("Onar");

    /// <summary>Yedeklerin durduğu klasör.</summary>
    public string BackupDirectory => _backup.Directory;

    protected override Task<IReadOnlyList<Finding>> ScanCoreAsync(
        IProgress<ScanProgress>? progress, List<string> warnings, CancellationToken ct)
    {
        // Task.Run moves the synchronous registry walk off the caller's thread. The token is
        // passed both to Task.Run and into ScanAll, so cancellation works before and during the
        // walk.
        return Task.Run<IReadOnlyList<Finding>>(() =>
        {
            var scanner = new RegistryOrphanScanner(_registry, FileProbe.Real(), _folders.Fonts);
            return scanner
                .ScanAll(label => progress?.Report(new ScanProgress(label)), ct)
                .Select(ToFinding)
                .ToList();
        }, ct);
    }

    /// <summary>Tarayıcı bulgusu → paylaşılan <see cref="Finding"/>; öksüz kayıt Payload'da taşınır ve onarımda geri okunur.</summary>
    private Finding ToFinding(RegistryOrphan o) => new()
    {
        Id = o.Id,
        ModuleId = Id,
        Group = RegistryOrphan.GroupName(o.Kind),
        Title = o.Title,
        Detail = o.Detail,
        Path = o.Location,
        Severity = Severity.Medium,
        // Öksüz font girdileri varsayılan olarak seçilmez.
        SelectedByDefault = o.Kind != RegistryOrphanKind.Font,
        // HKLM girdisi için reg.exe UAC'lı yolla çağrılır (RegistryEditor).
        RequiresElevation = o.Root == RegistryRoot.LocalMachine,
        Payload = o,
    };

    // -----------------------------------------------------------------
    //  Onarım: önce yedek, sonra sil
    // -----------------------------------------------------------------

    Task<FixResult> ICareModule.FixAsync(
        IReadOnlyList<Finding> findings, IProgress<FixProgress>? progress, CancellationToken ct)
        => FixBatchAsync(findings, progress, ct);

    public async Task<FixResult> FixBatchAsync(
        IReadOnlyList<Finding> findings, IProgress<FixProgress>? progress, CancellationToken ct)
    {
        // Only findings from this module that can be fixed and carry a RegistryOrphan are handled;
        // the rest get no outcome at all.
        var mine = findings.Where(MineAnOrphan).ToList();
        if (mine.Count == 0) return FixResult.Empty(Id);

        var outcomes = new List<FixOutcome>(mine.Count);

        // Önce yedek — başarısız olanlar silinmez.
        var readyToDelete = new List<(Finding Finding, RegistryOrphan Orphan)>();
        // Each finding counts as two steps. With 3 findings the total is 6: backups report 0, 1
        // and 2, the delete step reports 3, and the end reports 6.
        var total = mine.Count * 2; // yedek + silme
        var done = 0;
        foreach (var finding in mine)
        {
            ct.ThrowIfCancellationRequested();
            // The cast cannot fail, because MineAnOrphan already required a RegistryOrphan
            // payload.
            var orphan = (RegistryOrphan)finding.Payload!;
            progress?.Report(new FixProgress(L.T($"Yedekleniyor: {finding.Title}"), done, total));
            // The export covers orphan.Key even when only a value will be deleted, so the restore
            // file holds the whole key.
            var backup = await _backup
                .ExportAsync(orphan.Root, orphan.Key, ct)
                .ConfigureAwait(false);
            // A null backup means the export failed. That finding is recorded as failed and kept
            // off the delete list, but it still advances progress.
            if (backup is null)
            {
                outcomes.Add(new FixOutcome(finding, Success: false, BytesFreed: 0,
                    Error: L.T("Yedek alınamadı (reg export başarısız); güvenlik için silinmedi.")));
                done++;
                continue;
            }
            readyToDelete.Add((finding, orphan));
            done++;
        }

        // Silme — hepsi tek reg-silme çağrısında. Sonuç her bulgu için silme
        // sonrası varlık denetimiyle belirlenir.
        if (readyToDelete.Count > 0)
        {
            // Reporting from mine.Count marks that the backup half of the steps is used up.
            progress?.Report(new FixProgress(L.T("Siliniyor"), mine.Count, total));
            // All backed-up entries go to the editor in a single call. Its result only supplies
            // error text, because success is decided per entry below.
            var deletion = await _editor.DeleteAsync(
                readyToDelete.Select(p => p.Orphan.Deletion).ToList(), ct).ConfigureAwait(false);
            foreach (var (finding, orphan) in readyToDelete)
            {
                // Success is read from the registry after the call: a missing key for key
                // deletions, a missing value for value deletions. A partly failing batch therefore
                // still marks each entry on its own.
                bool gone = orphan.ValueName is null
                    ? !_registry.KeyExists(orphan.Root, orphan.Key)
                    : !_registry.ValueExists(orphan.Root, orphan.Key, orphan.ValueName);
                if (gone)
                {
                    outcomes.Add(new FixOutcome(finding, Success: true, BytesFreed: 0));
                }
                else
                {
                    // Prefers the error text that mentions this key, compared case-insensitively.
                    // Otherwise it falls back to the batch's first error, then to a generic
                    // message.
                    var error = deletion.Errors.FirstOrDefault(e => e.Contains(orphan.Key, StringComparison.OrdinalIgnoreCase))
                        ?? deletion.Errors.FirstOrDefault()
                        ?? L.T("Silinemedi.");
                    outcomes.Add(new FixOutcome(finding, Success: false, BytesFreed: 0, Error: error));
                }
            }
        }

        progress?.Report(new FixProgress(L.T("Bitti"), total, total));
        // Outcomes list backup failures first, then deletion results in the order the backups
        // succeeded.
        return new FixResult { ModuleId = Id, Outcomes = outcomes };
    }

    /// <summary>Tek bulgu; her zaman yedekli yol kullanılır (geri dönülebilirlik).</summary>
    protected override async Task<FixOutcome> FixOneAsync(Finding finding, CancellationToken ct)
    {
        // Runs the same backed-up batch path with one finding and no progress reporting. An empty
        // outcome list is reported as unrecognised finding data.
        var result = await FixBatchAsync([finding], null, ct).ConfigureAwait(false);
        return result.Outcomes.Count > 0
            ? result.Outcomes[0]
            : new FixOutcome(finding, Success: false, BytesFreed: 0,
                Error: L.T("Bu bulgunun verisi tanınmadı."));
    }

    /// <summary>
    /// Matching on ModuleId keeps findings from other modules out, even if they happen to carry a
    /// RegistryOrphan payload.
    /// </summary>
    private bool MineAnOrphan(Finding f) => f.ModuleId == Id && f.CanFix && f.Payload is RegistryOrphan;

    // -----------------------------------------------------------------
    //  Eylemler
    // -----------------------------------------------------------------

    public override IReadOnlyList<FindingAction> GetActions(Finding finding) =>
        [new FindingAction(ActionShowBackups, L.T("Yedekleri göster"), IsDestructive: false)];

    public override Task<ActionResult> RunActionAsync(Finding finding, FindingAction action, CancellationToken ct)
    {
        if (action.Id != ActionShowBackups)
            return Task.FromResult(ActionResult.Fail(L.T("Bu modülde böyle bir eylem yok.")));

        try
        {
            // Creating the folder first lets it open even before any backup exists. IO and access
            // errors become a failed action instead of an exception.
            Directory.CreateDirectory(_backup.Directory);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Task.FromResult(ActionResult.Fail(L.T($"Yedek klasörü açılamadı: {ex.Message}")));
        }
        return Task.FromResult(ShellLauncher.OpenFolder(_backup.Directory));
    }

    // -----------------------------------------------------------------
    //  Geri alma (IReversibleModule)
    // -----------------------------------------------------------------

    public UndoInfo? DescribeUndo(AppliedChange change)
    {
        // Changes made by running an action, and findings without an orphan payload, get no undo
        // info; neither do fixes that failed.
        if (change.Action is not null || change.Finding.Payload is not RegistryOrphan orphan) return null;
        var title = L.T($"Kayıt defteri girdisi silindi: {orphan.Title}");
        if (!change.Success) return null;

        // Looks up a stored backup for the same root and key. Without one, the change is still
        // described but marked not reversible, with a pointer to the folder.
        var backup = _backup.RecentBackupFor(orphan.Root, orphan.Key);
        if (backup is null)
        {
            return UndoInfo.NotReversible(
                L.T($"Yedek dosyası bulunamadı; {_backup.Directory} klasörüne bakın."), title, ChangeKind.Registry);
        }

        // The record keeps the backup path and the entry's location, so UndoAsync can work from
        // the journal entry alone.
        return UndoInfo.Undoable(
            new RegistryCleanUndo(backup, orphan.Root, orphan.Key, orphan.ValueName, orphan.Title),
            title,
            ChangeKind.Registry,
            false,
            note: L.T("Silmeden önce alınan .reg yedeği içe aktarılır."));
    }

    public async Task<UndoResult> UndoAsync(JournalEntry entry, CancellationToken ct)
    {
        // A missing record, an empty path or a backup file deleted since the fix all fail here,
        // before reg.exe is run.
        var undo = entry.UndoAs<RegistryCleanUndo>();
        if (undo is null || string.IsNullOrEmpty(undo.BackupFile))
            return UndoResult.Fail(L.T("Geri alma kaydı okunamadı."));
        if (!File.Exists(undo.BackupFile))
            return UndoResult.Fail(L.T($"Yedek dosyası artık yok: {undo.BackupFile}"));

        var args = new[] { "import", undo.BackupFile };
        // HKLM imports go through the privileged runner, others run as the current user. Either
        // way the call is limited to two minutes.
        var result = undo.Root == RegistryRoot.LocalMachine
            ? await _services.Privileged.RunAsync("reg.exe", args, ct, TimeSpan.FromMinutes(2)).ConfigureAwait(false)
            : await _services.Commands.RunAsync("reg.exe", args, ct, TimeSpan.FromMinutes(2)).ConfigureAwait(false);

        if (!result.Success)
        {
            string message = result.ExitCode == WindowsPrivilegedRunner.ErrorCancelled // ERROR_CANCELLED: UAC reddedildi
                ? L.T("Yetki yükseltme iptal edildi.")
                : L.T($"reg import başarısız: {result.ErrorSummary}");
            return UndoResult.Fail(message);
        }
        // A successful reg exit is not taken as proof. The key or value is checked again, so an
        // import that did not bring the entry back reports failure.
        bool restored = undo.ValueName is null
            ? _registry.KeyExists(undo.Root, undo.Key)
            : _registry.ValueExists(undo.Root, undo.Key, undo.ValueName);
        return restored
            ? UndoResult.Ok(L.T($"{undo.Title}: yedekten geri yüklendi."))
            : UndoResult.Fail(L.T($"{undo.Title}: yedek içe aktarıldı ama girdi görünmüyor."));
    }

    /// <summary>Geri alma kaydı: yedek dosyası ve silinen girdinin yeri.</summary>
    public sealed record RegistryCleanUndo(
        string BackupFile, RegistryRoot Root, string Key, string? ValueName, string Title);
}
