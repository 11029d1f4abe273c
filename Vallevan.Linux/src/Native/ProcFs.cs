using System.Runtime.InteropServices;

namespace Vallevan.Linux.Native;

/// <summary>
/// Reading from /proc needs no external binaries here, which matters on a
/// minimal install, and the data is just plain readable files.
/// Only sending a signal and the clock tick rate go through libc.
/// </summary>
public static class ProcFs
{
    /// <summary>
    /// Numeric signal values as Linux uses them; passed to kill() unchanged through SendSignal.
    /// </summary>
    public const int SIGTERM = 15;
    public const int SIGKILL = 9;

    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int sig);

    private static long? _clockTicks;
    /// <summary>sysconf(_SC_CLK_TCK), where _SC_CLK_TCK is 2.</summary>
    [DllImport("libc", SetLastError = true)]
    private static extern long sysconf(int name);

    /// <summary>
    /// Queried once and cached; a failed or non-positive sysconf result falls back to 100 ticks per
    /// second.
    /// </summary>
    public static long ClockTicksPerSecond => _clockTicks ??= SafeSysconf();
    private static long SafeSysconf()
    {
        try
        {
            long ticks = sysconf(2);
            return ticks > 0 ? ticks : 100;
        }
        catch { return 100; } // the usual USER_HZ
    }

    // ----- basic file reading ------------------------------------------

    public static string? ReadText(string path)
    {
        // Any read failure, including a file that vanished or access denied, becomes null so
        // callers can treat it as "not there".
        try { return File.ReadAllText(path); } catch { return null; }
    }

        public static string? ReadTrimmed(string path) => ReadText(path)?.Trim();

    /// <summary>
    /// Empty lines are dropped, so a missing file yields an empty sequence rather than a single
    /// blank line.
    /// </summary>
    public static IEnumerable<string> ReadLines(string path) =>
        (ReadText(path) ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// A "Key: value" file such as /proc/cpuinfo or /proc/meminfo, as a map.
    /// Keys are not unique everywhere (/proc/cpuinfo repeats them per core),
    /// later lines overwrite.
    /// </summary>
    public static Dictionary<string, string> ReadKeyValues(string path)
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var line in ReadLines(path))
        {
            int i = line.IndexOf(':');
            // Splits on the first colon only, so values containing colons stay whole; a line
            // starting with ':' or without one is skipped.
            if (i > 0) map[line[..i].Trim()] = line[(i + 1)..].Trim();
        }
        return map;
    }

    /// <summary>"123456 kB" -> bytes.</summary>
    public static long KbToBytes(string? value)
    {
        if (value == null) return 0;
        // Only the number before the first space counts, so "123456 kB" gives 123456 * 1024 =
        // 126418944; anything unparsable yields 0.
        return long.TryParse(value.Split(' ', StringSplitOptions.RemoveEmptyEntries)[0], out long kb)
            ? kb * 1024L : 0L;
    }

    public static int CurrentUid()
    {
        // The Uid line holds real, effective, saved and filesystem ids separated by tabs; the
        // first, the real uid, is taken. -1 means unknown.
        var uid = ReadKeyValues("/proc/self/status").GetValueOrDefault("Uid")
            ?.Split('\t', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        return int.TryParse(uid, out int n) ? n : -1;
    }

    // ----- CPU ----------------------------------------------------------

    /// <summary>
    /// Total and idle jiffies of the aggregate "cpu" line of /proc/stat.
    /// CPU usage is one minus (delta idle) / (delta total) between two samples.
    /// </summary>
    public static (long Total, long Idle) CpuTicks()
    {
        var line = ReadLines("/proc/stat").FirstOrDefault(l => l.StartsWith("cpu ", StringComparison.Ordinal));
        if (line == null) return default;

        // Unparsable fields count as zero rather than shifting the later columns.
        var p = line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1)
                   .Select(s => long.TryParse(s, out long v) ? v : 0)
                   .ToArray();
        // Needs at least user, nice, system and idle; otherwise (0, 0) is returned, which callers
        // see as no sample.
        if (p.Length < 4) return default;
        long total = p.Sum();
        long idle = p[3] + (p.Length > 4 ? p[4] : 0); // iowait belongs on the idle side
        return (total, idle);
    }

    // ----- processes ----------------------------------------------------

    public static IEnumerable<ProcessInfo> ListProcesses()
    {
        IEnumerable<string> dirs;
        try { dirs = Directory.EnumerateDirectories("/proc"); } catch { yield break; }
        foreach (var d in dirs)
        {
            // Only numeric directory names are processes; entries like "self" or "sys" are
            // skipped.
            if (!int.TryParse(Path.GetFileName(d), out int pid)) continue;
            var p = ReadProcess(pid);
            if (p != null) yield return p;
        }
    }

    public static ProcessInfo? ReadProcess(int pid)
    {
        string dir = $"/proc/{pid}";
        var status = ReadKeyValues(dir + "/status");
        // An empty map also covers a process whose status file is unreadable.
        if (status.Count == 0) return null; // gone between enumeration and read

        var uidStr = status.GetValueOrDefault("Uid")?.Split('\t', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        int uid = int.TryParse(uidStr, out int u) ? u : -1;
        long rss = KbToBytes(status.GetValueOrDefault("VmRSS"));

        string? cmdline = ReadText(dir + "/cmdline");
        // cmdline separates arguments with NUL; kernel threads have an empty one, leaving "".
        cmdline = (cmdline ?? "").Replace('\0', ' ').Trim();

        string? exe = null;
        // Reading the exe link can fail for other users' processes or kernel threads; exe then
        // stays null.
        try { exe = new FileInfo(dir + "/exe").LinkTarget; } catch { }
        if (exe != null && exe.EndsWith(" (deleted)", StringComparison.Ordinal))
            exe = exe[..^" (deleted)".Length];

        // /proc/<pid>/stat, the name sits inside the parentheses after the
        // PID and it can contain spaces or parentheses themselves, so cut on
        // the last ')' and count from there.
        long cpu = 0;
        string? stat = ReadText(dir + "/stat");
        if (stat != null)
        {
            int idx = stat.LastIndexOf(')');
            if (idx > 0)
            {
                // Skips the ')' and the following space, so f[0] is the state field.
                var f = stat[(idx + 2)..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // utime, stime are fields 14 and 15 in the kernel documentation
                // and after the name parenthesis, that is index 11 and 12 of f.
                if (f.Length > 12
                    && long.TryParse(f[11], out long ut) && long.TryParse(f[12], out long st))
                    cpu = ut + st;
            }
        }

        // Name is the comm value, which the kernel cuts to 15 characters.
        string name = status.GetValueOrDefault("Name") ?? "?";
        return new ProcessInfo(pid, name, cmdline, uid, rss, cpu, exe);
    }

    /// <summary>Anything in this system running under <paramref name="names"/>?</summary>
    public static bool IsRunning(params string[] names)
    {
        foreach (var p in ListProcesses())
        {
            foreach (string n in names)
            {
                if (string.Equals(p.Name, n, StringComparison.OrdinalIgnoreCase)) return true;
                // The kernel truncates the comm at 15 chars, so match that way too.
                if (p.Name.Length == 15 && n.StartsWith(p.Name, StringComparison.OrdinalIgnoreCase)) return true;
                if (p.Exe != null && string.Equals(Path.GetFileName(p.Exe), n, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }
        return false;
    }

    public static bool SendSignal(int pid, int signal)
    {
        // True only when kill() returns 0; a failed call, such as an exited process or no
        // permission, gives false.
        try { return kill(pid, signal) == 0; } catch { return false; }
    }
}
