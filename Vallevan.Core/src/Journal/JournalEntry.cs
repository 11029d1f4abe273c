using System.Text.Json;
using System.Text.Json.Serialization;

namespace Vallevan.Core.Journal;

/// <summary>
/// Append-only log record of one executed action.
///
/// Two fields carry the rollback contract and they are NOT interchangeable:
/// <c>Reversible</c> is the module's promise that it can undo this without
/// outside help; <c>Snapshot</c> is the system-level restore point taken
/// before a destructive batch, for when the module can't. A module that
/// can't undo says so with an <c>UndoNote</c> instead of lying.
/// <c>Undo</c> is intentionally an opaque, module-specific payload — the
/// engine round-trips it, only the owning handler interprets it.
/// </summary>
public sealed partial record JournalEntry
{
    /// <summary>
    /// Required members must be set by every writer, and deserialization fails if they are absent.
    /// </summary>
    public required string Id { get; init; }
    public required DateTimeOffset At { get; init; }

    public required string ModuleId { get; init; }
    public string ModuleName { get; init; } = "";
    public string? FindingId { get; init; }
    public string? ActionId { get; init; }
    public required string Title { get; init; }

    public ChangeKind Kind { get; init; } = ChangeKind.Other;
    public bool Success { get; init; }
    public string? Message { get; init; }

    /// <summary>Bytes freed or gained by this action; 0 when not measurable.</summary>
    public long Bytes { get; init; }

    /// <summary>
    /// Module promise: can undo <see cref="Undo"/>. This MUST be false for
    /// removals that carry no payload — emptying the trash is not reversible.
    /// </summary>
    public bool Reversible { get; init; }

    /// <summary>
    /// Given instead of a false Reversible promise when the module cannot undo.
    /// </summary>
    public string? UndoNote { get; init; }

    /// <summary>
    /// Undoing this would measurably lower protection, so the rollback
    /// screen has to warn before reversing it.
    /// </summary>
    public bool UndoLowersProtection { get; init; }

    /// <summary>
    /// The handler's type name. Pure presentation; batch membership is
    /// <see cref="BatchId"/>.
    /// </summary>
    public string? UndoHandler { get; init; }

    /// <summary>Opaque undo payload, meaningful only to its handler.</summary>
    public JsonElement? Undo { get; init; }

    /// <summary>
    /// The engine's batch key. One value per dispatcher call that did
    /// anything, on every success-path entry that call wrote. Rollback reads
    /// this and only this; no module's handler type name may participate.
    /// Null on entries written before batching existed.
    /// </summary>
    public string? BatchId { get; init; }

    /// <summary>
    /// Status of the system restore point taken before the batch. Null means no snapshot was
    /// attempted for this entry.
    /// </summary>
    public SnapshotStatus? SnapshotStatus { get; init; }
    public string? Snapshot { get; init; }

    /// <summary>
    /// Not written to JSON, so an entry read back from the journal always has this null. The undone
    /// state has to be recovered some other way.
    /// </summary>
    [JsonIgnore]
    public DateTimeOffset? UndoneAt { get; init; }

    /// <summary>
    /// Derived and never serialized, so it is always recomputed from the two fields below it.
    /// </summary>
    [JsonIgnore] public bool CanUndo => Reversible && UndoneAt is null;

    /// <summary>True once an undo marker for this entry was read (or set in memory).</summary>
    [JsonIgnore] public bool IsUndone => UndoneAt is not null;

    /// <summary>
    /// Reads the opaque payload as the handler's own type. Only the owning handler should call
    /// this, with its own payload type.
    /// </summary>
    public T? UndoAs<T>() where T : class => JournalJson.FromElement<T>(Undo);
}
