/*
 * Init-only probe settings with defaults: two-second timeout, ports 80 and 443,
 * SsdpDiscovery.MulticastEndPoint as SSDP target, 50 port mappings, loopback off.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net;

namespace Vallevan.Core.Network;

public sealed record LanProbeOptions
{
    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(2);
    public int HttpPort { get; init; } = 80;
    public int HttpsPort { get; init; } = 443;
    public IPEndPoint SsdpTarget { get; init; } = SsdpDiscovery.MulticastEndPoint;
    public int MaxPortMappings { get; init; } = 50;
    public bool AllowLoopback { get; init; }
}
