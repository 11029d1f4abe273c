using Vallevan.Core.Journal;
using Vallevan.Core.Localization;
using Vallevan.Windows.InstallMonitor;
using Vallevan.Windows.Platform;
using Vallevan.Windows.Rules;
using Vallevan.Windows.Scanning;

namespace Vallevan.Windows.Removal;

/// <summary>
/// A removal session: resolve a target, plan its leftovers, run the official uninstaller, then sweep what it
/// left behind — each step independent and explicitly chosen by the caller.
/// </summary>
public sealed class RemovalSession
{
    private readonly IRemovalEnvironment _env;
    private readonly IRemovalActions _actions;
    private readonly IUninstallerRunner _uninstaller;
    private readonly RemovalSessionOptions _options;
    private SnapshotResult? _snapshot;

    /// <summary>
    /// One id per session. The restore point and every journal entry this session writes carry it,
    /// so a batch of several targets shares one id.
    /// </summary>
    public string BatchId { get; } = ChangeJournal.NewId();

    /// <summary>The install log each plan was built from, keyed by program id — kept so that once the
    /// program is gone the log source can be told to forget it.</summary>
    private readonly Dictionary<string, InstallLog> _usedLogs =
        new(StringComparer.OrdinalIgnoreCase);

    public RemovalSession(IRemovalEnvironment env, IRemovalActions actions, IUninstallerRunner uninstaller,
        RemovalSessionOptions? options = null)
    {
        _env = env;
        _actions = actions;
        _uninstaller = uninstaller;
        _options = options ?? new RemovalSessionOptions();
        // Every scan, plan and prune below reuses this one instance, built from the environment's
        // locations.
        Safety = new RemovalSafety(env.Locations);
    }

    public RemovalSafety Safety { get; }
    public IRemovalEnvironment Environment => _env;
    public bool SameProfile => RemovalRules.SameProfile(_options.OriginalProfile, _env.Locations.Folders.UserProfile);

    public Task<ResolveResult> ResolveAsync(string argument, CancellationToken ct)
        => new ProgramResolver(_env, Safety).ResolveAsync(argument, ct);

    /// <summary>What removing <paramref name="target"/> would do.</summary>
    public async Task<RemovalPreview> PrepareAsync(RemovalTarget target, CancellationToken ct)
    {
        UninstallInvocation? invocation = null;
        var missing = false;
        var runtime = false;
        if (target.Program is { } p)
        {
            missing = LeftoverPlanner.IsUninstallerMissing(p, _env.Files);
            // When the uninstaller is missing, no invocation is chosen, so UninstallAsync later
            // returns Skipped instead of running anything.
            invocation = missing ? null : UninstallCommandSelector.ChooseInteractive(p, _env.Files);
            runtime = RemovalSafety.IsSharedRuntime(p);
        }
        // A shared runtime gets an empty plan in the preview, so nothing is proposed for sweeping
        // before the caller asks.
        RemovalPlan plan = runtime ? RemovalPlan.Empty : await ScanAsync(target, ct).ConfigureAwait(false);
        var elevation = RemovalRules.Decide(_env.IsElevated, _env.CanElevateSameUser,
            target.IsPerMachine(Safety), plan.RequiresElevation);
        return new RemovalPreview(target, invocation, missing, runtime, plan, elevation);
    }

