/*
 * Feeds captured text from nmcli, ip route, /proc and /etc/passwd to the Linux network parsers and
 * checks the records they build. These are the active Wi-Fi link and connections, the default
 * gateway outside VPN interfaces, and listening sockets joined with their process and user.
 */
using System.Net;
using Vallevan.Core.Network;
using Vallevan.Linux.Native;
using Vallevan.Linux.Network;
using Xunit;

namespace Vallevan.Tests.Linux;

public sealed class LinuxLanParsersTests
{
    [Fact]
    public void Wifi_and_connections_from_nmcli_terse_output()
    {
        // Terse nmcli fields are separated by colons, and a backslash escapes a colon inside the
        // SSID; only the line that starts with yes is taken.
        var wifi = LinuxLanParsers.ParseActiveWifi(
            "no:Other:WPA2:pair_ccmp:pair_ccmp\nyes:Ev\\:Ağı:WPA1 WPA2:pair_tkip pair_ccmp psk:pair_ccmp psk\n");
        Assert.Equal(new WifiLink("Ev:Ağı", WifiSecurity.Wpa2, "WPA1 WPA2", false, true), wifi);
        Assert.Equal(WifiSecurity.Open, LinuxLanParsers.ParseActiveWifi("yes:Cafe:::")!.Security);
        // TKIP alone in the pair flags sets TkipOnly; an empty security field reads as Open and
        // 802.1X as Enterprise.
        Assert.True(LinuxLanParsers.ParseActiveWifi("yes:Old:WPA2:pair_tkip:pair_tkip")!.TkipOnly);
        Assert.Equal(WifiSecurity.Enterprise, LinuxLanParsers.ParseActiveWifi("yes:Corp:WPA2 802.1X::")!.Security);
        Assert.Null(LinuxLanParsers.ParseActiveWifi("no:X:WPA2::"));

        Assert.Equal(new[] { ("802-11-wireless", "wlp2s0"), ("vpn", "--") },
            LinuxLanParsers.ParseActiveConnections("802-11-wireless:wlp2s0\nvpn:--\n"));
        Assert.True(LinuxLanParsers.IsVpnConnectionType("wireguard"));
        Assert.True(LinuxLanParsers.IsVpnInterfaceName("wg0"));
        Assert.False(LinuxLanParsers.IsVpnInterfaceName("enp3s0"));
    }

    [Fact]
    public void Routes_pick_the_physical_gateway_and_route_get_device()
    {
        // The wg0 route has no via address; with wg0 excluded, the metric 100 of enp3s0 beats the
        // 600 of wlp2s0, and that line carries no src.
        var routes = LinuxLanParsers.ParseDefaultRoutes(
            "default dev wg0 scope link metric 50\n" +
            "default via 192.168.1.1 dev wlp2s0 proto dhcp src 192.168.1.5 metric 600\n" +
            "default via 10.0.0.1 dev enp3s0 proto dhcp metric 100\n");
        Assert.Equal(3, routes.Count);
        var via = LinuxLanParsers.SelectGateway(routes, new HashSet<string> { "wg0" });
        Assert.Equal(new LinuxLanParsers.DefaultRoute(IPAddress.Parse("10.0.0.1"), "enp3s0", null, 100), via);
        // A route without a gateway address, given alone, yields null even when nothing is
        // excluded.
        Assert.Null(LinuxLanParsers.SelectGateway(routes.Take(1).ToList(), new HashSet<string>()));
        // Only the first line of ip route get output matters; the device is the word after dev.
        Assert.Equal("wg0", LocalSubnet.ParseDefaultInterface("1.1.1.1 dev wg0 table 51820 src 10.2.0.2 uid 1000\n    cache\n"));
    }

    [Fact]
    public void Listeners_join_sockets_with_processes_and_users()
    {
        // An fd link of the form socket:[inode] yields the inode; any other target is not a
        // socket.
        Assert.Equal(4242L, LinuxLanParsers.SocketInode("socket:[4242]"));
        Assert.Null(LinuxLanParsers.SocketInode("/dev/null"));
        var users = LinuxLanParsers.ParsePasswd("root:x:0:0:root:/root:/bin/bash\nbob:x:1000:1000::/home/bob:/bin/sh\n");
        // Kernel TCP state 0A is listening and 01 is established; the UDP socket in state 07 is
        // still reported.
        var entries = new[]
        {
            new SocketEntry("tcp", IPAddress.Any, 22, IPAddress.Any, 0, "0A", 0, 11),
            new SocketEntry("tcp", IPAddress.Loopback, 631, IPAddress.Any, 0, "0A", 0, 12),
            new SocketEntry("tcp", IPAddress.Any, 5000, IPAddress.Any, 443, "01", 1000, 13),   // established
            new SocketEntry("udp", IPAddress.Any, 5353, IPAddress.Any, 0, "07", 1000, 14),
        };
        // Only inode 11 has a known process, so the other listeners keep a null pid and name,
        // while their uid still maps through passwd to root or bob.
        var found = LinuxLanParsers.Listeners(entries, new Dictionary<long, (int, string)> { [11] = (1, "sshd") }, users);
        Assert.Equal(new[]
        {
            new ListeningService("tcp", IPAddress.Any, 22, "sshd", 1, "root"),
            new ListeningService("tcp", IPAddress.Loopback, 631, null, null, "root"),
            new ListeningService("udp", IPAddress.Any, 5353, null, null, "bob"),
        }, found);
    }
}
