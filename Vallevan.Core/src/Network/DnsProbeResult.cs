namespace Vallevan.Core.Network;

/// <summary>One query to one resolver: how it ended, how long it took, and how many answers it carried.</summary>
public sealed record DnsProbeResult(DnsProbeStatus Status, TimeSpan Elapsed, bool Truncated, int AnswerCount)
{
    /// <summary>
    /// The resolver gave a usable answer. NXDOMAIN counts: the made-up names of each round are meant
    /// to get it.
    /// </summary>
    public bool Answered => Status is DnsProbeStatus.Ok or DnsProbeStatus.NxDomain;
}
