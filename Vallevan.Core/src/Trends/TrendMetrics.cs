using System.Globalization;

namespace Vallevan.Core.Trends;

/// Metric names and subject builders shared by the code that records
/// readings and the code that reads them back — a subject built one way
/// on one side and another on the other is a chart that silently sees
/// nothing, which is why the joins live here and nowhere else.
public static class TrendMetrics
{
    public const string DiskUsed = "disk-used";
    public const string DiskTotal = "disk-total";
    public const string Smart = "smart";
    public const string BatteryFull = "battery-full";
    public const string BatteryDesign = "battery-design";
    public const string BatteryCycles = "battery-cycles";

    /// The whole-boot time metric and its subject.
    public const string BootSeconds = "boot-seconds";
    public const string BootSubject = "toplam";

    /// A volume's canonical subject: a Windows drive ("c:", "C:\")
    /// becomes its upper-cased letter and colon ("C:"); any other path
    /// longer than one character loses its trailing separators.
    public static string VolumeSubject(string mountPoint)
    {
        var m = mountPoint.Trim();
        // Two characters covers "c:", and three covers "C:\" or "C:/". Longer drive paths fall
        // through to the trimming step below.
        if (m.Length is 2 or 3 && char.IsLetter(m[0]) && m[1] == ':')
            return char.ToUpperInvariant(m[0]) + ":";
        // A one-character path such as "/" is returned unchanged, so trimming cannot leave it
        // empty.
        return m.Length <= 1 ? m : m.TrimEnd('/', '\\');
    }

    /// The disk a SMART reading belongs to: model + size in GB names the
    /// disk independently of which /dev node it currently answers to.
    /// "Disk" stands in for a missing model; an unknown size is left off.
    public static string DiskKey(string model, long sizeBytes)
    {
        var name = string.IsNullOrWhiteSpace(model) ? "Disk" : model.Trim();
        return sizeBytes <= 0
            ? name
            : $"{name} ({Math.Round(sizeBytes / 1e9).ToString("0", CultureInfo.InvariantCulture)} GB)";
    }

    public static string SmartSubject(string diskKey, string attribute) => $"{diskKey}/{attribute}";

    /// The battery readings for one subject: full and design capacity
    /// together when both are known, and the cycle count when it is.
    /// A missing value adds nothing.
    public static IReadOnlyList<TrendReading> BatteryReadings(string subject, long? full, long? design, int? cycles, string label = null)
    {
        var readings = new List<TrendReading>();
        // Full and design are recorded together or not at all, because Battery needs a design
        // point for each full reading.
        if (full is > 0 && design is > 0)
        {
            readings.Add(new TrendReading(BatteryFull, subject, full.Value, label));
            readings.Add(new TrendReading(BatteryDesign, subject, design.Value, label));
        }
        if (cycles is > 0) readings.Add(new TrendReading(BatteryCycles, subject, cycles.Value, label));
        return readings;
    }

    /// A SMART subject split back into its two parts, cutting at the
    /// LAST "/" so bus paths inside the disk part survive intact.
    public static (string DiskKey, string Attr)? SplitSmartSubject(string subject)
    {
        var cut = subject.LastIndexOf('/');
        // If "/" is the first or last character, one part would be empty, so the result is null.
        return cut > 0 && cut != subject.Length - 1
            ? (subject[..cut], subject[(cut + 1)..])
            : null;
    }
}
