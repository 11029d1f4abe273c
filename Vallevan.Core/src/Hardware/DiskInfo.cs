namespace Vallevan.Core.Hardware;

/// <summary>One physical disk with its partitions.</summary>
public sealed record DiskInfo
{
    public string Device { get; init; } = "";
    public string Model { get; init; } = "";
    public long SizeBytes { get; init; }
    public DiskKind Kind { get; init; }
    public string? Bus { get; init; }
    /// <summary>Health as display text; <see cref="Healthy"/> is the same verdict as a flag (null: unknown).</summary>
    public string? Health { get; init; }
    public bool? Healthy { get; init; }
    public IReadOnlyList<PartitionInfo> Partitions { get; init; } = [];
}
