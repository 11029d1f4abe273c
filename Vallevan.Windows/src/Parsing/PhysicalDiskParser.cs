/*
 * Reads PowerShell disk JSON into a PhysicalDiskReport, accepting either a bare disk list or an
 * object holding Disks and Reliability lists. Each element goes through ParseDisk or ParseCounter,
 * and elements those reject are dropped. The three name helpers turn numeric enum codes into text
 * and pass string values through. ToCritical reduces one disk and its counter to a snapshot.
 */
using System.Text.Json;
using Vallevan.Core.Trends;

namespace Vallevan.Windows.Parsing;

/// <summary>
/// Get-Disk + Get-PhysicalDisk + Get-StorageReliabilityCounter birleşik JSON'unu modele çevirir.
/// Eşleme DeviceId üzerinden: Get-Disk.Number = Get-PhysicalDisk.DeviceId (ikisi de numara).
/// </summary>
public static class PhysicalDiskParser
{
    public static PhysicalDiskReport? Parse(string json)
    {
        using var doc = JsonOutput.Parse(json);
        if (doc is null) return null;

        var root = doc.RootElement;
        var diskEl = root;
        JsonElement? relEl = null;

        // Reliability is read only in the combined object form, so a bare disk list gives a report
        // with no counters.
        if (root.ValueKind == JsonValueKind.Object && JsonOutput.Property(root, "Disks") is { } nested)
        {
            diskEl = nested;
            relEl = JsonOutput.Property(root, "Reliability");
        }

        var disks = JsonOutput.Items(diskEl).Select(ParseDisk).OfType<PhysicalDisk>().ToList();
        // An empty disk list is kept only when the source was an array: [] gives a report with no
        // disks, while an object or scalar that yields no disk gives null.
        if (disks.Count == 0 && diskEl.ValueKind != JsonValueKind.Array) return null;

        var reliability = relEl is { } r
            ? JsonOutput.Items(r).Select(ParseCounter).OfType<DiskReliability>().ToList()
            : [];

        return new PhysicalDiskReport(disks, reliability);
    }

    static PhysicalDisk? ParseDisk(JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Object) return null;

        var name = JsonOutput.Text(e, "FriendlyName");
        var id = JsonOutput.Text(e, "DeviceId");
        if (name.Length == 0 && id.Length == 0) return null;

        // A missing name falls back to the id, so DeviceId "1" gives "Disk 1". A missing Size
        // gives 0.
        return new PhysicalDisk(
            DeviceId: id,
            FriendlyName: name.Length == 0 ? $"Disk {id}" : name,
            MediaType: MediaTypeName(JsonOutput.Property(e, "MediaType")),
            HealthStatus: HealthName(JsonOutput.Property(e, "HealthStatus")),
            OperationalStatus: OperationalName(JsonOutput.Property(e, "OperationalStatus")),
            SizeBytes: JsonOutput.Int64(e, "Size") ?? 0);
    }

    /// <summary>
    /// Out-of-range readings become null. Temperature must be 1 to 199, so 0 or -2147483648 gives
    /// null and 45 stays 45. Wear must be 0 to 100, uncorrected error counts must be non-negative
    /// and PowerOnHours must be positive.
    /// </summary>
    static DiskReliability? ParseCounter(JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Object) return null;
        var id = JsonOutput.Text(e, "DeviceId");
        if (id.Length == 0) return null;

        // Geçersiz değerleri "null" yapıyoruz:
        // bir sensör hatasının %0 / -2.147.483.648 da raporlaması normal.
        return new DiskReliability(
            DeviceId: id,
            TemperatureCelsius: JsonOutput.Int64(e, "Temperature") is long t and > 0 and < 200 ? (int)t : null,
            WearPercent: JsonOutput.Int64(e, "Wear") is long w and >= 0 and <= 100 ? (int)w : null,
            ReadErrorsTotal: JsonOutput.Int64(e, "ReadErrorsTotal"))
        {
            ReadErrorsUncorrected = JsonOutput.Int64(e, "ReadErrorsUncorrected") is long r and >= 0 ? r : null,
            WriteErrorsUncorrected = JsonOutput.Int64(e, "WriteErrorsUncorrected") is long wr and >= 0 ? wr : null,
            PowerOnHours = JsonOutput.Int64(e, "PowerOnHours") is long p and > 0 ? p : null,
        };
    }

    /// <summary>Sensörün biriktireceği kritik alanlar. Boşsa null — sessiz sensör olmasın.</summary>
    public static DiskCriticalValues? ToCritical(PhysicalDisk disk, DiskReliability? c)
    {
        if (c is null) return null;

        // Only the model, size, uncorrected errors and wear are copied; temperature and power-on
        // hours are not.
        var snapshot = new DiskCriticalValues
        {
            Model = disk.FriendlyName,
            SizeBytes = disk.SizeBytes,
            ReadErrorsUncorrected = c.ReadErrorsUncorrected,
            WriteErrorsUncorrected = c.WriteErrorsUncorrected,
            Wear = c.WearPercent,
        };
        // A snapshot whose HasAny is false becomes null rather than an empty record.
        return snapshot.HasAny ? snapshot : null;
    }

    // Önce sayısal kod; sayı olmadan gelirse (PowerShell string enum basarsa) çağıran metne düşer.
    static int Number(JsonElement e) => e.TryGetInt32(out var n) ? n : -1;

    public static string MediaTypeName(JsonElement? v)
    {
        // Codes 3, 4 and 5 map to HDD, SSD and SCM. Other numbers, including non-integers that
        // Number turns into -1, give Unspecified, and so does empty text.
        if (v is { ValueKind: JsonValueKind.Number } n)
            return Number(n) switch { 3 => "HDD", 4 => "SSD", 5 => "SCM", _ => "Unspecified" };
        var text = JsonOutput.Text(v).Trim();
        return text.Length == 0 ? "Unspecified" : text;
    }

    public static string HealthName(JsonElement? v)
    {
        // Codes 0, 1 and 2 map to Healthy, Warning and Unhealthy; other numbers and empty text
        // give Unknown.
        if (v is { ValueKind: JsonValueKind.Number } n)
            return Number(n) switch { 0 => "Healthy", 1 => "Warning", 2 => "Unhealthy", _ => "Unknown" };
        var text = JsonOutput.Text(v).Trim();
        return text.Length == 0 ? "Unknown" : text;
    }

    public static string OperationalName(JsonElement? v)
    {
        if (v is { ValueKind: JsonValueKind.Number } n)
            return Number(n) switch
            {
                2 => "OK",
                3 => "Degraded",
                4 => "Stressed",
                5 => "Predictive Failure",
                6 => "Error",
                _ => "Unknown",
            };
        // Unlike the other two helpers, empty text stays empty here rather than becoming a default
        // name.
        return JsonOutput.Text(v).Trim();
    }
}
