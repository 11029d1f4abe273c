using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Vallevan.Windows.Platform;

namespace Vallevan.Windows.Interop;

/// <summary>
/// All three are cumulative 100 ns tick counts. Kernel time already includes idle time, so Total is
/// Kernel + User without adding Idle.
/// </summary>
public readonly record struct SystemTimes(long Idle, long Kernel, long User) {
    public long Total => Kernel + User;
}

public sealed record MemoryStatus(
    long TotalPhysical, long AvailablePhysical,
    long TotalPageFile, long AvailablePageFile) {
    /// <summary>
    /// Clamped at zero so that figures read a moment apart can't produce a negative value.
    /// </summary>
    public long UsedPhysical => Math.Max(0, TotalPhysical - AvailablePhysical);

    /// <summary>The part of the commit limit above physical RAM.</summary>
    public long PageFileTotal => Math.Max(0, TotalPageFile - TotalPhysical);
    /// <summary>
    /// Commit in use minus RAM in use gives the page-file share. Example: TotalPageFile 24 GB,
    /// AvailablePageFile 10 GB, UsedPhysical 12 GB gives 2 GB used, capped at PageFileTotal.
    /// </summary>
    public long PageFileUsed => Math.Clamp(
        TotalPageFile - AvailablePageFile - UsedPhysical, 0, PageFileTotal);
}

[SupportedOSPlatform("windows")]
public static partial class Win32 {
    /// <summary>Physical memory and commit figures. Null on the call failing.</summary>
    public static MemoryStatus? GetMemoryStatus() {
        // The struct's size has to be set in dwLength before the call.
        var s = new NativeMethods.MEMORYSTATUSEX {
            dwLength = (uint)Marshal.SizeOf<NativeMethods.MEMORYSTATUSEX>()
        };
        return NativeMethods.GlobalMemoryStatusEx(ref s)
            ? new MemoryStatus(
                (long)s.ullTotalPhys, (long)s.ullAvailPhys,
                (long)s.ullTotalPageFile, (long)s.ullAvailPageFile)
            : null;
    }

    public static SystemTimes? GetSystemTimes()
        => NativeMethods.GetSystemTimes(out long idle, out long kernel, out long user)
            ? new SystemTimes(idle, kernel, user) : null;

    public static (long Bytes, long Items)? QueryRecycleBin() {
        // cbSize must be set or the shell rejects the struct.
        var info = new NativeMethods.SHQUERYRBINFO {
            cbSize = (uint)Marshal.SizeOf<NativeMethods.SHQUERYRBINFO>(),
        };
        // Passing null as the root queries the bins on all drives.
        return NativeMethods.SHQueryRecycleBin(null, ref info) == 0
            ? (info.i64Size, info.i64NumItems)
            : null;
    }

    // An already-empty bin reports 0x8000FFFF, which counts as success.
    public static (bool Ok, int Hr) EmptyRecycleBin() {
        // The flags value 7 is no confirmation, no progress UI and no sound.
        int hr = NativeMethods.SHEmptyRecycleBin(IntPtr.Zero, null, 7);
        return (hr is 0 or unchecked((int)0x8000FFFF), hr);
    }

    public static int MoveToRecycleBin(string path, bool warnIfPermanent = false) {
        // pFrom is a double-NUL-terminated list, so it is marshalled by hand.
        nint from = Marshal.StringToHGlobalUni(path + "\0\0");
        try {
            // FOF_SILENT|FOF_NOCONFIRMATION|FOF_ALLOWUNDO|FOF_NOERRORUI, optionally FOF_WANTNUKEWARNING
            var flags = (ushort)(0x0004 | 0x0010 | 0x0040 | 0x0400 | (warnIfPermanent ? 0x4000 : 0));
            // Separate 32- and 64-bit struct layouts are declared to match the pointer size, so
            // the layout is chosen at run time.
            if (IntPtr.Size == 8) {
                var op64 = new NativeMethods.SHFILEOPSTRUCT64 {
                    wFunc = NativeMethods.FO_DELETE,
                    pFrom = from,
                    fFlags = flags
                };
                int rc64 = NativeMethods.SHFileOperation64(ref op64);
                // The result is nonzero when the shell fails, -1 when the user or the shell
                // aborted, and 0 on success.
                return rc64 != 0 ? rc64 : op64.fAnyOperationsAborted != 0 ? -1 : 0;
            }
            var op32 = new NativeMethods.SHFILEOPSTRUCT32 {
                wFunc = NativeMethods.FO_DELETE,
                pFrom = from,
                fFlags = flags
            };
            int rc = NativeMethods.SHFileOperation32(ref op32);
            return rc != 0 ? rc : op32.fAnyOperationsAborted != 0 ? -1 : 0;
        }
        finally { Marshal.FreeHGlobal(from); }
    }

