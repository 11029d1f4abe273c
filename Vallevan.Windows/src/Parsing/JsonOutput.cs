namespace Vallevan.Windows.Parsing;

using System.Globalization;
using System.Text.Json;

/// <summary>
/// Command output may carry text around the JSON; parsing takes
/// the outer { … } or [ … ] span, not a strict read.
/// </summary>
public static class JsonOutput
{
    public static JsonDocument? Parse(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var obj = text.IndexOf('{');
        var arr = text.IndexOf('[');
        if (obj < 0 && arr < 0)
        {
            return null;
        }

        // Whichever bracket appears first picks the outer kind, and the span ends at the last
        // matching closer in the text.
        var start = arr >= 0 && (obj < 0 || arr < obj) ? arr : obj;
        var end = text.LastIndexOf(start == arr ? ']' : '}');
        // The closer must come after the opener. Otherwise there is no span to parse.
        if (end <= start)
        {
            return null;
        }

        try
        {
            // The caller owns the returned JsonDocument and must dispose it. Trailing noise that
            // contains the closer makes the span invalid, which gives null.
            return JsonDocument.Parse(text[start..(end + 1)]);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The first case-insensitive name match wins when names repeat.
    /// </summary>
    public static JsonElement? Property(JsonElement obj, string name) =>
        obj.ValueKind == JsonValueKind.Object
            ? obj.EnumerateObject().Where(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Select(p => (JsonElement?)p.Value).FirstOrDefault()
            : null;

    /// <summary>An array as its elements; an object as a one-element sequence; anything else as empty.</summary>
    public static IEnumerable<JsonElement> Items(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.Object => [e],
        JsonValueKind.Array => e.EnumerateArray(),
        _ => []
    };

    /// <summary>
    /// Numbers keep their raw JSON text, and arrays flatten to comma-joined non-empty items. Null,
    /// missing and nested objects give "".
    /// </summary>
    public static string Text(JsonElement? value) => value?.ValueKind switch
    {
        JsonValueKind.String => value.Value.GetString() ?? "",
        JsonValueKind.Number => value.Value.GetRawText(),
        JsonValueKind.True => "True",
        JsonValueKind.False => "False",
        JsonValueKind.Array => string.Join(", ", value.Value.EnumerateArray().Select(x => (JsonElement?)x).Select(Text).Where(s => s.Length > 0)),
        _ => ""
    };

    public static string Text(JsonElement obj, string name) => Text(Property(obj, name)).Trim();

    /// <summary>A number as a plain long, is also taken from a string; null — anything else/missing.</summary>
    public static long? Int64(JsonElement obj, string name)
    {
        if (Property(obj, name) is not { } el)
        {
            return null;
        }

        return el.ValueKind switch
        {
            JsonValueKind.Number => el.TryGetInt64(out var l) ? l : (long)Math.Round(el.GetDouble()),
            JsonValueKind.String => long.TryParse(el.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var s) ? s : null,
            _ => null
        };
    }
}
