using System.Text.Json;
using Vallevan.Core.Modules;

namespace Vallevan.Core.Journal;

/// <summary>
/// What a module knows about whether declining its changes is possible at all — asked only after
/// the change was applied, when <em>what was done</em> is actually known. A module can honestly
/// answer "no", with a reason the user sees: reversible, or not and why.
/// </summary>
public sealed record UndoInfo
{
    /// <summary>
    /// False by default, so a bare UndoInfo offers no reversal.
    /// </summary>
    public bool Reversible { get; init; }

    /// <summary>What whatever reverses this change will need to know, captured when DescribeUndo ran.</summary>
    public JsonElement? Payload { get; init; }

    public string? Note { get; init; }

    /// <summary>True when this change lowers some protection the system shipped with.</summary>
    public bool LowersProtection { get; init; }

    /// <summary>A plain-language heading for this specific change, shown in the journal alongside the module's generic name.</summary>
    public string? Title { get; init; }

    /// <summary>What part of the system this touched, for the journal's grouping.</summary>
    public ChangeKind? Kind { get; init; }

    /// <summary>
    /// The payload is serialised to a JsonElement at once, so later changes to the object don't
    /// reach the stored payload.
    /// </summary>
    public static UndoInfo Undoable<T>(T payload, string? title = null, ChangeKind? kind = null, bool lowersProtection = false, string? note = null)
        => new()
        {
            Reversible = true,
            Payload = JournalJson.ToElement(payload),
            Title = title,
            Kind = kind,
            LowersProtection = lowersProtection,
            Note = note,
        };

    /// <summary>
    /// The reason goes into Note, so it is the text the user sees for why the change can't be
    /// undone.
    /// </summary>
    public static UndoInfo NotReversible(string reason, string? title = null, ChangeKind? kind = null)
        => new() { Reversible = false, Note = reason, Title = title, Kind = kind };

    /// <summary>
    /// A change that carries a heading and a kind but provides no undo at all, for entries that
    /// exist to show that something is already correct rather than to offer a reversal.
    /// </summary>
    public static UndoInfo Described(string title, ChangeKind? kind = null)
        => new() { Title = title, Kind = kind, Reversible = false };

    /// <summary>
    /// True when this carries no reversal, no note and no payload — at most a heading and a kind.
    /// </summary>
    internal bool OnlyDescribes => !Reversible && Note is null && !Payload.HasValue;
}
