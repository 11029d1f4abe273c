using System.Diagnostics;
using System.Text.Json;
using Vallevan.Core.Journal;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Platform;
using Vallevan.Core.Settings;
using Vallevan.Core.Trends;
using Vallevan.Core.Util;

namespace Vallevan.Core.Engine;

/// <summary>
/// Runs the modules, records what they find, and — the part that matters — records what
/// they change: every applied fix goes into the <see cref="ChangeJournal"/>, with a snapshot of
/// the system state taken first when the settings ask for one.
/// </summary>
public sealed class CareEngine
{
    /// <summary>Stable identity for the engine's own snapshot entries.</summary>
    public const string SnapshotModuleId = "snapshot";

    private readonly IPlatform _platform;
    private readonly CareHistoryStore? _history;
    private readonly ChangeJournal? _journal;
    private readonly TimeProvider _time;

    public CareEngine(IPlatform platform, CareHistoryStore? history = null, ChangeJournal? journal = null, TimeProvider? time = null)
    {
        _platform = platform;
        _history = history;
        _journal = journal;
        _time = time ?? TimeProvider.System;
    }

    public IPlatform Platform => _platform;
    public ChangeJournal? Journal => _journal;

    /// <summary>The snapshot taken before the last fix batch, or null when none was taken.</summary>
    public SnapshotResult? LastSnapshot { get; private set; }

    /// <summary>The modules the user chose for Quick Care (falls back to all when nothing is selected).</summary>
    public IEnumerable<ICareModule> QuickCareModules
    {
        get
        {
            var chosen = _platform.Services.Settings.Current.QuickCareModules;
            if (chosen.Count == 0)
                return _platform.Modules.Where(m => m.IncludedInQuickCare);

            var set = new HashSet<string>(chosen, StringComparer.OrdinalIgnoreCase);
            var modules = _platform.Modules.Where(m => set.Contains(m.Id)).ToList();
            return modules.Count > 0 ? modules : _platform.Modules.Where(m => m.IncludedInQuickCare);
        }
    }

