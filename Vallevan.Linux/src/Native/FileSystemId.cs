using System.Runtime.InteropServices;

namespace Vallevan.Linux.Native;

/// <summary>
/// Linux file-system facts from statx, where .NET has no portable surface:
///
///   * the device of a path — statx().stx_dev, major:minor. Fails open with null.
///   * a path's birth time — statx().stx_btime, filled only where the filesystem
///     records it (STATX_BTIME).
/// </summary>
public static partial class FileSystemId
{
    private const int AtFdCwd = -100;
    private const int AtSymlinkNoFollow = 0x100;
    /// <summary>
    /// AT_NO_AUTOMOUNT keeps the stat from mounting an autofs path.
    /// </summary>
    private const int AtNoAutomount = 0x800;            // never triggers an automount just to stat the path
    private const uint StatxType = 0x0001;              // STATX_TYPE
    private const int StatxSize = 0x100;                // struct statx is 256 bytes
    private const int DevMajorOffset = 0x88;            // __u32 stx_dev_major
    private const int DevMinorOffset = 0x8c;            // __u32 stx_dev_minor

    /// <summary>
    /// Shared by both methods: once statx can't be bound, neither tries again.
    /// </summary>
    private static volatile bool _unavailable;

    [LibraryImport("libc", EntryPoint = "statx", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
    internal static unsafe partial int Statx(int dirfd, string path, int flags, uint mask, byte* buffer);

    /// <summary>(major &lt;&lt; 32) | minor of the device the path lives on, or null when it can't be read.</summary>
    public static unsafe long? Of(string path)
    {
        if (_unavailable || !OperatingSystem.IsLinux()) return null;
        byte* buffer = stackalloc byte[StatxSize];
        try
        {
            if (Statx(AtFdCwd, path, AtSymlinkNoFollow | AtNoAutomount, StatxType, buffer) != 0) return null;
        }
        catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException)
        {
            _unavailable = true;
            return null;
        }
        // Combines major:minor into one key, e.g. major 8, minor 1 gives 0x0000000800000001.
        uint major = *(uint*)(buffer + DevMajorOffset), minor = *(uint*)(buffer + DevMinorOffset);
        return (long)major << 32 | minor;
    }

    /// <summary>
    /// The kernel's statx().stx_btime — null where the filesystem did not record a creation
    /// time (statx() then leaves stx_mask's STATX_BTIME bit zero).
    /// </summary>
    public static unsafe DateTimeOffset? BirthTime(string path)
    {
        if (_unavailable || !OperatingSystem.IsLinux()) return null;
        byte* buffer = stackalloc byte[StatxSize];
        try
        {
            // Without AT_SYMLINK_NOFOLLOW, a symlink reports its target's birth time.
            if (Statx(AtFdCwd, path, AtNoAutomount, 0x800 /* STATX_BTIME */, buffer) != 0) return null;
        }
        catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException)
        {
            _unavailable = true;
            return null;
        }
        // Checks stx_mask at offset 0 for STATX_BTIME before trusting the field.
        if ((*(uint*)buffer & 0x800) == 0) return null;   // not filled in by this filesystem
        long seconds = *(long*)(buffer + 0x50);           // __s64 stx_btime.tv_sec
        // A zero or negative btime counts as unknown and gives null.
        return seconds > 0 ? DateTimeOffset.FromUnixTimeSeconds(seconds) : null;
    }
}
