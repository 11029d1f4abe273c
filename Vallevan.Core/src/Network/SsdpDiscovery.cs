/*
 * Sends one SSDP M-SEARCH for internet gateway devices over UDP and collects distinct parsed
 * replies. Collection stops at a timeout, a socket error or sixteen responses. BuildSearch
 * produces the request text, and DiscoverAsync binds a socket, sends that text to the configured
 * target and parses each datagram it receives.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Vallevan.Core.Network;

public static class SsdpDiscovery
{
    public const string IgdSearchTarget = "urn:schemas-upnp-org:device:InternetGatewayDevice:1";
    public static readonly IPEndPoint MulticastEndPoint = new(IPAddress.Parse("239.255.255.250"), 1900);

    /// <summary>
    /// The standard multicast group gets its fixed group address and port in HOST; any other
    /// target, such as a unicast or loopback endpoint, puts its own address and port there.
    /// </summary>
    public static string BuildSearch(IPEndPoint target)
        => "M-SEARCH * HTTP/1.1\r\n" +
           $"HOST: {(target.Address.Equals(MulticastEndPoint.Address) ? "239.255.255.250:1900" : target.ToString())}\r\n" +
           "MAN: \"ssdp:discover\"\r\nMX: 1\r\n" +
           $"ST: {IgdSearchTarget}\r\n\r\n";

    public static async Task<IReadOnlyList<SsdpResponse>> DiscoverAsync(
        IPAddress? localAddress, LanProbeOptions options, CancellationToken ct)
    {
        var target = options.SsdpTarget;
        var responses = new List<SsdpResponse>();
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        // The given IPv4 address is used only for non-loopback targets. A loopback target binds to
        // loopback, and otherwise the socket listens on any interface; port 0 lets the OS choose
        // the port.
        var bindAddress = localAddress != null && localAddress.AddressFamily == AddressFamily.InterNetwork
            && !IPAddress.IsLoopback(target.Address)
            ? localAddress
            : (IPAddress.IsLoopback(target.Address) ? IPAddress.Loopback : IPAddress.Any);
        socket.Bind(new IPEndPoint(bindAddress, 0));
        if (target.Address.Equals(MulticastEndPoint.Address))
        {
            // A TTL of 2 lets the query pass at most one router, and the interface option sends it
            // out through the chosen adapter.
            socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 2);
            if (localAddress != null && localAddress.AddressFamily == AddressFamily.InterNetwork)
                socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, localAddress.GetAddressBytes());
        }
        await socket.SendToAsync(Encoding.ASCII.GetBytes(BuildSearch(target)), SocketFlags.None, target, ct).ConfigureAwait(false);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(options.Timeout);
        var buffer = new byte[8192];
        while (responses.Count < 16)
        {
            SocketReceiveFromResult result;
            // The timeout cancels the linked token, which ends the loop quietly; cancellation from
            // the caller's token is not caught and propagates.
            try { result = await socket.ReceiveFromAsync(buffer, SocketFlags.None, new IPEndPoint(IPAddress.Any, 0), cts.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { break; }
            catch (SocketException) { break; }
            if (result.RemoteEndPoint is not IPEndPoint remote) continue;
            var parsed = SsdpResponse.Parse(Encoding.UTF8.GetString(buffer, 0, result.ReceivedBytes), remote.Address);
            // Replies that fail to parse, or that repeat a USN from the same sender, are dropped.
            if (parsed != null && !responses.Any(x => x.Usn == parsed.Usn && x.From.Equals(parsed.From))) responses.Add(parsed);
        }
        return responses;
    }
}
