using System.Text.Json.Serialization;

namespace Vallevan.Core.Update;

/// <summary>One entry of the release feed (GitHub release fields).</summary>
public sealed record ReleaseInfo
{
    [JsonPropertyName("tag_name")] public string TagName { get; init; } = "";
    [JsonPropertyName("name")] public string? Name { get; init; }
    [JsonPropertyName("draft")] public bool Draft { get; init; }
    [JsonPropertyName("prerelease")] public bool Prerelease { get; init; }
    [JsonPropertyName("body")] public string? Body { get; init; }
    [JsonPropertyName("published_at")] public DateTimeOffset? PublishedAt { get; init; }
    [JsonPropertyName("assets")] public IReadOnlyList<ReleaseAsset> Assets { get; init; } = [];

    /// <summary>The tag's version; null when the tag is not a final version number.</summary>
    [JsonIgnore] public ReleaseVersion? Version => ReleaseVersion.Parse(AppVersion.Normalize(TagName));

    public ReleaseAsset? FindAsset(string name) => Assets.FirstOrDefault(a => a.Name == name);
}
