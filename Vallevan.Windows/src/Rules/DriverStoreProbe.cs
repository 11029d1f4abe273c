/*
 * Snapshot of the driver store: its packages, the set in use, and per-package sizes. Each defaults
 * to empty rather than null, and the default set and dictionary ignore case.
 */
using Vallevan.Core.Modules;
using Vallevan.Windows.Parsing;


namespace Vallevan.Windows.Rules;

/// <summary>What the OS reports about the FileRepository.</summary>
public sealed record DriverStoreProbe
{
    public IReadOnlyList<DriverPackage> Packages { get; init; } = Array.Empty<DriverPackage>();
    public IReadOnlySet<string> InUse { get; init; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    public IReadOnlyDictionary<string, long> Sizes { get; init; } = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
    public string Source { get; init; } = "";
}
