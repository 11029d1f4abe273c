using System.Text.Json;
using Vallevan.Core.Trends;

namespace Vallevan.Linux.Native;

/// <summary>`udisksctl call` arguments and JSON parsing for the two UDisks2 attribute tables,
/// reduced to the Core <c>SmartAttributes.Critical</c> values. SmartGetAttributes takes only
/// a GVariant options dict (`a{sv}`, empty ok).</summary>
public static class UdisksSmartAttributes
{
    public const string AtaInterface = "org.freedesktop.UDisks2.Drive.Ata";
    public const string NvmeInterface = "org.freedesktop.UDisks2.NVMe.Controller";

    /// <summary>
    /// The trailing "a{sv}" "0" passes the empty options dictionary the method requires.
    /// </summary>
    public static string[] CallArgs(string objectPath, string iface) =>
    [
        "--system", "--json=short", "call", "org.freedesktop.UDisks2",
        objectPath, iface, "SmartGetAttributes", "a{sv}", "0"
    ];

    /// <summary>Parses the ATA output: rows of at least 8 entries whose id (index 0) is one of
    /// the Critical ids, with the raw value at index 6 and the type at index 7. Rows of type 2 or 4
    /// and negative raw values are skipped; absent ids are simply missing from the result
    /// (= Unknown, never 0).</summary>
    public static IReadOnlyDictionary<int, long> ParseAta(string json)
    {
        var vals = new Dictionary<int, long>();
        // Empty or malformed output yields an empty map, so every id is treated as unknown rather
        // than 0.
        if (string.IsNullOrWhiteSpace(json)) return vals;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("data", out var data) ||
                data.ValueKind != JsonValueKind.Array || data.GetArrayLength() == 0) return vals;
            // The reply wraps the attribute table as the first element of the "data" array.
            var table = data[0];
            if (table.ValueKind != JsonValueKind.Array) return vals;
            foreach (var row in table.EnumerateArray())
            {
                if (row.ValueKind != JsonValueKind.Array || row.GetArrayLength() < 8) continue;
                if (!row[0].TryGetInt32(out var id) || !SmartAttributes.Critical.Contains(id)) continue;
                if (!row[6].TryGetInt64(out var raw)) continue;
                // Rows of type 2 or 4 and negative raw values are left out and stay unknown.
                if (!row[7].TryGetInt32(out var type) || type is 2 or 4 || raw < 0) continue;
                vals[id] = raw;
            }
        }
        catch (JsonException) { }
        return vals;
    }

    /// <summary>Parses the NVMe output — an a{sv} of NvmeSmartHealthInformationLog fields, of which
    /// media_errors, percent_used, avail_spare and spare_thresh are read.</summary>
    public static (long? MediaErrors, int? PercentUsed, int? AvailableSpare, int? SpareThreshold) ParseNvme(string json)
    {
        // All fields start null so any early return means "not reported" rather than zero.
        var raw = (MediaErrors: (long?)null, PercentUsed: (int?)null, AvailableSpare: (int?)null, SpareThreshold: (int?)null);
        if (string.IsNullOrWhiteSpace(json)) return raw;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("data", out var data) ||
                data.ValueKind != JsonValueKind.Array || data.GetArrayLength() == 0) return raw;
            var dict = data[0];
            // Each log field is an object whose integer sits under "data"; a missing field or
            // non-integer value gives null.
            long? Get(string name) =>
                dict.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.Object &&
                e.TryGetProperty("data", out var v) && v.TryGetInt64(out var n) ? n : default(long?);
            if (dict.ValueKind != JsonValueKind.Object) return raw;
            // The int casts assume these fields fit in 32 bits; a larger value would be truncated.
            return (Get("media_errors"), (int?)Get("percent_used"), (int?)Get("avail_spare"), (int?)Get("spare_thresh"));
        }
        catch (JsonException) { return raw; }
    }

    /// <summary>Shapes everything the UDisks2 dump and the two attribute calls yield for one
    /// disk into a <see cref="DiskCriticalValues"/>.</summary>
    public static DiskCriticalValues ToCritical(DriveSmart drive,
        IReadOnlyDictionary<int, long> ata, (long? MediaErrors, int? PercentUsed, int? AvailableSpare, int? SpareThreshold) nvme) =>
        new()
        {
            Model = drive.Model,
            SizeBytes = drive.SizeBytes,
            IsNvme = drive.IsNvme,
            Ata = ata,
            MediaErrors = nvme.MediaErrors,
            PercentageUsed = nvme.PercentUsed ?? drive.PercentUsed,
            AvailableSpare = nvme.AvailableSpare,
            SpareThreshold = nvme.SpareThreshold,
            CriticalWarning = drive.IsNvme
                ? (drive.CriticalWarningBits ?? (drive.HasSmart ? 0 : null)) : null
        };
}
