/*
 * Maps each app id to its recorded override changes and round-trips that map as indented camelCase
 * JSON with a version number. With and Without build a new store from the current entries, so
 * callers must keep the returned instance. Deserialize drops entries that are null, have no
 * changes, or fail FlatpakAudit.IsValidAppId.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Vallevan.Linux.Modules;

/// <summary>
/// Versioned JSON store for the last reversible Vallevan Flatpak preset. Immutable;
/// mutations return a new store. App identifiers are unique ordinal
/// case-sensitively.
/// </summary>
public sealed class FlatpakRestoreStore
{
    public const string FileName = "flatpak-izin-geri-al.json";

    private readonly Dictionary<string, FlatpakRestoreEntry> _entries;
    /// <summary>
    /// Duplicate App values under ordinal comparison make ToDictionary throw.
    /// </summary>
    public FlatpakRestoreStore(IEnumerable<FlatpakRestoreEntry>? entries = null) =>
        _entries = (entries ?? []).ToDictionary(e => e.App, StringComparer.Ordinal);

    public IReadOnlyCollection<FlatpakRestoreEntry> Entries => _entries.Values;

    public FlatpakRestoreEntry? Get(string app) => _entries.GetValueOrDefault(app);

    public FlatpakRestoreStore Without(string app) => new(_entries.Values.Where(e => e.App != app));

    /// <summary>
    /// Old changes sharing Group, Key and Item with a new change are replaced, new ones are
    /// appended, and the timestamp becomes now.
    /// </summary>
    public FlatpakRestoreStore With(string app, IReadOnlyList<FlatpakOverrideChange> changes, DateTimeOffset now) =>
        new(_entries.Values.Where(e => e.App != app)
            .Append(new FlatpakRestoreEntry(app, now,
                Get(app)?.Changes
                    .Where(old => !changes.Any(c => c.Group == old.Group && c.Key == old.Key && c.Item == old.Item))
                    .Concat(changes)
                    .ToList() ?? [.. changes]))
        );

    public string Serialize()
    {
        var data = new FileModel(1,
            [.. _entries.Values.OrderBy(e => e.App, StringComparer.Ordinal)]);
        return JsonSerializer.Serialize(data, Json);
    }

    public static FlatpakRestoreStore Deserialize(string text)
    {
        // Blank input yields an empty store, while malformed JSON still throws from the
        // serializer.
        if (string.IsNullOrWhiteSpace(text))
        {
            return new();
        }

        var model = JsonSerializer.Deserialize<FileModel>(text, Json);
        if (model?.Entries is null)
        {
            return new();
        }

        return new(model.Entries.Where(e => e is not null && FlatpakAudit.IsValidAppId(e.App) && e.Changes is not null));
    }

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };

    private sealed record FileModel(int Version, List<FlatpakRestoreEntry> Entries);
}
