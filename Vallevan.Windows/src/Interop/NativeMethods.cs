/*
 * Declares the Win32 functions, constants and structs that the rest of the Windows layer calls
 * through P/Invoke. They cover memory and CPU status, process enumeration and times, the recycle
 * bin and shell file operations, window messages and drag-and-drop, file information, named pipes
 * and process tokens. Imports marked SetLastError let callers read the Win32 error after a failed
 * call. Two pointer-taking imports are private and wrapped by Span<char> overloads that pin the
 * buffer only for the call. The class is unsafe because of those pointers and the fixed name
 * buffer in PROCESSENTRY32W.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using System.IO.Pipes;

namespace Vallevan.Windows.Interop;

/// <summary>The Win32 entry points, constants and structs the Windows part calls (Windows only).</summary>
internal static unsafe class NativeMethods
{
    /// <summary>
    /// These are OpenProcess access rights. EmptyWorkingSet needs a handle opened with set-quota
    /// together with a query right.
    /// </summary>
    public const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
    public const uint PROCESS_SET_QUOTA = 0x0100;
    /// <summary>
    /// This flag makes CreateToolhelp32Snapshot capture the process list.
    /// </summary>
    public const uint TH32CS_SNAPPROCESS = 0x2;
    /// <summary>
    /// This value goes in wFunc to ask SHFileOperation for a delete.
    /// </summary>
    public const uint FO_DELETE = 0x3;
    /// <summary>
    /// WM_SETTINGCHANGE is broadcast through SendMessageTimeout, with lParam carrying a string that
    /// names the changed area.
    /// </summary>
    public const uint WM_SETTINGCHANGE = 0x001A;
    /// <summary>
    /// These messages can be passed to ChangeWindowMessageFilterEx so that a window accepts them
    /// from lower-integrity senders.
    /// </summary>
    public const uint WM_COPYDATA = 0x004A;
    public const uint WM_COPYGLOBALDATA = 0x0049;
    /// <summary>
    /// With this flag, SendMessageTimeout does not wait on a window whose thread is hung.
    /// </summary>
    public const uint SMTO_ABORTIFHUNG = 0x0002;
    /// <summary>
    /// HWND_BROADCAST addresses all top-level windows. INVALID_HANDLE_VALUE (-1) is what
    /// CreateToolhelp32Snapshot returns on failure, so a zero check would miss it.
    /// </summary>
    public static readonly nint HWND_BROADCAST = 0xFFFF;
    public static readonly nint INVALID_HANDLE_VALUE = -1;

    /// <summary>
    /// dwLength must hold the struct's size before GlobalMemoryStatusEx is called, or the call
    /// fails.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MEMORYSTATUSEX
    {
        public uint dwLength, dwMemoryLoad;
        public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
    }

    /// <summary>
    /// cbSize must be set before SHQueryRecycleBin is called. The call fills in the total bytes and
    /// item count.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SHQUERYRBINFO
    {
        public uint cbSize;
        public long i64Size, i64NumItems;
    }

    /// <summary>
    /// dwTime is the tick count at the last input, in the same 32-bit millisecond clock as
    /// GetTickCount. Idle time is the unsigned difference between the two, which stays right across
    /// a wrap: 5 - 4294967291 as uint is 10 ms.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct LASTINPUTINFO
    {
        public uint cbSize, dwTime;
    }

    /// <summary>
    /// dwSize must be set before Process32First is called. The 260-character name buffer is inline,
    /// which needs the fixed field. th32DefaultHeapID is pointer-sized, so the layout differs
    /// between 32- and 64-bit processes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct PROCESSENTRY32W
    {
        public uint dwSize, cntUsage, th32ProcessID;
        public nint th32DefaultHeapID;
        public uint th32ModuleID, cntThreads, th32ParentProcessID;
        public int pcPriClassBase;
        public uint dwFlags;
        public fixed char szExeFile[260];
    }

    // The shell declares SHFILEOPSTRUCT packed to 1 byte on 32-bit Windows, natural on 64-bit.
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SHFILEOPSTRUCT32
    {
        public nint hwnd;
        public uint wFunc;
        /// <summary>
        /// pFrom and pTo are raw pointers. The shell expects each path list to end with two null
        /// characters, so callers build and free these buffers themselves.
        /// </summary>
        public nint pFrom, pTo;
        /// <summary>
        /// With Pack = 1, the int after this 2-byte field sits at offset 18 in a 32-bit process,
        /// not at offset 20 as natural alignment would put it.
        /// </summary>
        public ushort fFlags;
        public int fAnyOperationsAborted;
        public nint hNameMappings, lpszProgressTitle;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SHFILEOPSTRUCT64
    {
        public nint hwnd;
        public uint wFunc;
        public nint pFrom, pTo;
        public ushort fFlags;
        public int fAnyOperationsAborted;
        public nint hNameMappings, lpszProgressTitle;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BY_HANDLE_FILE_INFORMATION
    {
        public uint dwFileAttributes;
        public long ftCreationTime, ftLastAccessTime, ftLastWriteTime;
        public uint dwVolumeSerialNumber, nFileSizeHigh, nFileSizeLow, nNumberOfLinks, nFileIndexHigh, nFileIndexLow;
    }

    // kernel32
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX buffer);

    /// <summary>
    /// The three times are in 100 ns units, and kernel time includes idle time. A load figure
    /// between two samples is therefore (dKernel + dUser - dIdle) / (dKernel + dUser). For example,
    /// idle +600, kernel +800 and user +200 give 400 / 1000, which is 40%.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetSystemTimes(out long idle, out long kernel, out long user);

    /// <summary>
    /// Returns 0 on failure. Otherwise the caller owns the raw handle and must release it with
    /// CloseHandle.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern nint OpenProcess(uint access, [MarshalAs(UnmanagedType.Bool)] bool inherit, int pid);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool CloseHandle(nint handle);

    /// <summary>
    /// On input, size is the buffer's capacity in characters; on output, it is the number of
    /// characters written, not counting the terminating null.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "QueryFullProcessImageNameW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    static extern bool QueryFullProcessImageNameW(nint process, uint flags, char* name, ref int size);

    public static bool QueryFullProcessImageName(nint process, uint flags, Span<char> name, ref int size)
    {
        // The span is pinned only for this call, so the native side must not keep the pointer.
        fixed (char* p = name) return QueryFullProcessImageNameW(process, flags, p, ref size);
    }

    /// <summary>
    /// Milliseconds since boot, held in 32 bits, so the value wraps after about 49.7 days.
    /// </summary>
    [DllImport("kernel32.dll")]
    public static extern uint GetTickCount();

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetSystemFileCacheSize(nint minimum, nint maximum, uint flags);

    /// <summary>
    /// Fails with INVALID_HANDLE_VALUE, not 0. A valid snapshot handle must be closed with
    /// CloseHandle.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern nint CreateToolhelp32Snapshot(uint flags, uint pid);

    /// <summary>
    /// Enumeration calls Process32First once and then Process32Next until it returns false, with
    /// dwSize left set in the entry.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "Process32FirstW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool Process32First(nint snapshot, ref PROCESSENTRY32W entry);

    [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "Process32NextW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool Process32Next(nint snapshot, ref PROCESSENTRY32W entry);

    /// <summary>
    /// All four times are FILETIMEs (100 ns units). Creation time counts from 1601 in UTC, so
    /// DateTime.FromFileTimeUtc converts it.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetProcessTimes(nint process, out long creation, out long exit, out long kernel, out long user);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetFileInformationByHandle(SafeFileHandle file, out BY_HANDLE_FILE_INFORMATION info);

    /// <summary>
    /// FSCTL_SET_SPARSE is a DeviceIoControl code that marks a file sparse. TOKEN_QUERY is an
    /// access right for OpenProcessToken.
    /// </summary>
    public const uint FSCTL_SET_SPARSE = 0x000900C4;
    public const uint TOKEN_QUERY = 0x0008;

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool DeviceIoControl(SafeFileHandle device, uint code, nint inBuffer, uint inSize, nint outBuffer,
        uint outSize, out uint returned, nint overlapped);

    /// <summary>
    /// On the server side, this returns the process id of the client connected to the pipe.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint processId);

    /// <summary>
    /// The token comes back as a raw handle that the caller closes with CloseHandle.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool OpenProcessToken(nint process, uint access, out nint token);

    // user32
    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetLastInputInfo(ref LASTINPUTINFO info);

    [DllImport("user32.dll")]
    public static extern nint GetForegroundWindow();

    /// <summary>
    /// The return value is the window's thread id; the owning process id arrives through pid.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);

    /// <summary>
    /// lParam is marshalled as a pointer to a Unicode string. A return of 0 means the call failed
    /// or timed out.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "SendMessageTimeoutW", SetLastError = true)]
    public static extern nint SendMessageTimeout(nint hwnd, uint msg, UIntPtr wParam, string lParam, uint flags, uint timeout, out UIntPtr result);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool ChangeWindowMessageFilterEx(nint hwnd, uint msg, uint action, nint changeFilter);

    // shell32
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "SHQueryRecycleBinW")]
    public static extern int SHQueryRecycleBin(string? rootPath, ref SHQUERYRBINFO info);

    /// <summary>
    /// flags control whether a confirmation, progress UI or sound appears. A null rootPath means
    /// every drive.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "SHEmptyRecycleBinW")]
    public static extern int SHEmptyRecycleBin(nint hwnd, string? rootPath, uint flags);

    /// <summary>
    /// The same export is bound twice so that either struct layout can be passed by reference. The
    /// caller picks the one that matches the process bitness.
    /// </summary>
    [DllImport("shell32.dll", EntryPoint = "SHFileOperationW")]
    public static extern int SHFileOperation32(ref SHFILEOPSTRUCT32 op);

    [DllImport("shell32.dll", EntryPoint = "SHFileOperationW")]
    public static extern int SHFileOperation64(ref SHFILEOPSTRUCT64 op);

    [DllImport("shell32.dll")]
    public static extern void DragAcceptFiles(nint hwnd, [MarshalAs(UnmanagedType.Bool)] bool accept);

    /// <summary>
    /// An index of 0xFFFFFFFF returns the number of dropped files. A null buffer returns the length
    /// needed, not counting the terminating null.
    /// </summary>
    [DllImport("shell32.dll", EntryPoint = "DragQueryFileW")]
    public static extern uint DragQueryFile(nint hDrop, uint index, char* file, uint size);

    /// <summary>
    /// Releases the drop handle, so it goes last, after all DragQueryFile calls.
    /// </summary>
    [DllImport("shell32.dll")]
    public static extern void DragFinish(nint hDrop);

    // shlwapi
    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode, EntryPoint = "SHLoadIndirectString")]
    static extern int SHLoadIndirectStringW(string source, char* outBuf, uint size, nint reserved);

    /// <summary>
    /// size is the buffer's capacity in characters. The result is an HRESULT, with 0 meaning
    /// success.
    /// </summary>
    public static int SHLoadIndirectString(string source, Span<char> outBuf, int size, nint reserved)
    {
        fixed (char* p = outBuf) return SHLoadIndirectStringW(source, p, (uint)size, reserved);
    }

    // psapi, iphlpapi, ole32
    [DllImport("psapi.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool EmptyWorkingSet(nint process);

    /// <summary>
    /// destAddress is an IPv4 address in network byte order. A return of 0 means success, with the
    /// interface index in index.
    /// </summary>
    [DllImport("iphlpapi.dll")]
    public static extern int GetBestInterface(uint destAddress, out uint index);

    /// <summary>
    /// Unregisters the window's OLE drop target and returns an HRESULT.
    /// </summary>
    [DllImport("ole32.dll")]
    public static extern int RevokeDragDrop(nint hwnd);
}
