/*
 * Reads which DNS servers a Linux host is using and changes them through nmcli. ReadAsync gathers
 * three sources: the nameservers in resolv.conf, the output of resolvectl status, and
 * NetworkManager's active connections with their DNS fields. It passes them to the pure Compose
 * method, which picks the current servers by preference and decides whether a change is possible.
 * ApplyAsync saves each connection setting, then re-applies it on its device and falls back to
 * bringing the connection up. Failed nmcli runs are turned into messages by Explain and collected
 * rather than stopping the loop.
 */
using System.Net;
using Vallevan.Core.Localization;
using Vallevan.Core.Network;
using Vallevan.Core.Platform;

namespace Vallevan.Linux.Network;

/// <summary>
/// DNS control with NetworkManager (nmcli): the servers are saved per connection and
/// re-applied live on the device, so the change takes effect immediately.
/// </summary>
public sealed class LinuxDnsConfigurator : IDnsConfigurator
{
    /// <summary>
    /// ReadTimeout bounds each query made while reading state, and CommandTimeout bounds each
    /// modify, reapply and up command in ApplyAsync.
    /// </summary>
    private static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(30);

    private readonly CommandRunner _commands;
    private readonly string _resolvConfPath;
    /// <summary>
    /// Command names handed straight to CommandRunner; like the resolv.conf path, they can be
    /// replaced through the constructor.
    /// </summary>
    private readonly string _nmcli;
    private readonly string _resolvectl;

    public LinuxDnsConfigurator(CommandRunner commands, string resolvConfPath = "/etc/resolv.conf",
        string nmcli = "nmcli", string resolvectl = "resolvectl")
    {
        _commands = commands;
        _resolvConfPath = resolvConfPath;
        _nmcli = nmcli;
        _resolvectl = resolvectl;
    }

