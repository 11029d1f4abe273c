namespace Vallevan.Linux.Modules;

/// <summary>
/// Positional record with value-based equality; Info is null when omitted.
/// </summary>
public sealed record SnapHoldPayload(string Snap, SnapHoldState Hold, SnapRefreshInfo Info = null);
