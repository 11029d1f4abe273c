using System.Net;

namespace Vallevan.Core.PhoneLink;

/// <summary>One network interface as the phone link sees it: its state and IPv4 addresses.</summary>
public sealed record LanInterface(string Name, bool IsUp, bool IsLoopback, IReadOnlyList<IPAddress> IPv4Addresses);
