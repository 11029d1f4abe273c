using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Vallevan.Core.Localization;
using Vallevan.Core.Network;
using Vallevan.Core.Platform;
using Vallevan.Windows.Platform;

namespace Vallevan.Windows.Network;

/// <summary>
/// Configures DNS on Windows through netsh, using the runner's privileges.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsDnsConfigurator(PlatformServices services, IRegistry registry) : IDnsConfigurator
{
    private readonly PlatformServices _services = services;
    private readonly IRegistry _registry = registry;

    /// <summary>
    /// Time limit handed to the runner for each <c>netsh</c> or <c>cmd</c> call.
    /// </summary>
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(30);

    /// <inheritdoc />
    public Task<DnsSystemState> ReadAsync(CancellationToken ct) =>
        Task.Run(() => WindowsDnsRules.Compose(Snapshot()), ct);

    /// <summary>Adapters, enriched with the static list from the registry.</summary>
    private List<WindowsAdapter> Snapshot()
    {
        var result = new List<WindowsAdapter>();
        NetworkInterface[] nics;
        try
        {
            nics = NetworkInterface.GetAllNetworkInterfaces();
        }
        catch (NetworkInformationException)
        {
            // When the adapter list cannot be read at all, the snapshot is empty, and Compose then
            // reports that DNS cannot be changed.
            return result;
        }

        foreach (NetworkInterface nic in nics)
        {
            try
            {
                IPInterfaceProperties props = nic.GetIPProperties();
                // Only IPv4 gateways are kept. SelectActive later requires one of them to be
                // something other than 0.0.0.0.
                IReadOnlyList<IPAddress> gateways = [.. props.GatewayAddresses
                    .Select(static g => g.Address)
                    .Where(static a => a.AddressFamily == AddressFamily.InterNetwork)];

                // This value holds only the statically configured servers. When it is missing or
                // empty the list becomes empty, which marks the adapter as automatic.
                string? list = _registry.GetString(
                    RegistryRoot.LocalMachine,
                    $@"{WindowsDnsRules.InterfacesKey}\{nic.Id}",
                    "NameServer");

                result.Add(new WindowsAdapter(
                    nic.Name,
                    nic.Id,
                    nic.Description,
                    nic.NetworkInterfaceType.ToString(),
                    nic.OperationalStatus == OperationalStatus.Up,
                    gateways,
                    [.. props.DnsAddresses],
                    WindowsDnsRules.ParseNameServer(list)));
            }
            catch (Exception ex) when (ex is NetworkInformationException or PlatformNotSupportedException)
            {
                // This adapter disappeared or rejects managed queries; the others still answer.
            }
        }

        return result;
    }

    /// <inheritdoc />
    public async Task<DnsChangeResult> ApplyAsync(
        IReadOnlyList<DnsConnectionSetting> settings,
        CancellationToken ct)
    {
        // An empty request returns before elevation is checked, so no UAC prompt appears for
        // nothing.
        if (settings.Count == 0)
        {
            return DnsChangeResult.Ok();
        }

        if (_services.Privileged.IsAlreadyElevated)
        {
            // The process itself is elevated: netsh runs directly, without a prompt.
            var errors = new List<string>();
            foreach (DnsConnectionSetting setting in settings)
            {
                foreach (IReadOnlyList<string> command in WindowsDnsRules.NetshCommands(setting))
                {
                    CommandResult result = await _services.Commands
                        .RunAsync("netsh.exe", command, ct, CommandTimeout)
                        .ConfigureAwait(false);

                    if (!result.Success)
                    {
                        errors.Add($"{setting.Name}: {result.ErrorSummary}");
                        // After one failed command the rest of this adapter's commands are
                        // skipped, since they would only add to a list that was never set. The
                        // remaining adapters are still tried.
                        break;
                    }
                }
            }

            // A failure in the direct path keeps one message per failed adapter. The elevated path
            // below can report only a single exit code.
            return errors.Count == 0
                ? DnsChangeResult.Ok()
                : new DnsChangeResult(false, errors);
        }

        // Non-elevated: the runner asks for elevation (UAC).
        CommandResult run = await _services.Privileged.RunAsync(
            "cmd.exe", WindowsDnsRules.CmdScript(settings), ct, CommandTimeout).ConfigureAwait(false);

        // The check has to come before the Success test, so that a declined prompt is reported as
        // a cancellation and not as a netsh failure with code 1223.
        if (run.ExitCode == WindowsPrivilegedRunner.ErrorCancelled) // ERROR_CANCELLED: the user declined elevation.
        {
            return DnsChangeResult.Fail([L.T("Yetki yükseltme iptal edildi.")]);
        }

        return run.Success
            ? DnsChangeResult.Ok()
            : DnsChangeResult.Fail([L.T($"netsh {run.ExitCode} koduyla bitti.")]);
    }
}

