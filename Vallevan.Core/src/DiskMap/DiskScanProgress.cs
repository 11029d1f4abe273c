namespace Vallevan.Core.DiskMap;

/// <summary>Running totals of a scan; <paramref name="CurrentPath"/> is null in the final report.</summary>
public sealed record DiskScanProgress(long Files, long Bytes, long Folders, string? CurrentPath);
