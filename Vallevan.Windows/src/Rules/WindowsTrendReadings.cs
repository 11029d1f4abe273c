using Vallevan.Core.Trends;
using Vallevan.Windows.Parsing;
using Vallevan.Windows.Sensors;

namespace Vallevan.Windows.Rules;

/// <summary>
/// Bridges the OS-specific disk model (<see cref="PhysicalDiskReport"/>) to
/// the OS-neutral capture model (<see cref="DiskCriticalValues"/>), and battery health to trend readings.
/// </summary>
public static class WindowsTrendReadings
{
    /// <summary>The critical values of the disks in a report; an empty list when there is no report.</summary>
    public static IReadOnlyList<DiskCriticalValues> Critical(PhysicalDiskReport? report)
        => report is null
            ? []
            : report.Disks.Select(d => PhysicalDiskParser.ToCritical(d, report.CountersFor(d))).OfType<DiskCriticalValues>().ToList();

    /// <summary>The trend readings of the critical disk values in a report.</summary>
    public static IReadOnlyList<TrendReading> Disks(PhysicalDiskReport? report)
        => Critical(report).SelectMany(c => c.ToReadings()).ToList();

    /// <summary>The readings of each battery the machine reports, keyed by its index.</summary>
    public static IReadOnlyList<TrendReading> Batteries(IReadOnlyList<BatteryHealth>? batteries)
    {
        var readings = new List<TrendReading>();
        // A null list gives no readings, the same as an empty one. Callers can pass through
        // whatever the probe returned.
        if (batteries is null)
        {
            return readings;
        }

        for (var i = 0; i < batteries.Count; i++)
        {
            var b = batteries[i];
            // The subject is keyed by position in the list, so the same battery needs the same
            // index across captures for its trend to line up. The label falls back to Id when
            // Manufacturer is null.
            readings.AddRange(TrendMetrics.BatteryReadings(HealthProbe.BatterySubject(i), b.FullChargeCapacity, b.DesignCapacity, b.CycleCount, b.Manufacturer ?? b.Id));
        }

        return readings;
    }
}
