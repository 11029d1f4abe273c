/*
 * Firmware and disk kinds, each with an Unknown first member, and an async hardware-inventory
 * reader.
 */
namespace Vallevan.Core.Hardware;

public enum FirmwareMode
{
    Unknown,
    Uefi,
    Bios,
}

public enum DiskKind
{
    Unknown,
    Nvme,
    Ssd,
    Hdd,
    Usb,
    Virtual,
}

public interface IHardwareInventoryProvider
{
    Task<HardwareInventory> ReadAsync(CancellationToken ct);
}
