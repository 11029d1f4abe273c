/*
 * Produces fake performance readings: each SampleAsync call waits briefly, moves each stored
 * metric one random-walk step, and packs the results, together with fixed memory and swap totals,
 * into a PerformanceSample.
 */
using Vallevan.Core.Platform;

namespace Vallevan.App.Design;

/// <summary>
/// Plausible samples for the design harness, with a random walk so the numbers
/// visibly move between readings.
/// </summary>
internal sealed class DesignPerformanceSampler : IPerformanceSampler
{
    private const long GB = 1024L * 1024 * 1024;

    /// <summary>
    /// The fixed seed makes every new sampler walk the same sequence of numbers.
    /// </summary>
    private readonly Random _random = new(7);
    private double _cpu = 18, _memGb = 11.4, _rxMb = 1.2, _txMb = 0.3, _temp = 52;

    public async Task<PerformanceSample> SampleAsync(CancellationToken ct)
    {
        await Task.Delay(40, ct).ConfigureAwait(false);
        _cpu = Drift(_cpu, 22, 6, 3, 92);
        _memGb = Drift(_memGb, 11.5, 0.35, 6, 28);
        _rxMb = Math.Max(0, Drift(_rxMb, 1.5, 0.8, 0, 40));
        _txMb = Math.Max(0, Drift(_txMb, 0.4, 0.25, 0, 12));
        _temp = Drift(_temp, 53, 1.2, 38, 84);

        var rx = (long)(_rxMb * 1024 * 1024);
        var tx = (long)(_txMb * 1024 * 1024);
        return new PerformanceSample(
            DateTimeOffset.Now,
            Math.Round(_cpu, 1),
            (long)(_memGb * GB), 32 * GB, (long)(0.6 * GB), 8 * GB,
            Math.Round(_temp, 1),
            rx, tx, (long)(_random.NextDouble() * 30 * 1024 * 1024),
            (long)(_random.NextDouble() * 8 * 1024 * 1024));
    }

    /// <summary>
    /// Adds uniform noise within ±step plus an 8% pull toward the mean, then clamps. For example, a
    /// cpu value of 18 with a mean of 22 gains 0.32 before noise.
    /// </summary>
    private double Drift(double value, double mean, double step, double min, double max) =>
        Math.Clamp(value + (_random.NextDouble() * 2 - 1) * step + (mean - value) * 0.08, min, max);
}
