/*
 * Turns Get-MpComputerStatus JSON into a DefenderStatus. Parse cuts the text down to its outermost
 * braces and parses it, then reads fields through Find, which matches property names
 * case-insensitively, so GetBool and GetDate tolerate differences in casing. Dates go through
 * ParseDate, which is also public.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Vallevan.Windows.Parsing;

/// <summary>
/// Defender protection state together with the signature and quick scan dates.
/// </summary>
public sealed record DefenderStatus(
    bool AntivirusEnabled,
    bool RealTimeProtectionEnabled,
    DateTimeOffset? SignatureLastUpdated,
    DateTimeOffset? QuickScanEndTime)
{
    /// <summary>
    /// Stays null when IsTamperProtected is absent or unreadable, unlike the two required flags,
    /// which default to false.
    /// </summary>
    public bool? TamperProtected { get; init; }
}

/// <summary>
/// Parses Get-MpComputerStatus output converted to JSON. Dates may come as
/// <c>/Date(ms)/</c> strings, the shape PowerShell prints, so those are
/// recognized alongside plain ISO ones.
/// </summary>
public static class DefenderStatusParser
{
    private static readonly Regex JsonDate = new(@"/Date\((-?\d+)\)/", RegexOptions.Compiled);

    public static DefenderStatus? Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;

        // ConvertTo-Json sometimes prepends a UTF-8 BOM or whitespace.
        int s = json.IndexOf('{');
        int e = json.LastIndexOf('}');
        if (s < 0 || e <= s) return null;

        try
        {
            using var doc = JsonDocument.Parse(json[s..(e + 1)]);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;

            var antivirus = GetBool(doc.RootElement, "AntivirusEnabled");
            var realTime = GetBool(doc.RootElement, "RealTimeProtectionEnabled");

            // An object carrying neither flag is not treated as a status. If only one flag is
            // present, the other becomes false.
            if (antivirus is null && realTime is null) return null;

            return new DefenderStatus(
                antivirus ?? false,
                realTime ?? false,
                GetDate(doc.RootElement, "AntivirusSignatureLastUpdated"),
                GetDate(doc.RootElement, "QuickScanEndTime"))
            {
                TamperProtected = GetBool(doc.RootElement, "IsTamperProtected"),
            };
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static JsonElement? Find(JsonElement obj, string name)
    {
        foreach (var prop in obj.EnumerateObject())
        {
            if (prop.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                return prop.Value;
        }
        return null;
    }

    private static bool? GetBool(JsonElement obj, string name)
    {
        var v = Find(obj, name);
        if (v is null) return null;

        // Strings go through bool.TryParse, so "True" and "false" are both accepted; numbers count
        // as true when nonzero.
        return v.Value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String => bool.TryParse(v.Value.GetString(), out var b) ? b : null,
            JsonValueKind.Number => v.Value.GetInt32() != 0,
            _ => null,
        };
    }

    /// <summary>Parses a <c>/Date(ms)/</c> or ISO string into a DateTimeOffset. Null if unparseable.</summary>
    public static DateTimeOffset? ParseDate(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;

        var m = JsonDate.Match(s);
        // /Date(ms)/ is read as milliseconds since the Unix epoch, negative counts included, and
        // comes back with a zero offset.
        if (m.Success && long.TryParse(m.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var ms))
            return DateTimeOffset.FromUnixTimeMilliseconds(ms);

        // Other strings are parsed invariantly, and one with no offset is taken as UTC.
        return DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d)
            ? d
            : null;
    }

    private static DateTimeOffset? GetDate(JsonElement obj, string name)
    {
        var v = Find(obj, name);
        // Only string values are tried; a number or any other kind gives null.
        return v is { ValueKind: JsonValueKind.String } ? ParseDate(v.Value.GetString()) : null;
    }
}
