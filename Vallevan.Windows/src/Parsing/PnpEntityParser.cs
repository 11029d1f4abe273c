/*
 * Reads PnP device records and per-device driver states from PowerShell JSON, skipping non-object
 * elements and those without an id. Parse keeps hardware and compatible ids as trimmed string
 * lists through Strings.
 */
using System.Text.Json;

namespace Vallevan.Windows.Parsing;

/// <summary>
/// PnP aygıt kimliklerini (DeviceID, Name, PNPClass, HardwareID, CompatibleID) ve
/// aygıt başına yüklü sürücü durumunu JSON'dan okur.
/// </summary>
public static class PnpEntityParser
{
    public static IReadOnlyList<PnpDeviceIds>? Parse(string json)
    {
        // Blank input gives an empty list, while a null document from JsonOutput.Parse gives null.
        if (string.IsNullOrWhiteSpace(json)) return [];

        using var doc = JsonOutput.Parse(json);
        if (doc is null) return null;

        var list = new List<PnpDeviceIds>();
        foreach (var el in JsonOutput.Items(doc.RootElement))
        {
            if (el.ValueKind != JsonValueKind.Object) continue;
            var id = JsonOutput.Text(el, "DeviceID");
            if (id.Length == 0) continue;

            // A missing ConfigManagerErrorCode is taken as 0.
            list.Add(new PnpDeviceIds(
                DeviceId: id,
                Name: JsonOutput.Text(el, "Name"),
                PnpClass: JsonOutput.Text(el, "PNPClass"),
                ErrorCode: (int)(JsonOutput.Int64(el, "ConfigManagerErrorCode") ?? 0),
                HardwareIds: Strings(JsonOutput.Property(el, "HardwareID")),
                CompatibleIds: Strings(JsonOutput.Property(el, "CompatibleID"))));
        }

        return list;
    }

    /// <summary>Aygıt başına yüklü sürücü durumu (inf/version/date).</summary>
    public static IReadOnlyList<DeviceDriverState>? ParseDriverStates(string json)
    {
        using var doc = JsonOutput.Parse(json);
        // Unlike Parse, a missing document here gives an empty list rather than null.
        if (doc is null) return [];

        var list = new List<DeviceDriverState>();
        foreach (var el in JsonOutput.Items(doc.RootElement))
        {
            if (el.ValueKind != JsonValueKind.Object) continue;
            var id = JsonOutput.Text(el, "id");
            if (id.Length == 0) continue;

            // Backslashes become slashes so that Path.GetFileName strips the folder on any
            // platform; a full path ending in \INF\oem12.inf gives oem12.inf.
            var infFull = JsonOutput.Text(el, "inf");
            list.Add(new DeviceDriverState(
                DeviceId: id,
                InfName: Path.GetFileName(infFull.Replace('\\', '/')),
                Version: JsonOutput.Text(el, "version"),
                Date: WindowsUpdateDriverParser.Date(JsonOutput.Text(el, "date"))));
        }

        return list;
    }

    static IReadOnlyList<string> Strings(JsonElement? v)
    {
        // A single string becomes a one-item list, and an array keeps its non-blank trimmed
        // strings. Null and any other kind give an empty list.
        if (v is not { } el) return [];
        if (el.ValueKind == JsonValueKind.String)
            return string.IsNullOrEmpty(el.GetString()) ? [] : [el.GetString()!.Trim()];
        if (el.ValueKind != JsonValueKind.Array) return [];

        return el.EnumerateArray()
            .Where(x => x.ValueKind == JsonValueKind.String)
            .Select(x => (x.GetString() ?? "").Trim())
            .Where(s => s.Length > 0)
            .ToList();
    }
}
