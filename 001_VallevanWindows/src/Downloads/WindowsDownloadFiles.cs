using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;
using Vallevan.Core.Platform;
using Vallevan.Windows.Platform;

namespace Vallevan.Windows.Downloads;

/// <summary>The Windows download-file hooks: sparse part files, the "came from the internet" mark, and opening
/// a finished download without Vallevan's elevation.</summary>
[SupportedOSPlatform("windows")]
public static partial class WindowsDownloadFiles
{
    private const uint FsctlSetSparse = 0x000900C4;

    /// <summary>Marks a part file sparse, so unwritten ranges of a multi-segment download take no disk space.
    /// Best effort: a volume without sparse support keeps a normal file.</summary>
    public static void TryMakeSparse(string partPath)
    {
        try
        {
            using var handle = File.OpenHandle(partPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            DeviceIoControl(handle, FsctlSetSparse, 0, 0, 0, 0, out _, 0);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>Writes the Zone.Identifier stream (zone 3, internet) as browsers do, so SmartScreen and Office
    /// treat the file as downloaded.</summary>
    public static void MarkFromInternet(string path, string url, string? referrer)
    {
        var text = "[ZoneTransfer]\r\nZoneId=3\r\n"
            + (string.IsNullOrWhiteSpace(referrer) ? "" : $"ReferrerUrl={referrer}\r\n")
            + (Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme is "http" or "https" ? $"HostUrl={url}\r\n" : "");
        try { File.WriteAllText(path + ":Zone.Identifier", text); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // FAT volumes and some shares have no alternate streams.
        }
    }

    /// <summary>Opens a downloaded file. From an elevated Vallevan it goes through Explorer, so the file (often an
    /// installer) starts with the user's normal rights rather than inheriting administrator rights.</summary>
    public static bool OpenUnelevated(string path)
    {
        if (!WindowsSystemInfoProvider.IsElevated()) return ShellOpener.Open(path);
        try
        {
            using var _ = Process.Start(new ProcessStartInfo("explorer.exe", ArgumentQuoter.Quote(path)) { UseShellExecute = false });
            return true;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool DeviceIoControl(SafeFileHandle device, uint code, nint inBuffer, uint inSize,
        nint outBuffer, uint outSize, out uint returned, nint overlapped);
}
