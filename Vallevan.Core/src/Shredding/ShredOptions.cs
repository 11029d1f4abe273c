namespace Vallevan.Core.Shredding;

/// <summary>How many times each file is overwritten: 1 (random data) or 3 (zeros, ones, random).</summary>
public sealed record ShredOptions(int Passes)
{
    public static IReadOnlyList<int> AllowedPasses { get; } = [1, 3];
}
