namespace Vallevan.Core.Shredding;

/// <summary>What a shred run would destroy, measured before asking; refused paths are listed apart.</summary>
public sealed record ShredPlan(IReadOnlyList<ShredTarget> Targets, IReadOnlyList<ShredRefusal> Refused)
{
    public bool IsEmpty => Targets.Count == 0;
    public int FileCount => Targets.Sum(t => t.Files);
    public long TotalBytes => Targets.Sum(t => t.Bytes);
}
