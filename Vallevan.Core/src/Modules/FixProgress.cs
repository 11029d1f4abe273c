namespace Vallevan.Core.Modules;

/// <summary>Progress of a fix: <paramref name="Done"/> of <paramref name="Total"/> items.</summary>
public sealed record FixProgress(string Message, int Done, int Total)
{
    public double Fraction => Total <= 0 ? 0 : Math.Clamp((double)Done / Total, 0, 1);
}
