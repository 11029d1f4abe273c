/*
 * Waits for a process and the processes it spawns to exit. It polls every half second until the
 * tree has looked dead for three polls in a row, or until the deadline passes. Each poll snapshots
 * the system's processes, lets ProcessTree.Expand grow the tracked set from that snapshot, and
 * checks whether any tracked process is still alive.
 */
using Vallevan.Windows.Interop;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Threading;

namespace Vallevan.Windows.Removal;

[SupportedOSPlatform("windows")]
internal static class ProcessTreeWaiter
{
    private static readonly TimeSpan Poll = TimeSpan.FromMilliseconds(500);

    public static async Task<(bool TimedOut, int? ExitCode)> WaitAsync(Process process,
        string imagePath, TimeSpan timeout, CancellationToken ct)
    {
        DateTime? rootStart;
        try
        {
            rootStart = process.StartTime.ToUniversalTime();
        }
        catch (Exception)
        {
            // Used only when Process.StartTime throws; the value may still be null.
            rootStart = Win32.GetProcessStartTime(process.Id);
        }

        IReadOnlyList<TrackedProcess> tracked =
            [new TrackedProcess(process.Id, rootStart, imagePath)];

        DateTime deadline = DateTime.UtcNow + timeout;
        int quietRounds = 0; // three in a row count as done, so a just-spawned child has time to show up

        // The deadline is checked after each poll, so even a zero timeout runs one poll.
        do
        {
            await Task.Delay(Poll, ct).ConfigureAwait(false);

            IReadOnlyList<ProcessEntry> snapshot = Snapshot(new HashSet<int>(tracked.Select(t => t.Pid)));
            tracked = ProcessTree.Expand(tracked, snapshot);

            if (ProcessTree.AnyAlive(tracked, snapshot))
            {
                quietRounds = 0;
            }
            else if (++quietRounds >= 3)
            {
                int? code = null;
                // ExitCode is read only after HasExited; an InvalidOperationException leaves the
                // code null.
                try { code = process.HasExited ? process.ExitCode : null; }
                catch (InvalidOperationException) { }

                return (false, code);
            }
        }
        while (DateTime.UtcNow <= deadline);

        // On timeout the exit code is always null, even if the root has exited.
        return (true, null);
    }

    /// <summary>
    /// Only entries whose pid or parent pid is tracked pay for the image-path and start-time
    /// lookups; the others keep their snapshot name and a null start time.
    /// </summary>
    private static IReadOnlyList<ProcessEntry> Snapshot(HashSet<int> tracked) =>
        Win32.SnapshotProcesses()
             .Select(p => tracked.Contains(p.Pid) || tracked.Contains(p.ParentPid)
                 ? new ProcessEntry(p.Pid, p.ParentPid,
                                    Win32.GetProcessImagePath(p.Pid) ?? p.Name,
                                    Win32.GetProcessStartTime(p.Pid))
                 : new ProcessEntry(p.Pid, p.ParentPid, p.Name, null))
             .ToList();
}
