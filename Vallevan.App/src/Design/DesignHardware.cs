/*
 * Builds a system-info module for the design view. Its provider returns a fixed hardware inventory
 * instead of reading the machine. ReadAsync waits 400 ms, then fills OS, CPU, memory, GPU, board,
 * disk, network, display and battery sections with sample values. User-facing text goes through
 * L.T so it follows the active language. DesignHealth.IsLaptop decides both the chassis text and
 * whether a battery is listed, which keeps the two consistent. Only ReadAt and the
 * IsLaptop-dependent parts can differ between calls.
 */
using Vallevan.Core.Hardware;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules.Common;

namespace Vallevan.App.Design;

/// <summary>
/// Donanım modülünü sabit örnek verilerle oluşturur; tasarım görünümü için.
/// </summary>
internal static class DesignHardware
{
    /// <summary>
    /// The provider holds no state, so a new one per module costs nothing and shares nothing.
    /// </summary>
    public static SystemInfoModule CreateModule() =>
        new SystemInfoModule(new DesignHardwareProvider());
}

/// <summary>
/// Kısa bir gecikmeden sonra sistemi okumadan sabit bir donanım envanteri döndürür.
/// </summary>
internal sealed class DesignHardwareProvider : IHardwareInventoryProvider
{
    /// <summary>
    /// MB and GB are binary units, 2^20 and 2^30 bytes, so 32L * GB is 34,359,738,368 bytes.
    /// </summary>
    private const long MB = 1024L * 1024;
    private const long GB = 1024L * 1024 * 1024;

    public async Task<HardwareInventory> ReadAsync(CancellationToken ct)
    {
        // The delay lets loading states appear; cancelling ct throws before any inventory is
        // built.
        await Task.Delay(400, ct).ConfigureAwait(false);
        // now is taken after the delay, so ReadAt marks the end of the simulated read.
        var now = DateTimeOffset.Now;

        return new HardwareInventory
        {
            Os = new OsInfo
            {
                Name = "Ubuntu 24.04.1 LTS",
                Version = "24.04 (noble)",
                Kernel = "6.8.0-45-generic",
                Architecture = "64 bit (x86-64)",
                Hostname = "atolye",
                InstalledAt = new DateTimeOffset(2024, 5, 12, 14, 20, 0, TimeSpan.FromHours(3)),
                Uptime = TimeSpan.FromHours(76.3),
                Firmware = FirmwareMode.Uefi,
                SecureBoot = true,
            },
            Cpu = new CpuInfo
            {
                Model = "AMD Ryzen 7 5800X 8-Core Processor",
                Vendor = "AMD",
                Cores = 8, Threads = 16, Sockets = 1,
                MaxMHz = 4850, Architecture = "x86_64",
                Virtualization = L.T("AMD-V (destekleniyor, açık)"),
                L2Cache = "4 MiB", L3Cache = "32 MiB",
            },
            Memory = new MemoryInfo
            {
                TotalBytes = 32L * GB, AvailableBytes = 19_876 * MB,
                ModulesNote = L.T("Bellek modülleri root yetkisi olmadan okunamıyor."),
            },
            Gpus = [new GpuInfo
            {
                // VramBytes works out to 12 GiB, 12,884,901,888 bytes.
                Name = "AMD Radeon RX 6700 XT", Vendor = "AMD",
                Driver = L.T("amdgpu (çekirdekle gelir)"), VramBytes = 12L * GB,
            }],
            Board = new BoardInfo
            {
                SystemVendor = "Micro-Star International Co., Ltd.",
                SystemModel = "MS-7C91",
                BoardVendor = "Micro-Star International Co., Ltd.",
                BoardModel = "MAG B550 TOMAHAWK (MS-7C91)",
                BoardVersion = "2.0",
                BiosVendor = "American Megatrends International, LLC.",
                BiosVersion = "A.H0",
                BiosDate = HardwareText.NormalizeDate("03/14/2024"),
                Chassis = DesignHealth.IsLaptop ? L.T("Dizüstü") : L.T("Masaüstü"),
            },
            Disks =
            [
                new DiskInfo
                {
                    // SizeBytes is the drive's full byte count, while partitions use binary units:
                    // 512 MiB plus 931 GiB is 1,000,190,509,056 bytes, leaving about 14 MB
                    // unassigned.
                    Device = "nvme0n1",
                    Model = "Samsung SSD 980 PRO 1TB",
                    SizeBytes = 1_000_204_886_016,
                    Kind = DiskKind.Ssd, Bus = "NVMe",
                    Health = L.T("İyi · ömür kullanımı %3 · 41 °C"),
                    Healthy = true,
                    Partitions =
                    [
                        new("nvme0n1p1", 512 * MB, "vfat", "/boot/efi", null),
                        new("nvme0n1p2", 931 * GB, "ext4", "/", null),
                    ],
                },
                new DiskInfo
                {
                    Device = "sda",
                    Model = "ST2000DM008-2FR102",
                    SizeBytes = 2_000_398_934_016,
                    Kind = DiskKind.Hdd, Bus = "SATA",
                    Health = L.T("İyi · 34 °C"),
                    Healthy = true,
                    Partitions = [new("sda1", 1_863 * GB, "ntfs", "/mnt/veri", L.T("Veri"))],
                },
            ],
            NetworkAdapters =
            [
                new NetworkAdapterInfo
                {
                    // MAC addresses are stored already masked. The wired adapter reports its speed
                    // in bits per second, 1,000,000,000 for 1 Gbit/s. The disconnected wireless
                    // adapter sets no address or speed.
                    Name = "enp5s0", Description = "Realtek RTL8125 2.5GbE Controller",
                    MacMasked = "••:••:••:••:3F:A1",
                    IPv4 = ["192.168.1.42"],
                    SpeedBitsPerSecond = 1_000_000_000,
                    Connected = true,
                },
                new NetworkAdapterInfo
                {
                    Name = "wlp4s0", Description = "Intel Wi-Fi 6 AX200", MacMasked = "••:••:••:••:7B:0E",
                    Connected = false, Wireless = true,
                },
            ],
            Displays =
            [
                new DisplayInfo
                {
                    // RefreshHz takes fractional values, as the second display's 143.98 shows.
                    Name = "DELL U2720Q", Connector = "DP-1",
                    Width = 3840, Height = 2160, RefreshHz = 60, DiagonalInches = 27,
                },
                new DisplayInfo
                {
                    Name = "LG ULTRAGEAR", Connector = "HDMI-A-1",
                    Width = 2560, Height = 1440, RefreshHz = 143.98, DiagonalInches = 27,
                },
            ],
            Batteries = DesignHealth.IsLaptop
                ? [new BatteryInfo
                {
                    // Capacities are in the unit named by CapacityUnit; 50,390 of a 57,000 design
                    // capacity gives about 88.4% remaining health.
                    Name = "BAT0", Manufacturer = "Sunwoda", Model = "5B10W13930", Technology = "Li-poly",
                    DesignCapacity = 57_000, FullCapacity = 50_390, CapacityUnit = "mWh",
                    CycleCount = 256, ChargePercent = 78, Status = L.T("Şarj oluyor"), ChargeLimitPercent = 100,
                }]
                : [],
            ReadAt = now,
        };
    }
}
