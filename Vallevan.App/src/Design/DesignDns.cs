/*
 * Builds a DNS module for the design view from in-memory fakes that never touch the network or
 * system settings. CreateModule combines the settings provider, a configurator holding one
 * connection, a prober that simulates latency, and a 300 ms benchmark timeout. The prober picks a
 * latency profile per server, sleeps briefly and returns Ok, NxDomain or Timeout. The configurator
 * returns whatever connection was last applied, so a read after an apply reflects the change.
 */
using System.Net;
using Vallevan.Core.Modules.Common;
using Vallevan.Core.Network;
using Vallevan.Core.Settings;

namespace Vallevan.App.Design;

/// <summary>
/// DNS modülünü sahte yapılandırıcı ve sahte ölçümcüyle oluşturur; tasarım görünümü için.
/// </summary>
internal static class DesignDns
{
    /// <summary>
    /// Each call creates new fakes, so applied DNS changes last only as long as this module's
    /// configurator.
    /// </summary>
    public static DnsModule CreateModule(ISettingsProvider settings) =>
        new(settings, new DesignDnsConfigurator(), new DesignDnsProber(),
            new DnsBenchmarkOptions { Timeout = TimeSpan.FromMilliseconds(300) });
}

/// <summary>
/// Ağa çıkmadan, sunucuya göre sabit ortalama süre ve zaman aşımı oranıyla sahte sonuçlar üretir.
/// </summary>
internal sealed class DesignDnsProber : IDnsProber
{
    // Sunucu başına (ortalama, rastgele ad için ortalama, zaman aşımı oranı)
    private static readonly Dictionary<string, (double avg, double rnd, double timeoutRate)> Profiles = new()
    {
        ["192.168.1.1"] = (34, 71, 0.03),
        ["127.0.0.53"] = (0.3, 74, 0),
        ["1.1.1.1"] = (9, 31, 0),
        ["1.0.0.1"] = (11, 34, 0),
        ["8.8.8.8"] = (16, 42, 0),
        ["8.8.4.4"] = (18, 45, 0),
        ["9.9.9.9"] = (24, 58, 0.03),
        ["149.112.112.112"] = (27, 61, 0),
        ["94.140.14.14"] = (38, 80, 0),
        ["94.140.15.15"] = (41, 84, 0),
        ["1.1.1.3"] = (10, 33, 0),
    };

    public async Task<DnsProbeResult> QueryAsync(
        IPEndPoint server, string name, TimeSpan timeout, CancellationToken ct)
    {
        // The key is the address text alone, so the endpoint's port is ignored; unknown servers
        // fall back to 30 ms, 70 ms and no timeouts.
        var (avg, rnd, timeoutRate) = Profiles.GetValueOrDefault(
            server.Address.ToString(), (avg: 30, rnd: 70, timeoutRate: 0.0));
        // Names ending in .example.com count as random lookups: they use the slower figure and end
        // as NxDomain with zero answers.
        var random = name.EndsWith(".example.com", StringComparison.Ordinal);
        // Jitter scales the base by 0.8 to 1.3; a 9 ms profile yields 7.2 to 11.7 ms.
        var ms = (random ? rnd : avg) * (0.8 + Random.Shared.NextDouble() * 0.5);
        // The real wait is compressed to 4 ms plus a fifth of the latency capped at 80, so at most
        // 20 ms; cancelling ct throws from Task.Delay.
        await Task.Delay(TimeSpan.FromMilliseconds(4 + Math.Min(ms, 80) / 5), ct).ConfigureAwait(false);

        // A timeout reports the caller's timeout as elapsed time; a 0.03 rate sends about 3 in 100
        // queries here.
        if (Random.Shared.NextDouble() < timeoutRate)
            return new DnsProbeResult(DnsProbeStatus.Timeout, timeout, false, 0);

        return new DnsProbeResult(
            random ? DnsProbeStatus.NxDomain : DnsProbeStatus.Ok,
            TimeSpan.FromMilliseconds(ms), false, random ? 0 : 1);
    }
}

/// <summary>
/// Bellekte tek bir bağlantı tutan sahte DNS yapılandırıcısı: <see cref="ApplyAsync"/> ile
/// yazılan ayar, sonraki <see cref="ReadAsync"/> çağrısında geri okunur.
/// </summary>
internal sealed class DesignDnsConfigurator : IDnsConfigurator
{
    private readonly Lock _gate = new();
    private DnsConnectionSetting _connection = new()
    {
        Id = "4f1c2a90-0d5e-4c3a-9b7e-2f0a8e6d1c55",
        Name = "Ev-WiFi",
        Device = "wlp2s0",
    };

    public Task<DnsSystemState> ReadAsync(CancellationToken ct)
    {
        lock (_gate)
        {
            var effective = _connection.IsAutomatic ? new List<string> { "192.168.1.1" } : _connection.Servers;
            return Task.FromResult(new DnsSystemState
            {
                Servers = effective.Select(s => new DnsCurrentServer(IPAddress.Parse(s), _connection.Device)).ToList(),
                LocalResolvers = [IPAddress.Parse("127.0.0.53")],
                Connections = [_connection.Copy()],
                CanChange = true,
                Mechanism = "NetworkManager",
            });
        }
    }

    public async Task<DnsChangeResult> ApplyAsync(IReadOnlyList<DnsConnectionSetting> settings, CancellationToken ct)
    {
        await Task.Delay(400, ct).ConfigureAwait(false);
        lock (_gate)
        {
            // Only the entry whose Id matches the held connection is applied; Ok is returned even
            // when nothing matched.
            var wanted = settings.FirstOrDefault(s => s.Id == _connection.Id);
            if (wanted is not null)
            {
                // Device is pinned again and SavedAt cleared after copying, whatever the caller
                // sent.
                _connection = wanted.Copy();
                _connection.Device = "wlp2s0";
                _connection.SavedAt = null;
            }
        }
        return DnsChangeResult.Ok();
    }
}
