/*
 * Finds which local network interface the system would use to reach an IPv4 destination, and
 * returns its index, or null when no answer is available.
 */
using System.Net;
using System.Runtime.Versioning;
using Vallevan.Windows.Platform;
namespace Vallevan.Windows.Interop;
/// <summary>
/// Small IP Helper surface shared by Win32 probes.
/// </summary>
[SupportedOSPlatform("windows")]
public static class IpHelper {
    public static int? BestInterfaceIndex(IPAddress destination) {
        // The native call takes a 32-bit address, so IPv6 and any other family give null.
        if (destination.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) {
            return null;
        }
        try {
            // The address bytes are read as a uint without reordering, so the value keeps network
            // byte order in memory; a nonzero status gives null.
            return NativeMethods.GetBestInterface(
                BitConverter.ToUInt32(destination.GetAddressBytes(), 0),
                out uint index) == 0
                ? (int)index
                : null;
        }
        catch (Exception x) when (x is DllNotFoundException or EntryPointNotFoundException) {
            return null;
        }
    }
}
