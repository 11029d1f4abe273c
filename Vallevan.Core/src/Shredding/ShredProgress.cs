namespace Vallevan.Core.Shredding;

/// <summary>Share of the work done (0–1) and the path being overwritten.</summary>
public sealed record ShredProgress(double Fraction, string Path);
