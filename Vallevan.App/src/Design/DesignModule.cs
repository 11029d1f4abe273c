using Vallevan.Core.Journal;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;

namespace Vallevan.App.Design;

/// <summary>
/// A scripted module for the design harness. Scans return canned findings after a
/// simulated delay; fixes succeed by dropping the finding from the next scan; the
/// declared actions do something plausible. Nothing touches the host.
/// </summary>
internal sealed class DesignModule : CareModuleBase, IReversibleModule
{
    private readonly DesignModuleSpec _spec;
    private readonly HashSet<string> _removed = [];
    private readonly Random _random = new();

    public DesignModule(DesignModuleSpec spec) => _spec = spec;

    public override string Id => _spec.Id;

    /// <summary>
    /// The id the engine's explanation table keys on — the design's windows-specific
    /// variants share their Linux twin's copy, because nothing about them is
    /// windows-only.
    /// </summary>
    public string ExplainId => Id.EndsWith("-windows", StringComparison.Ordinal)
        ? Id[..^"-windows".Length]
        : Id;
    public override string Name => _spec.Name;
    public override string Description => _spec.Description;
    public override ModuleCategory Category => _spec.Category;
    public override bool IncludedInQuickCare => _spec.IncludedInQuickCare;
    public override bool SupportsFix => _spec.SupportsFix;
    public override string FixVerb => _spec.FixVerb;

    protected override async Task<IReadOnlyList<Finding>> ScanCoreAsync(
        IProgress<ScanProgress>? progress, List<string> warnings, CancellationToken ct)
    {
        // Each scan spends a random 300–900 ms in total, split evenly over the progress messages,
        // so 600 ms over 3 messages is 200 ms each. An empty message list would divide by zero
        // here.
        var total = _random.Next(300, 900);
        var steps = _spec.ProgressMessages;
        for (var i = 0; i < steps.Length; i++)
        {
            // Reported fractions are i/count, so with 3 messages they run 0, 0.33, 0.67; the final
            // 1.0 is only reported after the scan has not failed.
            progress?.Report(new ScanProgress(steps[i], (double)i / steps.Length));
            await Task.Delay(total / steps.Length, ct).ConfigureAwait(false);
        }

        // The failure is raised after the progress steps, so a failing module still shows its
        // progress before the error.
        if (_spec.FailMessage is not null)
            throw new InvalidOperationException(_spec.FailMessage);

        warnings.AddRange(_spec.Warnings);
        progress?.Report(new ScanProgress(L.T("Sonuçlar derleniyor"), 1.0));
        // Findings are rebuilt on every call, and anything fixed or removed by an action is
        // filtered out by id. That is how a fix "sticks" until undo puts the id back.
        return _spec.Findings().Where(f => !_removed.Contains(f.Id)).ToList();
    }

    protected override async Task<FixOutcome> FixOneAsync(Finding finding, CancellationToken ct)
    {
        await Task.Delay(_random.Next(120, 260), ct).ConfigureAwait(false);
        // A scripted failure leaves the finding in place and frees nothing, so it shows up again
        // on the next scan.
        if (_spec.FailingFixes.TryGetValue(finding.Id, out var reason))
            return new FixOutcome(finding, false, 0, reason);

        _removed.Add(finding.Id);
        return new FixOutcome(finding, true, finding.SizeBytes);
    }

    public override IReadOnlyList<FindingAction> GetActions(Finding finding) => _spec.Actions(finding);

    public override async Task<ActionResult> RunActionAsync(
        Finding finding, FindingAction action, CancellationToken ct)
    {
        await Task.Delay(_random.Next(250, 500), ct).ConfigureAwait(false);
        return action.Id switch
        {
            "open" => ActionResult.Ok(L.T($"Klasör açıldı: {finding.Path}")),
            "kill" => Removed(L.T($"Süreç sonlandırıldı: {finding.Title}")),
            "disable" => Removed(L.T($"Devre dışı bırakıldı: {finding.Title}")),
            "restart" => Removed(L.T($"Servis yeniden başlatıldı: {finding.Title}")),
            "uninstall" => Removed(L.T($"Kaldırıldı: {finding.Title}")),
            "keep" => ActionResult.Ok(L.T("Bu kopya özgün olarak işaretlendi.")),
            "restore" => Removed(L.T($"{finding.Title}: önceki değerler geri yazıldı.")),
            "store" => ActionResult.Ok(L.T("Microsoft Store açıldı.")),
            "open-admin" => ActionResult.Ok(L.T("Sahte platform: modemin yönetim sayfası açılmadı (örnek veri).")),
            "save-recovery-key" => ActionResult.Ok(L.T(
                $"Sahte platform: kurtarma anahtarı yazılmadı ({action.TargetPath ?? L.T("yol seçilmedi")}).")),
            "indexer-reset" => ActionResult.Ok(
                L.T($"{finding.Title}: dizin silindi; dizinleyici yeniden kuracak (örnek veri)."), rescanSuggested: true),
            "indexer-disable" => Removed(L.T($"{finding.Title}: kapatıldı (örnek veri).")),
            "keep-on" => Removed(L.T($"{finding.Title}: açık kalacak; Vallevan bunu artık \"geri açılan\" saymaz.")),
            var id when id.StartsWith("charge-limit:", StringComparison.Ordinal) =>
                ActionResult.Ok(L.T("Sahte platform: şarj sınırı değiştirilmedi (örnek veri).")),
            _ => ActionResult.Fail(L.T("Bu modülde böyle bir eylem yok."))
        };

        // Actions that take the finding away record its id exactly as a fix does, so the next scan
        // leaves it out and undo can bring it back.
        ActionResult Removed(string message)
        {
            _removed.Add(finding.Id);
            return ActionResult.Ok(message, true);
        }
    }

    /// <summary>
    /// The harness doesn't stash real files, so undo is simulated the same way
    /// everything else here is: a finding that was fixed comes back, with sample
    /// data. Pinning and ignoring only touch settings, so they have nothing to undo.
    /// </summary>
    public UndoInfo? DescribeUndo(AppliedChange change)
    {
        // Failed changes never get an undo record.
        if (!change.Success) return null;
        // These actions either changed nothing, or there is nothing the harness could put back, so
        // they are journaled without undo.
        if (change.Action?.Id is "kill" or "open" or "keep" or "uninstall" or "store" or "indexer-reset" or "open-admin")
            return null; // nothing to restore

        // A plain fix in these categories only writes settings, so there is nothing to restore.
        if (change.Action is null && _spec.Category
            is ModuleCategory.Protection or ModuleCategory.Tools)
            return null;

        // Only a plain fix in a cleaning module says the finding itself comes back. Action-based
        // undos still put the id back in the scan but don't make that claim.
        return UndoInfo.Undoable(
            new DesignUndo(change.Finding.Id));
    }

    public Task<UndoResult> UndoAsync(JournalEntry entry, CancellationToken ct)
    {
        var undo = entry.UndoAs<DesignUndo>();
        // A missing or empty id means the journal entry cannot be matched to a finding, so undo
        // fails rather than doing nothing silently.
        if (undo is null || string.IsNullOrEmpty(undo.FindingId))
            return Task.FromResult(UndoResult.Fail(L.T("Geri alma kaydı okunamadı.")));

        _removed.Remove(undo.FindingId);
        return Task.FromResult(UndoResult.Ok(L.T($"{entry.Title}: geri alındı (örnek veri; yeniden tarayınca bulgu görünür).")));
    }

    /// <summary>What this harness remembers to rebuild a fixed finding.</summary>
    public sealed record DesignUndo(string FindingId);
}
