using Vallevan.Core.Modules;

namespace Vallevan.Linux.Modules;

/// <summary>
/// A single security/hardening check: the state it inspected, how it rates (by
/// <see cref="Severity"/>), and — when fixable — which control id fixes it. A
/// manual check (one Vallevan won't fix automatically) sets <see cref="ManualSteps"/>
/// instead, and can set <see cref="AcknowledgeForDays"/> to optionally
/// acknowledge the notification for a few days. <see cref="Passed"/> is derived.
/// </summary>
public sealed record SecurityCheck(
    string Id,
    string Group,
    string Title,
    string Detail,
    Severity Severity,
    string? FixId = null,
    bool RequiresElevation = false,
    string? OpenCommand = null,
    IReadOnlyList<string>? Items = null)
{
    /// <summary>
    /// A check passes only when it rates Ok and carries no fix id, so an Ok-rated check that still
    /// names a fix counts as failed. Any other severity fails even without a fix id, which is how a
    /// manual check with only ManualSteps stays unresolved.
    /// </summary>
    public bool Passed => Severity == Severity.Info && FixId is null;

    /// <summary>
    /// Steps the user handles themselves — a check only. Null on a
    /// fixable check. A manual check that isn't done stays in the notification
    /// until resolved or acknowledged.
    /// </summary>
    public string? ManualSteps { get; init; }

    /// <summary>
    /// For a manual check: if the user acknowledges it (after saying they did the
    /// steps), the notification stops repeating it for this many days. Null when
    /// the check isn't skippable. Ignored on a fixable check.
    /// </summary>
    public int? AcknowledgeForDays { get; init; }
}
