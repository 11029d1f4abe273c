namespace Vallevan.Core.Platform;

/// <summary>A short description of the machine.</summary>
public sealed record SystemInfo(
    string OsName,
    string OsVersion,
    string Kernel,
    string Hostname,
    string UserName,
    string CpuModel,
    int CpuCores,
    long TotalMemoryBytes,
    TimeSpan Uptime,
    IReadOnlyList<VolumeInfo> Volumes,
    bool IsElevated,
    string Architecture);
