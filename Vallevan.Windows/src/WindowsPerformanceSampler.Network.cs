/*
 * Adds up the byte counters of all network adapters that are up and not loopback. If enumeration
 * or a counter read throws NetworkInformationException, any partial sums are dropped and (0, 0) is
 * returned.
 */
using System.Net.NetworkInformation;

namespace Vallevan.Windows;

public sealed partial class WindowsPerformanceSampler
{
    /// <summary>Bytes received and sent so far over every active adapter except loopback; (0, 0) when unreadable.</summary>
    private static (long In, long Out) ReadNetworkTotals()
    {
        long rx = 0, tx = 0;
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                var stats = nic.GetIPStatistics();
                rx += stats.BytesReceived;
                tx += stats.BytesSent;
            }
        }
        catch (NetworkInformationException)
        {
            return (0, 0);
        }
        return (rx, tx);
    }
}
