/*
 * Runs the DNS test and the network audit against UDP listeners and an HTTP handler inside the
 * test process, so no request reaches another machine. UdpResponder plays the resolvers and the
 * SSDP responder on random loopback ports, and CannedA turns a query into a one-record answer.
 * WithSetting sets the loopback variable only around the awaited call. One test clears the
 * variable to check the ordinary target list built from the system's DNS state.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Vallevan.Core.Modules.Common;
using Vallevan.Core.Network;
using Vallevan.Core.Settings;
using Xunit;

namespace Vallevan.Tests.Network;

/// <summary>
/// The DNS test and the network audit under VALLEVAN_YEREL_HEDEF: every resolver, gateway and SSDP
/// target is a listener of this test on 127.0.0.1. The tests of this class run one at a time, so the
/// variable is set for one test only.
/// </summary>
public sealed class LoopbackTargetTests
{
    /// <summary>A UDP listener on 127.0.0.1 answering each datagram through <c>reply</c> (null: no answer).</summary>
    private sealed class UdpResponder : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, which EndPoint reads back for the setting
        /// string.
        /// </summary>
        private readonly UdpClient _udp = new(new IPEndPoint(IPAddress.Loopback, 0));
        private readonly CancellationTokenSource _cts = new();
        /// <summary>
        /// Incremented with Interlocked because the receive loop runs on a pool thread while the
        /// test reads the count.
        /// </summary>
        public int Received;

        public UdpResponder(Func<byte[], byte[]?> reply, TimeSpan delay = default) => _ = Task.Run(async () =>
        {
            while (!_cts.IsCancellationRequested)
            {
                var got = await _udp.ReceiveAsync(_cts.Token);
                Interlocked.Increment(ref Received);
                // The delay makes this responder slower than an undelayed one, and that decides
                // their ranking.
                if (delay > TimeSpan.Zero) await Task.Delay(delay);
                if (reply(got.Buffer) is { } answer) await _udp.SendAsync(answer, got.RemoteEndPoint, _cts.Token);
            }
        });

        public IPEndPoint EndPoint => (IPEndPoint)_udp.Client.LocalEndPoint!;

        /// <summary>
        /// Cancelling the token and closing the socket ends the receive loop.
        /// </summary>
        public void Dispose() { _cts.Cancel(); _udp.Dispose(); }
    }

    /// <summary>The query turned into a NOERROR reply with one A record 127.0.0.1 (pointer to the question name).</summary>
    private static byte[] CannedA(byte[] query)
    {
        // 0xC0 12 is a compression pointer to offset 12, where the question name begins right
        // after the 12-byte header. The TTL bytes 0,0,0,60 give 60 seconds, and RDLENGTH 4 comes
        // before the four address bytes.
        byte[] a = [.. query, 0xC0, 12, 0, (byte)DnsPacket.TypeA, 0, (byte)DnsPacket.ClassIn, 0, 0, 0, 60, 0, 4, 127, 0, 0, 1];
        a[2] = 0x81; a[3] = 0x80; // QR, RD, RA
        a[7] = 1;                 // ANCOUNT
        return a;
    }

    private static async Task<T> WithSetting<T>(string value, Func<Task<T>> run)
    {
        // The finally clears the variable even if run throws, so no later test sees it.
        Environment.SetEnvironmentVariable(LoopbackTargets.EnvironmentVariable, value);
        try { return await run(); }
        finally { Environment.SetEnvironmentVariable(LoopbackTargets.EnvironmentVariable, null); }
    }

    private sealed class Configurator(DnsSystemState state) : IDnsConfigurator
    {
        public Task<DnsSystemState> ReadAsync(CancellationToken ct) => Task.FromResult(state);
        /// <summary>
        /// ApplyAsync throws, so any attempt to change the system's DNS fails the test.
        /// </summary>
        public Task<DnsChangeResult> ApplyAsync(IReadOnlyList<DnsConnectionSetting> settings, CancellationToken ct)
            => throw new NotSupportedException();
    }

    [Fact]
    public async Task Dns_test_with_the_setting_ranks_the_resolvers_answering_on_loopback()
    {
        using var current = new UdpResponder(CannedA, TimeSpan.FromMilliseconds(40));
        using var fast = new UdpResponder(CannedA);
        using var silent = new UdpResponder(_ => null);
        // The 300 ms timeout lets the test give up on the silent responder quickly.
        var options = new DnsBenchmarkOptions
            { Domains = ["ornek.test"], RandomNamesPerRound = 1, Rounds = 2, Timeout = TimeSpan.FromMilliseconds(300) };
        // The configurator's servers would be probed without the setting; with it they are not.
        var state = new DnsSystemState { Servers = [new DnsCurrentServer(IPAddress.Parse("192.168.1.1"), "wlan0")] };

        var dns = new DnsModule(new InMemorySettings(), new Configurator(state), options: options);
        // The endpoints in the setting replace every resolver target, and the first one, current,
        // is the one marked as current.
        var report = (await WithSetting($"{current.EndPoint},{fast.EndPoint},{silent.EndPoint}", () =>
            dns.RunTestAsync(null, CancellationToken.None))).Report;

        Assert.All(report.Results, r => Assert.True(IPAddress.IsLoopback(r.Target.EndPoint.Address)));
        // Ranks follow speed: fast first, then current with its 40 ms delay, and silent last with
        // no answers.
        Assert.Equal([fast.EndPoint, current.EndPoint, silent.EndPoint], report.Results.Select(r => r.Target.EndPoint));
        Assert.Equal([1, 2, 3], report.Results.Select(r => r.Rank ?? 0));
        Assert.Equal(options.QueriesPerResolver, report.Results[0].Answered);
        Assert.Equal(0, report.Results[2].Answered);
        Assert.True(report.Results[2].GaveUp);
        Assert.True(report.Results[1].Target.IsCurrent);
        Assert.Same(report.Results[0], report.Recommendation.Suggested);
        // fast saw exactly QueriesPerResolver datagrams, so no query to it was sent twice.
        Assert.Equal(options.QueriesPerResolver, fast.Received);
    }

    [Fact]
    public void Without_the_setting_targets_are_the_current_servers_the_catalogue_and_local_caches()
    {
        // Cleared so that Build works from the state below instead of from loopback endpoints.
        Environment.SetEnvironmentVariable(LoopbackTargets.EnvironmentVariable, null);
        var state = new DnsSystemState
        {
            Servers = [new DnsCurrentServer(IPAddress.Parse("192.168.1.1"), "wlan0"), new DnsCurrentServer(IPAddress.Parse("1.1.1.1"), "wlan0")],
            LocalResolvers = [IPAddress.Parse("127.0.0.53")],
        };

        var targets = DnsTarget.Build(state);

        Assert.Equal("192.168.1.1", targets[0].AddressText);
        // The first current server heads the list as primary but is not offered for use.
        Assert.True(targets[0] is { IsCurrent: true, IsPrimary: true, CanUse: false });
        Assert.True(targets.Single(t => t.AddressText == "1.1.1.1") is { IsCurrent: true, IsPrimary: false, CanUse: true, ProviderId: "cloudflare" });
        Assert.True(targets[^1] is { AddressText: "127.0.0.53", IsLocalCache: true, CanUse: false });
        Assert.Equal(targets.Count, targets.Select(t => t.AddressText).Distinct().Count());
        Assert.Equal(DnsProviders.All.Sum(p => p.Servers.Count) + 2, targets.Count);
    }

    private sealed class Lan(LanSnapshot snapshot) : ILanEnvironment
    {
        public Task<LanSnapshot> ReadAsync(CancellationToken ct) => Task.FromResult(snapshot);
    }

    /// <summary>Answers 200 to any request and records its URL; nothing leaves the process.</summary>
    private sealed class Recorder : HttpMessageHandler
    {
        public List<Uri> Asked { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // The lock keeps the list consistent if requests overlap.
            lock (Asked) Asked.Add(request.RequestUri!);
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK));
        }
    }

    [Fact]
    public async Task Network_audit_with_the_setting_probes_only_this_machine()
    {
        // Captures the search datagram so the test can check that it is an SSDP M-SEARCH.
        string search = "";
        using var ssdp = new UdpResponder(q =>
        {
            search = Encoding.ASCII.GetString(q);
            return Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nST: " + SsdpDiscovery.IgdSearchTarget +
                "\r\nUSN: uuid:1::" + SsdpDiscovery.IgdSearchTarget + "\r\nLOCATION: http://127.0.0.1:5000/igd.xml\r\n\r\n");
        });
        var recorder = new Recorder();
        // The snapshot's gateway is a LAN address, and the setting must replace it with loopback.
        var lan = new LanSnapshot { Gateway = new LanGateway(IPAddress.Parse("192.168.1.1"), "wlan0", IPAddress.Parse("192.168.1.50")) };
        // Only the port of the multicast target matters here: with the setting, the search reaches
        // the loopback responder on that port.
        var options = new LanProbeOptions
        {
            Timeout = TimeSpan.FromMilliseconds(300),
            SsdpTarget = new IPEndPoint(SsdpDiscovery.MulticastEndPoint.Address, ssdp.EndPoint.Port)
        };

        // Every HTTP fetch goes through the recorder, so the router and device description
        // requests get 200 without any network.
        var report = await WithSetting("127.0.0.1", () =>
            new NetworkAuditModule(new Lan(lan), options, () => new HttpClient(recorder)).AuditAsync(null, CancellationToken.None));

        Assert.Equal(IPAddress.Loopback, report.Lan.Gateway!.Address);
        Assert.True(report.GatewayIsLan);
        Assert.Equal(200, report.Router!.HttpStatus);
        Assert.StartsWith("M-SEARCH", search);
        Assert.Single(report.Igds);
        Assert.Contains(recorder.Asked, u => u.AbsolutePath == "/igd.xml");
        // Every recorded URL targets 127.0.0.1.
        Assert.All(recorder.Asked, u => Assert.Equal("127.0.0.1", u.Host));
    }
}
