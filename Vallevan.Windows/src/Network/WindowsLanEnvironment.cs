/*
 * Builds a LanSnapshot of the Windows machine's network from three sources: netsh output for the
 * Wi-Fi link, a PowerShell query that lists listening TCP and UDP endpoints with their owning
 * process names, and the .NET NetworkInterface list. Both external commands are started first.
 * They are awaited only after the in-process adapter scan and route lookup, so all three overlap.
 * The adapter chosen with the route to a probe address supplies the gateway and LAN addresses. A
 * listener query that reports failure yields a ListenersUnreadable message instead of a list.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using Vallevan.Core.Localization;
using Vallevan.Core.Network;
using Vallevan.Core.Platform;
using Vallevan.Windows.Interop;
using Vallevan.Windows.Platform;

namespace Vallevan.Windows.Network;

/// <summary>Reads the local network state on Windows.</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsLanEnvironment : ILanEnvironment
{
    /// <summary>
    /// Launches netsh directly and the listener script through PowerShellRunner.
    /// </summary>
    private readonly CommandRunner _commands;

    public WindowsLanEnvironment(CommandRunner commands) => _commands = commands;

    /// <summary>
    /// Destination given to the route lookup to learn which interface internet-bound IPv4 traffic
    /// would leave through.
    /// </summary>
    private static readonly IPAddress InternetProbe = IPAddress.Parse("1.1.1.1");

    /// <inheritdoc />
    public async Task<LanSnapshot> ReadAsync(CancellationToken ct)
    {
        List<string> notes = [];

        // Wait for both views when we have both — serialized, they would
        // cost their combined time instead of the max of them.
        Task<CommandResult> netshTask = _commands.RunAsync(
            "cmd.exe", ["/c", "chcp 65001 >nul & netsh wlan show interfaces"],
            ct, timeout: TimeSpan.FromSeconds(20));
        // The script maps process ids to names first, so each TCP listener and UDP endpoint
        // carries its owner's name. The @() wrapper makes ConvertTo-Json emit an array even for
        // zero or one entry.
        Task<CommandResult> listenerTask = PowerShellRunner.RunAsync(_commands,
            """
            $n=@{}; Get-Process -ErrorAction SilentlyContinue | ForEach-Object { $n[[int]$_.Id]=$_.ProcessName }; $r=[System.Collections.Generic.List[object]]::new(); Get-NetTCPConnection -State Listen -ErrorAction SilentlyContinue | ForEach-Object { $r.Add([pscustomobject]@{Protocol='tcp';LocalAddress=$_.LocalAddress;LocalPort=$_.LocalPort;OwningProcess=$_.OwningProcess;ProcessName=$n[[int]$_.OwningProcess]}) }; Get-NetUDPEndpoint -ErrorAction SilentlyContinue | ForEach-Object { $r.Add([pscustomobject]@{Protocol='udp';LocalAddress=$_.LocalAddress;LocalPort=$_.LocalPort;OwningProcess=$_.OwningProcess;ProcessName=$n[[int]$_.OwningProcess]}) }; ConvertTo-Json -InputObject @($r) -Compress
            """,
            ct, timeout: TimeSpan.FromSeconds(30));

        // Synchronous and cheap — no external process, so nothing to
        // overlap.
        List<WindowsLanAdapter> adapters = Adapters();
        // May be null. The same value feeds both adapter selection and VPN detection.
        int? bestIndex = IpHelper.BestInterfaceIndex(InternetProbe);

        WindowsLanAdapter? selected = WindowsLanParsers.SelectLanAdapter(adapters, bestIndex);
        // The gateway is the selected adapter's first IPv4 gateway other than 0.0.0.0. It is
        // paired with the adapter name and its first IPv4 address, which may be null.
        LanGateway? gateway = selected is null
            ? null
            : new LanGateway(
                selected.Gateways.First(g =>
                    g.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
                    !g.Equals(IPAddress.Any)),
                selected.Name,
                selected.Addresses.FirstOrDefault(a =>
                    a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork));

        CommandResult netsh = await netshTask.ConfigureAwait(false);
        // Both streams go to the parser, so text written to stderr is read as well as stdout.
        NetshWifi wifi = WindowsLanParsers.ParseNetshInterfaces(netsh.StdOut + "\n" + netsh.StdErr);
        // Starts as the parser's own verdict. It is replaced below only when the parser found
        // neither a link nor a reason.
        string? wifiUnreadable = wifi.Unreadable;

        // A Wi-Fi adapter is up but netsh failed and named no link.
        // Saying so beats "No Wi-Fi link detected".
        if (wifi.Link is null && wifiUnreadable is null &&
            adapters.Any(a => a.IsUp && a.Type == "Wireless80211") && !netsh.Success)
            wifiUnreadable = L.T($"Wi-Fi bağdaştırıcısı açık ama netsh güvenlik türünü bildirmedi ({netsh.ErrorSummary}).");

        // Awaited last; this command has been running since the top of the method.
        CommandResult listeners = await listenerTask.ConfigureAwait(false);
        IReadOnlyList<ListeningService>? services =
            listeners.Success ? WindowsLanParsers.ParseListeners(listeners.StdOut) : null;

        // Listeners and LanAddresses fall back to empty lists, so a failed listener read is told
        // apart from having no listeners only through ListenersUnreadable.
        return new LanSnapshot
        {
            Wifi = wifi.Link,
            WifiUnreadable = wifiUnreadable,
            Vpn = WindowsLanParsers.Vpn(adapters, bestIndex),
            Gateway = gateway,
            LanAddresses = selected?.Addresses ?? [],
            Listeners = services ?? [],
            ListenersUnreadable = services is not null
                ? null
                : L.T($"Dinleyen yuvalar okunamadı ({listeners.ErrorSummary})."),
            Notes = notes
        };
    }

    /// <summary>
    /// The machine's network interfaces — every one, so that asking which
    /// of several adapters would win for a destination is possible.
    /// </summary>
    private static List<WindowsLanAdapter> Adapters()
    {
        List<WindowsLanAdapter> result = [];
        NetworkInterface[] all;
        // If enumeration fails, the method returns an empty list instead of throwing.
        try { all = NetworkInterface.GetAllNetworkInterfaces(); }
        catch (NetworkInformationException) { return result; }

        foreach (NetworkInterface ni in all)
        {
            // An interface that throws one of the two caught exceptions is left out, and the loop
            // continues with the next one.
            try
            {
                IPInterfaceProperties props = ni.GetIPProperties();
                // Stays null when there are no IPv4 properties or reading them throws; the adapter
                // is still added.
                int? v4Index = null;
                try { v4Index = props.GetIPv4Properties()?.Index; } catch (NetworkInformationException) { }

                // Gateways are filtered to IPv4, while unicast addresses keep both address
                // families.
                result.Add(new WindowsLanAdapter(
                    ni.Name,
                    ni.Description,
                    ni.NetworkInterfaceType.ToString(),
                    ni.OperationalStatus == OperationalStatus.Up,
                    v4Index,
                    [.. props.GatewayAddresses.Select(g => g.Address).Where(a =>
                        a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)],
                    [.. props.UnicastAddresses.Select(u => u.Address)]));
            }
            catch (Exception ex) when (ex is NetworkInformationException or PlatformNotSupportedException) { }
        }
        return result;
    }
}
