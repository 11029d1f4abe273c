using System.Net;

namespace Vallevan.Core.Network;

/// <summary>
/// Which wireless network this machine is connected to, and with what security.
/// </summary>
/// <param name="Ssid">The network name.</param>
/// <param name="Security">The security Windows reported.</param>
/// <param name="Reported">The authentication and cipher exactly as Windows names them.</param>
/// <param name="TkipOnly"><c>true</c> when the link offers TKIP and nothing stronger.</param>
/// <param name="AlsoAcceptsWpa1"><c>true</c> when a WPA2 link is also willing to fall back to WPA.</param>
public sealed record WifiLink(
    string Ssid,
    WifiSecurity Security,
    string Reported,
    bool TkipOnly = false,    // Whether the link offers TKIP and nothing stronger.
    bool AlsoAcceptsWpa1 = false);  // Whether a WPA2 link would settle for WPA.

/// <summary>
/// Whether something is routing this machine's traffic.
/// </summary>
/// <param name="InterfaceUp"><c>true</c> when an enabled virtual interface is operationally up.</param>
/// <param name="CarriesInternet"><c>true</c> when the address family that tunnel actually carries has a default route through it; <c>false</c> when a tunnel is up but routes nothing; <c>null</c> when that could not be read rather than known to be absent.</param>
/// <param name="Name">The interface description, vendor named.</param>
public sealed record VpnStatus(bool InterfaceUp, bool? CarriesInternet, string? Name)
{
    /// <summary>No tunnel found at all.</summary>
    public static readonly VpnStatus None = new(false, false, null);

    /// <summary>Whether a tunnel is up and not known to route nothing.</summary>
    public bool Protects { get => InterfaceUp && CarriesInternet is not false; }
}

/// <summary>
/// The way out of the local network.
/// </summary>
/// <param name="Address">The gateway's address.</param>
/// <param name="InterfaceName">The interface the machine reaches it through.</param>
/// <param name="LocalAddress">The machine's own address on that network.</param>
public sealed record LanGateway(IPAddress Address, string InterfaceName, IPAddress LocalAddress);

/// <summary>
/// A service this machine accepts connections on, wherever it will hear them from.
/// </summary>
/// <param name="Protocol">TCP or UDP.</param>
/// <param name="Address">The local address it is bound to - unspecified means any.</param>
/// <param name="Port">The local port.</param>
/// <param name="ProcessName">The process that owns it, when that could be read.</param>
/// <param name="ProcessId">The owning process.</param>
/// <param name="Owner">The service name, when that is richer than the process name.</param>
public sealed record ListeningService(
    string Protocol,
    IPAddress Address,
    int Port,
    string? ProcessName = null,
    int? ProcessId = null,
    string? Owner = null);

/// <summary>
/// Everything read about the current security posture: the wireless link, the
/// way out of the network, and what is listening on it.
/// </summary>
public sealed record LanSnapshot
{
    /// <summary>The wireless network this machine is on, or <c>null</c> when it is not on one.</summary>
    public WifiLink? Wifi
    {
        // Null here means no wireless link was found; if reading the link failed, WifiUnreadable
        // carries the reason, so check that before treating null as "not on Wi-Fi".
        get => field;
        init;
    }

    /// <summary>Why the wireless network could not be read, when it could not.</summary>
    public string? WifiUnreadable
    {
        get => field;
        init;
    }

    /// <summary>Whether a tunnel is routing this machine's traffic.</summary>
    public VpnStatus Vpn
    {
        // Defaults to VpnStatus.None, which has InterfaceUp false, so a snapshot that never set
        // this reports no protection rather than null.
        get => field;
        init;
    } = VpnStatus.None;

    /// <summary>The gateway this machine reaches the network through, or <c>null</c> when it is offline.</summary>
    public LanGateway? Gateway
    {
        // Null is read as offline, so a snapshot built without a gateway will look disconnected
        // even when addresses are present.
        get => field;
        init;
    }

    /// <summary>This machine's own addresses.</summary>
    public IReadOnlyList<IPAddress> LanAddresses
    {
        // Defaults to an empty list rather than null, so callers can enumerate without a null
        // check; empty does not by itself mean the machine has no addresses.
        get => field;
        init;
    } = [];

    /// <summary>The services this machine accepts connections on.</summary>
    public IReadOnlyList<ListeningService> Listeners
    {
        // Empty is ambiguous: it may mean nothing is listening or that the sockets could not be
        // read. ListenersUnreadable tells the two apart.
        get => field;
        init;
    } = [];

    /// <summary>Why the listening sockets could not be read.</summary>
    public string? ListenersUnreadable
    {
        get => field;
        init;
    }

    /// <summary>Notes on what could not be read.</summary>
    public IReadOnlyList<string> Notes
    {
        // Collects notes beyond the two dedicated unreadable fields; it defaults to empty, never
        // null.
        get => field;
        init;
    } = [];
}
