namespace Vallevan.Core.Hardware;

/// <summary>One partition of a disk; the mount point (or drive) is null when it is not mounted.</summary>
public sealed record PartitionInfo(string Name, long SizeBytes, string? FileSystem, string? MountPoint, string? Label);
