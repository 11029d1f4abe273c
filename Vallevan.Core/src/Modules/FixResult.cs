using Vallevan.Core.Localization;

namespace Vallevan.Core.Modules;

/// <summary>One line of the fix outcome, so every action can say precisely what happened.</summary>
/// <param name="Finding">The finding that was processed.</param>
/// <param name="Success">Whether the action succeeded.</param>
/// <param name="BytesFreed">Bytes actually freed.</param>
/// <param name="Error">Error when it failed.</param>
public sealed record FixOutcome(Finding Finding, bool Success, long BytesFreed = 0, string? Error = null);

/// <summary>Result of applying a fix to a module.</summary>
public sealed class FixResult
{
    /// <summary>
    /// Identifies the module whose fix produced these outcomes; carried alongside the outcomes
    /// rather than read from each finding.
    /// </summary>
    public required string ModuleId { get; init; }

    /// <summary>Bytes actually freed.</summary>
    public long BytesFreed => Outcomes.Sum(o => o.BytesFreed);

    /// <summary>
    /// Succeeded and Failed always add up to Outcomes.Count, since every outcome is counted by
    /// exactly one of them.
    /// </summary>
    public int Succeeded => Outcomes.Count(o => o.Success);
    public int Failed => Outcomes.Count(o => !o.Success);

    /// <summary>Items that failed along with the reason (single line).</summary>
    public IEnumerable<string> Errors =>
        Outcomes.Where(o => !o.Success && o.Error is not null).Select(o => $"{o.Finding.Title}: {o.Error}");

    public required IReadOnlyList<FixOutcome> Outcomes { get; init; }

    /// <summary>
    /// Zero outcomes means zero bytes freed and zero counts, with no null checks needed by callers.
    /// </summary>
    public static FixResult Empty(string moduleId) =>
        new() { ModuleId = moduleId, Outcomes = Array.Empty<FixOutcome>() };
}
