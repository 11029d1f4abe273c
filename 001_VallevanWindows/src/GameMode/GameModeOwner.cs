using System.Diagnostics;

namespace Vallevan.Windows.GameMode;

/// <summary>
/// Who turned game mode on: this process's id and start time, so a later run can tell whether
/// that owner is still alive (a reused pid has another start time).
/// </summary>
public static class GameModeOwner
{
    public static (int Pid, DateTimeOffset? StartedAt) Current()
    {
        using var self = Process.GetCurrentProcess();
        return (self.Id, StartTime(self));
    }

    public static bool IsAlive(int pid, DateTimeOffset? startedAt)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            if (p.HasExited) return false;
            // Start times are compared to the second; an unknown time on either side trusts the pid.
            return startedAt is null || StartTime(p) is not { } started
                || Math.Abs((started - startedAt.Value).TotalSeconds) < 1;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            return false;
        }
    }

    static DateTimeOffset? StartTime(Process p)
    {
        try { return new DateTimeOffset(p.StartTime); }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException) { return null; }
    }
}
