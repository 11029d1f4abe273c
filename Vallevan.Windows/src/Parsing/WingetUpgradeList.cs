namespace Vallevan.Windows.Parsing;

/// <summary>
/// One row of <c>winget upgrade --all</c>.
/// </summary>
/// <param name="Available">
/// The version <c>--all</c> would install, read straight from the table.
///
/// Vallevan deliberately does <b>not</b> reconstruct this as <c>Version × VersionDelta</c>:
/// winget chooses the target by comparing <c>NuGetVersion</c> objects, so <c>10.0.6.0</c>
/// and <c>10.0.6.2</c> are both treated as <c>10.0.6</c>, and a manifest differing only in
/// revision yields a nonsense pair like <c>10.0.6 → 10.0.6</c>. The displayed value is the
/// only one guaranteed to be a version the backend actually ships.
/// </param>
public sealed record WingetPackage(
    string Name,
    string Id,
    string Version,
    string Available,
    string Source,
    bool RequiresExplicitTargeting)
{
    /// <summary>
    /// winget cut the Id column short and ended it with an ellipsis.
    /// </summary>
    public bool IdLooksTruncated => Id.EndsWith('…') || Id.EndsWith("...", StringComparison.Ordinal);
}

/// <param name="Packages">Confirmed, installable upgrades.</param>
/// <param name="Notes">
/// Lines winget printed that are not table rows: per-source failure notices and unexpected-error lines.
/// </param>
public sealed record WingetUpgradeList(
    IReadOnlyList<WingetPackage> Packages,
    IReadOnlyList<string> Notes);
