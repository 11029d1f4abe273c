using System.Net.Sockets;

namespace Vallevan.Core.PhoneLink;

/// <summary>
/// Picks the network interfaces a phone-to-PC link could actually travel over.
/// </summary>
public static class LanInterfaces
{
    /// <summary>This machine's interfaces with their IPv4 addresses; tunnels are left out.</summary>
    public static IReadOnlyList<LanInterface> Read()
    {
        var list = new List<LanInterface>();
        try
        {
            foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Tunnel) continue;
                var v4 = nic.GetIPProperties().UnicastAddresses
                    .Select(u => u.Address)
                    .Where(a => a.AddressFamily == AddressFamily.InterNetwork)
                    .ToList();
                list.Add(new LanInterface(nic.Name,
                    nic.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up,
                    nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback, v4));
            }
        }
        catch (System.Net.NetworkInformation.NetworkInformationException)
        {
            // No readable interfaces: the caller reports that no LAN address was found.
        }
        return list;
    }
}
