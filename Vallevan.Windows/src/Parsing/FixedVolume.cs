namespace Vallevan.Windows.Parsing;

/// <summary>
/// A fixed local volume together with the media type of its backing disk.
/// </summary>
public sealed record FixedVolume(
    string DriveLetter,
    string Label,
    long SizeBytes,
    string MediaType)
{
    /// <summary>
    /// SCM media counts as solid state here.
    /// </summary>
    public bool   IsSsd => MediaType.Equals("SSD", StringComparison.OrdinalIgnoreCase)
                        || MediaType.Equals("SCM", StringComparison.OrdinalIgnoreCase);
    public bool   IsHdd => MediaType.Equals("HDD", StringComparison.OrdinalIgnoreCase);

    public string DisplayName => Label.Length > 0
        ? $"{DriveLetter}: ({Label})"
        : $"{DriveLetter}:";
}

/// <summary>
/// Parses a JSON array of <see cref="FixedVolume"/> entries, sorted by
/// drive letter for deterministic UI display.
/// </summary>
public static class FixedVolumeParser
{
    public static IReadOnlyList<FixedVolume>? Parse(string json)
    {
        using var doc = JsonOutput.Parse(json);
        // Null means the JSON could not be parsed, which is different from an empty list.
        if (doc is null) return null;

        var list = new List<FixedVolume>();
        foreach (var e in JsonOutput.Items(doc.RootElement))
        {
            if (e.ValueKind != System.Text.Json.JsonValueKind.Object) continue;
            var letter = JsonOutput.Text(e, "DriveLetter");
            // Entries whose letter does not start with A-Z are skipped. Only the first character
            // is kept, uppercased, so "c:" becomes "C".
            if (letter.Length == 0 || !char.IsAsciiLetter(letter[0])) continue;
            list.Add(new FixedVolume(
                DriveLetter: char.ToUpperInvariant(letter[0]).ToString(),
                Label:       JsonOutput.Text(e, "Label"),
                SizeBytes:   JsonOutput.Int64(e, "Size") ?? 0,
                MediaType:   PhysicalDiskParser.MediaTypeName(JsonOutput.Property(e, "MediaType"))));
        }
        // Ordinal ordering keeps the display order stable regardless of culture.
        return list.OrderBy(v => v.DriveLetter, StringComparer.Ordinal).ToList();
    }
}
