/*
 * Pairs a DNS server address with the name of its interface.
 */
using System.Net;

namespace Vallevan.Core.Network;

public sealed record DnsCurrentServer(IPAddress Address, string Interface);
