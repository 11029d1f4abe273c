using System.Text.Json;

namespace Vallevan.Windows.Parsing;

/// <summary>
/// Get-PnpDevice JSON'unu okur ve sıralar.
/// Yalnızca aygıt alanları okunur; PowerShell'in "PSComputerName" ve
/// "PSShowComputerName" gibi ek alanları yok sayılır.
/// </summary>
public static class PnpDeviceParser
{
    /// <summary>
    /// Blank input means no devices and returns an empty list; only unparseable JSON returns null.
    /// </summary>
    public static IReadOnlyList<PnpDevice>? Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return [];

        using var doc = JsonOutput.Parse(json);
        if (doc is null) return null;

        var devices = new List<PnpDevice>();
        foreach (var el in JsonOutput.Items(doc.RootElement))
        {
            if (el.ValueKind != JsonValueKind.Object) continue;

            var name = JsonOutput.Text(el, "FriendlyName");
            var instanceId = JsonOutput.Text(el, "InstanceId");
            // Entries with neither a name nor an instance id could not be shown or identified, so
            // they are skipped.
            if (name.Length == 0 && instanceId.Length == 0) continue;

            var status = JsonOutput.Text(el, "Status");
            devices.Add(new PnpDevice(name, status.Length == 0 ? "Unknown" : status,
                JsonOutput.Text(el, "Class"), instanceId));
        }

        // Bozuk/sorunlu aygıtlar listenin üstüne.
        return [.. devices.OrderByDescending(d => d.IsError).ThenBy(d => d.DisplayName, StringComparer.OrdinalIgnoreCase)];
    }
}