    /// <summary>One restore point before the first change; failures are downgraded, never thrown.</summary>
    public async Task<SnapshotResult?> CreateRestorePointAsync(CancellationToken ct)
    {
        if (_options.Snapshot is null) return null;
        try
        {
            // Each call replaces the stored result. The journal records whichever result is held
            // when it is written.
            _snapshot = await _options.Snapshot(BatchId, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // The failure is kept as a result and not thrown, so the removal can still go on. The
            // journal then records that no restore point exists.
            _snapshot = SnapshotResult.Failed(L.T($"Geri yükleme noktası oluşturulamadı: {ex.Message}"));
        }
        return _snapshot;
    }

    /// <summary>
    /// Runs the target's own uninstaller (or removes the store package) and reports how it ended, judged
    /// by whether the program's key went away.
    /// </summary>
    public async Task<UninstallStep> UninstallAsync(RemovalPreview preview, IProgress<string>? progress,
        CancellationToken ct)
    {
        var target = preview.Target;
        if (target.Kind == RemovalTargetKind.StoreApp)
        {
            progress?.Report(L.T($"{target.DisplayName} kaldırılıyor (Remove-AppxPackage)…"));
            var package = await _uninstaller.RemovePackageAsync(target.Package, ct).ConfigureAwait(false);
            // Success needs both a started removal and exit code 0. A package that never started
            // reports Failed with its exit code as given.
            return package.Started && package.ExitCode == 0
                ? new UninstallStep(UninstallStatus.Completed, 0, false, L.T($"{target.DisplayName} kaldırıldı."))
                : new UninstallStep(UninstallStatus.Failed, package.ExitCode, false,
                    package.Error ?? L.T("Store uygulaması kaldırılamadı."));
        }

        // A missing invocation covers both a missing uninstaller and a portable program. Either
        // way the sweep still follows.
        if (preview.Invocation is not { } invocation || target.Program is not { } p)
            return new UninstallStep(UninstallStatus.Skipped, null, false,
                target.Kind == RemovalTargetKind.Portable
                    ? L.T("Taşınabilir program: kaldırıcısı yok, klasörü ve izleri doğrudan silinir.")
                    : L.T("Programın kaldırıcısı bulunamadı; kalıntıları doğrudan silinir."));

        progress?.Report(L.T($"{p.DisplayName} kaldırıcısı çalışıyor; açılan pencerelerdeki adımları tamamlayın…"));
        var run = await _uninstaller.RunAsync(invocation, progress, ct).ConfigureAwait(false);
        // Only the key disappearing counts as removed. The exit code alone does not decide this,
        // because a launcher may exit before its child finishes.
        var gone = await WaitForKeyRemovalAsync(p, run.Started, ct).ConfigureAwait(false);
        // The fourth argument means the key is still present, which is the inverse of gone.
        var status = RemovalRules.Judge(run.Started, run.ExitCode, run.TimedOut, !gone);
        var reboot = RemovalRules.RebootRequested(run.ExitCode);
        var message = status switch
        {
            UninstallStatus.Completed => reboot
                ? L.T($"{p.DisplayName} kaldırıldı. Kaldırıcı yeniden başlatma istiyor.")
                : L.T($"{p.DisplayName} kaldırıldı."),
            UninstallStatus.Cancelled => L.T("Kaldırma iptal edildi."),
            UninstallStatus.Unknown => run.TimedOut
                ? L.T("Kaldırıcı uzun süredir bitmedi; penceresi hâlâ açık olabilir.")
                : L.T("Kaldırıcı bitti ama program kaydı duruyor: kaldırmadan vazgeçilmiş ya da yeniden başlatma bekleniyor olabilir."),
            _ => run.Error ?? L.T($"Kaldırıcı {run.ExitCode} koduyla bitti ve program kaydı duruyor.")
        };
        return new UninstallStep(status, run.ExitCode, reboot, message);
    }

    /// <summary>
    /// Waits for the uninstaller to finish on its own — only when this session started it.
    /// Some uninstallers spawn a child and exit immediately, so the recorded process is not the one doing the
    /// work; the key disappearing is what we actually wait for. No key at all also means nothing to sweep later.
    /// </summary>
    private async Task<bool> WaitForKeyRemovalAsync(InstalledProgram p, bool started, CancellationToken ct)
    {
        // If the key is already absent, the function returns at once with no wait, whether or not
        // anything was started.
        if (!_env.Registry.KeyExists(p.Root, p.Key)) return true;
        // An uninstaller that never started is not waited for, and the key is reported as still
        // present.
        if (!started) return false;

        var deadline = _options.Time.GetUtcNow() + _options.KeyRemovalGrace;
        while (_options.Time.GetUtcNow() < deadline)
        {
            if (_options.PollInterval > TimeSpan.Zero)
                await Task.Delay(_options.PollInterval, ct).ConfigureAwait(false);
            else
                await Task.Yield();
            if (!_env.Registry.KeyExists(p.Root, p.Key)) return true;
            // With a zero or negative interval the loop checks once and leaves. Without this break
            // it would spin on Task.Yield until the grace deadline.
            if (_options.PollInterval <= TimeSpan.Zero) break;
        }
        // One last check after the deadline, so a key removed during the final delay still counts
        // as gone.
        return !_env.Registry.KeyExists(p.Root, p.Key);
    }

    public async Task<RemovalPlan> ScanAsync(RemovalTarget target, CancellationToken ct,
        IProgress<string>? progress = null)
    {
        var plan = await new LeftoverScanner(_env, Safety).ScanAsync(target, ct, progress).ConfigureAwait(false);

        if (target.Program is not { } p) return plan;

        // A shared runtime keeps nothing in its plan but its own uninstall key: its files serve other programs.
        if (RemovalSafety.IsSharedRuntime(p))
            return new RemovalPlan(plan.Items.Where(i => i.Kind == RemovalItemKind.RegistryKey
                    && i.Root == p.Root && string.Equals(i.Key, p.Key, StringComparison.OrdinalIgnoreCase))
                .ToList(), plan.Skipped);

        return await WithInstallLogAsync(target, p, plan, progress, ct).ConfigureAwait(false);
    }

    private async Task<RemovalPlan> WithInstallLogAsync(RemovalTarget target, InstalledProgram p,
        RemovalPlan plan, IProgress<string>? progress, CancellationToken ct)
    {
        var log = _options.InstallLogs?.FindFor(p);
        if (log is null) return plan;

        progress?.Report(L.T("Kurulum izlemesi kaydı"));
        var tasks = await _env.ReadScheduledTasksAsync(ct).ConfigureAwait(false);
        var (items, skipped) = new InstallLogPlanner(_env, Safety)
            .Plan(log, target, _env.ReadPrograms(), tasks);

        // _usedLogs is only touched under this lock, because several scans may run at once.
        lock (_usedLogs) _usedLogs[p.Id] = log;
        return LeftoverScanner.Merge(plan, items, skipped) with { Note = InstallLogPlanner.Note(log) };
    }

    /// <summary>Plans the leftovers of several picked programs at once, folding the same leftover from two of
    /// them into one entry and remembering, per entry, which target owns it (see <see cref="BatchRemovalPlan"/>).</summary>
    public async Task<BatchRemovalPlan> ScanManyAsync(IReadOnlyList<RemovalTarget> targets,
        CancellationToken ct, IProgress<string>? progress = null)
    {
        var owner = new Dictionary<string, RemovalTarget>(StringComparer.OrdinalIgnoreCase);
        var items = new List<RemovalItem>();
        var skipped = new List<SkippedItem>();
        var notes = new List<string>();

        foreach (var target in targets)
        {
            ct.ThrowIfCancellationRequested();
            progress?.Report(L.T($"{target.DisplayName}: kalıntılar taranıyor"));
            // Each target is scanned without progress. Only the per-target line above is reported.
            var plan = await ScanAsync(target, ct).ConfigureAwait(false);

            foreach (var item in plan.Items)
                if (owner.TryAdd(item.Id, target))
                    items.Add(item);

            skipped.AddRange(plan.Skipped);
            if (plan.Note is { } note) notes.Add($"{target.DisplayName}: {note}");
        }

        var merged = LeftoverScanner.Normalize(items, skipped) with
        {
            Note = notes.Count == 0 ? null : string.Join(System.Environment.NewLine, notes)
        };

        return new BatchRemovalPlan(merged, targets, owner);
    }

    /// <summary>Removes the selected leftovers of each picked program in turn, each journalled on its own
    /// without an uninstall step of its own.</summary>
    public async Task<IReadOnlyList<RemovalOutcome>> RemoveManyAsync(BatchRemovalPlan batch,
        IReadOnlyList<RemovalItem> selected, IProgress<(string Stage, double Fraction)>? progress,
        CancellationToken ct)
    {
        var outcomes = new List<RemovalOutcome>();
        for (var i = 0; i < batch.Targets.Count; i++)
        {
            var target = batch.Targets[i];
            // Only items owned by this target are passed on. A selected item whose id no target in
            // the batch owns is never removed.
            var mine = selected.Where(it => batch.OwnerOf(it) == target).ToList();
            // Scale each target's own per-fraction report onto its part of the whole run, not all of it.
            var at = i;
            // This maps a target's fraction onto its slice of the whole run. Example: with 3
            // targets, the second (i = 1) at 0.5 reports (1 + 0.5) / 3 = 0.5.
            var sub = progress is null ? null : new Progress<(string Stage, double Fraction)>(
                p => progress.Report((p.Stage, (at + p.Fraction) / batch.Targets.Count)));
            // No uninstaller runs here. The step is a fixed Completed used only for the outcome,
            // and it is kept out of the journal.
            outcomes.Add(await RemoveCoreAsync(target,
                new UninstallStep(UninstallStatus.Completed, null, false, L.T($"{target.DisplayName} kaldırıldı.")),
                mine, sub, ct, journalUninstall: false).ConfigureAwait(false));
        }
        return outcomes;
    }

    public Task<RemovalOutcome> RemoveAsync(RemovalTarget target, UninstallStep uninstall,
        IReadOnlyList<RemovalItem> selected, IProgress<(string Stage, double Fraction)>? progress = null,
        CancellationToken ct = default) => RemoveCoreAsync(target, uninstall, selected, progress, ct, journalUninstall: true);

    private async Task<RemovalOutcome> RemoveCoreAsync(RemovalTarget target, UninstallStep uninstall,
        IReadOnlyList<RemovalItem> selected, IProgress<(string Stage, double Fraction)>? progress,
        CancellationToken ct, bool journalUninstall)
    {
        // Blocked items are never attempted. They are returned in the outcome alongside the
        // results.
        var (chosen, blocked) = RemovalRules.Applicable(selected, _env.IsElevated, SameProfile);
        var results = new List<ItemResult>();
        // The floor of 1 avoids a division by zero when nothing is chosen. The fraction then stays
        // 0 until the final 1.0.
        var total = Math.Max(1, chosen.Count);
        var done = 0;
        // Tick runs before done is increased, so each report shows the share finished before the
        // current item.
        void Tick(string text) => progress?.Report((text, (double)done / total));

        // Ends the owning program's own process before any file behind it is deleted: a file that's still open
        // blocks its move to the Recycle Bin.
        foreach (var item in chosen.Where(i => i.Kind == RemovalItemKind.Process))
        {
            ct.ThrowIfCancellationRequested();
            Tick(L.T($"Kapatılıyor: {item.Location}"));
            // Safe turns any failure into this item's result, so one failure does not stop the
            // rest. Cancellation still propagates.
            results.Add(await Safe(item, () => _actions.StopProcessAsync(item, ct)).ConfigureAwait(false));
            done++;
        }

        foreach (var item in chosen.Where(i => i.Kind == RemovalItemKind.Service))
        {
            ct.ThrowIfCancellationRequested();
            Tick(L.T($"Servis siliniyor: {item.Location}"));
            results.Add(await Safe(item, () => _actions.DeleteServiceAsync(item, ct)).ConfigureAwait(false));
            done++;
        }
        foreach (var item in chosen.Where(i => i.Kind == RemovalItemKind.ScheduledTask))
        {
            ct.ThrowIfCancellationRequested();
            Tick(L.T($"Görev siliniyor: {item.Location}"));
            results.Add(await Safe(item, () => _actions.DeleteScheduledTaskAsync(item, ct)).ConfigureAwait(false));
            done++;
        }

        // All firewall rules go in one call rather than one per rule: a firewall-dense installer (an AV
        // suite, a game launcher) can plan hundreds. If the call fails, each rule gets that reason.
        var firewall = chosen.Where(i => i.Kind == RemovalItemKind.FirewallRule).ToList();
        if (firewall.Count > 0)
        {
            Tick(L.T("Güvenlik duvarı kuralları siliniyor"));
            try
            {
                results.AddRange(await _actions.DeleteFirewallRulesAsync(firewall, ct).ConfigureAwait(false));
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                results.AddRange(firewall.Select(r => ItemResult.Fail(r, ex.Message)));
            }
            // All firewall rules count as done whether they failed or not.
            done += firewall.Count;
        }

        // Takes its own backup per key, so a failed one never costs the others.
        results.AddRange(await RemoveRegistryAsync(chosen.Where(i => i.Kind is RemovalItemKind.RegistryKey
            or RemovalItemKind.RegistryValue).ToList(), Tick, ct).ConfigureAwait(false));
        // Registry items that failed backup and were never deleted are counted here too, so
        // progress still reaches the registry's full share.
        done += chosen.Count(i => i.Kind is RemovalItemKind.RegistryKey or RemovalItemKind.RegistryValue);

        var pruned = new List<string>();
        foreach (var item in chosen.Where(i => i.Kind is RemovalItemKind.Folder or RemovalItemKind.File
                     or RemovalItemKind.Shortcut).OrderBy(i => i.Kind))
        {
            ct.ThrowIfCancellationRequested();
            Tick(L.T($"Geri Dönüşüm Kutusu'na taşınıyor: {item.Location}"));
            var result = await Safe(item, async () =>
                await _actions.MoveToRecycleBinAsync(item.Path, ct).ConfigureAwait(false)
                    ? ItemResult.Ok(item, null)
                    : ItemResult.Fail(item, item.RequiresElevation && !_env.IsElevated
                        ? L.T("Taşınamadı: yönetici izni gerekiyor.")
                        : L.T("Taşınamadı: bir dosya kullanımda olabilir ya da bu sürücüde Geri Dönüşüm Kutusu yok."))
                    ).ConfigureAwait(false);
            results.Add(result);
            done++;
            // Parent folders are pruned only after a move that succeeded.
            if (result.Success) PruneEmptyParents(item, pruned);
        }

        progress?.Report((L.T("Bitti"), 1.0));
        var outcome = new RemovalOutcome(target, uninstall, results, blocked, pruned);
        // Batch runs leave out the uninstall step, so the journal holds only the sweep for each
        // target.
        WriteJournal(journalUninstall ? outcome : outcome with { Uninstall = null });
        // This runs after the journal is written, and it forgets the log only if the program's key
        // is gone by then.
        ForgetInstallLog(target);
        return outcome;
    }

    /// <summary>
    /// Tells the install log source to forget the log this target was planned from, once the program's
    /// key is gone.
    /// </summary>
    private void ForgetInstallLog(RemovalTarget target)
    {
        if (target.Program is not { } p || _options.InstallLogs is not { } logs) return;
        InstallLog? log;
        // A target planned without an install log has nothing recorded here, so the method returns
        // early.
        lock (_usedLogs) _usedLogs.TryGetValue(p.Id, out log);
        if (log is null || _env.Registry.KeyExists(p.Root, p.Key)) return;
        logs.Forget(log, p);
        // The entry is dropped only after Forget returns. If Forget throws, the log stays
        // recorded.
        lock (_usedLogs) _usedLogs.Remove(p.Id);
    }

    /// <summary>
    /// A vanished item or a denied delete shouldn't end the run, but it has to land on the right row.
    /// </summary>
    private static async Task<ItemResult> Safe(RemovalItem item, Func<Task<ItemResult>> action)
    {
        try { return await action().ConfigureAwait(false); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { return ItemResult.Fail(item, ex.Message); }
    }

    /// <summary>
    /// Safe: exports each key before deleting anything. If a key can't be exported (protected/missing),
    /// that key is skipped with a reason rather than deleted.
    /// </summary>
    private async Task<IReadOnlyList<ItemResult>> RemoveRegistryAsync(IReadOnlyList<RemovalItem> items,
        Action<string> report, CancellationToken ct)
    {
        var results = new List<ItemResult>();
        if (items.Count == 0) return results;

        // Dedupe repeated key exports based on root + key path (case-insensitive) rather than display text.
        var exported = new Dictionary<(RegistryRoot Root, string Key), string?>();
        var ready = new List<(RemovalItem Item, string Backup)>();
        foreach (var item in items)
        {
            ct.ThrowIfCancellationRequested();
            // Keys are compared in lowercase, so a key and values under it share one export.
            var ckey = (item.Root!.Value, item.Key.ToLowerInvariant());
            if (!exported.TryGetValue(ckey, out var backup))
            {
                report(L.T($"Yedekleniyor: {item.Location}"));
                try
                {
                    backup = await _actions.ExportRegistryKeyAsync(item.Root.Value, item.Key, ct)
                        .ConfigureAwait(false);
                }
                catch (OperationCanceledException) { throw; }
                catch { backup = null; }
                // A failed export is cached as null, so later items under the same key fail at
                // once instead of trying again.
                exported[ckey] = backup;
            }

            if (backup is null)
                results.Add(ItemResult.Fail(item,
                    L.T("Yedek alınamadı (reg export başarısız); güvenlik için silinmedi.")));
            else ready.Add((item, backup));
        }

        // When every export failed, nothing is deleted and only the failures are returned.
        if (ready.Count == 0) return results;

        report(L.T("Kayıt defteri girdileri siliniyor"));
        var deleted = new List<ItemResult>();
        RegistryEditOutcome edit;
        try
        {
            // All items with a backup go in one delete call.
            edit = await _actions.DeleteRegistryAsync(ready.Select(p => p.Item.Deletion).ToList(), ct)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // If the whole call throws, its message becomes the reason for every item still
            // present. The registry check below still decides which items actually succeeded.
            edit = new RegistryEditOutcome(0, new[] { ex.Message });
        }

        // Whether each key is actually gone is asked of the registry rather than paired with a reported
        // reason by position.
        foreach (var (item, backup) in ready)
        {
            // A null value name is passed on as an empty string.
            var present = item.Kind == RemovalItemKind.RegistryValue
                ? _env.Registry.ValueExists(item.Root!.Value, item.Key, item.ValueName ?? "")
                : _env.Registry.KeyExists(item.Root!.Value, item.Key);
            // The reason shown is the first error naming this key, otherwise the first error of
            // any kind, otherwise a generic text.
            deleted.Add(present
                ? ItemResult.Fail(item, edit.Errors
                    .FirstOrDefault(e => e.Contains(item.Key, StringComparison.OrdinalIgnoreCase))
                    ?? edit.Errors.FirstOrDefault() ?? L.T("Silinemedi."))
                : ItemResult.Ok(item, backup));
        }

        // Items that could not be backed up come first, then the deletion results, in item order.
        return results.Concat(deleted).ToList();
    }

    /// <summary>
    /// Removing a file can leave its folder empty; that folder, and its parent once more, are removed too —
    /// never a root or its ancestor, a system folder, Vallevan's own, an always-protected name, or user content
    /// (unless it sits under a shortcut root the removed shortcut came from), and only while actually empty.
    /// </summary>
    private void PruneEmptyParents(RemovalItem item, List<string> pruned)
    {
        var parent = WinPath.DirectoryName(item.Path.TrimEnd('\\'));
        // At most two levels are removed: the item's own folder, then its parent.
        for (var depth = 0; depth < 2 && parent is not null; depth++)
        {
            var name = WinPath.FileName(parent);
            // This is worked out again at each level, because the parent may leave the shortcut
            // root.
            var shortcutRoot = item.Kind == RemovalItemKind.Shortcut
                && Safety.Locations.ShortcutRoots.Any(r => RemovalSafety.IsInside(parent, r));
            if (Safety.IsRootOrAncestorOfRoot(parent)
                || Safety.IsUnderSystemRoot(parent)
                || Safety.IsVallevan(parent)
                || RemovalSafety.IsAlwaysProtectedSegment(name)
                || (!shortcutRoot && Safety.IsUserContent(parent))
                || !_env.IsEmptyDirectory(parent))
                return;
            // If a delete fails, the climb stops and higher folders are left as they are.
            if (!_actions.DeleteEmptyDirectory(parent)) return;
            pruned.Add(parent);
            parent = WinPath.DirectoryName(parent);
        }
    }

    /// <summary>
    /// Persists this run to the change journal, with the detail each successful deletion needs to be
    /// undone later.
    /// </summary>
    private void WriteJournal(RemovalOutcome outcome)
    {
        // Without a journal nothing is persisted, so the run cannot be undone later.
        if (_options.Journal is not { } journal) return;
        var entries = RemovalReport.JournalEntries(outcome, _options.ModuleName, BatchId,
            _options.Time.GetUtcNow(), _snapshot, _options.BackupDirectory);
        journal.AppendRange(entries);
    }

    /// <summary>Records an uninstall step on its own, with nothing swept.</summary>
    public void RecordUninstallOnly(RemovalTarget target, UninstallStep step) =>
        WriteJournal(new RemovalOutcome(target, step, Array.Empty<ItemResult>(),
            Array.Empty<SkippedItem>(), Array.Empty<string>()));
}