    /// <summary>The module with the given id, or null when there is none.</summary>
    public ICareModule? FindModule(string id)
        => _platform.Modules.FirstOrDefault(m => string.Equals(m.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Scans run concurrently, at most maxParallel at a time; a value of zero or less still allows
    /// one. Results keep the order of the input modules because each task writes only its own
    /// index.
    /// </summary>
    public async Task<CareReport> ScanAsync(
        IEnumerable<ICareModule> modules,
        IProgress<EngineProgress>? progress,
        CancellationToken ct,
        int maxParallel = 3)
    {
        var list = modules.ToList();
        var started = DateTimeOffset.Now;
        var sw = Stopwatch.StartNew();
        // Each slot is written by exactly one task, so no lock is needed; a slot left null by a
        // failed or cancelled scan is replaced with an empty result when the report is built.
        var results = new ScanResult[list.Count];
        var done = 0;

        using var gate = new SemaphoreSlim(Math.Max(1, maxParallel));
        await Task.WhenAll(list.Select(async (module, index) =>
        {
            // Waiting on the gate observes cancellation, so a module that has not started yet
            // never runs once the token fires.
            await gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // Progress inside a module reports the completed count at that moment; it is read
                // with Volatile so it never lags behind increments made on other threads.
                var localProgress = progress == null ? null : new Progress<ScanProgress>(p =>
                    progress.Report(new EngineProgress(module.Id, p, Volatile.Read(ref done), list.Count)));
                results[index] = await module.ScanAsync(localProgress, ct).ConfigureAwait(false);
            }
            finally
            {
                // Counted in finally so the "done" total reaches the module count even when a scan
                // throws; with three modules, the last one to finish reports 3 of 3.
                var d = Interlocked.Increment(ref done);
                progress?.Report(new EngineProgress(module.Id,
                    new ScanProgress(L.T("Bitti"), 1.0), d, list.Count));
                // Released last so the next module starts only after this one's final progress has
                // been reported.
                gate.Release();
            }
        })).ConfigureAwait(false);

        var report = new CareReport
        {
            StartedAt = started,
            Duration = sw.Elapsed,
            Results = results.Select((r, i) => r ?? ScanResult.Empty(list[i].Id)).ToList()
        };

        // History records every module that was asked to scan, including those whose results came
        // back empty.
        _history?.Append(new CareHistoryEntry(
            started,
            CareHistoryKind.Scan,
            list.Select(m => m.Id).ToList(),
            report.TotalFindings,
            report.TotalBytes));

        // Trends are recorded only after history, so a trend failure cannot drop the history
        // entry; exceptions from trends are swallowed, but cancellation is not.
        await RecordTrendsAsync(ct).ConfigureAwait(false);
        return report;
    }

    /// <summary>Records the health trends after a scan, or does nothing when trends are off.</summary>
    private async Task RecordTrendsAsync(CancellationToken ct)
    {
        var trends = _platform.Services.Trends;
        if (trends is null)
            return;

        // The catch takes every exception, cancellation included, so a cancelled trend recording
        // still lets the scan return its report.
        try { await trends.RecordAfterScanAsync(ct).ConfigureAwait(false); }
        catch (Exception) { /* Trend recording is informational; it never spoils a scan. */ }
    }

    /// <summary>
    /// Fixes what has been selected. Reports progress per module and returns the outcomes.
    /// Cancellation stops before the next module and still journals what already finished.
    /// </summary>
    public async Task<IReadOnlyList<FixResult>> FixAsync(
        IEnumerable<(ICareModule Module, IReadOnlyList<Finding> Findings)> plan,
        IProgress<(string ModuleId, FixProgress Progress)>? progress,
        CancellationToken ct)
    {
        // Modules with nothing selected are dropped up front, so an empty plan neither takes a
        // snapshot nor writes history.
        var steps = plan.Where(p => p.Findings.Count > 0).ToList();
        var results = new List<FixResult>();
        // Cleared before the early return so a previous batch's snapshot is never reported for
        // this one.
        LastSnapshot = null;
        if (steps.Count == 0)
            return results;

        // One id for the whole batch: the journal groups a "Fix All" under it, and the snapshot
        // created for it is recorded under the same id.
        var batchId = ChangeJournal.NewId();
        // The snapshot is taken before any module runs; a failed or skipped snapshot does not stop
        // the fixes.
        var snapshot = await TrySnapshotAsync(steps, batchId, progress, ct).ConfigureAwait(false);
        LastSnapshot = snapshot;

        foreach (var (module, findings) in steps)
        {
            var moduleProgress = progress == null ? null : new Progress<FixProgress>(fp =>
                progress.Report((module.Id, fp)));

            // What each finding looks like now, captured before anything is deleted.
            // None of it can be taken afterwards.
            var before = await CaptureAsync(module, findings, ct).ConfigureAwait(false);

            // Record every filesystem change the module makes while it runs. The
            // recorder is ambient, so the modules never see the journal at all —
            // and every fix that goes through IPath/ITrashService records itself.
            FixResult result;
            ChangeRecorder recorder;
            // The recorder is in scope only for this one module, so trash moves recorded here
            // belong to it and not to a neighbouring module.
            using (ChangeRecorder.Begin(out recorder))
            {
                try
                {
                    result = await module.FixAsync(findings, moduleProgress, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Cancelled mid-batch: journal what already finished before propagating.
                    var outcomes = recorder.Outcomes;
                    // Only outcomes recorded so far are journaled; when none finished, nothing is
                    // written for this module before the cancellation propagates.
                    if (outcomes.Count > 0)
                        RecordFix(module, new FixResult { ModuleId = module.Id, Outcomes = outcomes }, before, recorder, batchId, snapshot);
                    throw;
                }
            }

            results.Add(result);
            // Journaled after each module rather than at the end, so a later module's cancellation
            // or failure leaves earlier modules' changes in the journal.
            RecordFix(module, result, before, recorder, batchId, snapshot);
        }

        var freed = results.Sum(r => r.BytesFreed);
        var succeeded = results.Sum(r => r.Succeeded);

        // Always true here, since steps is non-empty and every completed step adds a result; a
        // cancellation exits before reaching this point.
        if (results.Count > 0)
        {
            _history?.Append(new CareHistoryEntry(
                DateTimeOffset.Now,
                CareHistoryKind.Fix,
                results.Select(r => r.ModuleId).ToList(),
                succeeded,
                freed));
        }

        return results;
    }

    /// <summary>
    /// Performs one finding action and, when it changed something, journals it.
    /// </summary>
    public async Task<ActionResult> RunActionAsync(ICareModule module, Finding finding, FindingAction action, CancellationToken ct)
    {
        // A "before" state is captured only when the module is reversible and a journal exists;
        // otherwise the capture would be unused.
        var reversible = module as IReversibleModule;
        JsonElement? before = null;
        if (reversible != null && _journal != null)
            before = await SafeCaptureAsync(reversible, finding, action, ct).ConfigureAwait(false);

        ActionResult result;
        ChangeRecorder recorder;
        using (ChangeRecorder.Begin(out recorder))
        {
            // Entering the finding lets trash moves made by the action be attributed to it via
            // TrashedFor.
            recorder.EnterFinding(finding);
            result = await module.RunActionAsync(finding, action, ct).ConfigureAwait(false);
        }

        // Without a journal, the action still runs and its result is returned unchanged.
        if (_journal == null)
            return result;

        var trashed = recorder.TrashedFor(finding);
        var change = new AppliedChange(finding, action, result.Success, result.Message, 0, before, trashed);
        var undo = Describe(reversible, change);

        // What is worth a journal entry: something moved to the trash, an undoable change, a
        // success that changed the system — or a failed destructive or elevated action.
        if (trashed.Count > 0 || undo != null ||
            (result.Success && result.RescanSuggested) ||
            (!result.Success && (action.IsDestructive || action.RequiresElevation)))
        {
            // Single actions carry no batch id or snapshot, so they are never grouped with a "Fix
            // All" batch.
            _journal.Append(BuildEntry(module, change, undo, batchId: null, snapshot: null));
        }

        return result;
    }

    /// <summary>
    /// Journals a change the engine carried out itself. Returns the entry that was recorded
    /// (or null when history is turned off).
    /// </summary>
    public JournalEntry? RecordChange(
        ICareModule module,
        string title,
        bool success,
        string? message,
        UndoInfo? undo = null)
    {
        if (_journal == null)
            return null;

        var entry = new JournalEntry
        {
            Id = ChangeJournal.NewId(),
            At = _time.GetUtcNow(),
            ModuleId = module.Id,
            ModuleName = module.Name,
            Title = undo?.Title ?? title,
            Kind = undo?.Kind ?? ChangeCatalog.KindOf(module.Id),
            Success = success,
            Message = message,
            Reversible = success && undo is { Reversible: true },
            UndoNote = undo?.Note ?? (success && (undo is null || !undo.Reversible)
                ? ChangeCatalog.DefaultIrreversibleReason(module.Id, ChangeCatalog.KindOf(module.Id))
                : null),
            UndoLowersProtection = undo?.LowersProtection ?? false,
            Undo = undo?.Payload
        };

        // Append reports whether the entry was stored; when it was not, the caller gets null,
        // exactly as when history is off.
        return _journal.Append(entry) ? entry : null;
    }

    /// <summary>
    /// Moves a single file to the trash and journals the move under the given module, so it
    /// gets the same undo as every module fix.
    /// </summary>
    public async Task<bool> MoveToTrashAsync(string moduleId, string path, long bytes, CancellationToken ct = default)
    {
        bool ok;
        ChangeRecorder recorder;
        using (ChangeRecorder.Begin(out recorder))
        {
            ok = await _platform.Services.Trash.TryMoveToTrashAsync(path, ct).ConfigureAwait(false);
        }

        // A failed move, a missing journal or an unknown module id skips journaling but still
        // returns the move's own result.
        if (!ok || _journal is null || FindModule(moduleId) is not { } module)
            return ok;

        // A move that ran while nothing was in scope is attributed to the module afterwards.
        var orphans = recorder.Unattributed;
        // Nothing unattributed means the trash service recorded nothing, so there is nothing to
        // undo and no entry is written.
        if (orphans.Count == 0)
            return ok;

        // A synthetic finding keyed by the path stands in for a scanned one, so the entry has a
        // title and size like a module fix.
        var finding = new Finding
        {
            Id = path, ModuleId = module.Id, Group = string.Empty,
            Title = System.IO.Path.GetFileName(path.TrimEnd('/', '\\')),
            Path = path, SizeBytes = bytes
        };

        var change = new AppliedChange(finding,
            new FindingAction("trash", L.T("Çöp kutusuna taşı"), true, false),
            true, null, bytes, null, orphans);

        _journal.Append(BuildEntry(module, change, null, null, null));
        return ok;
    }

    /// <summary>
    /// Records that the user chose to leave a stopping point out of the score — a change to the
    /// product's settings, journaled and undoable like any other.
    /// </summary>
    public JournalEntry? RecordAcknowledgement(HealthBlocker blocker)
    {
        if (_journal == null)
            return null;

        var entry = new JournalEntry
        {
            Id = ChangeJournal.NewId(),
            At = _time.GetUtcNow(),
            ModuleId = blocker.Module.Id,
            ModuleName = blocker.Module.Name,
            FindingId = blocker.Finding.Id,
            Title = L.F("Bilerek bırakıldı: {0}", blocker.Finding.Title),
            Kind = ChangeKind.Setting,
            Success = true,
            Message = L.T("Sağlık puanına girmez; sorun kendiliğinden değişirse yeniden sorulur."),
            Reversible = true,
            UndoNote = L.T("Sorun yeniden puana girer."),
            UndoHandler = "acknowledgement",
            Undo = JournalJson.ToElement(new AcknowledgementUndo(blocker.AcknowledgementKey))
        };

        return _journal.Append(entry) ? entry : null;
    }

    /// <summary>Marks an acknowledgement entry undone after it has been put back in the settings file.</summary>
    public void MarkAcknowledgementUndone(string key)
    {
        if (_journal == null)
            return;

        // The newest entry still standing for this key is the one marked; older or already-undone
        // entries with the same key are left as they are.
        var entry = _journal.ReadAll().LastOrDefault(e =>
            e is { UndoHandler: "acknowledgement", IsUndone: false } &&
            e.UndoAs<AcknowledgementUndo>()?.Key == key);

        if (entry != null)
            _journal.MarkUndone(entry.Id, _time.GetUtcNow());
    }

    /// <summary>Takes the snapshot if the settings ask for one and this change needs it.</summary>
    private async Task<SnapshotResult?> TrySnapshotAsync(
        IReadOnlyList<(ICareModule Module, IReadOnlyList<Finding> Findings)> steps,
        string batchId,
        IProgress<(string ModuleId, FixProgress Progress)>? progress,
        CancellationToken ct)
    {
        var snapshots = _platform.Services.Snapshots;
        // Both a snapshot service and the setting are required; either one missing means no
        // snapshot and no journal entry.
        if (snapshots == null || !_platform.Services.Settings.Current.SnapshotBeforeChange)
            return null;

        // OS snapshots span the whole system, so the decision is about the whole batch: only a
        // fixable, system-level finding counts.
        var system = steps
            .SelectMany(s => s.Findings.Where(f => f.CanFix && ChangeCatalog.IsSystemLevel(s.Module, f)))
            .ToList();

        // A batch holding only user-level or unfixable findings never triggers a system-wide
        // snapshot.
        if (system.Count == 0)
            return null;

        if (snapshots.OnlyForElevatedChanges && !system.Any(f => f.RequiresElevation))
            return null;

        // Snapshot progress is shown under the first module, since the snapshot belongs to the
        // batch as a whole.
        var attributedTo = steps[0].Module.Id;
        return await CreateSnapshotAsync(snapshots, batchId, message =>
            progress?.Report((attributedTo, new FixProgress(message, 0, 1))), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Takes a restore point on request, under the same settings that govern the automatic one.
    /// </summary>
    /// <param name="elevatedChange">
    /// Whether the restore point is taken for an elevated change; when the service only snapshots
    /// elevated changes, nothing is taken otherwise.
    /// </param>
    public async Task<SnapshotResult?> TakeSnapshotAsync(
        string batchId,
        bool elevatedChange,
        CancellationToken ct,
        IProgress<string>? progress = null)
    {
        var snapshots = _platform.Services.Snapshots;
        if (snapshots == null || !_platform.Services.Settings.Current.SnapshotBeforeChange)
            return null;
        // The same gates apply as for the automatic snapshot, with the caller stating elevation
        // directly instead of deriving it from findings.
        if (snapshots.OnlyForElevatedChanges && !elevatedChange)
            return null;

        return await CreateSnapshotAsync(snapshots, batchId, message => progress?.Report(message), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Creates a restore point through the service and journals the outcome.
    /// </summary>
    private async Task<SnapshotResult?> CreateSnapshotAsync(
        ISnapshotService service, string batchId, Action<string> report, CancellationToken ct)
    {
        // A restore point must be recent: if one was created in the last day, a second one
        // is not created at all.
        var now = _time.GetUtcNow();
        // Only Created entries count, so a skipped or failed attempt does not start the 24-hour
        // window. Without a journal, no window applies.
        var lastEntry = _journal?.ReadAll().LastOrDefault(e => e.SnapshotStatus == SnapshotStatus.Created);
        // For example, a restore point made 23 hours ago means this call returns Skipped; at 25
        // hours, a new one is attempted.
        if (lastEntry is { } last && now - last.At < SnapshotInterval)
        {
            // This early skip is returned but not journaled, unlike a Skipped status that comes
            // from the service itself.
            return new SnapshotResult(SnapshotStatus.Skipped, L.F(
                "Son 24 saat içinde zaten bir geri yükleme noktası oluşturuldu ({0}); yenisi oluşturulmadı.",
                TimeFormatter.Relative(last.At.ToLocalTime(), now.ToLocalTime())));
        }

        bool available;
        try { available = await service.IsAvailableAsync(ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { throw; }
        catch (Exception) { available = false; }

        if (!available)
            return null;   // Nothing to snapshot onto — the fix proceeds, the absence is simply not recorded.

        report(L.F("{0}: geri yükleme noktası oluşturuluyor…", service.Name));

        SnapshotResult result;
        try { result = await service.CreateAsync(ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { result = SnapshotResult.Failed(L.F("Geri yükleme noktası oluşturulamadı: {0}", ex.Message)); }

        // Recorded even when it was skipped or failed: a knowingly unprotected change is exactly
        // what must be visible in the journal.
        if (result.Status is SnapshotStatus.Created or SnapshotStatus.Skipped or SnapshotStatus.Failed)
        {
            _journal?.Append(new JournalEntry
            {
                Id = ChangeJournal.NewId(),
                At = _time.GetUtcNow(),
                ModuleId = SnapshotModuleId,
                ModuleName = service.Name,
                Title = result.Status == SnapshotStatus.Created
                    ? L.F("Geri yükleme noktası oluşturuldu (\"{0}\")", SnapshotCommands.Comment)
                    : L.T("Geri yükleme noktası oluşturulamadı"),
                Kind = ChangeKind.Other,
                Success = result.Status == SnapshotStatus.Created,
                Message = result.Message,
                Reversible = false,   // Vallevan cannot "undo" a snapshot; that takes the OS's own UI.
                UndoNote = result.Status == SnapshotStatus.Created
                    ? L.F("Bu noktaya dönmek ya da onu silmek için {0} kullanılır.", service.Name)
                    : null,
                BatchId = batchId,
                SnapshotStatus = result.Status,
                Snapshot = result.Message
            });
        }

        return result;
    }

    /// <summary>
    /// Captures, per finding, what a reversible module reports before it is changed. Swallowed
    /// on any failure: one unreadable entry can never block a fix.
    /// </summary>
    private async Task<Dictionary<Finding, JsonElement?>> CaptureAsync(
        ICareModule module, IReadOnlyList<Finding> findings, CancellationToken ct)
    {
        // Keys are compared by reference, because findings are looked up later with the same
        // instances the module reports in its outcomes.
        var map = new Dictionary<Finding, JsonElement?>(ReferenceEqualityComparer.Instance);

        // An empty map makes every later lookup return null, meaning "no before state".
        if (_journal == null || module is not IReversibleModule reversible)
            return map;

        foreach (var finding in findings)
            map[finding] = await SafeCaptureAsync(reversible, finding, null, ct).ConfigureAwait(false);

        return map;
    }

    private static async Task<JsonElement?> SafeCaptureAsync(
        IReversibleModule module, Finding finding, FindingAction? action, CancellationToken ct)
    {
        try
        {
            return await module.CaptureBeforeAsync(finding, action, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so it is not mistaken for an unreadable state.
            throw;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Asks the module how to undo this change, for the journal. Swallowed: capability
    /// methods are contractually safe, and an entry without a <see cref="UndoInfo"/> can
    /// still fall back to what the change itself recorded.
    /// </summary>
    private static UndoInfo? Describe(IReversibleModule? module, AppliedChange change)
    {
        if (module == null)
            return null;
        try
        {
            // Cancellation thrown here is swallowed as well, since this call is synchronous and
            // every exception maps to "no undo info".
            return module.DescribeUndo(change);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Appends one journal entry per applied finding, with any trashed paths recorded under
    /// the finding that moved them and under the module when nothing accounted for them.
    /// </summary>
    private void RecordFix(
        ICareModule module,
        FixResult result,
        Dictionary<Finding, JsonElement?> before,
        ChangeRecorder recorder,
        string batchId,
        SnapshotResult? snapshot)
    {
        // A module that reported no outcomes gets no entries, even if it trashed something; the
        // unattributed moves are then not journaled here.
        if (_journal == null || result.Outcomes.Count == 0)
            return;

        var reversible = module as IReversibleModule;

        // Any trashed item that no finding claims is still recorded, on the module's entry.
        var unmatched = recorder.Unattributed.ToList();

        var entries = new List<JournalEntry>();

        foreach (var o in result.Outcomes)
        {
            var items = recorder.TrashedFor(o.Finding).ToList();
            // With a single outcome, every unclaimed item goes to it; with several, an item goes
            // only to an outcome whose path or items cover it.
            var mine = unmatched.Where(t => Belongs(t.OriginalPath, o.Finding) || result.Outcomes.Count == 1).ToList();
            items.AddRange(mine);
            // Removal happens right away so a later outcome whose path also covers the item cannot
            // claim it a second time.
            unmatched.RemoveAll(mine.Contains);

            var change = new AppliedChange(
                o.Finding,
                Action: null,
                o.Success,
                o.Error,
                o.BytesFreed,
                before.GetValueOrDefault(o.Finding),
                items);

            entries.Add(BuildEntry(module, change, Describe(reversible, change), batchId, snapshot));
        }

        // A move that ran while no finding was in scope: record it, attributed to the
        // module, so the change is never invisible.
        if (unmatched.Count > 0)
        {
            var change = new AppliedChange(
                result.Outcomes[0].Finding,
                Action: null,
                true,
                null,
                0,
                null,
                unmatched);

            entries.Add(BuildEntry(module, change, null, batchId, snapshot) with { FindingId = null });
        }

        // Entries are appended together so one module's fix is stored as a group.
        _journal.AppendRange(entries);
    }

    /// <summary>
    /// A path matches when it equals the finding's path or lies beneath it as a directory. For
    /// example, root "/a/b/" covers "/a/b/c" but not "/a/bc".
    /// </summary>
    private static bool Belongs(string path, Finding finding)
    {
        if (finding.Path is { Length: > 0 } root &&
            (path.Equals(root, StringComparison.Ordinal) ||
             path.StartsWith(root.TrimEnd('/', '\\') + Path.DirectorySeparatorChar, StringComparison.Ordinal)))
            return true;

        return finding.Items.Contains(path, StringComparer.Ordinal);
    }

    private JournalEntry BuildEntry(
        ICareModule module,
        AppliedChange change,
        UndoInfo? info,
        string? batchId,
        SnapshotResult? snapshot)
    {
        var kind = info?.Kind ?? ChangeCatalog.KindOf(module.Id);
        var isWindows = OperatingSystem.IsWindows();
        var title = info?.Title ?? ChangeCatalog.DefaultTitle(module, change.Finding, change.Action, change.Success, change.BytesFreed, change.Trashed, isWindows);

        bool reversible;
        string? note;
        JsonElement? undo = null;
        bool lowers = false;
        string? handler = null;

        // A module's undo description is used only when it carries more than a description;
        // otherwise the trash and default rules below apply.
        if (info is { OnlyDescribes: false })
        {
            reversible = info.Reversible;
            note = info.Note;
            undo = info.Payload;
            lowers = info.LowersProtection;
        }
        // Anything a module moved to the trash is recoverable when the trash service can restore
        // it — which is what lets "Fix All" restore a batch in one go.
        else if (change.Trashed.Count > 0)
        {
            // Trashed items are reversible only when the trash service can restore them; otherwise
            // the note tells the user to restore them by hand from the platform's trash.
            var restorable = RecordingTrashService.RestorableOf(_platform.Services.Trash) != null;
            reversible = restorable;
            note = restorable
                ? null
                : isWindows ? L.T("Geri Dönüşüm Kutusu'ndan geri yükleyin.") : L.T("Çöp kutusundan geri yükleyin.");
            handler = restorable ? "trash" : null;
            undo = restorable ? JournalJson.ToElement(new TrashUndo(change.Trashed.ToList())) : null;
        }
        else if (!change.Success)
        {
            // A failed change gets no irreversible-reason note, because nothing was changed that
            // would need undoing.
            reversible = false;
            note = null;
        }
        else
        {
            reversible = false;
            note = ChangeCatalog.DefaultIrreversibleReason(module.Id, kind);
        }

        return new JournalEntry
        {
            Id = ChangeJournal.NewId(),
            At = _time.GetUtcNow(),
            ModuleId = module.Id,
            ModuleName = module.Name,
            FindingId = change.Finding.Id,
            ActionId = change.Action?.Id,
            Title = title,
            Kind = kind,
            Success = change.Success,
            Message = change.Message,
            Bytes = change.BytesFreed,
            Reversible = reversible,
            UndoNote = note,
            UndoLowersProtection = reversible && lowers,
            UndoHandler = handler,
            Undo = undo,
            BatchId = batchId,
            SnapshotStatus = snapshot?.Status,
            Snapshot = snapshot?.Message
        };
    }

    // ----- Undo ----------------------------------------------------------------

    /// <summary>
    /// How long a restore point counts as recent: within this window, a second restore point
    /// is not created — one cannot trigger several restore points in a row.
    /// </summary>
    public static readonly TimeSpan SnapshotInterval = TimeSpan.FromHours(24);

    /// <summary>
    /// Undo for one journal entry: put the change back. Resolves the owning module, hands the
    /// recorded payload back to it, and marks a successful undo in the journal. The module's
    /// capability methods are contractually safe, but exceptions are still caught here so one
    /// failed undo can never take the user's history down.
    /// </summary>
    public async Task<UndoResult> UndoAsync(JournalEntry entry, CancellationToken ct)
    {
        // Checks are run before any handler is called, so an entry that is already undone or
        // irreversible never reaches a module.
        if (entry.IsUndone)
            return UndoResult.Fail(L.T("Bu değişiklik zaten geri alındı."));
        if (!entry.Reversible)
            return UndoResult.Fail(entry.UndoNote ?? L.T("Bu değişiklik geri alınamaz."));

        UndoResult result;
        try
        {
            // Built-in handlers are tried first; only entries without one are passed back to the
            // module that made them, which must still be present and reversible.
            result = entry.UndoHandler switch
            {
                "trash" => RestoreTrash(entry),
                "acknowledgement" => RemoveAcknowledgement(entry),
                _ when FindModule(entry.ModuleId) is IReversibleModule reversible =>
                    await reversible.UndoAsync(entry, ct).ConfigureAwait(false),
                _ => UndoResult.Fail(L.T("Bu değişikliği yapan modül bu sistemde yok; geri alınamıyor."))
            };
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            result = UndoResult.Fail(L.F("Geri alınamadı: {0}", ex.Message));
        }

        // Only a successful undo is marked, so a failed entry can be tried again.
        if (result.Success)
            _journal?.MarkUndone(entry.Id, _time.GetUtcNow());

        return result;
    }

    /// <summary>Brings trashed items back to their original location(s).</summary>
    private UndoResult RestoreTrash(JournalEntry entry)
    {
        if (RecordingTrashService.RestorableOf(_platform.Services.Trash) is not { } restorable)
            return UndoResult.Fail(L.T("Bu sistemde çöp kutusundan geri yükleme desteklenmiyor; çöp kutusundan elle geri yükleyin."));

        if (entry.UndoAs<TrashUndo>() is not { Items.Count: > 0 } payload)
            return UndoResult.Fail(L.T("Geri yükleme kaydı okunamadı."));

        var restored = 0;
        var failed = new List<string>();

        foreach (var item in payload.Items)
        {
            // Already back at its original path — the move never happened or was undone.
            if (item.TrashInfoPath is { } trashInfo &&
                !File.Exists(trashInfo) &&
                (File.Exists(item.OriginalPath) || Directory.Exists(item.OriginalPath)))
            {
                restored++;
                continue;
            }

            var result = restorable.Restore(item);
            if (result.Success)
                restored++;
            else
                failed.Add(result.Message);
        }

        if (failed.Count == 0)
        {
            var message = restored == 1
                ? L.T($"Geri yüklendi: {payload.Items[0].OriginalPath}")
                : L.T($"{restored} öğe özgün yerine geri yüklendi.");
            return UndoResult.Ok(message);
        }

        // At most three failure messages are joined, to keep the message short; the restored count
        // is still reported alongside them.
        var reason = string.Join(" · ", failed.Take(3));
        return UndoResult.Fail(restored > 0
            ? L.T($"{restored} öğe geri yüklendi; {reason}")
            : reason);
    }

    /// <summary>Puts one previously set-aside issue back into the score (undo of "leave it alone").</summary>
    private UndoResult RemoveAcknowledgement(JournalEntry entry)
    {
        var key = entry.UndoAs<AcknowledgementUndo>()?.Key;
        if (string.IsNullOrEmpty(key))
            return UndoResult.Fail(L.T("Kayıt okunamadı."));

        var settings = _platform.Services.Settings;
        var current = settings.Current;
        // Undoing succeeds when the key is already absent, so repeating the undo is harmless.
        if (!current.HealthAcknowledgements.Any(a => a.Key == key))
            return UndoResult.Ok(L.T("Bu konu zaten yeniden sayılıyor."));

        // The settings are cloned and saved, not changed in place, so the current settings object
        // is never altered.
        var next = current.Clone();
        next.HealthAcknowledgements = HealthAcknowledgement.Remove(next.HealthAcknowledgements, key);
        settings.Save(next);

        return UndoResult.Ok(L.T("Yeniden sayılıyor; bir sonraki taramada puana girer."));
    }

    /// <summary>Payload for a change that put recoverably-moved items back where they were taken from.</summary>
    public sealed record TrashUndo(List<TrashedItem> Items);

    /// <summary>Payload for a change that recorded a deliberate "left alone" acknowledgement.</summary>
    public sealed record AcknowledgementUndo(string Key);

    /// <summary>
    /// Undo for many entries at once (used by "Undo all"): newest first, applied in order, with
    /// per-entry progress and cancellation between entries. Returns each entry with its outcome
    /// so the caller can tell the difference between "done", "failed" and "never started".
    /// </summary>
    public async Task<IReadOnlyList<(JournalEntry Entry, UndoResult Result)>> UndoManyAsync(
        IEnumerable<JournalEntry> entries,
        IProgress<(int Done, int Total, JournalEntry Current)>? progress,
        CancellationToken ct)
    {
        // Newest first, so later changes are rolled back before the ones they built on; entries
        // that cannot be undone are left out and get no result.
        var ordered = entries.Where(e => e.CanUndo).OrderByDescending(e => e.At).ToList();
        var results = new List<(JournalEntry, UndoResult)>(ordered.Count);

        for (var i = 0; i < ordered.Count; i++)
        {
            // Cancellation is checked between entries, and the results gathered so far are lost
            // when it throws.
            ct.ThrowIfCancellationRequested();
            progress?.Report((i, ordered.Count, ordered[i]));
            results.Add((ordered[i], await UndoAsync(ordered[i], ct).ConfigureAwait(false)));
        }

        return results;
    }
}
