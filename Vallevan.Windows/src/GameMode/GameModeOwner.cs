using System.Diagnostics;
using System.Runtime.Versioning;
using Vallevan.Windows.Interop;

namespace Vallevan.Windows.GameMode;

/// <summary>
/// Who turned game mode on: this process's id and start time, so a later run can tell whether
/// that owner is still alive (a reused pid has another start time).
/// </summary>
[SupportedOSPlatform("windows")]
public static class GameModeOwner
{
    public static (int Pid, DateTimeOffset? StartedAt) Current() => (Environment.ProcessId, StartTime(Environment.ProcessId));

    public static bool IsAlive(int pid, DateTimeOffset? startedAt)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            if (p.HasExited) return false;
            // Start times are compared to the second; an unknown time on either side trusts the pid.
            return startedAt is null || StartTime(pid) is not { } started
                || Math.Abs((started - startedAt.Value).TotalSeconds) < 1;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            return false;
        }
    }

    static DateTimeOffset? StartTime(int pid) => Win32.GetProcessStartTime(pid) is { } utc ? new DateTimeOffset(utc) : null;
}
