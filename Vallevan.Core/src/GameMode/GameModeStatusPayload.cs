namespace Vallevan.Core.GameMode;

/// <summary>Payload of the status finding: whether the mode is on, for the toggle button.</summary>
public sealed record GameModeStatusPayload(bool IsOn);
