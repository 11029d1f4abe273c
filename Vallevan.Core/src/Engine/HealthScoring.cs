using Vallevan.Core.Localization;
using Vallevan.Core.Modules;

namespace Vallevan.Core.Engine;

/// <summary>
/// Vallevan's "Care score" (100 = nothing needs your attention, 0 = as bad as it gets). It is computed
/// locally. Only <i>protection</i>-category modules (<see cref="ModuleCategory.Protection"/>) count
/// toward it.
/// </summary>
/// <remarks>Pure (no IO). It needs the modules that produced the results to look up each one's
/// <c>Category</c>/<c>SupportsFix</c>, because a <see cref="ScanResult"/> itself carries neither. A
/// failed scan (<c>ScanResult.Failed</c>) is skipped entirely, so it has no findings to penalize.</remarks>
public static class HealthScoring
{
    /// <summary>Points docked from a protection module whose worst open finding is <see cref="Severity.Low"/>.</summary>
    public const int LowPenalty = 5;

    /// <summary>Points docked from a protection module whose worst open finding is <see cref="Severity.Medium"/>.</summary>
    public const int MediumPenalty = 10;

    /// <summary>Points docked from a protection module whose worst open finding is <see cref="Severity.High"/>.</summary>
    public const int HighPenalty = 20;

    /// <summary>
    /// Points a module costs, decided by its worst open finding (see <see cref="Deductions"/>).
    /// </summary>
    /// <param name="s">The module's worst open finding severity.</param>
    public static int PenaltyFor(Severity s) => s switch
    {
        Severity.Low => LowPenalty,
        Severity.Medium => MediumPenalty,
        Severity.High => HighPenalty,
        _ => 0,
    };

    /// <summary>
    /// What resolving <paramref name="finding"/> (reported by <paramref name="module"/>) takes: an
    /// automatic fix, a fix that needs confirmation, or a manual step by the user (see
    /// <see cref="HealthFixKind"/>).
    /// </summary>
    public static HealthFixKind KindOf(ICareModule module, Finding finding)
    {
        // Both the finding and its module must allow fixing. Otherwise the finding is Manual even
        // when SafeToAutoApply is set.
        if (finding.CanFix && module.SupportsFix)
        {
            return finding.SafeToAutoApply
                ? HealthFixKind.Automatic
                : HealthFixKind.NeedsConfirmation;
        }

        return HealthFixKind.Manual;
    }

    /// <summary>
    /// Every penalty currently docked from <paramref name="results"/> (one per protection module with
    /// at least one unacknowledged finding that costs points, ordered most-points-first for the
    /// breakdown UI), or an empty list if nothing needs attention. An expired or absent
    /// acknowledgement behaves as if there is none.
    /// </summary>
    /// <param name="now">Clock for deciding whether an acknowledgement is still active; defaults to now.</param>
    public static IReadOnlyList<HealthDeduction> Deductions(
        IEnumerable<ICareModule> modules,
        IEnumerable<ScanResult> results,
        IEnumerable<HealthAcknowledgement>? acknowledgements = null,
        DateTimeOffset? now = null)
    {
        // ToDictionary throws if two modules share an Id that differs only in letter case, because
        // lookups ignore case.
        var byId = modules.ToDictionary(m => m.Id, StringComparer.OrdinalIgnoreCase);
        var active = Active(acknowledgements, now);
        var deductions = new List<HealthDeduction>();
        foreach (var result in results)
        {
            // Failed scans, results from modules not in the list and non-protection modules are
            // skipped, so none of them can lower the score or add a deduction.
            if (result.Failed || !byId.TryGetValue(result.ModuleId, out var module) ||
                module.Category != ModuleCategory.Protection)
            {
                continue;
            }

            // Only the unacknowledged findings count: the module's worst remaining severity decides
            // its penalty (Info, and so no penalty, if nothing is left).
            var worst = result.Findings
                .Where(f => AcknowledgementFor(module, f, active) is null)
                .Select(f => f.Severity)
                .DefaultIfEmpty(Severity.Info)
                .Max();
            // Info, or any severity the switch does not list, maps to 0, so such a module adds no
            // entry at all.
            var points = PenaltyFor(worst);
            if (points > 0)
            {
                deductions.Add(new HealthDeduction(module.Id, module.Name, worst, points));
            }
        }

        // OrderByDescending is a stable sort, so modules with equal points keep the order of
        // results. For example, High, Medium and Low modules give 20 + 10 + 5 = 35 points, and the
        // score is 65.
        return deductions.OrderByDescending(d => d.Points).ToList();
    }

