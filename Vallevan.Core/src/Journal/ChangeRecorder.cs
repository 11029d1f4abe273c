using Vallevan.Core.Modules;

namespace Vallevan.Core.Journal;

/// <summary>
/// Collects, per finding, what actually happened while that finding was being applied — which files
/// went where, and the outcome in the same order the engine produced them.
///
/// Ambient through <see cref="AsyncLocal{T}"/> because a finding can reach the filesystem several
/// awaits deep inside a cleanup task, and threading it through every signature down there would be
/// far more invasive than the feature.
///
/// Correct attribution depends on the engine applying findings in order and awaiting each one
/// before the next.
/// </summary>
public sealed class ChangeRecorder
{
    /// <summary>
    /// Carries only the recorder to put back, so nested Begin calls unwind in reverse order when
    /// disposed in reverse order.
    /// </summary>
    public readonly struct Scope(ChangeRecorder? previous) : IDisposable
    {
        /// <summary>
        /// Restores the previous recorder rather than clearing the slot, so an outer scope keeps
        /// observing once an inner one ends.
        /// </summary>
        public void Dispose() => Slot.Value = previous;
    }

    private static readonly AsyncLocal<ChangeRecorder?> Slot = new();

    public static ChangeRecorder? Current => Slot.Value;

    /// <summary>
    /// Installs a recorder for the lifetime of the scope, handed back through the out parameter;
    /// disposing the scope restores whichever recorder was current before.
    /// </summary>
    public static Scope Begin(out ChangeRecorder recorder)
    {
        recorder = new ChangeRecorder();
        // Captured before the swap; the AsyncLocal change stays within this async flow and its
        // children.
        var previous = Slot.Value;
        Slot.Value = recorder;
        return new Scope(previous);
    }

    private readonly object _lock = new();
    private readonly List<(Finding? Finding, TrashedItem Item)> _trashed = [];
    private readonly List<FixOutcome> _outcomes = [];
    /// <summary>
    /// One finding at a time: entering a second finding before exiting the first reassigns later
    /// items to it.
    /// </summary>
    private Finding? _current;

    public void EnterFinding(Finding finding) { lock (_lock) _current = finding; }
    public void ExitFinding() { lock (_lock) _current = null; }

    public void RecordTrashed(TrashedItem item)
    {
        // The finding is captured at record time, so items trashed outside
        // EnterFinding/ExitFinding are stored with null.
        lock (_lock) _trashed.Add((_current, item));
    }

    public void RecordOutcome(FixOutcome outcome)
    {
        lock (_lock) _outcomes.Add(outcome);
    }

    /// <summary>
    /// A copy under the lock, so callers can enumerate while recording continues.
    /// </summary>
    public IReadOnlyList<FixOutcome> Outcomes { get { lock (_lock) return [.. _outcomes]; } }

    /// <summary>Empty when nothing was observed for this finding.</summary>
    public IReadOnlyList<TrashedItem> TrashedFor(Finding finding)
    {
        // Matched by reference, not record equality, so two equal Finding values applied
        // separately keep their own items.
        lock (_lock) return _trashed.Where(t => ReferenceEquals(t.Finding, finding)).Select(t => t.Item).ToList();
    }

    /// <summary>
    /// Items trashed while no finding was under attribution, kept here rather than dropped.
    /// </summary>
    public IReadOnlyList<TrashedItem> Unattributed
    {
        get { lock (_lock) return _trashed.Where(t => t.Finding is null).Select(t => t.Item).ToList(); }
    }
}
