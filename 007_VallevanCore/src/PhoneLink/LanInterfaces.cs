using System.Net.Sockets;

namespace Vallevan.Core.PhoneLink;

/// <summary>
/// Picks the network interfaces a phone-to-PC link could actually travel over.
/// </summary>
public static class LanInterfaces
{
}