    /// <summary>
    /// 100 minus every <see cref="Deductions"/> point, floored at 0.
    /// </summary>
    public static int Score(
        IEnumerable<ICareModule> modules,
        IEnumerable<ScanResult> results,
        IEnumerable<HealthAcknowledgement>? acknowledgements = null,
        DateTimeOffset? now = null) =>
        Math.Max(0, 100 - Deductions(modules, results, acknowledgements, now).Sum(d => d.Points));

    /// <summary>
    /// Every <i>protection</i>-module finding above <see cref="Severity.Info"/>, one entry per finding
    /// (not per module, unlike <see cref="Deductions"/>), each with its active acknowledgement if any.
    /// Unacknowledged blockers come first, then ordered by fix kind, then by worst severity.
    /// </summary>
    public static IReadOnlyList<HealthBlocker> Blockers(
        IEnumerable<ICareModule> modules,
        IEnumerable<ScanResult> results,
        IEnumerable<HealthAcknowledgement>? acknowledgements = null,
        DateTimeOffset? now = null)
    {
        var byId = modules.ToDictionary(m => m.Id, StringComparer.OrdinalIgnoreCase);
        var active = Active(acknowledgements, now);
        var blockers = new List<HealthBlocker>();
        foreach (var result in results)
        {
            if (result.Failed || !byId.TryGetValue(result.ModuleId, out var module) ||
                module.Category != ModuleCategory.Protection)
            {
                continue;
            }

            // Acknowledged findings are still listed here, unlike in Deductions, so the UI can
            // show accepted risks.
            foreach (var finding in result.Findings.Where(f => f.Severity > Severity.Info))
            {
                var kind = KindOf(module, finding);
                blockers.Add(new HealthBlocker(module, finding, kind) { Acknowledgement = AcknowledgementFor(module, finding, active) });
            }
        }

        // false sorts before true, so unacknowledged blockers come first. Kind then follows the
        // declaration order of HealthFixKind.
        return blockers
            .OrderBy(b => b.IsAcknowledged)
            .ThenBy(b => b.Kind)
            .ThenByDescending(b => b.Finding.Severity)
            .ToList();
    }

    /// <summary>
    /// The acknowledgements still active at <paramref name="now"/> (or the current time), keyed by
    /// their <c>Key</c>; a later one with the same key replaces an earlier one.
    /// </summary>
    private static Dictionary<string, HealthAcknowledgement> Active(
        IEnumerable<HealthAcknowledgement>? acknowledgements, DateTimeOffset? now)
    {
        // The clock is read once, so every acknowledgement in one call is judged against the same
        // instant.
        var instant = now ?? DateTimeOffset.Now;
        var active = new Dictionary<string, HealthAcknowledgement>(StringComparer.Ordinal);
        foreach (var ack in acknowledgements ?? [])
        {
            if (ack.IsActive(instant))
            {
                // The indexer overwrites rather than throwing on a duplicate key, so the last
                // active acknowledgement in input order wins.
                active[ack.Key] = ack;
            }
        }

        return active;
    }

    /// <summary>
    /// The active acknowledgement for <paramref name="finding"/> of <paramref name="module"/>, or
    /// <c>null</c> if there is none. Only a Manual-kind finding above <see cref="Severity.Info"/> can
    /// be acknowledged.
    /// </summary>
    private static HealthAcknowledgement? AcknowledgementFor(
        ICareModule module,
        Finding finding,
        Dictionary<string, HealthAcknowledgement> active)
    {
        // An empty active set skips the KindOf and KeyFor work. Only Manual findings can be
        // acknowledged, so a finding that Vallevan could fix itself always keeps costing points until
        // it is fixed.
        return active is { Count: > 0 }
            && finding.Severity > Severity.Info
            && KindOf(module, finding) == HealthFixKind.Manual
            && active.TryGetValue(HealthAcknowledgement.KeyFor(module.Id, finding), out var ack)
                ? ack
                : null;
    }
}

