namespace Vallevan.Core.Trends;

/// <summary>
/// Bits of the NVMe SMART / health log "Critical Warning" byte (NVMe base specification,
/// Get Log Page 02h, byte 0).
/// </summary>
public static class NvmeReadings
{
    public const int CriticalWarningSpare = 0x01;
    public const int CriticalWarningTemperature = 0x02;
    public const int CriticalWarningDegraded = 0x04;
    public const int CriticalWarningReadOnly = 0x08;
    public const int CriticalWarningVolatileMemory = 0x10;
    public const int CriticalWarningPersistentMemoryReadOnly = 0x20;
}
