namespace Vallevan.Core.Modules;

public enum ModuleCategory
{
    Cleanup,
    Speedup,
    Protection,
    Tools,
}

public enum Severity
{
    Info,
    Low,
    Medium,
    High,
}

/// <summary>The module contract.</summary>
/// <remarks>
/// Scan returns findings and applies nothing; Fix applies the confirmed subset and says,
/// per item, what actually happened.
/// </remarks>
public interface ICareModule
{
    string Id { get; }
    string Name { get; }
    string Description { get; }

    ModuleCategory Category { get; }

    /// <summary>Whether "Clean my computer" / Care All should include this module.</summary>
    bool IncludedInQuickCare { get; }

    /// <summary>Whether this module can remove or change anything at all.</summary>
    bool SupportsFix { get; }

    /// <summary>What the fix button says, e.g. "Clean".</summary>
    string FixVerb { get; }

    /// <summary>
    /// Must not change anything; only FixAsync acts on findings.
    /// </summary>
    Task<ScanResult> ScanAsync(IProgress<ScanProgress>? progress, CancellationToken ct);

    /// <summary>
    /// Receives only the findings the user confirmed, and reports an outcome for each one.
    /// </summary>
    Task<FixResult> FixAsync(IReadOnlyList<Finding> findings, IProgress<FixProgress>? progress, CancellationToken ct);

    /// <summary>Per-finding actions beyond "fix".</summary>
    IReadOnlyList<FindingAction> GetActions(Finding finding);

    Task<ActionResult> RunActionAsync(Finding finding, FindingAction action, CancellationToken ct);
}
