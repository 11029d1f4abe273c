/*
 * Runs every target resolver through repeated rounds of DNS queries via the injected prober, with
 * a semaphore capping how many resolvers are probed at once, then ranks the results and attaches a
 * recommendation. Each resolver's task collects its probe results, reports progress after every
 * round and when it finishes, and stores its summary in its own slot of a shared array. The query
 * and resolver counters are shared across concurrent tasks, so they are updated with Interlocked
 * and read with Volatile. Cancellation is checked before every query and while waiting for a slot.
 */
using Vallevan.Core.Localization;

namespace Vallevan.Core.Network;

/// <summary>
/// Çözümleyicileri turlar hâlinde yoklar: her turda sabit alan adları ve rastgele
/// üretilmiş adlar sorulur. En çok <see cref="DnsBenchmarkOptions.MaxParallelResolvers"/>
/// çözümleyici aynı anda yoklanır. İlk <see cref="DnsBenchmarkOptions.GiveUpAfterTimeouts"/>
/// sorgusunun tamamı zaman aşımına giden çözümleyici bırakılır.
/// </summary>
public sealed class DnsBenchmark
{
    private readonly IDnsProber _prober;
    private readonly DnsBenchmarkOptions _options;

    public DnsBenchmark(IDnsProber prober, DnsBenchmarkOptions? options = null)
    {
        _prober = prober;
        // A null options argument falls back to a default-constructed options object.
        _options = options ?? new DnsBenchmarkOptions();
    }

    public DnsBenchmarkOptions Options => _options;

    public async Task<DnsBenchmarkReport> RunAsync(
        IReadOnlyList<DnsTarget> targets, IProgress<DnsBenchmarkProgress>? progress, CancellationToken ct)
    {
        var started = DateTime.UtcNow;
        var perResolver = _options.QueriesPerResolver;
        var total = perResolver * targets.Count;
        var done = 0;
        var resolversDone = 0;

        void Report(string current) => progress?.Report(new DnsBenchmarkProgress(
            Volatile.Read(ref done), total, Volatile.Read(ref resolversDone), targets.Count, current));

        // Indexed by target position, so the report keeps the input order however tasks finish,
        // and each task writes only its own slot.
        var stats = new DnsResolverStats[targets.Count];

        // Aynı anda yoklanan çözümleyici sayısını sınırlar.
        using var gate = new SemaphoreSlim(Math.Max(1, _options.MaxParallelResolvers));

        async Task ProbeResolverAsync(DnsTarget target, int index)
        {
            // Waiting happens before the try block, so a cancellation during the wait throws
            // without calling Release for a slot that was never taken.
            await gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                var probes = new List<DnsProbeResult>(perResolver);
                var givenUp = false;
                // The break below leaves only the inner loop; the givenUp check here stops the
                // remaining rounds.
                for (var round = 0; round < _options.Rounds && !givenUp; round++)
                {
                    foreach (var name in RoundNames())
                    {
                        ct.ThrowIfCancellationRequested();
                        probes.Add(await _prober
                            .QueryAsync(target.EndPoint, name, _options.Timeout, ct)
                            .ConfigureAwait(false));
                        Interlocked.Increment(ref done);

                        // The test fires only at the moment the count equals GiveUpAfterTimeouts.
                        // With 3, it stops after the third query if all three timed out; later
                        // timeouts never trigger it, and a value of 0 never matches.
                        if (probes.Count == _options.GiveUpAfterTimeouts && probes.All(x => x.Status == DnsProbeStatus.Timeout))
                        {
                            givenUp = true;
                            break;
                        }
                    }

                    // Runs even on the round that gave up, because the break exits only the name
                    // loop.
                    Report(L.T($"{target.Name} · {target.AddressText} · {round + 1}. tur"));
                }

                // Bırakılan çözümleyicinin yapılmayan sorguları ilerlemede tamamlanmış sayılır.
                if (givenUp)
                {
                    Interlocked.Add(ref done, perResolver - probes.Count);
                }

                stats[index] = DnsResolverStats.From(target, probes, perResolver, givenUp);
                Interlocked.Increment(ref resolversDone);
                Report(L.T($"{target.Name} · {target.AddressText} bitti"));
            }
            finally
            {
                gate.Release();
            }
        }

        // ToList starts one task per target immediately; the semaphore, not this call, limits how
        // many actually probe at once.
        await Task.WhenAll(targets.Select(ProbeResolverAsync).ToList()).ConfigureAwait(false);

        var ranked = DnsRanking.Rank(stats, _options.Timeout);
        return new DnsBenchmarkReport(
            ranked,
            DnsRecommendation.Compute(ranked, _options.Timeout),
            DateTime.UtcNow - started,
            _options.Timeout);
    }

    private IEnumerable<string> RoundNames()
    {
        foreach (var name in _options.Domains)
        {
            yield return name;
        }

        for (var i = 0; i < _options.RandomNamesPerRound; i++)
        {
            // RoundNames is an iterator, so RandomLabel is called again each time a round
            // enumerates it.
            yield return _options.RandomLabel() + "." + _options.RandomParent;
        }
    }
}
