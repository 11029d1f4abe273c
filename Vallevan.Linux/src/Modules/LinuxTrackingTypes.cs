/*
 * Describes a planned change to Linux tracking settings (files to write, user files to delete,
 * commands to run) and the prior state needed to undo it. It also keeps those undo entries in an
 * immutable store keyed by setting id, which round-trips through camel-case JSON. With and Without
 * return new stores, so callers must keep the returned instance.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Vallevan.Linux.Modules;

public sealed record LinuxRestoreEntry(string SettingId, DateTimeOffset ChangedAt)
{
    public IReadOnlyList<FileSnapshot> Files { get; init; } = [];
    public IReadOnlyList<UnitState> Units { get; init; } = [];
    public bool? AptNews { get; init; }
    public IReadOnlyList<string> InsightsSources { get; init; } = [];
}

public sealed record FileWrite(string Path, string Content, bool Root);
public sealed record CommandStep(string File, IReadOnlyList<string> Args, bool Root)
{
    /// <summary>
    /// Arguments are joined with single spaces and no quoting, so this text suits display rather
    /// than re-parsing.
    /// </summary>
    public override string ToString() => File + " " + string.Join(' ', Args);
}
public sealed record LinuxTrackingPlan(
    IReadOnlyList<FileWrite> Writes,
    IReadOnlyList<string> DeleteUserFiles,
    IReadOnlyList<CommandStep> Commands)
{
    public LinuxRestoreEntry? Restore { get; init; }
}

public sealed class LinuxTrackingRestoreStore
{
    public const string FileName = "izleme-geri-al.json";
    private readonly Dictionary<string, LinuxRestoreEntry> _entries;

    public LinuxTrackingRestoreStore(IEnumerable<LinuxRestoreEntry>? entries = null)
        => _entries = (entries ?? []).ToDictionary(e => e.SettingId, StringComparer.Ordinal);

    public IReadOnlyCollection<LinuxRestoreEntry> Entries => _entries.Values;
    public LinuxRestoreEntry? Get(string id) => _entries.GetValueOrDefault(id);
    /// <summary>
    /// Replaces rather than adds: a store holding a and b, given a new a, holds b and the new a.
    /// </summary>
    public LinuxTrackingRestoreStore With(LinuxRestoreEntry e) => new(_entries.Values.Where(x => x.SettingId != e.SettingId).Append(e));
    public LinuxTrackingRestoreStore Without(string id) => new(_entries.Values.Where(x => x.SettingId != id));

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Ordinal sorting by id keeps the output stable, and a null AptNews is left out of the JSON.
    /// </summary>
    public string Serialize() => JsonSerializer.Serialize(new FileModel(1, _entries.Values.OrderBy(e => e.SettingId, StringComparer.Ordinal).ToList()), Json);

    public static LinuxTrackingRestoreStore Deserialize(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return new();
        var model = JsonSerializer.Deserialize<FileModel>(text, Json);
        // A null model or list gives an empty store, and null or id-less entries are dropped, but
        // duplicate ids still throw in the constructor.
        return new(model?.Entries?.Where(e => e is not null && !string.IsNullOrEmpty(e.SettingId)));
    }

    private sealed record FileModel(int Version, List<LinuxRestoreEntry> Entries);
}
