namespace Vallevan.Core.Hardware;

/// <summary>
/// Snapshot of what the machine is, read once. The model itself never re-reads.
///
/// <c>Notes</c> holds soft failures: a source that could not read one class
/// of device says so here instead of failing as a whole.
/// </summary>
public sealed record HardwareInventory
{
    /// <summary>
    /// Every member has a non-null default, so a source that read nothing still leaves an empty
    /// value rather than null.
    /// </summary>
    public OsInfo Os { get; init; } = new();
    public CpuInfo Cpu { get; init; } = new();
    public MemoryInfo Memory { get; init; } = new();
    public IReadOnlyList<GpuInfo> Gpus { get; init; } = Array.Empty<GpuInfo>();
    public BoardInfo Board { get; init; } = new();
    public IReadOnlyList<DiskInfo> Disks { get; init; } = Array.Empty<DiskInfo>();
    public IReadOnlyList<NetworkAdapterInfo> NetworkAdapters { get; init; } = Array.Empty<NetworkAdapterInfo>();
    public IReadOnlyList<BatteryInfo> Batteries { get; init; } = Array.Empty<BatteryInfo>();
    public IReadOnlyList<DisplayInfo> Displays { get; init; } = Array.Empty<DisplayInfo>();
    /// <summary>
    /// Soft failures go here while the other fields keep their defaults, so an empty list does not
    /// imply a complete read.
    /// </summary>
    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Time of the single read. Consumers should treat the data as of this moment, since it is
    /// never refreshed.
    /// </summary>
    public DateTimeOffset ReadAt { get; init; }
}