    public async Task<DnsSystemState> ReadAsync(CancellationToken ct)
    {
        var warnings = new List<string>();

        // What the resolver side says. systemd-resolved rewrites /etc/resolv.conf to
        // 127.0.0.53, hiding the real servers; its status has them.
        IReadOnlyList<IPAddress> resolvConf = Array.Empty<IPAddress>();
        // A missing file just leaves the list empty with no warning; only IO and permission
        // failures become warnings, and other exceptions propagate.
        try
        {
            if (File.Exists(_resolvConfPath))
            {
                resolvConf = ResolvConf.ParseNameservers(await File.ReadAllTextAsync(_resolvConfPath, ct).ConfigureAwait(false));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            warnings.Add(L.T($"{_resolvConfPath} okunamadı: {ex.Message}"));
        }

        IReadOnlyList<DnsCurrentServer> resolved = Array.Empty<DnsCurrentServer>();
        // If resolvectl is absent or its status fails, resolved stays empty without a warning, and
        // Compose falls through to the next source.
        if (CommandRunner.IsAvailable(_resolvectl))
        {
            var status = await _commands.RunAsync(_resolvectl, new[] { "status" }, ct,
                ReadTimeout).ConfigureAwait(false);
            if (status.Success)
            {
                resolved = Resolvectl.CurrentServers(Resolvectl.ParseStatus(status.StdOut));
            }
        }

        var nm = await ReadNetworkManagerAsync(ct).ConfigureAwait(false);
        var state = Compose(resolvConf, resolved, nm);
        // Warnings from reading come first, then those Compose produced; `with` leaves the rest of
        // the composed state unchanged.
        return state with { Warnings = [.. warnings, .. state.Warnings] };
    }

    /// <summary>
    /// What NetworkManager reports: whether it runs, and the active connections that
    /// are candidates for a DNS change together with their DNS settings.
    /// </summary>
    public sealed record NetworkManagerView(
        bool Available,
        IReadOnlyList<(NmActiveConnection Connection, NmConnectionDns Dns)> Candidates);

    private async Task<NetworkManagerView> ReadNetworkManagerAsync(CancellationToken ct)
    {
        // The early returns differ: if nmcli is not installed or NetworkManager is not running,
        // Available is false; if only the active listing fails, Available is true with no
        // candidates, so Compose gives the "no suitable connection" reason instead.
        if (!CommandRunner.IsAvailable(_nmcli))
        {
            return new NetworkManagerView(false, Array.Empty<(NmActiveConnection, NmConnectionDns)>());
        }

        var running = await _commands.RunAsync(_nmcli,
            new[] { "-t", "-f", "RUNNING", "general" }, ct, ReadTimeout).ConfigureAwait(false);
        if (!running.Success || !Nmcli.ParseRunning(running.StdOut))
        {
            return new NetworkManagerView(false, Array.Empty<(NmActiveConnection, NmConnectionDns)>());
        }

        var active = await _commands.RunAsync(_nmcli,
            new[] { "-t", "-f", "NAME,UUID,TYPE,DEVICE,STATE", "connection", "show", "--active" },
            ct, ReadTimeout).ConfigureAwait(false);
        if (!active.Success)
        {
            return new NetworkManagerView(true, Array.Empty<(NmActiveConnection, NmConnectionDns)>());
        }

        var candidates = new List<(NmActiveConnection, NmConnectionDns)>();
        // Connections of an excluded type or without a device are filtered out before the
        // per-connection query, so each remaining connection costs one nmcli call.
        foreach (var connection in Nmcli.ParseActiveConnections(active.StdOut)
                     .Where(c => !Nmcli.ExcludedTypes.Contains(c.Type) && c.Device.Length > 0))
        {
            var show = await _commands.RunAsync(_nmcli,
                new[] { "-t", "-f",
                    "ipv4.dns,ipv4.ignore-auto-dns,IP4.GATEWAY,IP4.DNS",
                    "connection", "show", connection.Uuid }, ct, ReadTimeout).ConfigureAwait(false);
            // A failed show drops only this connection; the others are still examined.
            if (!show.Success)
            {
                continue;
            }

            var dns = Nmcli.ParseConnectionDns(show.StdOut);
            if (Nmcli.IsCandidate(connection, dns))
            {
                candidates.Add((connection, dns));
            }
        }

        return new NetworkManagerView(true, candidates);
    }

    // Pure: given what the local resolver and NetworkManager report, decide what is
    // treated as current, what can be changed and why not.
    public static DnsSystemState Compose(
        IReadOnlyList<IPAddress> resolvConf,
        IReadOnlyList<DnsCurrentServer> resolved,
        NetworkManagerView nm)
    {
        var warnings = new List<string>();
        var localResolvers = resolvConf.Where(DnsProviders.IsLocal).ToList();

        var servers = resolvConf
            .Where(a => !DnsProviders.IsLocal(a))
            .Select(a => new DnsCurrentServer(a, "resolv.conf"))
            .ToList();

        // systemd-resolved exposes the real per-link servers that resolv.conf hides.
        if (servers.Count == 0)
        {
            servers = resolved.Where(s => !DnsProviders.IsLocal(s.Address)).ToList();
        }

        // Last resort: the servers NetworkManager reports for the candidate connections.
        if (servers.Count == 0)
        {
            foreach (var (connection, dns) in nm.Candidates)
            {
                foreach (var value in dns.EffectiveDns)
                {
                    var ip = DnsProviders.ParseServer(value);
                    // Unparsable values are dropped; an address already seen keeps the device of
                    // the first connection that reported it as its source.
                    if (ip is not null && !servers.Any(s => s.Address.Equals(ip)))
                    {
                        servers.Add(new DnsCurrentServer(ip, connection.Device));
                    }
                }
            }
        }

        // One IPv6 server anywhere in the chosen list is enough to add the warning.
        if (servers.Any(s => s.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6))
        {
            warnings.Add(L.T("IPv6 DNS sunucuları ölçülmedi (test yalnızca IPv4)."));
        }

        // The list is built from every candidate, whichever source supplied the servers, and
        // carries the configured DNS (ipv4.dns), not the effective one.
        var connections = nm.Candidates.Select(x => new DnsConnectionSetting
            {
                Id = x.Connection.Uuid,
                Name = x.Connection.Name,
                Device = x.Connection.Device,
                Servers = x.Dns.ConfiguredDns.ToList(),
                IgnoreAutoDns = x.Dns.IgnoreAutoDns,
            })
            .ToList();

        string? reason = null;
        // CanChange is true exactly when no reason is set: NetworkManager must be available and at
        // least one candidate must exist. Mechanism is "NetworkManager" in every case.
        if (!nm.Available)
        {
            reason = L.T("Bu sistemde ağı NetworkManager yönetmiyor (ör. yalnızca systemd-networkd); Vallevan DNS'i değiştirmez, gerekirse netplan ya da resolved.conf ile elle ayarlayın.");
        }
        else if (connections.Count == 0)
        {
            reason = L.T("Varsayılan ağ geçidi olan etkin bir NetworkManager bağlantısı bulunamadı; DNS değiştirilemez.");
        }

        return new DnsSystemState
        {
            Servers = servers,
            LocalResolvers = localResolvers,
            Connections = connections,
            CanChange = reason is null,
            CannotChangeReason = reason,
            Mechanism = "NetworkManager",
            Warnings = warnings,
        };
    }

    /// <summary>nmcli connection modify per connection, then a live re-apply on the device.</summary>
    public async Task<DnsChangeResult> ApplyAsync(IReadOnlyList<DnsConnectionSetting> settings, CancellationToken ct)
    {
        var errors = new List<string>();
        // Settings are processed one by one and independently; a failure on one is recorded and
        // the loop moves on to the next.
        foreach (var setting in settings)
        {
            var modify = await _commands.RunAsync(_nmcli, Nmcli.ModifyArgs(setting), ct,
                CommandTimeout).ConfigureAwait(false);
            if (!modify.Success)
            {
                errors.Add($"{setting.Label}: {Explain(modify)}");
                continue;
            }

            // With no device, the saved change counts as success but is not applied live.
            if (setting.Device.Length == 0)
            {
                continue;
            }

            // Live re-apply: the saved settings take effect without reconnecting.
            var reapply = await _commands.RunAsync(_nmcli, Nmcli.ReapplyArgs(setting.Device), ct,
                CommandTimeout).ConfigureAwait(false);
            // Only a failure of both reapply and up is reported; a successful up after a failed
            // reapply produces no error.
            if (!reapply.Success)
            {
                // Fallback: reconnect the connection (applies the same way, briefly).
                var up = await _commands.RunAsync(_nmcli, Nmcli.UpArgs(setting.Id), ct,
                    CommandTimeout).ConfigureAwait(false);
                if (!up.Success)
                {
                    errors.Add(L.T($"{setting.Label}: ayar kaydedildi ama uygulanamadı ({Explain(up)})"));
                }
            }
        }

        // The result is Ok only when no setting produced an error; otherwise it carries all
        // collected messages.
        return errors.Count == 0 ? DnsChangeResult.Ok() : new DnsChangeResult(false, errors);
    }

    /// <summary>
    /// The message for a failed nmcli run. A permission denial is explained; anything
    /// else keeps nmcli's own message.
    /// </summary>
    public static string Explain(CommandResult r)
    {
        var message = r.ErrorSummary;
        // Two known nmcli permission phrases are matched case-insensitively, and the original
        // message is kept inside the explanation.
        if (message.Contains("Insufficient privileges", StringComparison.OrdinalIgnoreCase)
            || message.Contains("not authorized", StringComparison.OrdinalIgnoreCase))
        {
            return L.T($"NetworkManager bu kullanıcıya izin vermedi ({message})");
        }

        return message;
    }
}
