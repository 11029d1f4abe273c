using System.Runtime.InteropServices;

namespace Vallevan.Linux.Native;

/// <summary>
/// A directory's <c>(dev, size, mtime)</c> through <c>statx</c> over P/Invoke — the disk-map
/// cache's validity key. The mtime changes on a create, delete or rename inside the directory,
/// exactly the events a saved sizing has to be thrown away for. AT_NO_AUTOMOUNT keeps the probe
/// from triggering automounts.
/// </summary>
public sealed partial class DirectoryStat : Vallevan.Core.DiskMap.IDirectoryStatReader, IDisposable
{
    private const int ORdOnly = 0x0, OCloExec = 0x80000, AtSymlinkNoFollow = 0x100, AtNoAutomount = 0x800;
    /// <summary>
    /// The mask is the requested field bits; stx_size and stx_nlink are only valid when their bits
    /// come back set.
    /// </summary>
    private const uint StatxMask = 0x347;               // type|mode|nlink|mtime|ino|size
    private const uint StatxSizeBit = 0x200, StatxNlinkBit = 0x4;
    private const int StatxBufferSize = 256;            // struct statx is 256 bytes
    private const int MaskOffset = 0x0;                 // __u32 stx_mask
    private const int NlinkOffset = 0x10;               // __u32 stx_nlink
    private const int InoOffset = 0x20;                 // __u64 stx_ino
    private const int SizeOffset = 0x28;                // __u64 stx_size
    private const int MtimeSecOffset = 0x70;            // __s64 stx_mtime.tv_sec
    private const int MtimeNsecOffset = 0x78;           // __u32 stx_mtime.tv_nsec
    /// <summary>
    /// Offsets follow the 256-byte struct statx layout; reading past StatxBufferSize would overrun
    /// the buffer.
    /// </summary>
    private const int DevMajorOffset = 0x88, DevMinorOffset = 0x8c;

    /// <summary>
    /// Set once libc or statx can't be bound, so later calls return null straight away without
    /// retrying.
    /// </summary>
    private static volatile bool _unavailable;

    private int _fd;

    private DirectoryStat(int fd) => _fd = fd;

    [LibraryImport("libc", EntryPoint = "open", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
    private static partial int OpenNative(string path, int flags);

    [LibraryImport("libc", EntryPoint = "close", SetLastError = true)]
    private static partial int Close(int fd);

    [LibraryImport("libc", EntryPoint = "statx", SetLastError = true)]
    private static unsafe partial int Statx(int dirfd, byte* path, int flags, uint mask, byte* buffer);

    public static Vallevan.Core.DiskMap.IDirectoryStatReader? Open(string directory)
    {
        // Returns null off Linux, when binding failed before, or when open fails (fd < 0).
        if (_unavailable || !OperatingSystem.IsLinux()) return null;
        try
        {
            int fd = OpenNative(directory, ORdOnly | OCloExec);
            return fd < 0 ? null : new DirectoryStat(fd);
        }
        catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException)
        {
            _unavailable = true;
            return null;
        }
    }

    /// <summary>
    /// statx of one entry of the opened directory, without following a symlink. False when the
    /// call fails or the kernel did not fill the size; the caller then uses its own listing.
    /// </summary>
    public unsafe bool TryStat(ReadOnlySpan<char> name, out Vallevan.Core.DiskMap.DiskFileStat stat)
    {
        stat = default;
        if (_fd < 0 || _unavailable) return false;
        // NUL-terminated UTF-8 name on the stack for short names, which is nearly every entry.
        int max = System.Text.Encoding.UTF8.GetMaxByteCount(name.Length) + 1;
        Span<byte> utf8 = max <= 1024 ? stackalloc byte[max] : new byte[max];
        int len = System.Text.Encoding.UTF8.GetBytes(name, utf8);
        utf8[len] = 0;
        byte* buffer = stackalloc byte[StatxBufferSize];
        int rc;
        try
        {
            fixed (byte* path = utf8)
                rc = Statx(_fd, path, AtSymlinkNoFollow | AtNoAutomount, StatxMask, buffer);
        }
        catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException)
        {
            _unavailable = true;
            return false;
        }
        if (rc != 0) return false;
        var raw = new ReadOnlySpan<byte>(buffer, StatxBufferSize);
        uint mask = MemoryMarshal.Read<uint>(raw[MaskOffset..]);
        if ((mask & StatxSizeBit) == 0) return false;
        long seconds = MemoryMarshal.Read<long>(raw[MtimeSecOffset..]);
        uint nanos = MemoryMarshal.Read<uint>(raw[MtimeNsecOffset..]);
        ulong major = MemoryMarshal.Read<uint>(raw[DevMajorOffset..]);
        ulong minor = MemoryMarshal.Read<uint>(raw[DevMinorOffset..]);
        stat = new Vallevan.Core.DiskMap.DiskFileStat(
            (long)MemoryMarshal.Read<ulong>(raw[SizeOffset..]),
            DateTime.UnixEpoch.AddSeconds(seconds).AddTicks(nanos / 100),
            (mask & StatxNlinkBit) != 0 ? MemoryMarshal.Read<uint>(raw[NlinkOffset..]) : 1,
            (long)((major << 32) | minor),
            (long)MemoryMarshal.Read<ulong>(raw[InoOffset..]));
        return true;
    }

    public void Dispose()
    {
        // Exchange makes Dispose idempotent: only the first call sees a valid fd and closes it.
        var fd = Interlocked.Exchange(ref _fd, -1);
        if (fd >= 0) Close(fd);
    }
}
