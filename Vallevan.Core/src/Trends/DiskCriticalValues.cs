using System.Globalization;

namespace Vallevan.Core.Trends;

/// <summary>
/// One drive's critical SMART values, the same case
/// <see cref="SmartScan"/> assesses and <see cref="TrendRecorder"/> records. A
/// record rather than a list of parameters because the trend recorder and, later,
/// the warnings service consume exactly the same bundle.
/// </summary>
/// <remarks>
/// Only the drive's model and its size are taken from the JSON scan. Its serial
/// number is deliberately not read at all, so it can neither be recorded nor
/// surface in a bundle.
/// </remarks>
public sealed record DiskCriticalValues
{
    public required string Model { get; init; }
    public long SizeBytes { get; init; }
    public bool IsNvme { get; init; }

    /// <summary>
    /// Defaults to empty rather than null, so a drive without ATA attributes simply adds no ATA
    /// readings.
    /// </summary>
    public IReadOnlyDictionary<int, long> Ata { get; init; } = new Dictionary<int, long>();
    public long? MediaErrors { get; init; }
    public int? PercentageUsed { get; init; }
    public int? AvailableSpare { get; init; }
    public int? SpareThreshold { get; init; }

    /// <summary>The raw warning bits, not the named booleans.</summary>
    public int? CriticalWarning { get; init; }
    public long? ReadErrorsUncorrected { get; init; }
    public long? WriteErrorsUncorrected { get; init; }

    public int? Wear { get; init; }

    /// <summary>
    /// The drive's identity, passed straight through so that a stored history is
    /// read back under the same key it was written under even if the way that key
    /// is built ever changes (<see cref="TrendMetrics.DiskKey"/>).
    /// </summary>
    private readonly string? _key;
    /// <summary>
    /// Falls back to a key built from model and size only when none was passed in, so a stored key
    /// always wins over the current way of building one.
    /// </summary>
    public string Key { get => _key ?? TrendMetrics.DiskKey(Model, SizeBytes); init => _key = value; }

    /// <summary>True when the drive reported at least one critical value.</summary>
    public bool HasAny => ToReadings().Count > 0;

    /// <summary>
    /// Flattens the critical values into one reading each. A drive that reported a
    /// value still reports it when it is zero.
    /// </summary>
    public IReadOnlyList<TrendReading> ToReadings()
    {
        List<TrendReading> list = [];

        void there(string attr, double? v)
        {
            // Only a missing value is skipped. A reported zero still becomes a reading, so the
            // history can tell "was zero" apart from "not reported".
            if (v is not { } value)
            {
                return;
            }

            // Each attribute gets its own subject under the drive key, so one drive's attributes
            // never share a series.
            list.Add(new TrendReading("smart", TrendMetrics.SmartSubject(Key, attr), value, Model));
        }

        // Sorting by attribute id keeps the reading order the same from scan to scan, whatever
        // order the dictionary holds its entries in.
        foreach ((int id, long count) in Ata.OrderBy(kv => kv.Key))
        {
            there(id.ToString(CultureInfo.InvariantCulture), count);
        }

        there(SmartAttributes.MediaErrors, MediaErrors);
        there(SmartAttributes.PercentageUsed, PercentageUsed);
        there(SmartAttributes.AvailableSpare, AvailableSpare);
        there(SmartAttributes.SpareThreshold, SpareThreshold);
        there(SmartAttributes.CriticalWarning, CriticalWarning);
        there(SmartAttributes.ReadErrorsUncorrected, ReadErrorsUncorrected);
        there(SmartAttributes.WriteErrorsUncorrected, WriteErrorsUncorrected);
        there(SmartAttributes.Wear, Wear);
        return list;
    }
}
