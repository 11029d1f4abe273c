using Vallevan.Core.Modules;

namespace Vallevan.Windows.Rules;

/// <summary>
/// One finding produced by an Ara Bak rule: what is wrong, how bad, and (optionally)
/// how to fix it. Convertible to a <see cref="Finding"/> so it rides the shared
/// scan -> selection -> confirm -> receipt pipeline and the in-app review window for free.
/// </summary>
/// <param name="Id">Stable, rule-owned id. Also what an acknowledgement is keyed on.</param>
/// <param name="Group">Review-window grouping header.</param>
/// <param name="Actions">
/// Every action this finding offers, in display order, primary first. Empty means a
/// detect-only finding. Supersedes the single <paramref name="Fix"/>.
/// </param>
/// <param name="SelectedByDefault">
/// Seed the review checkbox ticked. Distinct from <paramref name="SafeToAutoApply"/>.
/// </param>
/// <param name="AcknowledgeForDays">
/// When set, the finding is a recommendation: after the user dismisses it it stays
/// dismissed for this many days, then returns. Null for real problems, which always surface.
/// </param>
public sealed record HealthCheck(
    string Id,
    string Group,
    string Title,
    string Detail,
    Severity Severity = Severity.Info,
    bool Passed = false,
    HealthFix Fix = HealthFix.None,
    long SizeBytes = 0,
    string? Path = null,
    IReadOnlyList<HealthAction>? Actions = null,
    bool SelectedByDefault = true,
    object? Data = null,
    string? ManualSteps = null,
    int? AcknowledgeForDays = null,
    // The file or setting the check is about when it is not a path to clean.
    string? Target = null,
    // False when nothing was measured and the check only offers an action.
    bool IsObserved = true)
{
    /// <summary>Whether an explicit opt-in applies the fix (computed from the primary action).</summary>
    public bool CanFix => Fix != HealthFix.None;

    /// <summary>Every offered action, primary included; empty for detect-only.</summary>
    public IReadOnlyList<HealthAction> ActionList => Actions ?? Array.Empty<HealthAction>();

    /// <summary>
    /// Whether this finding may even enter an auto-apply pass. Maps onto the existing
    /// <see cref="Finding.SafeToAutoApply"/> contract so the Autopilot gate is untouched.
    /// </summary>
    public bool SafeToAutoApply => HealthRules.IsSafeToAutoApply(Fix);

    /// <summary>Convert into the shared selection/apply model.</summary>
    public Finding ToFinding(string moduleId) => new()
    {
        Id = Id,
        ModuleId = moduleId,
        Group = Group,
        Title = Title,
        Detail = Detail,
        Path = Path ?? Target,
        SizeBytes = SizeBytes,
        Severity = Severity,
        // An OS change needs a kit action even when the user opts in, because the shared
        // confirm dialog is what tells them a restore point is about to be taken.
        CanFix = CanFix,
        SelectedByDefault = CanFix && SelectedByDefault,
        RequiresElevation = CanFix,
        SafeToAutoApply = CanFix && SafeToAutoApply,
        ManualSteps = ManualSteps,
        AcknowledgeForDays = AcknowledgeForDays,
        Payload = this,
    };
}