    public static string? GetProcessImagePath(int pid) {
        var h = NativeMethods.OpenProcess(NativeMethods.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (h == IntPtr.Zero) { return null; }
        try {
            // The buffer is capped at 1024 chars, so longer image paths make the call fail and
            // null is returned.
            var sb = new Span<char>(new char[1024]);
            int n = 1024;
            return NativeMethods.QueryFullProcessImageName(h, 0, sb, ref n) && n > 0
                ? new string(sb[..n]) : null;
        }
        finally { NativeMethods.CloseHandle(h); }
    }

    /// <summary>Time since the last keyboard/mouse input. Null if the call failed.</summary>
    public static TimeSpan? GetIdleTime() {
        var info = new NativeMethods.LASTINPUTINFO {
            cbSize = (uint)Marshal.SizeOf<NativeMethods.LASTINPUTINFO>()
        };
        if (!NativeMethods.GetLastInputInfo(ref info)) { return null; }
        // The subtraction is on 32-bit tick counts, so it stays correct when the 49.7-day counter
        // wraps, provided both values are read as uint.
        return TimeSpan.FromMilliseconds(NativeMethods.GetTickCount() - info.dwTime);
    }

    /// <summary>PID of the foreground window's process — null if there is no
    /// foreground window or its process id is unknown.</summary>
    public static int? GetForegroundProcessId() {
        var h = NativeMethods.GetForegroundWindow();
        if (h == IntPtr.Zero) { return null; }
        NativeMethods.GetWindowThreadProcessId(h, out uint pid);
        // A pid of 0 means the window's owner couldn't be read.
        return pid == 0 ? null : (int)pid;
    }

    /// <summary>One Toolhelp snapshot of (pid, parent pid, exe name) — the whole
    /// tree is one call, no WMI and no per-process handle churn. Empty if the
    /// snapshot fails.</summary>
    public static unsafe IReadOnlyList<(int Pid, int ParentPid, string Name)> SnapshotProcesses() {
        var list = new List<(int, int, string)>();
        var snap = NativeMethods.CreateToolhelp32Snapshot(NativeMethods.TH32CS_SNAPPROCESS, 0);
        // Either sentinel is possible on failure, so both are checked.
        if (snap == IntPtr.Zero || snap == NativeMethods.INVALID_HANDLE_VALUE) { return list; }
        try {
            var entry = new NativeMethods.PROCESSENTRY32W {
                dwSize = (uint)sizeof(NativeMethods.PROCESSENTRY32W)
            };
            if (!NativeMethods.Process32First(snap, ref entry)) { return list; }
            do {
                // szExeFile is a fixed 260-char buffer. It is cut at the first NUL, and if none is
                // found the whole buffer is kept.
                var raw = new string(entry.szExeFile, 0, 260);
                int z = raw.IndexOf('\0');
                list.Add(((int)entry.th32ProcessID, (int)entry.th32ParentProcessID,
                    z < 0 ? raw : raw[..z]));
            }
            while (NativeMethods.Process32Next(snap, ref entry));
        }
        finally { NativeMethods.CloseHandle(snap); }
        return list;
    }

    /// <summary>Process start time (UTC). Null if the process can't be opened
    /// or the call fails.</summary>
    public static DateTime? GetProcessStartTime(int pid) {
        var h = NativeMethods.OpenProcess(NativeMethods.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (h == IntPtr.Zero) { return null; }
        try {
            // A start time of 0 is rejected as unknown instead of being turned into the year 1601.
            return NativeMethods.GetProcessTimes(h, out long start, out _, out _, out _) && start > 0
                ? DateTime.FromFileTimeUtc(start) : null;
        }
        finally { NativeMethods.CloseHandle(h); }
    }

    /// <summary>Trim a process's working set. Returns whether the call took.</summary>
    public static bool EmptyWorkingSet(int pid) {
        var h = NativeMethods.OpenProcess(
            NativeMethods.PROCESS_SET_QUOTA | 0x0400u, false, pid);
        if (h == IntPtr.Zero) { return false; }
        try { return NativeMethods.EmptyWorkingSet(h); }
        finally { NativeMethods.CloseHandle(h); }
    }

    /// <summary>Tell every top-level window "the environment changed, re-read it"
    /// (WM_SETTINGCHANGE / "Environment") — after this, explorer.exe and the
    /// launchers/shells it spawns pick up a new PATH without a log-off.</summary>
    public static bool BroadcastEnvironmentChange() {
        try {
            // SMTO_ABORTIFHUNG with a 5 s timeout per window keeps a hung window from blocking the
            // broadcast.
            return NativeMethods.SendMessageTimeout(
                NativeMethods.HWND_BROADCAST, NativeMethods.WM_SETTINGCHANGE,
                UIntPtr.Zero, "Environment",
                NativeMethods.SMTO_ABORTIFHUNG, 5000, out _) != IntPtr.Zero;
        }
        catch (Exception x) when (x is DllNotFoundException or EntryPointNotFoundException) {
            return false;
        }
    }

    // --- shell resource strings ---

    /// <summary>Resolve an indirect resource string through SHLoadIndirectString.
    /// Returns null on an unresolvable or empty ref.</summary>
    public static string? LoadIndirectString(string source) {
        try {
            var buf = new Span<char>(new char[1024]);
            // A nonzero HRESULT means the resource reference couldn't be resolved.
            if (NativeMethods.SHLoadIndirectString(source, buf, buf.Length, IntPtr.Zero) != 0) {
                return null;
            }
            // If no NUL is found, the whole 1024-char buffer is used as the text.
            int z = buf.IndexOf('\0');
            var text = new string(z < 0 ? buf : buf[..z]).Trim();
            return text.Length == 0 ? null : text;
        }
        catch (Exception x) when (x is DllNotFoundException or EntryPointNotFoundException) {
            return null;
        }
    }
}
