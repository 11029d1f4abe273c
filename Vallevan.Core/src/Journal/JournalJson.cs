using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Vallevan.Core.Journal;

/// <summary>
/// The JSON profile shared by the journal: enums travel as camelCase words,
/// absent optionals are omitted, and non-ASCII text stays readable in the file.
/// </summary>
public static class JournalJson
{
    /// <summary>
    /// Shared across the journal, so both writing and reading must use this instance. Otherwise
    /// property names and enum words won't match.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Used to build opaque Undo payloads with the same profile the journal file uses.
    /// </summary>
    public static JsonElement ToElement<T>(T value) =>
        JsonSerializer.SerializeToElement(value, Options);

    /// <summary>
    /// Reads an opaque payload back with the same profile; a missing or unreadable payload gives null.
    /// </summary>
    public static T? FromElement<T>(JsonElement? element) where T : class
    {
        if (element is not { ValueKind: not JsonValueKind.Undefined and not JsonValueKind.Null } e) return null;
        try { return e.Deserialize<T>(Options); }
        catch (JsonException) { return null; }
    }
}
