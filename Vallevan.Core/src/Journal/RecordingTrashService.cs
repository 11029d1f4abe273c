using Vallevan.Core.Modules;
using Vallevan.Core.Platform;

namespace Vallevan.Core.Journal;

/// <summary>
/// Forwards every call to the inner <see cref="ITrashService"/> and, while a
/// <see cref="ChangeRecorder"/> is observing, records where each trashed item went.
///
/// <see cref="Restorable"/> is how the caller finds out whether the service underneath can put an
/// item back. The non-recorded path, and the item whose record can't be captured, behave exactly
/// like the inner service.
/// </summary>
public sealed class RecordingTrashService : ITrashService
{
    /// <summary>
    /// Unwrapping one level is enough, since the constructor guarantees no stored Inner is itself a
    /// recording service.
    /// </summary>
    public RecordingTrashService(ITrashService inner)
    {
        // Never wraps a wrapper: a recording service always sits directly on the real one.
        Inner = inner is RecordingTrashService already ? already.Inner : inner;
    }

    /// <summary>
    /// Always the unwrapped service, never a RecordingTrashService.
    /// </summary>
    public ITrashService Inner { get; }

    /// <summary>
    /// The full form of whatever's underneath, for the caller that wants to restore — <see langword="null"/>
    /// where nothing is restorable.
    /// </summary>
    public IRestorableTrash? Restorable => Inner as IRestorableTrash;

    public bool IsAvailable => Inner.IsAvailable;

    public async Task<bool> TryMoveToTrashAsync(string path, CancellationToken ct)
    {
        // Full form names the item the same way no matter which working directory the caller had in
        // mind, so the record can be located again by a later process. A path that won't normalise is
        // kept as it was.
        string full; try { full = Path.GetFullPath(path); } catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { full = path; }
        // Taken before the move, so the timestamp handed to Locate is no later than when the inner
        // service trashed the item.
        var at = DateTimeOffset.UtcNow;

        // The caller's path is passed on unchanged; only the record uses the full form.
        var trashed = await Inner.TryMoveToTrashAsync(path, ct).ConfigureAwait(false);
        // A failed move records nothing and reports the failure as is.
        if (!trashed) return false;

        // Nothing is being observed, so nothing's recorded: the result is exactly what the inner
        // service gave.
        var recorder = ChangeRecorder.Current;
        // Read after the await, so this is the recorder of the caller's async flow, not one
        // installed later by another flow.
        if (recorder is null) return true;

        // An item whose trash entry can't be located is recorded without one rather than not at
        // all — its whereabouts is still known, only the entry can't be rebuilt.
        string? info = null;
        // Locate uses the normalised path and the time taken before the move; with no restorable
        // service underneath, info stays null.
        try { info = Restorable?.Locate(full, at)?.TrashInfoPath; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }

        // Recording happens only after a successful move, so every TrashedItem names something
        // that really went to the trash.
        recorder.RecordTrashed(new TrashedItem(full, at, info));
        return true;
    }

    /// <summary>
    /// Unwraps <paramref name="trash"/> to the form that can restore, for the caller that wants only
    /// that — <see langword="null"/> where nothing underneath can restore.
    /// </summary>
    public static IRestorableTrash? RestorableOf(ITrashService trash)
        => trash is RecordingTrashService wrapped ? wrapped.Restorable : trash as IRestorableTrash;
}
