/*
 * Records describing one driver check and the actions suggested for it, plus the mapping of a
 * check to the core Finding. ToFinding copies the check's fields and stores the check itself as
 * Payload. The presence of a fix decides elevation, default selection and auto-apply.
 */
namespace Vallevan.Windows.Rules;

using Vallevan.Core.Modules;

/// <summary>Tek bir önerilen aksiyon.</summary>
public sealed record DriverAction(
    string Id,
    string Label,
    string? OpenTarget = null,
    bool RequiresElevation = false,
    // The action the page shows first.
    bool Primary = false)
{
    public string? Confirmation { get; init; }
    public IReadOnlyList<string>? FixFindingIds { get; init; }
}

public sealed record DriverCheck(
    string Id,
    string Group,
    string Title,
    string Detail,
    Severity Severity,
    bool Passed,
    DriverFix Fix = DriverFix.None,
    IReadOnlyList<DriverAction>? Actions = null,
    IReadOnlyList<string>? Items = null,
    string? Path = null,
    bool SelectedByDefault = false,
    string? ManualSteps = null,
    int? AcknowledgeForDays = null,
    bool AcknowledgeAsNoUpdate = false,
    // The acknowledge choice is offered even though the check has no fix.
    bool AcknowledgeAlways = false)
{
    /// <summary>
    /// In ToFinding, a check without a fix is never selected by default or auto-applied and never
    /// requires elevation. ItemCount is at least 1, so an empty item list reports 1.
    /// </summary>
    public bool CanFix => Fix != DriverFix.None;

    /// <summary>Core Finding'e haritalama. Payload: DriverCheck.</summary>
    public Finding ToFinding(string moduleId) => new Finding
    {
        Id = Id,
        ModuleId = moduleId,
        Group = Group,
        Title = Title,
        Detail = Detail,
        Path = Path,
        Items = ItemList,
        ItemCount = Math.Max(1, ItemList.Count),
        Severity = Severity,
        CanFix = CanFix,
        SelectedByDefault = CanFix && SelectedByDefault,
        RequiresElevation = CanFix,
        SafeToAutoApply = CanFix && SafeToAutoApply,
        ManualSteps = ManualSteps,
        AcknowledgeForDays = AcknowledgeForDays,
        AcknowledgeAsNoUpdate = AcknowledgeAsNoUpdate,
        Payload = this,
    };

    public DriverUpdatePlan? Update { get; init; }
    public RuntimeComponent? Runtime { get; init; }
    public bool AutoApply { get; init; }
    /// <summary>
    /// Update and runtime installs follow the AutoApply flag set on the check, while every other
    /// fix kind defers to DriverRules.IsSafeToAutoApply.
    /// </summary>
    public bool SafeToAutoApply => Fix is DriverFix.InstallUpdate or DriverFix.InstallRuntime
        ? AutoApply
        : DriverRules.IsSafeToAutoApply(Fix);
    /// <summary>
    /// Null lists read as empty, so callers need no null checks.
    /// </summary>
    public IReadOnlyList<DriverAction> ActionList => Actions ?? [];
    public IReadOnlyList<string> ItemList => Items ?? [];
}
