/*
 * Reads a LAN snapshot asynchronously and can be cancelled.
 */
using System.Net.NetworkInformation;

namespace Vallevan.Core.Network;

public interface ILanEnvironment
{
    Task<LanSnapshot> ReadAsync(CancellationToken ct);
}
