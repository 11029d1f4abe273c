/*
 * Keeps, for each setting id, the values recorded before a rule was applied, and round-trips them
 * through an indented camel-case JSON file with enum names written as strings. The store is
 * immutable: With and Without build new instances, and Deserialize rebuilds one from text after
 * filtering out unusable entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Vallevan.Windows.Rules;

/// <summary>
/// Bir kuralı uygularken önceki değerlerin tutulduğu tek kayıt, dosyadaki hâli.
/// </summary>
public sealed record TrackingRestoreEntry(
    string SettingId,
    DateTimeOffset ChangedAt,
    IReadOnlyList<RegistrySnapshot> Values);

/// <summary>
/// Bir ayarı geri almak için, uygulamadan önceki değerlerin tutulduğu dosyanın değişmez hâli.
/// </summary>
public sealed class TrackingRestoreStore
{
    public const string FileName = "izleme-geri-al.json";

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly Dictionary<string, TrackingRestoreEntry> _entries;

    public TrackingRestoreStore(IEnumerable<TrackingRestoreEntry>? entries = null)
    {
        // Ids match case-insensitively; input holding two ids that differ only by case makes
        // ToDictionary throw.
        _entries = (entries ?? []).ToDictionary(e => e.SettingId, StringComparer.OrdinalIgnoreCase);
    }

    public IReadOnlyCollection<TrackingRestoreEntry> Entries => _entries.Values;

    public TrackingRestoreEntry? Get(string settingId) => _entries.GetValueOrDefault(settingId);

    /// <summary>
    /// Dropping any same-id entry before appending keeps the new dictionary free of duplicate keys,
    /// so the given entry replaces the old one.
    /// </summary>
    public TrackingRestoreStore With(TrackingRestoreEntry entry) =>
        new(_entries.Values.Where(e => !e.SettingId.Equals(entry.SettingId, StringComparison.OrdinalIgnoreCase))
            .Append(entry));

    public TrackingRestoreStore Without(string settingId) =>
        new(_entries.Values.Where(e => !e.SettingId.Equals(settingId, StringComparison.OrdinalIgnoreCase)));

    public string Serialize()
    {
        // Ordinal sorting makes the written file independent of insertion order.
        var model = new FileModel(1, _entries.Values.OrderBy(e => e.SettingId, StringComparer.Ordinal).ToList());
        return JsonSerializer.Serialize(model, Json);
    }

    public static TrackingRestoreStore Deserialize(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return new TrackingRestoreStore();
        }

        var model = JsonSerializer.Deserialize<FileModel>(text, Json);

        return new TrackingRestoreStore(
            model?.Entries?.Where(e => e is not null && !string.IsNullOrEmpty(e.SettingId) && e.Values is not null));
    }

    private sealed record FileModel(int Version, List<TrackingRestoreEntry> Entries);
}
