using System.Text.Json;
using Vallevan.Core.Modules;

namespace Vallevan.Core.Journal;

/// <summary>
/// Success with a message for the user either way; Ok and Fail only fix the flag.
/// </summary>
public sealed record UndoResult(bool Success, string Message)
{
    /// <summary>
    /// Message is kept even on success, so the journal can say what was put back.
    /// </summary>
    public static UndoResult Ok(string message) => new(true, message);
    public static UndoResult Fail(string message) => new(false, message);
}

/// <summary>
/// Reversal, where it's genuinely possible — so what a tool that <em>deletes files</em> did can be
/// seen and undone.
/// </summary>
public interface IReversibleModule
{
    /// <summary>
    /// What, if anything, declining this change would mean — asked right after <em>apply</em>, once
    /// the change's own outcome is known, so the answer can differ between a knob that actually
    /// turned something on and one that found it already set.
    /// </summary>
    UndoInfo DescribeUndo(AppliedChange change);

    /// <summary>
    /// Reverses the change recorded in <paramref name="entry"/>.
    /// </summary>
    Task<UndoResult> UndoAsync(JournalEntry entry, CancellationToken ct);

    /// <summary>
    /// The change's *current* value, captured just before applying it — what DescribeUndo needs to
    /// know what "already at/not already at" means for that particular change this time, since
    /// it isn't the same across two encounters of the same finding (someone may have flipped the
    /// setting themselves in between).
    ///
    /// The default answers nothing: most modules' outcome doesn't depend on this question at all.
    /// </summary>
    Task<JsonElement?> CaptureBeforeAsync(Finding finding, FindingAction action, CancellationToken ct)
        => Task.FromResult<JsonElement?>(null);
}
