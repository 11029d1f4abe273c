namespace Vallevan.Core.Downloads;

/// <summary>A download category: its stored key, its display name (also the default folder name) and its extensions.</summary>
public sealed record DownloadCategory(string Key, string Name, IReadOnlyList<string> Extensions);
