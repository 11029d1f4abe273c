namespace Vallevan.Core.Shredding;

/// <summary>
/// Result of a shred run. <see cref="Items"/> holds one outcome per planned target;
/// <see cref="Problems"/> every file, folder or target that was not shredded.
/// </summary>
public sealed record ShredReport
{
    public int ShreddedFiles { get; init; }
    public int ShreddedFolders { get; init; }
    /// <summary>Bytes written over all passes.</summary>
    public long BytesOverwritten { get; init; }
    public int Passes { get; init; }
    public bool Cancelled { get; init; }
    public IReadOnlyList<ShredItem> Items { get; init; } = [];
    public IReadOnlyList<ShredItem> Problems { get; init; } = [];
    public IReadOnlyList<string> Warnings { get; init; } = [];
    public bool Success => !Cancelled && Problems.Count == 0;
}
