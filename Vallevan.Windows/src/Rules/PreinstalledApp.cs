namespace Vallevan.Windows.Rules;

/// <summary>A Store app Windows ships or installs by itself; <paramref name="Name"/> ending in '*' matches a prefix.</summary>
public sealed record PreinstalledApp(string Name, string DisplayName, bool Recommended, string? Note = null);
