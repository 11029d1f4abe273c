/*
 * Records for one adapter's identity, state and addresses, and for a netsh Wi-Fi result: a link or
 * an unreadable message.
 */
using System.Net;
using Vallevan.Core.Network;

namespace Vallevan.Windows.Network;

public sealed record WindowsLanAdapter(
    string Name, string Description, string Type, bool IsUp, int? IPv4Index,
    IReadOnlyList<IPAddress> Gateways, IReadOnlyList<IPAddress> Addresses);

public sealed record NetshWifi(
    WifiLink? Link, string? Unreadable);
