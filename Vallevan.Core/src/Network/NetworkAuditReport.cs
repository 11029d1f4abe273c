using System.Diagnostics.CodeAnalysis;

namespace Vallevan.Core.Network;

/// <summary>
/// One pass of the LAN-level investigation: what the gateway is, whether its own web page can
/// be reached, and which UPnP gateways answered and what port mappings they hold.
/// </summary>
public sealed record NetworkAuditReport
{
    /// <summary>The adapter and the gateway the device is behind.</summary>
    public required LanSnapshot Lan { get; init; }

    /// <summary>Whether the gateway we found belongs to the local network. A machine on a VPN or
    /// a hotspot can have a default gateway that no browser here will ever reach.</summary>
    public bool GatewayIsLan { get; init; }

    /// <summary>What answered at the gateway's own address, if anything.</summary>
    public RouterWebStatus? Router { get; init; }

    /// <summary>Whether SSDP discovery (M-SEARCH) was run for this report.</summary>
    public bool UpnpSearched { get; init; }

    /// <summary>Why SSDP discovery did not complete, if it did not.</summary>
    public string? UpnpSearchError { get; init; }

    /// <summary>Every UPnP gateway that answered during discovery. Empty when none answered.</summary>
    public IReadOnlyList<SsdpResponse> Igds { get; init; } = Array.Empty<SsdpResponse>();

    /// <summary>The gateway whose description was actually read.</summary>
    public UpnpGateway? UpnpDevice { get; init; }

    /// <summary>Why the gateway's description could not be read, if it could not.</summary>
    public string? UpnpDescriptionError { get; init; }

    /// <summary>The port mappings the IGD reported, or null when there are none to show.</summary>
    public PortMappingList? Mappings { get; init; }

    /// <summary>Where the router's own setting page ought to live, or null when the report could
    /// not tell.</summary>
    public Uri? AdminPage
    {
        // The address is worked out again on each read from Lan, GatewayIsLan and Router, so it
        // always follows the report's current values.
        get
        {
            var gateway = Lan.Gateway;
            // The page is only offered when the gateway is on this network and something was
            // probed there. A gateway reached through a VPN or hotspot yields null, as does a
            // report with no probe result.
            if (gateway is null || !GatewayIsLan || Router is null) return null;

            // HostText formats the address for use as a URL host, which matters for IPv6 gateways
            // that need brackets.
            var address = LanAddresses.HostText(gateway.Address);

            // HTTPS wins whenever it answered OR redirected to: a redirect means the server is
            // in earnest and any browser will go there.
            if (Router.HttpsAnswered || Router.RedirectsToHttps)
                return new Uri($"https://{address}/");
            // Plain HTTP and nothing else is on offer: hand over that page rather than pasting
            // an https:// URL nothing is listening on.
            if (Router.HttpAnswered)
                return new Uri($"http://{address}/");
            // Neither scheme answered, so null tells the UI there is no page to offer rather than
            // a guessed address.
            return null;
        }
    }
}

/// <summary>The one link the <see cref="NetworkAuditReport"/> offers, carrying its literal
/// scheme so the UI pastes exactly what it was given.</summary>
public sealed record RouterAdminLink(Uri Uri);
