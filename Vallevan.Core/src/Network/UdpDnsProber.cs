using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Vallevan.Core.Network;

/// <summary>Asks one A query over UDP and times the matching reply.</summary>
public sealed class UdpDnsProber : IDnsProber
{
    public async Task<DnsProbeResult> QueryAsync(IPEndPoint server, string name, TimeSpan timeout, CancellationToken ct)
    {
        ushort id = (ushort)Random.Shared.Next(ushort.MaxValue + 1);
        byte[] query = DnsPacket.BuildQuery(id, name);
        using var socket = new Socket(server.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        var buffer = new byte[4096];
        var watch = Stopwatch.StartNew();
        try
        {
            // A connected socket only takes datagrams from the server itself.
            await socket.ConnectAsync(server, cts.Token).ConfigureAwait(false);
            await socket.SendAsync(query, SocketFlags.None, cts.Token).ConfigureAwait(false);
            while (true)
            {
                int n = await socket.ReceiveAsync(buffer, SocketFlags.None, cts.Token).ConfigureAwait(false);
                // A reply to another query (a late one, or a forged one) is skipped.
                if (!DnsPacket.TryReadId(buffer.AsSpan(0, n), out ushort got) || got != id) continue;
                var elapsed = watch.Elapsed;
                if (!DnsPacket.TryParse(buffer.AsSpan(0, n), out var response) || response is null || !response.IsResponse
                    || !string.Equals(response.QuestionName, name.TrimEnd('.'), StringComparison.OrdinalIgnoreCase))
                    return new DnsProbeResult(DnsProbeStatus.Malformed, elapsed, false, 0);
                var status = response.Rcode switch
                {
                    DnsRcode.NoError => DnsProbeStatus.Ok,
                    DnsRcode.NxDomain => DnsProbeStatus.NxDomain,
                    DnsRcode.ServFail => DnsProbeStatus.ServFail,
                    DnsRcode.Refused => DnsProbeStatus.Refused,
                    _ => DnsProbeStatus.OtherError,
                };
                return new DnsProbeResult(status, elapsed, response.Truncated, response.AnswerCount);
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return new DnsProbeResult(DnsProbeStatus.Timeout, timeout, false, 0);
        }
        catch (SocketException)
        {
            return new DnsProbeResult(DnsProbeStatus.NetworkError, watch.Elapsed, false, 0);
        }
    }
}