/// <summary>
/// A fix plan partitioned into findings that can be applied with no questions asked and findings
/// that need the user to confirm first. Pure (no IO).
/// </summary>
public sealed class FixSplit
{
    /// <summary>
    /// Findings that can be fixed and are safe to apply without a confirm dialog.
    /// </summary>
    public required IReadOnlyList<(ICareModule Module, IReadOnlyList<Finding> Findings)> Safe { get; init; }

    /// <summary>
    /// Findings that can be fixed but are not safe to auto-apply, so the user confirms them first.
    /// </summary>
    public required IReadOnlyList<(ICareModule Module, IReadOnlyList<Finding> Findings)> NeedsConfirmation { get; init; }

    /// <summary>Total <see cref="Safe"/> findings.</summary>
    public int SafeCount => Safe.Sum(p => p.Findings.Count);

    /// <summary>Total <see cref="NeedsConfirmation"/> findings — the dialog's headline count.</summary>
    public int ConfirmCount => NeedsConfirmation.Sum(p => p.Findings.Count);

    /// <summary>
    /// Raw byte total of every <i>needs-confirmation</i> finding's recorded size
    /// (<see cref="Finding.SizeBytes"/>).
    /// </summary>
    public long ConfirmBytes =>
        NeedsConfirmation.Sum(p => p.Findings.Sum(f => f.SizeBytes));

    /// <summary>
    /// Every finding in <see cref="NeedsConfirmation"/>, flattened, independent of which module each
    /// one belongs to.
    /// </summary>
    public IEnumerable<Finding> ConfirmFindings => NeedsConfirmation.SelectMany(p => p.Findings);

    /// <summary>
    /// Partitions a resolved preview list (one entry per module): a finding is "safe" when
    /// <see cref="Finding.CanFix"/> and <see cref="Finding.SafeToAutoApply"/> are both true, and
    /// "needs confirmation" when it can be fixed but is not safe to auto-apply. Findings that cannot
    /// be fixed are left out; modules with no findings in a group are not listed in it.
    /// </summary>
    public static FixSplit From(IEnumerable<(ICareModule Module, IReadOnlyList<Finding> Findings)> plan)
    {
        var safe = new List<(ICareModule, IReadOnlyList<Finding>)>();
        var confirm = new List<(ICareModule, IReadOnlyList<Finding>)>();
        foreach (var (module, findings) in plan)
        {
            // This split checks only the finding's flags and not module.SupportsFix, so it can
            // differ from KindOf for the same finding.
            var safeFindings = findings.Where(f => f.CanFix && f.SafeToAutoApply).ToList();
            var confirmFindings = findings.Where(f => f.CanFix && !f.SafeToAutoApply).ToList();
            // Empty groups are left out, so a module shows up only in the lists where it has
            // findings.
            if (safeFindings.Count > 0)
            {
                safe.Add((module, safeFindings));
            }

            if (confirmFindings.Count > 0)
            {
                confirm.Add((module, confirmFindings));
            }
        }

        return new FixSplit { Safe = safe, NeedsConfirmation = confirm };
    }

    /// <summary>
    /// The per-item lines for <see cref="NeedsConfirmation"/>, one per line, bounded at
    /// <paramref name="max"/> plus a footer noting how many items are behind it. Order mirrors
    /// <see cref="ConfirmFindings"/>.
    /// </summary>
    public string DescribeConfirmations(int max = 10)
    {
        // With 13 confirm findings and max 10, this gives 10 rows plus a footer counting 3 more. A
        // max of 0 or less gives no rows, only the footer, whenever any confirm findings exist.
        var rows = ConfirmFindings.Take(max).Select(f => "• " + f.Title).ToList();
        // The footer count uses ConfirmCount, so it always matches the findings that Take dropped.
        if (ConfirmCount > max)
        {
            rows.Add(
                L.T($"… ve {ConfirmCount - max} öğe daha"));
        }

        return string.Join("\n", rows);
    }
}
