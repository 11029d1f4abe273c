namespace Vallevan.Windows.Parsing;

/// <summary>
/// One decoded event. Event data can arrive in data-name or positional
/// form, so both views are kept: <see cref="Get"/> looks a value up by
/// name, <see cref="At"/> by position. Decoders produce this record, so
/// they test with no log in sight.
/// </summary>
public sealed record EventRecord(string Provider, int EventId, DateTimeOffset? TimeCreated,
    IReadOnlyDictionary<string, string> Named, IReadOnlyList<string> Values)
{
    /// <summary>A data value by name, or null when there is none.</summary>
    public string? Get(string name) => Named.TryGetValue(name, out var v) ? v : null;

    /// <summary>A data value by position, or null when the position is out of range.</summary>
    public string? At(int index) => index >= 0 && index < Values.Count ? Values[index] : null;
}
