using Vallevan.Windows.Platform;

namespace Vallevan.Windows.Removal;

/// <summary>
/// What a single snapshot records about one process. <see cref="StartTime"/> is the process creation
/// time and is the part that makes Pid comparisons safe against PID reuse: a different process with the
/// same Pid has a different start time.
/// </summary>
public sealed record ProcessEntry(int Pid, int ParentPid, string ImagePath, DateTime? StartTime);

/// <summary>
/// A process we have decided is part of the watched tree, paired with its start time at the moment
/// we learned of it (so a later Pid-reuse can be detected).
/// </summary>
public sealed record TrackedProcess(int Pid, DateTime? StartTime, string ImagePath);

/// <summary>
/// The pure process-tree logic: extend the tracked set by one snapshot, or decide whether any tracked
/// process is still alive. Takes plain records so it is testable without a live process list.
/// </summary>
public static class ProcessTree
{
    /// <summary>
    /// Children a tracked process may start that are never waited for: the shell, browsers, error
    /// reporting, console hosts and a text viewer. They can outlive the uninstaller and would otherwise
    /// hold the wait open.
    /// </summary>
    private static readonly HashSet<string> NotWaitedFor = new(StringComparer.OrdinalIgnoreCase)
    {
        "explorer.exe",
        "msedge.exe",
        "chrome.exe",
        "firefox.exe",
        "opera.exe",
        "brave.exe",
        "iexplore.exe",
        "vivaldi.exe",
        "werfault.exe",
        "conhost.exe",
        "notepad.exe"
    };

    /// <summary>
    /// Whether a process with this image is waited for. A process whose image is unknown is.
    /// </summary>
    public static bool ShouldWaitFor(string imagePath) =>
        string.IsNullOrWhiteSpace(imagePath) || !NotWaitedFor.Contains(WinPath.FileName(imagePath));

    public static IReadOnlyList<TrackedProcess> Expand(
        IReadOnlyList<TrackedProcess> tracked,
        IReadOnlyList<ProcessEntry> snapshot)
    {
        // Tracked entries are never removed here; only liveness, checked in AnyAlive, ends the
        // wait.
        var result = tracked.ToList();
        // Identity includes StartTime so that a recycled Pid (different start time) does not spuriously
        // dedupe against an old tracked entry.
        var seen = tracked.Select(t => (t.Pid, t.StartTime)).ToHashSet();

        // Loop until a full pass adds nothing, because a grandchild may come before its parent in
        // the snapshot.
        bool changed;
        do
        {
            changed = false;
            foreach (var p in snapshot)
            {
                if (seen.Contains((p.Pid, p.StartTime))) continue;
                // A process listing itself as its own parent is skipped, otherwise it would adopt
                // itself.
                if (p.Pid == p.ParentPid) continue;

                // Matching only on result, not the whole snapshot, keeps growth limited to
                // descendants of the starting set.
                var parent = result.FirstOrDefault(t => t.Pid == p.ParentPid
                                                       && StartedAfter(p.StartTime, t.StartTime));
                if (parent is null) continue;
                // A skipped helper is never added, so its own children are not tracked through it.
                if (!ShouldWaitFor(p.ImagePath)) continue;

                result.Add(new TrackedProcess(p.Pid, p.StartTime, p.ImagePath));
                seen.Add((p.Pid, p.StartTime));
                changed = true;
            }
        } while (changed);

        return result;
    }

    /// <summary>
    /// Whether the child started after the parent. Rejects the recycled-Pid case: a parent's
    /// Pid that was freed and re-assigned to an unrelated process whose StartTime predates the
    /// tracked parent's must not be adopted as a descendant.
    /// </summary>
    private static bool StartedAfter(DateTime? child, DateTime? parent)
    {
        // With a missing time the Pid edge alone decides, so reuse cannot be caught here.
        if (child is null || parent is null) return true;   // can't compare; trust the ParentPid edge
        // The one-second slack accepts a child that appears to have started up to a second before
        // its parent.
        return child.Value >= parent.Value.AddSeconds(-1);  // small slack for snapshot timing
    }

    /// <summary>True if at least one tracked process appears in the snapshot and is not a Pid-reuse imposter.</summary>
    public static bool AnyAlive(IReadOnlyList<TrackedProcess> tracked, IReadOnlyList<ProcessEntry> snapshot)
        => tracked.Any(t => snapshot.Any(p => p.Pid == t.Pid && SameStart(p.StartTime, t.StartTime)));

    /// <summary>
    /// Whether two start times identify the same process instance. A tracked record with no
    /// known start time, or a snapshot entry without one, is judged on the Pid alone.
    /// </summary>
    private static bool SameStart(DateTime? a, DateTime? b)
    {
        // Without both times a reused Pid counts as alive, which can only lengthen the wait, never
        // end it early.
        if (a is null || b is null) return true;
        // Within a second counts as the same instance; an exact equality would be too strict.
        return Math.Abs((a.Value - b.Value).TotalSeconds) < 1;
    }
}
