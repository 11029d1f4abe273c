namespace Vallevan.Windows.Parsing;

/// <summary>
/// Fragmentation analysis for one volume. <see cref="FragmentedPercent"/> and
/// <see cref="OptimizationRecommended"/> are kept separately, since either may
/// be missing from the analysis output.
/// </summary>
public sealed record VolumeAnalysis(
    string DriveLetter,
    int? FragmentedPercent,
    bool? OptimizationRecommended,
    VolumeMediaHint MediaHint)
{
    /// <summary>True if any fragmentation information was found.</summary>
    public bool HasData => FragmentedPercent is not null || OptimizationRecommended is not null;
}
