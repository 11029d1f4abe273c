namespace Vallevan.Core.Trends;

/// <summary>
/// Ties the trend store to the host's sampler and clock, so readings are recorded
/// under the local day at most once per day.
/// </summary>
public sealed class HealthTrends
{
    private readonly TimeProvider _time;

    /// <summary>
    /// <paramref name="time"/> defaults to the system clock.
    /// </summary>
    public HealthTrends(TrendStore store, ITrendSampler? sampler = null, TimeProvider? time = null)
    {
        Store = store;
        Sampler = sampler;
        // Injecting a TimeProvider lets tests pin "today" and so the once-per-day rule.
        _time = time ?? TimeProvider.System;
    }

    /// <summary>The history store.</summary>
    public TrendStore Store { get; }

    /// <summary>The host's collector; null when built without one.</summary>
    public ITrendSampler? Sampler { get; }

    /// <summary>
    /// Today's local date, the day the recorder keys its samples under.
    /// </summary>
    public DateOnly Today => DateOnly.FromDateTime(_time.GetLocalNow().DateTime);

    /// <summary>A frozen, ordered view of the history now.</summary>
    public TrendHistory History() => Store.Snapshot();

    /// <summary>Record <paramref name="readings"/> at today's date.</summary>
    public void Record(IEnumerable<TrendReading> readings) => Store.Record(readings, Today);

    /// <summary>
    /// Collect and record today's reading, once per day: a no-op when there is no
    /// sampler, when the history already holds today or later, when the sampler
    /// produces nothing, and when it faults. Returns whether anything was recorded.
    /// </summary>
    public async Task<bool> RecordAfterScanAsync(CancellationToken ct)
    {
        if (Sampler is null)
        {
            return false;
        }

        DateOnly? last = Store.Snapshot().LastDay;
        // A stored day later than today, for example after the clock moved back, also blocks
        // recording, so days are never written out of order.
        if (last is { } day && day >= Today)
        {
            return false;
        }

        IReadOnlyList<TrendReading> readings;
        try
        {
            readings = await Sampler!.CollectAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown rather than reported as "nothing recorded", so callers can
            // tell it from a sampler failure.
            throw;
        }
        catch (Exception)
        {
            // Any other sampler fault is swallowed; the day is left unrecorded and a later call
            // can try again.
            return false;
        }

        if (readings.Count == 0)
        {
            return false;
        }

        // Record reads Today again, so a call that crosses midnight during sampling files the
        // readings under the new day.
        Record(readings);
        return true;
    }
}
