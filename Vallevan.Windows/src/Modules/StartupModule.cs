/*
 * Lists the programs that start automatically on Windows, lets the user toggle, delete or reveal
 * them, and undoes the registry changes. A scan reads registry and Startup-folder entries through
 * StartupScanner, then logon scheduled tasks from the CSV output of schtasks, and puts a summary
 * finding first. GetActions offers actions by payload type, and RunActionAsync dispatches on the
 * action id. For undo, CaptureBeforeAsync snapshots registry values before an action, DescribeUndo
 * turns that snapshot into an UndoInfo, and UndoAsync writes it back. ListStartupItemsAsync builds
 * a separate inventory that also covers services, tagging each item with its file's publisher.
 */
using Vallevan.Core.Journal;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Platform;
using Vallevan.Core.Startup;
using Vallevan.Core.Util;
using Vallevan.Windows.Parsing;
using Vallevan.Windows.Platform;
using Vallevan.Windows.Rules;
using Vallevan.Windows.Scanning;
using System.Text.Json;

namespace Vallevan.Windows.Modules;

/// <summary>
/// Windows Başlangıç Yöneticisi — bilgisayar açılınca kendiliğinden çalışan programları listeler.
/// <para>
/// Kayıt defteri ve Başlangıç klasörü girdileri <c>StartupApproved</c> değeri üzerinden devre dışı bırakılıp yeniden
/// etkinleştirilebilir. Girdiler silinebilir: kayıt defteri değeri kaldırılır, klasördeki dosya ise Geri Dönüşüm
/// Kutusu'na taşınır. Kayıt defteri değişiklikleri geri alınabilir.
/// </para>
/// Zamanlanmış görevler yalnızca gösterilir; düzenlemek için Windows'un Görev Zamanlayıcı'sı açılır.
/// <para>
/// Sayfa ayrıca bir <see cref="IStartupInventory"/> sağlar: başlangıç girdileri, oturum açılışındaki zamanlanmış görevler
/// ve Microsoft dışı yayımcılara ait, kendiliğinden başlayan hizmetler.
/// </para>
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class StartupModule : CareModuleBase, IReversibleModule, IStartupInventory
{
    /// <summary>
    /// Action ids shared by GetActions, RunActionAsync, CaptureBeforeAsync and DescribeUndo; all
    /// four compare against these constants, so they must stay in step.
    /// </summary>
    private const string ActionToggle = "toggle";
    private const string ActionDelete = "delete";
    private const string ActionReveal = "reveal";
    private const string ActionScheduler = "open-scheduler";

    private readonly PlatformServices _services;
    private readonly IRegistry _registry;
    private readonly KnownFolders _folders;
    /// <summary>
    /// All registry writes and the main deletes go through this editor, which can use the
    /// privileged service and keeps backups. Reads and the best-effort StartupApproved cleanup use
    /// _registry directly.
    /// </summary>
    private readonly RegistryEditor _editor;

    public StartupModule(PlatformServices services, IRegistry registry, KnownFolders folders)
    {
        _services = services;
        _registry = registry;
        _folders = folders;
        // The backup directory is derived from the platform paths, so backups land in the
        // application's standard location.
        _editor = new RegistryEditor(registry, services.Privileged, RegistryBackup.DefaultDirectory(services.Paths));
    }

    public override string Id => "startup";
    public override string Name => L.T("Başlangıç Yöneticisi");
    public override string Description => L.T("Windows açılırken kendiliğinden başlayan programları listeler; devre dışı bırakıp yeniden etkinleştirmenizi sağlar.");
    public override ModuleCategory Category => ModuleCategory.Speedup;
    public override bool IncludedInQuickCare => false;
    /// <summary>
    /// No bulk fix: every change is made through a per-finding action, and each finding sets CanFix
    /// to false.
    /// </summary>
    public override bool SupportsFix => false;

    protected override async Task<IReadOnlyList<Finding>> ScanCoreAsync(IProgress<ScanProgress>? progress, List<string> warnings, CancellationToken ct)
    {
        progress?.Report(new ScanProgress(L.T("Kayıt defteri ve Başlangıç klasörleri"), 0.1));
        var scanner = StartupScanner.Real(_registry, _folders);
        // The scanner calls are synchronous, so they run on the thread pool. Registry entries come
        // before folder entries, and the list is materialized because it is used twice, for the
        // findings and for the summary.
        var entries = await Task.Run(() => scanner.ScanRegistry().Concat(scanner.ScanFolders()).ToList(), ct).ConfigureAwait(false);
        var findings = entries.Select(ToFinding).ToList();

        progress?.Report(new ScanProgress(L.T("Zamanlanmış görevler"), 0.6));
        var taskFindings = await ScanScheduledTasksAsync(warnings, ct).ConfigureAwait(false);
        findings.AddRange(taskFindings);

        // The summary is built from the entries plus the task count and inserted at index 0, so it
        // always appears first. It carries no payload, so GetActions gives it no actions.
        var (summary, detail) = StartupSummary.Compose(entries, taskFindings.Count);
        findings.Insert(0, new Finding
        {
            Id = "summary",
            ModuleId = Id,
            Group = StartupSummary.Group,
            Title = summary,
            Detail = detail,
            Severity = Severity.Info,
            SelectedByDefault = false,
            CanFix = false
        });

        progress?.Report(new ScanProgress(L.T("Bitti"), 1));
        return findings;
    }

    private Finding ToFinding(StartupEntry e)
    {
        // Only the displayed title drops the extension: "Foo.lnk" and "Foo.LNK" both become "Foo".
        // The Id and e.Name used for registry writes are not changed.
        var name = e.Name.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) ? e.Name[..^4] : e.Name;
        // The + binds tighter than ?:, so the relative time is appended only to the disabled
        // label, e.g. "Devre dışı (…)" when DisabledAt is set. Enabled entries show just "Etkin".
        var state = e.Enabled ? L.T("Etkin") : L.T("Devre dışı") + (e.DisabledAt is { } at ? $" ({TimeFormatter.Relative(at)})" : "");
        // Registry entries show their command line. Folder entries show the shortcut's resolved
        // target, falling back to the command when no target is known.
        var command = e.IsRegistry ? e.Command : (e.TargetPath ?? e.Command);

        return new Finding
        {
            Id = e.Id,
            ModuleId = Id,
            Group = e.GroupLabel,
            Title = name,
            Detail = L.T($"{command} · kaynak: {e.SourceLabel} · {state}"),
            Path = e.TargetPath ?? e.FilePath,
            Severity = Severity.Info,
            SelectedByDefault = false,
            RequiresElevation = e.IsMachineWide,
            CanFix = false,
            Timestamp = e.DisabledAt,
            Payload = e
        };
    }

    /// <summary>
    /// Zamanlanmış görevler: kullanıcı oturum açınca başlayanlar. <b>Yalnızca gösterilir</b> — bkz. sınıf özeti.
    /// Sorgu 90 sn ile sınırlıdır ve iptal edilebilir; okunamazsa bir uyarı eklenir.
    /// </summary>
    private async Task<List<Finding>> ScanScheduledTasksAsync(List<string> warnings, CancellationToken ct)
    {
        var findings = new List<Finding>();
        CommandResult result;
        try
        {
            // chcp 65001 switches the console to UTF-8 before schtasks runs, so localized task
            // names survive parsing. /fo CSV /v gives verbose CSV. The call is bounded at 90
            // seconds and honours ct.
            result = await _services.Commands
                .RunAsync("cmd.exe", new[] { "/c", "chcp 65001 >nul & schtasks /query /fo CSV /v" }, ct, TimeSpan.FromSeconds(90))
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // Any failure other than cancellation becomes a warning with an empty list, so the
            // scan still returns the registry and folder findings.
            warnings.Add(L.T($"Zamanlanmış görevler okunamadı: {ex.Message}"));
            return findings;
        }

        // A non-zero exit counts as failure only when there is no output. Partial output from a
        // failed run is still parsed.
        if (!result.Success && string.IsNullOrWhiteSpace(result.StdOut))
        {
            warnings.Add(L.T($"Zamanlanmış görevler okunamadı: {result.ErrorSummary}"));
            return findings;
        }

        // Only rows that LogonTasks keeps from the parsed CSV become findings.
        var rows = ScheduledTaskCsvParser.LogonTasks(ScheduledTaskCsvParser.Parse(result.StdOut), false);
        foreach (var row in rows)
        {
            // The "task:" prefix keeps task ids apart from startup entry ids within the same
            // result list.
            findings.Add(new Finding
            {
                Id = $"task:{row.TaskName}",
                ModuleId = Id,
                Group = L.T("Zamanlanmış görevler (oturum açılışında)"),
                Title = row.ShortName,
                Detail = L.T($"Komut: {row.TaskToRun} · Durum: {row.State} · Kullanıcı: {row.RunAsUser} · Windows'un kendi görevleri (\\Microsoft\\...) listelenmez."),
                Path = row.TaskName,
                Severity = Severity.Info,
                SelectedByDefault = false,
                CanFix = false,
                Payload = row
            });
        }
        return findings;
    }

    public override IReadOnlyList<FindingAction> GetActions(Finding finding)
    {
        // Actions are chosen by payload type: startup entries, scheduled-task rows, or anything
        // else, such as the summary.
        switch (finding.Payload)
        {
            case StartupEntry e:
                var actions = new List<FindingAction>();
                // Toggle is offered only for entries that can be toggled, and its label reflects
                // the state at scan time.
                if (e.CanToggle)
                {
                    actions.Add(new FindingAction(ActionToggle, e.Enabled ? L.T("Devre dışı bırak") : L.T("Etkinleştir"),
                        IsDestructive: false, RequiresElevation: e.IsMachineWide));
                }
                // Delete is offered for every startup entry, including ones that cannot be
                // toggled.
                actions.Add(new FindingAction(ActionDelete, L.T("Sil"), IsDestructive: true, RequiresElevation: e.IsMachineWide));
                // Reveal needs a path to show. With neither a target nor a file path, it is left
                // out.
                if (!string.IsNullOrEmpty(e.TargetPath) || !string.IsNullOrEmpty(e.FilePath))
                {
                    actions.Add(new FindingAction(ActionReveal, L.T("Konumu aç")));
                }
                return actions;

            case ScheduledTaskRow:
                return new[] { new FindingAction(ActionScheduler, L.T("Görev Zamanlayıcı'yı aç")) };

            default:
                return Array.Empty<FindingAction>();
        }
    }

    public override async Task<ActionResult> RunActionAsync(Finding finding, FindingAction action, CancellationToken ct)
    {
        // The scheduler action is handled before the payload check, so it works for any finding
        // that carries it.
        if (action.Id == ActionScheduler)
        {
            return ShellLauncher.Open("taskschd.msc");
        }

        // All remaining actions need a StartupEntry payload; scheduled-task and summary findings
        // fail here.
        if (finding.Payload is not StartupEntry e)
        {
            return ActionResult.Fail(L.T("Bu bulguda böyle bir eylem yok."));
        }

        switch (action.Id)
        {
            case ActionToggle:
                // The check is repeated here because RunActionAsync can be called with an action
                // not produced by GetActions.
                if (!e.CanToggle)
                {
                    return ActionResult.Fail(L.T("Bu girdi açılıp kapatılamaz (RunOnce bir kez çalışıp silinir)."));
                }
                // The new StartupApproved bytes are chosen from the scanned state. Disabling
                // encodes the current time, and enabling writes the enabled marker. The value is
                // written as Binary under the approved key, named after the entry.
                var bytes = e.Enabled ? StartupApprovedCodec.Disabled(DateTimeOffset.Now) : StartupApprovedCodec.Enabled();
                var err = await _editor.SetValueAsync(e.ApprovedRoot, e.ApprovedKey!, e.Name, bytes, RegistryValueType.Binary, ct)
                    .ConfigureAwait(false);
                if (err is not null)
                {
                    return ActionResult.Fail(err);
                }
                // A rescan is suggested so that the list and the toggle labels reflect the new
                // state.
                return ActionResult.Ok(e.Enabled ? L.T("Devre dışı bırakıldı; bir sonraki oturum açılışında başlamayacak.") : L.T("Etkinleştirildi."),
                    rescanSuggested: true);

            case ActionDelete:
                if (e.IsRegistry)
                {
                    // Only the Run value named after the entry is removed. Its StartupApproved
                    // state is handled separately below.
                    var result = await _editor.DeleteAsync(new[]
                    {
                        new RegistryDeletion(e.Root, e.RegistryKey, e.Name)
                    }, ct).ConfigureAwait(false);
                    if (!result.Success)
                    {
                        // Only the first error is reported.
                        return ActionResult.Fail(result.Errors[0]);
                    }
                    // Durumu da temizle ki geri gelen girdi "devre dışı" görünmesin.
                    if (e.ApprovedKey is not null)
                    {
                        // The approved value is removed directly, and any exception is ignored.
                        // The delete has already succeeded, so the result stays Ok either way.
                        try { _registry.DeleteValue(e.ApprovedRoot, e.ApprovedKey, e.Name); }
                        catch (Exception) { }
                    }
                    return ActionResult.Ok(L.T("Başlangıç girdisi silindi."), true);
                }
                // A folder entry is moved to the Recycle Bin instead of being deleted.
                // CaptureBeforeAsync records nothing for it, so this path has no journal undo.
                if (e.FilePath is null)
                {
                    return ActionResult.Fail(L.T("Silinecek dosya yolu yok."));
                }
                var trashed = await _services.Trash.TryMoveToTrashAsync(e.FilePath, ct).ConfigureAwait(false);
                return trashed ? ActionResult.Ok(L.T("Geri Dönüşüm Kutusu'na taşındı."), true)
                               : ActionResult.Fail(L.T("Dosya Geri Dönüşüm Kutusu'na taşınamadı."));

            case ActionReveal:
                // Registry entries reveal the program they launch, while folder entries reveal the
                // shortcut file itself.
                return ShellLauncher.RevealInExplorer(e.IsRegistry ? e.TargetPath : e.FilePath);

            default:
                return ActionResult.Fail(L.T("Bu modülde böyle bir eylem yok."));
        }
    }

    // ---------- Geri alma ----------

    public Task<JsonElement?> CaptureBeforeAsync(Finding finding, FindingAction action, CancellationToken ct)
    {
        // Runs before the action so the journal holds the registry values as they were. Null means
        // the change cannot be undone.
        if (finding.Payload is not StartupEntry e || action is null)
        {
            return Task.FromResult<JsonElement?>(null);
        }

        var refs = new List<RegistryValueRef>();
        // A toggle touches only the approved value. A registry delete touches the Run value and,
        // when present, the approved value, so undo can restore both. Folder deletes and reveal
        // capture nothing.
        if (action.Id == ActionToggle && e.ApprovedKey is not null)
        {
            refs.Add(new RegistryValueRef(e.ApprovedRoot, e.ApprovedKey, e.Name));
        }
        else if (action.Id == ActionDelete && e.IsRegistry)
        {
            refs.Add(new RegistryValueRef(e.Root, e.RegistryKey, e.Name));
            if (e.ApprovedKey is not null)
            {
                refs.Add(new RegistryValueRef(e.ApprovedRoot, e.ApprovedKey, e.Name));
            }
        }
        if (refs.Count == 0)
        {
            return Task.FromResult<JsonElement?>(null);
        }

        // The referenced values are read now and serialized to JSON, which later comes back as
        // change.Before.
        var undo = UndoRules.Capture(_registry, refs);
        return Task.FromResult<JsonElement?>(JournalJson.ToElement(undo));
    }

    public UndoInfo? DescribeUndo(AppliedChange change)
    {
        // Undo is described only for successful changes on a startup entry that have a known
        // action.
        if (!change.Success || change.Finding.Payload is not StartupEntry e || change.Action is null)
        {
            return null;
        }

        switch (change.Action.Id)
        {
            // e.Enabled is the state before the toggle, so an entry that was enabled has just been
            // disabled and is titled "will not start".
            case ActionToggle when change.Before is not null:
                var title = change.Finding.Title;
                return new UndoInfo
                {
                    Reversible = true,
                    Payload = change.Before,
                    Kind = ChangeKind.Startup,
                    Title = e.Enabled ? L.T($"{title} açılışta başlamayacak") : L.T($"{title} açılışta başlayacak")
                };

            // Only registry deletes with a snapshot are reversible. Folder deletes reach the
            // default branch.
            case ActionDelete when e.IsRegistry && change.Before is not null:
                return new UndoInfo
                {
                    Reversible = true,
                    Payload = change.Before,
                    Kind = ChangeKind.Startup,
                    Title = L.T($"{change.Finding.Title} başlangıç girdisi silindi"),
                    Note = L.T("Silinen kayıt defteri değeri önceki hâliyle geri yazılır.")
                };

            default:
                return null;
        }
    }

    public async Task<UndoResult> UndoAsync(JournalEntry entry, CancellationToken ct)
    {
        // The stored snapshot is read back as a RegistryUndo. A missing or empty value list fails
        // before any registry write.
        var undo = entry.UndoAs<RegistryUndo>();
        if (undo is null || undo.Values is not { Count: > 0 })
        {
            return UndoResult.Fail(L.T("Geri alma kaydı okunamadı."));
        }

        // The snapshot is split into values to write back and values to remove. Restores run
        // first, and the first failure stops the undo, so removals are skipped if a restore fails.
        var (restore, delete) = UndoRules.Operations(undo);
        if (restore.Count > 0)
        {
            var restoreError = await _editor.SetValuesAsync(restore, ct).ConfigureAwait(false);
            if (restoreError is not null)
            {
                return UndoResult.Fail(restoreError);
            }
        }
        if (delete.Count > 0)
        {
            var outcome = await _editor.DeleteAsync(delete, ct).ConfigureAwait(false);
            if (!outcome.Success)
            {
                return UndoResult.Fail(outcome.Errors[0]);
            }
        }
        return UndoResult.Ok(L.T("Başlangıç girdisi önceki hâline döndü; bir sonraki oturum açılışında geçerli olur."));
    }

    /// <summary>
    /// Başlangıç envanteri: kayıt defteri ve Başlangıç klasörü girdileri, oturum açılışındaki zamanlanmış görevler ve
    /// Microsoft dışı yayımcılara ait izlenen hizmetler. Okunamayan ya da yalnızca kısmen okunabilen kaynaklar
    /// ("task", "service") eksik olarak bildirilir.
    /// </summary>
    public async Task<StartupInventory> ListStartupItemsAsync(CancellationToken ct)
    {
        var items = new List<StartupItem>();
        var failed = new List<string>();
        var files = FileProbe.Real();
        var scanner = StartupScanner.Real(_registry, _folders);

        // The same registry-then-folder scan as ScanCoreAsync, with each entry tagged with the
        // publisher of its target file.
        foreach (var entry in await Task.Run(() => scanner.ScanRegistry().Concat(scanner.ScanFolders()).ToList(), ct).ConfigureAwait(false))
        {
            items.Add(StartupWatchSources.FromEntry(entry, Publisher(entry.TargetPath)));
        }

        try
        {
            var result = await _services.Commands
                .RunAsync("cmd.exe", new[] { "/c", "chcp 65001 >nul & schtasks /query /fo CSV /v" }, ct, TimeSpan.FromSeconds(90))
                .ConfigureAwait(false);
            // The failure rule matches ScanScheduledTasksAsync: the run fails only with no output
            // at all.
            if (!result.Success && string.IsNullOrWhiteSpace(result.StdOut))
            {
                failed.Add("task");
            }
            else
            {
                foreach (var row in ScheduledTaskCsvParser.LogonTasks(ScheduledTaskCsvParser.Parse(result.StdOut), false))
                {
                    items.Add(StartupWatchSources.FromTask(row, Publisher(Resolve(row.TaskToRun, files))));
                }
                // Even after parsing succeeds, "task" is reported as failed when the process is
                // not elevated, so callers treat the task list as incomplete.
                if (!_services.Privileged.IsAlreadyElevated)
                {
                    failed.Add("task");
                }
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            failed.Add("task");
        }

        // Services are read from HKLM. An empty subkey list is treated as an unreadable source,
        // not as a machine with no services.
        var serviceRoot = _registry.GetSubKeyNames(RegistryRoot.LocalMachine, @"SYSTEM\CurrentControlSet\Services");
        if (serviceRoot.Count == 0)
        {
            failed.Add("service");
        }
        foreach (var name in serviceRoot)
        {
            var key = @"SYSTEM\CurrentControlSet\Services\" + name;
            var imagePath = _registry.GetString(RegistryRoot.LocalMachine, key, "ImagePath");
            // IsWatchedService decides from the Start and Type values, the ImagePath and the
            // system root. Services it rejects are skipped before any file is probed.
            if (!StartupWatchSources.IsWatchedService(
                    _registry.GetInt32(RegistryRoot.LocalMachine, key, "Start"),
                    _registry.GetInt32(RegistryRoot.LocalMachine, key, "Type"),
                    imagePath, _folders.SystemRoot))
            {
                continue;
            }
            var publisher = Publisher(Resolve(imagePath, files));
            // Services whose publisher is judged to be Microsoft by IsMicrosoftPublisher are left
            // out of the inventory.
            if (StartupWatchSources.IsMicrosoftPublisher(publisher))
            {
                continue;
            }
            items.Add(StartupWatchSources.FromService(name, _registry.GetString(RegistryRoot.LocalMachine, key, "DisplayName"), imagePath, publisher));
        }

        return new StartupInventory(items, failed);
    }

    /// <summary>
    /// Başlangıç komutunun gerçek dosyasını bulur. Yalnız adı verilen komutlar PATH'te aranır. Bulunamayan hedef
    /// <c>null</c> bırakılır.
    /// </summary>
    private static string? Resolve(string command, FileProbe files)
    {
        // An empty or whitespace command resolves to null, so Publisher then returns null too.
        if (string.IsNullOrWhiteSpace(command))
        {
            return null;
        }
        // The command is parsed with environment expansion and file-existence checks supplied by
        // the probe.
        var target = RegistryPathResolver.Resolve(command, files.Expand, files.FileExists);
        // Bare names are looked up through PATH.
        if (target.Kind == CommandTargetKind.BareName && target.Path is { } bare)
        {
            return files.FindInPath(bare);
        }
        return target.Path;
    }

    /// <summary>
    /// Dosyanın sürüm bilgisindeki şirket adını döndürür; dosya yoksa ya da okunamazsa <c>null</c>.
    /// </summary>
    private static string? Publisher(string? path)
    {
        // A missing or blank path returns null without reading version info.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return null;
        }
        try
        {
            var company = System.Diagnostics.FileVersionInfo.GetVersionInfo(path).CompanyName;
            // The company name is trimmed, and a blank one becomes null. Only IO, access and
            // argument exceptions are caught; any other exception propagates to the caller.
            return string.IsNullOrWhiteSpace(company) ? null : company.Trim();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }
}
