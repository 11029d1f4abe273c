namespace Vallevan.Linux.Native;

/// <summary>S.M.A.R.T. screen vocabulary for one physical disk. Populated by
/// <see cref="UdisksSmart"/> from the UDisks2 Drive.Ata / NVMe.Controller data. The
/// value-to-screen-label conversions are the cross-platform Vallevan.Core DiskCriticalValues/
/// SmartAttributes — per-OS code only fills this record from its own source.</summary>
public sealed partial record DriveSmart(string Model, long SizeBytes, bool IsNvme, bool? Failing,
    double? TemperatureC, long? PowerOnHours, long? BadSectors, int? PercentUsed, string? CriticalWarning)
{
    /// <summary>UDisks2 object path (for SmartGetAttributes CallArgs).</summary>
    public string? ObjectPath { get; init; }
    /// <summary>UDisks2 Drive.Ata.SmartEnabled.</summary>
    public bool AtaSmartEnabled { get; init; }
    /// <summary>UDisks2 ConnectionBus (usb/nvme); null when empty.</summary>
    public string? ConnectionBus { get; init; }
    /// <summary>NVMe CriticalWarning string ("0" / "" / "[Cold]") → the Core bitmask; null when
    /// no warning string was reported.</summary>
    public int? CriticalWarningBits => CriticalWarning == null ? null
        : Vallevan.Core.Trends.SmartAttributes.CriticalWarningBits(
            CriticalWarning.Split(new[] { ' ', ',', '[', ']', '\'' }, StringSplitOptions.RemoveEmptyEntries));
    /// <summary>True when udisks reported any health figure for the disk; a drive listed only by
    /// model and size has no SMART data to judge.</summary>
    public bool HasSmart => Failing.HasValue || PercentUsed.HasValue || TemperatureC.HasValue
                            || PowerOnHours.HasValue || BadSectors.HasValue || CriticalWarning != null;
}
