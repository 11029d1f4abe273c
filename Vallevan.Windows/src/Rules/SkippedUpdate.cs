namespace Vallevan.Windows.Rules;

/// <summary>One package version the user chose to skip.</summary>
public sealed record SkippedUpdate(string Id, string Version, DateTimeOffset SkippedAt);
