using System.Diagnostics;
using System.Runtime.Versioning;
using Vallevan.Windows.Interop;

namespace Vallevan.Windows.Downloads;

/// <summary>Windows hooks of the download manager: sparse part files, the "from the internet" mark, opening as the user.</summary>
[SupportedOSPlatform("windows")]
public static class WindowsDownloadFiles
{
    /// <summary>Marks a part file sparse so pre-sized segments take no disk space until written; failures are ignored.</summary>
    public static void TryMakeSparse(string path)
    {
        try
        {
            using var handle = File.OpenHandle(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);
            NativeMethods.DeviceIoControl(handle, NativeMethods.FSCTL_SET_SPARSE, 0, 0, 0, 0, out _, 0);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
    }

    /// <summary>
    /// Writes the Zone.Identifier stream (zone 3, internet) the browsers write, so SmartScreen and
    /// Office treat the file as downloaded; failures (e.g. FAT drives) are ignored.
    /// </summary>
    public static void MarkFromInternet(string path, string url, string? referrer)
    {
        var text = "[ZoneTransfer]\r\nZoneId=3\r\n"
                   + (string.IsNullOrEmpty(referrer) ? "" : "ReferrerUrl=" + referrer + "\r\n")
                   + (url.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? "HostUrl=" + url + "\r\n" : "");
        try { File.WriteAllText(path + ":Zone.Identifier", text); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException) { }
    }

    /// <summary>
    /// Opens a downloaded file through Explorer, which runs as the signed-in user, so a Vallevan
    /// running as administrator never starts a download elevated.
    /// </summary>
    public static bool OpenUnelevated(string path)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo("explorer.exe", "\"" + path + "\"") { UseShellExecute = false });
            return p is not null;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { return false; }
    }
}
