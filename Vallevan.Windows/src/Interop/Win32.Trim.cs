using System.Diagnostics;

namespace Vallevan.Windows.Interop;

public static partial class Win32
{
    /// <summary>Trims every process's working set it may open; returns how many took.</summary>
    public static int TrimProcessWorkingSets(CancellationToken ct)
    {
        int trimmed = 0;
        foreach (var p in Process.GetProcesses())
        {
            using (p)
            {
                ct.ThrowIfCancellationRequested();
                if (p.Id > 4 && EmptyWorkingSet(p.Id)) trimmed++;
            }
        }
        return trimmed;
    }

    /// <summary>
    /// Empties the system file cache (both limits -1 flushes it). Needs the increase-quota
    /// privilege, so it fails (false) unless the process holds it.
    /// </summary>
    public static bool TrimSystemFileCache() => NativeMethods.SetSystemFileCacheSize(-1, -1, 0);
}
