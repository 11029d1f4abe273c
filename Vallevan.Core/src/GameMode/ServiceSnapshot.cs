namespace Vallevan.Core.GameMode;

/// <summary>A service as read right now; <paramref name="Reason"/> says what stopping it would pause.</summary>
public sealed record ServiceSnapshot(string Name, string DisplayName, bool Running, bool CanStop, bool Disabled, string? Reason);
