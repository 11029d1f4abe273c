namespace Vallevan.Core.Network;

/// <summary>How one resolver did, pooled over every name of every round.</summary>
public sealed record DnsResolverStats(
    DnsTarget Target,
    int Sent,
    int Answered,
    int Failed,
    int Truncated,
    double? MedianMs,
    double? P90Ms,
    bool GaveUp = false,
    int? Rank = null)
{
    /// <summary>The fraction of queries that never got a usable answer.</summary>
    public double FailureRate => Sent is 0 ? 1 : (double)Failed / Sent;

    /// <summary>How the resolver compares with the others; lower is better.</summary>
    /// <remarks>The median latency (or the full timeout when nothing answered), plus the failure rate weighted by the timeout.</remarks>
    public double Score(TimeSpan timeout) => (MedianMs ?? timeout.TotalMilliseconds) + FailureRate * timeout.TotalMilliseconds;

    /// <summary>
    /// Sent is the planned count, not results.Count, so queries skipped after giving up still count
    /// as failures: 36 planned, 20 answered gives 16 failed.
    /// </summary>
    public static DnsResolverStats From(DnsTarget target, IReadOnlyList<DnsProbeResult> results, int planned, bool gaveUp)
    {
        // Only answered probes carry a latency; the median and 90th percentile are taken over
        // these alone, so an empty list yields nulls.
        var latencies = results.Where(r => r.Answered).Select(r => r.Elapsed.TotalMilliseconds).ToList();
        var answered = latencies.Count;
        return new DnsResolverStats(
            target, planned, answered, planned - answered, results.Count(r => r.Truncated),
            DnsStatistics.Median(latencies), DnsStatistics.Percentile(latencies, 90), gaveUp);
    }
}

/// <summary>What a benchmark hands to the UI: every resolver's numbers and a recommendation.</summary>
public sealed record DnsBenchmarkReport(
    IReadOnlyList<DnsResolverStats> Results,
    DnsRecommendation Recommendation,
    TimeSpan Duration,
    TimeSpan Timeout)
{
    /// <summary>Marks the system's current servers among the results and recomputes the recommendation.</summary>
    public DnsBenchmarkReport WithCurrent(DnsSystemState state)
    {
        // Compared as text against AddressText, so both sides must format an address the same way
        // for a match.
        var current = state.Servers.Select(s => s.Address.ToString()).ToHashSet();
        // The first IPv4 server in system order becomes the primary; with no IPv4 server this is
        // null and no result is marked primary.
        var ipv4 = state.Servers.Select(s => s.Address).FirstOrDefault(a => a.AddressFamily is System.Net.Sockets.AddressFamily.InterNetwork)?.ToString();
        var results = Results.Select(r => r with
        {
            Target = r.Target with
            {
                IsCurrent = r.Target is { IsLocalCache: false } && current.Contains(r.Target.AddressText),
                IsPrimary = r.Target is { IsLocalCache: false } && r.Target.AddressText == ipv4,
            },
        }).ToList();

        // The recommendation is recomputed because the current flags just changed and it is built
        // from these results.
        return this with { Results = results, Recommendation = DnsRecommendation.Compute(results, Timeout) };
    }
}
