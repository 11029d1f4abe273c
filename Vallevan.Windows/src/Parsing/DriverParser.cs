/*
 * Turns a JSON list of PnP signed-driver entries into sorted driver records. These are either slim
 * UnsignedDriver rows or full PnpDriver rows that also carry the signature, INF, class and device
 * identifiers. Both parse methods follow the same path: blank text or a null parse result yields
 * an empty list, non-object items and entries missing both device name and manufacturer are
 * dropped, and the rest are ordered by display name ignoring case.
 */
using System.Text.Json;
using Vallevan.Windows.Rules;

namespace Vallevan.Windows.Parsing;

/// <summary>İmzasız sürücü satırı (saf model).</summary>
public sealed record UnsignedDriver(string DeviceName, string DriverVersion, DateTimeOffset? DriverDate,
    string Manufacturer)
{
    /// <summary>
    /// An empty device name falls back to the manufacturer; if both are empty, the localized
    /// unknown-device text is used.
    /// </summary>
    public string DisplayName => DeviceName.Length > 0 ? DeviceName
                               : Manufacturer.Length > 0 ? Manufacturer : Vallevan.Core.Localization.L.T("Bilinmeyen aygıt");
}

/// <summary>PnP imzalı sürücü satırı — tüm IsSigned ile (Driver Updater listesi).</summary>
public sealed record PnpDriver(string DeviceName, string DriverVersion, DateTimeOffset? DriverDate,
    string Manufacturer, string Provider, bool? IsSigned, string InfName, string DeviceClass,
    string DeviceId = "", string HardwareId = "")
{
    /// <summary>UTC takvim günü (yaş rozeti için).</summary>
    public DateOnly? DriverDay =>
        DriverDate is { } d ? DateOnly.FromDateTime(d.UtcDateTime) : null;

    /// <summary>.inf adı oem*.inf kalıbındaysa (paket dışarı alma için gerekli).</summary>
    public bool IsOemPackage => DriverBackupRules.IsOemInf(InfName);

    /// <summary>
    /// Same fallback as UnsignedDriver.DisplayName, so both lists label and sort devices alike.
    /// </summary>
    public string DisplayName => DeviceName.Length > 0 ? DeviceName
                               : Manufacturer.Length > 0 ? Manufacturer : Vallevan.Core.Localization.L.T("Bilinmeyen aygıt");

    /// <summary>Sağlayıcı (yoksa üretici); görünen adla aynıysa boş.</summary>
    public string VendorLabel
    {
        get
        {
            var vendor = Provider.Length > 0 ? Provider : Manufacturer;
            // For example, with Provider empty, Manufacturer "X" and DeviceName empty, DisplayName
            // is already "X", so the label is empty and the vendor name is not shown twice.
            return vendor.Equals(DisplayName, StringComparison.OrdinalIgnoreCase) ? "" : vendor;
        }
    }

    /// <summary>Provider/Manufacturer "Microsoft..." ise Windows/Microsoft Update dağıtımıdır.
    /// Sonuç etiketinin "Microsoft Update" sanılmaması için.</summary>
    public bool IsMicrosoftInbox =>
        Provider.Contains("Microsoft", StringComparison.OrdinalIgnoreCase) ||
        (Provider.Length == 0 && Manufacturer.Contains("Microsoft", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Keeps only the four fields UnsignedDriver has and drops the provider, signature, INF, class
    /// and IDs.
    /// </summary>
    public UnsignedDriver AsUnsigned() =>
        new(DeviceName, DriverVersion, DriverDate, Manufacturer);
}

/// <summary>PnP imzalı sürücü JSON'u → UnsignedDriver listesi. Saf/test edilebilir.</summary>
public static class PnpSignedDriverParser
{
    public static IReadOnlyList<UnsignedDriver> Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return [];
        using var doc = JsonOutput.Parse(json);
        // A null document from JsonOutput.Parse is treated as no drivers rather than as an error.
        if (doc is null) return [];
        var list = new List<UnsignedDriver>();
        foreach (var item in JsonOutput.Items(doc.RootElement))
        {
            if (item.ValueKind != JsonValueKind.Object) continue;
            var device = JsonOutput.Text(item, "DeviceName");
            var mfr = JsonOutput.Text(item, "Manufacturer");
            // A row with neither name would only show the placeholder, so it is skipped; a row
            // with either name is kept.
            if (device.Length == 0 && mfr.Length == 0) continue;
            list.Add(new UnsignedDriver(
                device,
                JsonOutput.Text(item, "DriverVersion"),
                DefenderStatusParser.ParseDate(JsonOutput.Text(item, "DriverDate")),
                mfr));
        }
        // OrderBy is stable, so drivers with equal display names keep their JSON order, and
        // ordinal comparison keeps the order independent of culture.
        return list.OrderBy(d => d.DisplayName, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>PnP imzalı sürücü JSON'u → tüm PnpDriver listesi (IsSigned ile).</summary>
    public static IReadOnlyList<PnpDriver> ParseAll(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return [];
        using var doc = JsonOutput.Parse(json);
        if (doc is null) return [];
        var list = new List<PnpDriver>();
        foreach (var item in JsonOutput.Items(doc.RootElement))
        {
            if (item.ValueKind != JsonValueKind.Object) continue;
            var device = JsonOutput.Text(item, "DeviceName");
            var mfr = JsonOutput.Text(item, "Manufacturer");
            // Uses the same filter as Parse, so both methods keep the same entries for the same
            // JSON.
            if (device.Length == 0 && mfr.Length == 0) continue;
            list.Add(new PnpDriver(
                device,
                JsonOutput.Text(item, "DriverVersion"),
                DefenderStatusParser.ParseDate(JsonOutput.Text(item, "DriverDate")),
                mfr,
                JsonOutput.Text(item, "DriverProviderName"),
                Bool(JsonOutput.Property(item, "IsSigned")),
                JsonOutput.Text(item, "InfName"),
                JsonOutput.Text(item, "DeviceClass"),
                JsonOutput.Text(item, "DeviceID"),
                JsonOutput.Text(item, "HardWareID")));
        }
        return list.OrderBy(d => d.DisplayName, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Reads IsSigned leniently. JSON true or false maps directly, a string goes through
    /// bool.TryParse (for example, "False" gives false), and a number counts as signed when
    /// nonzero. A missing property or any other kind gives null, meaning unknown.
    /// </summary>
    private static bool? Bool(JsonElement? v) => v?.ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.String when bool.TryParse(v.Value.GetString(), out var b) => b,
        JsonValueKind.Number => v.Value.GetInt32() != 0,
        _ => null
    };
}
