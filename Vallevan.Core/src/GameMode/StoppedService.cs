namespace Vallevan.Core.GameMode;

/// <summary>A service game mode stopped and will start again.</summary>
public sealed record StoppedService(string Name, string DisplayName);
