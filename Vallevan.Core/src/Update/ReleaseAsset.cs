using System.Text.Json.Serialization;

namespace Vallevan.Core.Update;

/// <summary>One downloadable file of a release; Url may be relative to the release feed.</summary>
public sealed record ReleaseAsset(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("browser_download_url")] string Url,
    [property: JsonPropertyName("size")] long Size);
