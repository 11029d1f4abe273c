/*
 * Turns PowerShell JSON describing installed app packages into AppxPackage records. Parse trims
 * the text to the span from the first opening to the last closing bracket, parses it with
 * JsonDocument and passes each object to ParseOne, which drops entries without both names. Every
 * field read goes through Find, a case-insensitive property lookup. The Get helpers accept both
 * textual and typed encodings of a value. Null, blank, bracketless or unparseable JSON yields an
 * empty list.
 */
using System.Text.Json;

namespace Vallevan.Windows.Parsing;

/// <summary>
/// <c>Get-AppxPackage</c> çıktısını ayrıştırır. <c>ConvertTo-Json</c> tek
/// sonuçta dizi yerine tek bir nesne döndürebilir; ikisi de kabul edilir.
/// Version ve SignatureKind farklı biçimlerde gelebildiği için ayrı okunur.
/// </summary>
public static class AppxPackageParser
{
    public static IReadOnlyList<AppxPackage> Parse(string? json)
    {
        var results = new List<AppxPackage>();
        if (string.IsNullOrWhiteSpace(json)) return results;

        // PowerShell bir önceki satırı yazarsa JSON'dan önce gürültü yapışabilir.
        int start = json.IndexOfAny(['{', '[']);
        int end = json.LastIndexOfAny(['}', ']']);
        // With no bracket, or with a closing bracket only before the first opening one as in
        // "}x{", there is no span to parse.
        if (start < 0 || end <= start) return results;

        try
        {
            using var doc = JsonDocument.Parse(json[start..(end + 1)]);
            var root = doc.RootElement;
            // Other root kinds, such as a bare string, add nothing, and non-object array items are
            // skipped.
            if (root.ValueKind == JsonValueKind.Array)
                foreach (var el in root.EnumerateArray())
                { if (el.ValueKind == JsonValueKind.Object && ParseOne(el) is { } p) results.Add(p); }
            else if (root.ValueKind == JsonValueKind.Object && ParseOne(root) is { } single)
                results.Add(single);
        }
        catch (JsonException)
        {
            // Şema dışı çıktı: o ana kadar okunanlar döndürülür.
        }
        return results;
    }

    private static AppxPackage? ParseOne(JsonElement e)
    {
        var name = GetString(e, "Name");
        var full = GetString(e, "PackageFullName");
        // An entry missing either identifying name is skipped rather than stored with blanks.
        if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(full)) return null;

        return new AppxPackage(
            name,
            full,
            GetVersion(e),
            GetString(e, "InstallLocation"),
            GetBool(e, "IsFramework"),
            GetBool(e, "NonRemovable"),
            GetSignatureKind(e));
    }

    /// <summary>
    /// Returns the first property matching ignoring case, so "name" finds "Name"; null when absent.
    /// </summary>
    private static JsonElement? Find(JsonElement obj, string name)
    {
        foreach (var prop in obj.EnumerateObject())
            if (prop.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) return prop.Value;
        return null;
    }

    /// <summary>
    /// A numeric value comes back as its raw JSON text, so 5 becomes "5"; other kinds give null.
    /// </summary>
    private static string? GetString(JsonElement e, string name)
        => Find(e, name) is { ValueKind: JsonValueKind.String } v ? v.GetString() :
           Find(e, name) is { ValueKind: JsonValueKind.Number } n ? n.GetRawText() : null;

    /// <summary>
    /// Only JSON true, or a string that bool.TryParse reads as true such as "True", yields true;
    /// anything else is false.
    /// </summary>
    private static bool GetBool(JsonElement e, string name)
        => Find(e, name) is { ValueKind: JsonValueKind.True } ? true :
           Find(e, name) is { ValueKind: JsonValueKind.String } s && bool.TryParse(s.GetString(), out var b) && b;

    private static string GetVersion(JsonElement e)
    {
        var v = Find(e, "Version");
        if (v is null) return "";
        if (v.Value.ValueKind == JsonValueKind.String) return v.Value.GetString() ?? "";
        if (v.Value.ValueKind != JsonValueKind.Object) return "";

        // [Version] nesne olarak gelirse mevcut sayısal alanlar noktayla birleştirilir.
        var parts = new[] { "Major", "Minor", "Build", "Revision" }
            .Select(n => Find(v.Value, n))
            .Where(x => x is { ValueKind: JsonValueKind.Number })
            .Select(x => x!.Value.GetRawText());
        // Missing or non-numeric parts are skipped, so {"Major":10,"Minor":0,"Build":19041} gives
        // "10.0.19041".
        return string.Join('.', parts);
    }

    private static string GetSignatureKind(JsonElement e)
    {
        var s = Find(e, "SignatureKind");
        if (s is null) return "";
        // Text passes through as is. Integer codes 0 to 4 map to names, while any other code such
        // as 7, or any other value kind, gives "".
        return s.Value.ValueKind switch
        {
            JsonValueKind.String => s.Value.GetString() ?? "",
            JsonValueKind.Number => s.Value.GetInt32() switch
            {
                0 => "None", 1 => "Developer", 2 => "Enterprise", 3 => "Store", 4 => "System", _ => ""
            },
            _ => "",
        };
    }
}
