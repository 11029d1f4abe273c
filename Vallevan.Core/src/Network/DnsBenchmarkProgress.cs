namespace Vallevan.Core.Network;

/// <summary>How far a benchmark has got — reported often enough to be visible, not on every packet.</summary>
public sealed record DnsBenchmarkProgress(
    int QueriesDone,
    int QueriesTotal,
    int ResolversDone,
    int ResolversTotal,
    string Current)
{
    /// <summary>How much of the work is done, clamped to [0, 1].</summary>
    public double Fraction => QueriesTotal is 0 ? 0 : Math.Clamp((double)QueriesDone / QueriesTotal, 0, 1);
}
