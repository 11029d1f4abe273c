/*
 * Outcomes of one DNS probe, the response codes it handles, and an async query taking server, name
 * and timeout.
 */
using System.Net;
using System.Net.Sockets;

namespace Vallevan.Core.Network;

public enum DnsProbeStatus
{
    Ok,
    NxDomain,
    ServFail,
    Refused,
    OtherError,
    Timeout,
    NetworkError,
    Malformed,
}

/// <summary>The response codes this feature reasons about.</summary>
public enum DnsRcode
{
    /// <summary>
    /// Values match the standard DNS RCODE numbers, so a raw header code casts directly.
    /// </summary>
    NoError = 0,
    FormErr = 1,
    ServFail = 2,
    NxDomain = 3,
    NotImp = 4,
    Refused = 5,
}

public interface IDnsProber
{
    Task<DnsProbeResult> QueryAsync(IPEndPoint server, string name, TimeSpan timeout, CancellationToken ct);
}