/// <summary>One network interface as the application sees it.</summary>
public sealed record WindowsAdapter(
    string Name,
    string Id,
    string Description,
    string Type,
    bool IsUp,
    IReadOnlyList<IPAddress> Gateways,
    IReadOnlyList<IPAddress> DnsServers,
    IReadOnlyList<string> StaticDns);

/// <summary>
/// Interface selection and netsh argument building, pure and testable.
/// </summary>
public static class WindowsDnsRules
{
    /// <summary>Where Windows keeps the per-interface static DNS list.</summary>
    public const string InterfacesKey = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces";

    /// <summary>Name and description substrings of virtual adapters (tun/tap and friends).</summary>
    private static readonly string[] VirtualMarkers =
    [
        "Hyper-V", "vEthernet", "VirtualBox", "VMware", "TAP-", "TAP Windows", "WireGuard",
        "Wintun", "Tailscale", "ZeroTier", "Npcap", "Loopback", "Wi-Fi Direct Virtual",
        "WAN Miniport", "Teredo", "ISATAP", "6to4", "Docker", "WSL", "OpenVPN",
        "Cisco AnyConnect", "Fortinet", "NordLynx", "Bluetooth"
    ];

    /// <summary>Whether an adapter looks like VPN/tunnel virtual hardware.</summary>
    public static bool IsVirtual(WindowsAdapter a) =>
        VirtualMarkers.Any(m =>
            a.Name.Contains(m, StringComparison.OrdinalIgnoreCase) ||
            a.Description.Contains(m, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Keeps the adapters a user can actually be on: up, not loopback, not a tunnel,
    /// and holding an IPv4 default gateway.
    /// </summary>
    /// <remarks>
    /// The gateway requirement removes a broad ring of virtual adapters (Hyper-V,
    /// VMware, virtualization bridges) that present as physical Ethernet yet never
    /// carry a gateway.
    /// </remarks>
    public static IReadOnlyList<WindowsAdapter> SelectActive(IEnumerable<WindowsAdapter> adapters) =>
        [.. adapters.Where(a =>
            a.IsUp &&
            a.Type is not "Loopback" and not "Tunnel" &&
            a.Gateways.Any(g => g.AddressFamily == AddressFamily.InterNetwork && !g.Equals(IPAddress.Any)) &&
            !IsVirtual(a))];

    /// <summary>Splits a <c>NameServer</c> registry value (comma/space separated) into addresses.</summary>
    public static IReadOnlyList<string> ParseNameServer(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return [];
        }

        // Separators are comma, space and semicolon. Tokens that DnsProviders.ParseServer rejects
        // are dropped silently, so a malformed entry shrinks the list and raises no error.
        return [.. value
            .Split([',', ' ', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(v => DnsProviders.ParseServer(v) is not null)];
    }

    /// <summary>
    /// Composes a <see cref="DnsSystemState"/> from the adapter snapshot.
    /// </summary>
    /// <remarks>
    /// Local resolvers (DNSCrypt and friends) are kept apart from the current
    /// servers: a machine that only points at 127.0.0.1 is not a user
    /// "on the default DNS".
    /// </remarks>
    public static DnsSystemState Compose(IReadOnlyList<WindowsAdapter> all)
    {
        IReadOnlyList<WindowsAdapter> active = SelectActive(all);

        var servers = new List<DnsCurrentServer>();
        var local = new List<IPAddress>();
        foreach (WindowsAdapter a in active)
        {
            foreach (IPAddress ip in a.DnsServers)
            {
                if (DnsProviders.IsLocal(ip))
                {
                    if (!local.Contains(ip))
                    {
                        local.Add(ip);
                    }
                }
                else if (!(ip.AddressFamily == AddressFamily.InterNetworkV6 && ip.IsIPv6SiteLocal) &&
                         !servers.Any(s => s.Address.Equals(ip)))
                {
                    servers.Add(new DnsCurrentServer(ip, a.Name));
                }
            }
        }

        var warnings = new List<string>();
        // A single IPv6 server anywhere in the list is enough to raise the warning once.
        if (servers.Any(s => s.Address.AddressFamily == AddressFamily.InterNetworkV6))
        {
            warnings.Add(L.T("IPv6 DNS sunucuları ölçülmedi (test yalnızca IPv4)."));
        }

        List<DnsConnectionSetting> connections =
        [
            .. active.Select(a => new DnsConnectionSetting
            {
                Id = a.Id,
                Name = a.Name,
                Device = a.Name,
                Servers = [.. a.StaticDns],
                IgnoreAutoDns = a.StaticDns.Count > 0
            })
        ];

        return new DnsSystemState
        {
            Servers = servers,
            LocalResolvers = local,
            Connections = connections,
            CanChange = connections.Count > 0,
            CannotChangeReason = connections.Count > 0
                ? null
                : L.T("Varsayılan ağ geçidi olan, açık ve sanal olmayan bir ağ bağdaştırıcısı bulunamadı; DNS değiştirilemez."),
            Mechanism = "netsh",
            Warnings = warnings
        };
    }

    /// <summary>
    /// netsh arguments that point one interface at <paramref name="setting"/>'s servers,
    /// or back at DHCP when the list is empty.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<string>> NetshCommands(DnsConnectionSetting setting)
    {
        // The interface is addressed by its display name and not by its Id. A name containing
        // spaces relies on the runner to quote this argument.
        string adapter = $"name={setting.Name}";

        // An empty server list means a return to automatic DNS and not an empty static list, so a
        // single command is enough.
        if (setting.Servers.Count == 0)
        {
            return [["interface", "ipv4", "set", "dnsservers", adapter, "source=dhcp"]];
        }

        List<IReadOnlyList<string>> commands =
        [
            ["interface", "ipv4", "set", "dnsservers", adapter,
                "static", setting.Servers[0], "primary", "validate=no"]
        ];

        // The first server was already placed by the "set ... static" command, which replaces the
        // old list. Every later server is appended with a 1-based index, so three servers give
        // index=2 and index=3.
        for (int i = 1; i < setting.Servers.Count; i++)
        {
            commands.Add([
                "interface", "ipv4", "add", "dnsservers", adapter,
                setting.Servers[i], $"index={i + 1}", "validate=no"
            ]);
        }

        return commands;
    }

    /// <summary>
    /// One <c>cmd /c</c> line chaining every netsh call with <c>&amp;</c>.
    /// </summary>
    public static IReadOnlyList<string> CmdScript(IEnumerable<DnsConnectionSetting> settings)
    {
        var args = new List<string> { "/c" };
        foreach (IReadOnlyList<string> command in settings.SelectMany(NetshCommands))
        {
            // Every command after the first is joined with a bare "&", so cmd runs the next netsh
            // call even when the previous one failed, and only the exit code of the last call
            // comes back.
            if (args.Count > 1)
            {
                args.Add("&");
            }

            args.Add("netsh");
            args.AddRange(command);
        }

        return args;
    }
}
