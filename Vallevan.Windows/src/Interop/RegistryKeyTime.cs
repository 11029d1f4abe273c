/*
 * Reads when a registry key under the current-user or local-machine hive was last written. It
 * opens the key with the managed registry API, then passes its handle to the native
 * key-information query. Any failure to open or query gives null.
 */
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Vallevan.Windows.Platform;
namespace Vallevan.Windows.Interop;
[SupportedOSPlatform("windows")]
internal static partial class RegistryKeyTime {
    /// <summary>
    /// Every output except the write time gets a null pointer, so only the FILETIME is filled; 0
    /// means success.
    /// </summary>
    [LibraryImport("advapi32.dll", EntryPoint = "RegQueryInfoKeyW")]
    private static partial int RegQueryInfoKey(
        Microsoft.Win32.SafeHandles.SafeRegistryHandle hKey,
        nint lpClass,
        nint lpcchClass,
        nint lpReserved,
        nint lpcSubKeys,
        nint lpcbMaxSubKeyLen,
        nint lpcbMaxClassLen,
        nint lpcValues,
        nint lpcbMaxValueNameLen,
        nint lpcbMaxValueLen,
        nint lpcbSecurityDescriptor,
        out long lpftLastWriteTime);

    public static DateTimeOffset? LastWrite(RegistryRoot root, string key) {
        try {
            // Any root other than CurrentUser opens under LocalMachine; the key opens read-only
            // and is disposed on return.
            using var parent = (root == RegistryRoot.CurrentUser
                ? Microsoft.Win32.Registry.CurrentUser
                : Microsoft.Win32.Registry.LocalMachine).OpenSubKey(key);
            // A missing key, a nonzero status or a zero time gives null; FromFileTime turns the
            // 100-ns ticks into local time.
            return parent is not null
                && RegQueryInfoKey(
                    parent.Handle,
                    nint.Zero, nint.Zero, nint.Zero, nint.Zero, nint.Zero,
                    nint.Zero, nint.Zero, nint.Zero, nint.Zero, nint.Zero,
                    out long time) == 0
                && time > 0
                ? DateTimeOffset.FromFileTime(time)
                : null;
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException
                                    or System.Security.SecurityException or ArgumentException
                                    or PlatformNotSupportedException)
        { return null; }
    }
}
