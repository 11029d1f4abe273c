namespace Vallevan.Core.Network;

public static class DnsRanking
{
    /// <summary>
    /// Yerel önbellekler sıralamaya girmez, listenin sonuna sırasız eklenir: bu
    /// bilgisayara ait oldukları için internetteki çözümleyicilerle aynı türden değiller.
    /// </summary>
    public static IReadOnlyList<DnsResolverStats> Rank(
        IEnumerable<DnsResolverStats> stats, TimeSpan timeout)
    {
        var all = stats.ToList();

        // Servers with no answers go last whatever their score. Ties on score are broken by P90,
        // and a missing P90 counts as worst.
        var ranked = all
            .Where(s => !s.Target.IsLocalCache)
            .OrderBy(s => s.Answered == 0 ? 1 : 0)
            .ThenBy(s => s.Score(timeout))
            .ThenBy(s => s.P90Ms ?? double.MaxValue)
            .Select((s, i) => s with { Rank = i + 1 });

        var local = all
            .Where(s => s.Target.IsLocalCache)
            .Select(s => s with { Rank = null });

        // Ranks run 1..n over non-local servers only, and local caches follow with a null rank.
        return [.. ranked, .. local];
    }
}
