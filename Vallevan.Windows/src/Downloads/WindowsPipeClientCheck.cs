/*
 * Decides whether a named-pipe client runs as the same Windows user as this process. It gets the
 * client's process id from the pipe, opens that process's token for query, and compares the
 * token's user SID with the current identity's. Every failure along the way answers false.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.Principal;
using Vallevan.Windows.Interop;

namespace Vallevan.Windows.Downloads;

/// <summary>Accepts a download-pipe client only when its process runs as the same user as Vallevan.</summary>
[SupportedOSPlatform("windows")]
public static class WindowsPipeClientCheck
{
    public static bool IsSameUser(NamedPipeServerStream pipe)
    {
        if (!NativeMethods.GetNamedPipeClientProcessId(pipe.SafePipeHandle, out uint pid)) return false;
        // Zero means no token has been opened, so the finally block closes only a handle that
        // OpenProcessToken actually returned.
        nint token = 0;
        try
        {
            using var process = Process.GetProcessById((int)pid);
            if (!NativeMethods.OpenProcessToken(process.Handle, NativeMethods.TOKEN_QUERY, out token)) return false;
            using var client = new WindowsIdentity(token);
            using var self = WindowsIdentity.GetCurrent();
            // A missing user SID on either side counts as a mismatch.
            return client.User is { } sid && self.User is { } me && sid.Equals(me);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException
            or System.ComponentModel.Win32Exception or UnauthorizedAccessException)
        {
            return false;
        }
        finally
        {
            if (token != 0) NativeMethods.CloseHandle(token);
        }
    }
}
