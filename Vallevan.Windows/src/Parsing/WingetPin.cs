namespace Vallevan.Windows.Parsing;

/// <summary>
/// One entry from <c>winget pin list</c>.
/// </summary>
public sealed record WingetPin(
    string Name,
    string Id,
    string Version,
    string Source,
    string PinType,
    string? PinnedVersion)
{
    /// <summary>
    /// <c>Gating</c>: winget won't upgrade the package on plain <c>winget upgrade --all</c>, but explicit upgrades still work.
    /// </summary>
    public bool IsGating => PinType.Equals("Gating", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// <c>Blocking</c>: winget rejects upgrades outright.
    /// </summary>
    public bool IsBlocking => PinType.Equals("Blocking", StringComparison.OrdinalIgnoreCase);
}
