/*
 * Converts one JSON snapshot of CIM query results into a HardwareInventory, one section at a time.
 * Parse reads the computer-system entry and the board first, because the virtual-machine vendor
 * derived from them decides whether the CPU section reports hardware virtualization. Each section
 * parser reads its own top-level properties through Items and First, which keep only object
 * entries and give empty results for missing ones. Several sections join two result sets on a
 * shared key: VRAM by driver description, partitions by disk number, volumes by drive letter, IP
 * bindings by adapter index, and battery and monitor details by instance name.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Vallevan.Core.Hardware;
using Vallevan.Core.Localization;

namespace Vallevan.Windows.Parsing;

/// <summary>
/// Turns the CIM dictionary collected by the hardware inventory script
/// into a <see cref="HardwareInventory"/>. CIM strings are free-form text
/// written by hardware and BIOS vendors and are only cleaned, never trusted.
/// </summary>
public static class HardwareInventoryParser
{
    /// <summary>Converts one snapshot document; <c>null</c> for anything else.</summary>
    public static HardwareInventory? Parse(string json, DateTimeOffset now)
    {
        // The document is disposed when Parse returns, which invalidates its JsonElements. Every
        // section is therefore built inside this method from the live elements.
        using var document = JsonOutput.Parse(json);
        if (document is null || document.RootElement.ValueKind != JsonValueKind.Object)
            return null;
        var root = document.RootElement;

        // CS (computer system) carries the system vendor and model, which also
        // tell whether the machine is a virtual one.
        var cs = First(root, "Cs");
        // Board is parsed ahead of the object initializer because its vendor and model feed the
        // hypervisor check. It can be null when nothing was read, hence the null-conditional
        // reads.
        var board = ParseBoard(root, cs);
        // A non-null hypervisor suppresses the firmware virtualization text in ParseCpu, since
        // inside a VM those flags describe the guest.
        var hypervisor = HardwareText.VirtualMachineVendor(board?.SystemVendor, board?.SystemModel);

        // Every section is independent: one missing CIM class never costs the rest.
        return new HardwareInventory
        {
            Os = ParseOs(root, now),
            Cpu = ParseCpu(root, cs, hypervisor),
            Memory = ParseMemory(root, cs),
            Gpus = ParseGpus(root),
            Board = board,
            Disks = ParseDisks(root),
            NetworkAdapters = ParseNetwork(root),
            Batteries = ParseBatteries(root),
            Displays = ParseDisplays(root),
            ReadAt = now,
        };
    }

    // --- operating system ----------------------------------------------------

    private static OsInfo? ParseOs(JsonElement root, DateTimeOffset now)
    {
        // ParseOs never returns null in this code: without an Os entry it still reports the
        // firmware mode read from the root.
        var os = First(root, "Os");
        if (os is not { } element)
            return new OsInfo { Firmware = Firmware(JsonOutput.Text(root, "FirmwareType")) };

        // Win32_OperatingSystem captions repeat the vendor name, taking up
        // half a list row.
        var name = JsonOutput.Text(element, "Caption");
        // For example "Microsoft Windows 11 Pro" becomes "Windows 11 Pro". A caption that is empty
        // after this falls back to "Windows".
        if (name.StartsWith("Microsoft ", StringComparison.OrdinalIgnoreCase))
            name = name["Microsoft ".Length..];

        // Uptime is now minus the last boot. A boot at 09:30 read at 12:00 gives 2 h 30 min.
        var lastBoot = Date(JsonOutput.Property(element, "LastBoot"));
        return new OsInfo
        {
            Name = name.Length > 0 ? name : "Windows",
            Version = NullIfEmpty(JsonOutput.Text(element, "BuildNumber")) is { } build
                ? Vallevan.Core.Localization.L.T($"yapı {build}") : null,
            Kernel = NullIfEmpty(JsonOutput.Text(element, "Version")),
            Hostname = NullIfEmpty(JsonOutput.Text(element, "CSName")),
            InstalledAt = Date(JsonOutput.Property(element, "InstallDate")),
            // A boot time that reads as future (clock skew on a fresh VM) is
            // shown as nothing rather than a negative uptime.
            Uptime = lastBoot is { } boot && boot <= now ? now - boot : null,
            Firmware = Firmware(JsonOutput.Text(root, "FirmwareType")),
        };
    }

    /// <summary>
    /// Firmware type as text or as the CIM code (1 = BIOS, 2 = UEFI);
    /// anything else stays unknown.
    /// </summary>
    public static FirmwareMode Firmware(string? value) => value?.Trim().ToUpperInvariant() switch
    {
        "UEFI" or "2" => FirmwareMode.Uefi,
        "LEGACY" or "BIOS" or "1" => FirmwareMode.Bios,
        _ => FirmwareMode.Unknown,
    };

    // --- processor -----------------------------------------------------------

    /// <remarks>
    /// <c>NumberOfCores</c> and <c>NumberOfLogicalProcessors</c> are per
    /// package, summed across sockets here. Virtualization support is read
    /// from <c>Win32_Processor</c> / <c>Win32_ComputerSystem</c>.
    /// </remarks>
    private static CpuInfo? ParseCpu(JsonElement root, JsonElement? cs, string? hypervisor)
    {
        // Only the first package supplies model, vendor, clock and cache figures. Core and thread
        // counts are summed over all packages: two sockets of 8 cores and 16 threads give Cores
        // 16, Threads 32, Sockets 2.
        var packages = Items(root, "Cpu").ToList();
        if (packages.Count == 0)
            return null;
        var first = packages[0];
        var model = HardwareText.Clean(JsonOutput.Text(first, "Name"));
        // With no readable model name the whole CPU section is dropped, even if counts were
        // present.
        if (model is null)
            return null;

        var vendor = HardwareText.CpuVendor(JsonOutput.Text(first, "Manufacturer"));
        // A package missing the field counts as 0, and a total of 0 is reported as null rather
        // than zero cores.
        var cores = packages.Sum(p => (int?)JsonOutput.Int64(p, "NumberOfCores") ?? 0);
        var threads = packages.Sum(p => (int?)JsonOutput.Int64(p, "NumberOfLogicalProcessors") ?? 0);
        var baseMhz = JsonOutput.Int64(first, "MaxClockSpeed");
        var l2 = JsonOutput.Int64(first, "L2CacheSize");
        var l3 = JsonOutput.Int64(first, "L3CacheSize");
        return new CpuInfo
        {
            // Manufacturer strings carry runs of padding whitespace
            // ("10th Gen  Intel(R)  Core(TM) ...").
            Model = Regex.Replace(model, @"\s{2,}", " "),
            Vendor = vendor,
            Cores = cores > 0 ? cores : null,
            Threads = threads > 0 ? threads : null,
            Sockets = packages.Count > 1 ? packages.Count : null,
            BaseMHz = baseMhz is > 0 ? baseMhz : null,
            Architecture = ProcessorArchitecture(JsonOutput.Int64(first, "Architecture")),
            Virtualization = hypervisor is null
                ? VirtualizationText(vendor,
                    Bool(first, "VirtualizationFirmwareEnabled"),
                    Bool(first, "VMMonitorModeExtensions"),
                    cs is { } computerSystem ? Bool(computerSystem, "HypervisorPresent") : null)
                : null,
            Hypervisor = hypervisor,
            L2Cache = l2 is > 0 ? CacheKb(l2.Value) : null,
            L3Cache = l3 is > 0 ? CacheKb(l3.Value) : null,
        };
    }

    /// <summary>
    /// One cell of virtualization support from what the firmware advertises.
    /// <c>HypervisorPresent</c> means a hypervisor — or a virtualization-based
    /// security layer — is using the feature already, in which case the
    /// firmware flags read false and the truth is "on, in use".
    /// </summary>
    public static string? VirtualizationText(
        string vendor, bool? firmwareEnabled, bool? monitorExtensions, bool? hypervisorPresent)
    {
        // The feature name depends on exact matches with the strings CpuVendor returns. The checks
        // run in priority order: a present hypervisor wins over the firmware flags, because while
        // in use those flags read false. Monitor extensions alone means capable but switched off.
        // Only two explicit false values mean unsupported; any other mix, including missing flags,
        // yields null.
        var name = vendor == "Intel" ? "VT-x" : vendor == "AMD" ? "AMD-V" : L.T("Donanım sanallaştırması");
        if (hypervisorPresent == true) return L.T($"{name}: açık, kullanımda (Hyper-V, WSL 2 ya da sanallaştırma tabanlı güvenlik)");
        if (firmwareEnabled == true) return L.T($"{name}: açık");
        if (monitorExtensions == true) return L.T($"{name}: destekleniyor ama BIOS/UEFI'de kapalı");
        if (firmwareEnabled == false && monitorExtensions == false) return L.T($"{name}: desteklenmiyor");
        return null;
    }

    /// <summary>
    /// These are Win32_Processor Architecture codes. Any other code, or a missing one, gives null.
    /// </summary>
    public static string? ProcessorArchitecture(long? code) => code switch
    {
        0 => "x86", 12 => "ARM64", 5 => "ARM", 6 => "Itanium", 9 => "x64", _ => null,
    };

    /// <summary>Binary KB: a power-of-two capacity with a decimal suffix reads wrong.</summary>
    private static string CacheKb(long kb) => kb >= 1024 && kb % 1024 == 0 ? $"{kb / 1024} MB" : $"{kb} KB";

    // --- memory --------------------------------------------------------------

    private static MemoryInfo? ParseMemory(JsonElement root, JsonElement? cs)
    {
        // TotalVisibleMemorySize and FreePhysicalMemory are in kilobytes, so both are scaled by
        // 1024 to bytes.
        long total = 0;
        long? available = null;
        if (First(root, "Os") is { } os)
        {
            total = (JsonOutput.Int64(os, "TotalVisibleMemorySize") ?? 0) * 1024;
            var free = JsonOutput.Int64(os, "FreePhysicalMemory") * 1024;
            // Available memory is kept only alongside a non-zero total, so the view never shows
            // free memory without a total.
            if (free is >= 0 && total > 0) available = free;
        }
        // Without an OS figure the firmware total is the only number left.
        if (total == 0 && cs is { } computerSystem)
            total = JsonOutput.Int64(computerSystem, "TotalPhysicalMemory") ?? 0;

        // Each module prefers ConfiguredClockSpeed and falls back to Speed. The slot name prefers
        // DeviceLocator over BankLabel. Modules with a missing or zero Capacity are removed
        // afterwards, so empty slots never appear as modules.
        var modules = Items(root, "Mem").Select(m =>
        {
            // ConfiguredClockSpeed when the firmware reports it; otherwise Speed.
            var rate = JsonOutput.Int64(m, "ConfiguredClockSpeed") is > 0 and var configured
                ? configured
                : JsonOutput.Int64(m, "Speed");
            return new MemoryModule
            {
                Slot = HardwareText.Clean(JsonOutput.Text(m, "DeviceLocator")) ?? HardwareText.Clean(JsonOutput.Text(m, "BankLabel")),
                SizeBytes = JsonOutput.Int64(m, "Capacity") ?? 0,
                SpeedMTs = rate is > 0 ? (int)rate.Value : null,
                Type = MemoryType(JsonOutput.Int64(m, "SMBIOSMemoryType")),
                Manufacturer = HardwareText.Clean(JsonOutput.Text(m, "Manufacturer")),
                PartNumber = HardwareText.Clean(JsonOutput.Text(m, "PartNumber")),
            };
        }).Where(module => module.SizeBytes > 0).ToList();
        // Slot count is summed over all memory arrays, and a sum of 0 becomes null.
        var slots = Items(root, "MemArray").Sum(a => (int?)JsonOutput.Int64(a, "MemoryDevices") ?? 0);

        return new MemoryInfo
        {
            TotalBytes = total,
            AvailableBytes = available,
            Slots = slots > 0 ? slots : null,
            Modules = modules,
            ModulesNote = modules.Count == 0 ? L.T("Bellek modülleri okunamadı.") : null,
        };
    }

    /// <summary>SMBIOS memory-device type (structure type 17).</summary>
    public static string? MemoryType(long? code) => code switch
    {
        20 => "DDR", 21 => "DDR2", 22 => "DDR2 FB-DIMM", 24 => "DDR3", 26 => "DDR4", 27 => "LPDDR",
        28 => "LPDDR2", 29 => "LPDDR3", 30 => "LPDDR4", 34 => "DDR5", 35 => "LPDDR5", _ => null,
    };

    // --- graphics ------------------------------------------------------------

    private static IReadOnlyList<GpuInfo> ParseGpus(JsonElement root)
    {
        // qwMemorySize, keyed by the driver description, which matches the
        // display name Win32_VideoController reports.
        var vram = Items(root, "Vram")
            .Select(v => (Name: JsonOutput.Text(v, "DriverDesc"), Bytes: JsonOutput.Int64(v, "Bytes")))
            .Where(v => v.Name.Length > 0 && v.Bytes is > 0)
            .GroupBy(v => v.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Bytes!.Value, StringComparer.OrdinalIgnoreCase);
        // The VRAM dictionary above has one entry per driver description compared
        // case-insensitively; grouping first keeps ToDictionary from throwing on repeated names.
        // Here it is looked up with the cleaned adapter name.
        var gpus = new List<GpuInfo>();
        foreach (var gpu in Items(root, "Gpu"))
        {
            var name = HardwareText.Clean(JsonOutput.Text(gpu, "Name"));
            // Nameless adapters and Remote Display Adapter entries are skipped entirely.
            if (name is null || name.Contains("Remote Display Adapter", StringComparison.OrdinalIgnoreCase))
                continue;
            // The adapter object's own AdapterRAM is the fallback for boards the
            // other source does not list. It is 32-bit in the class, so values
            // from 0xFFF00000 up mean not reported, not 4 GB.
            long? bytes = vram.TryGetValue(name, out var v) ? v : null;
            // For example AdapterRAM 2147483648 is kept as 2 GB, while 4293918720 (0xFFF00000) or
            // more is discarded and VRAM stays null.
            if (bytes is null) { var ram = JsonOutput.Int64(gpu, "AdapterRAM"); if (ram is > 0 and < 0xFFF00000L) bytes = ram; }
            var width = JsonOutput.Int64(gpu, "CurrentHorizontalResolution");
            var height = JsonOutput.Int64(gpu, "CurrentVerticalResolution");
            // A refresh rate of 0 or 1 is left out of the mode text. A complete reading gives
            // "1920 × 1080 @ 60 Hz".
            var refresh = JsonOutput.Int64(gpu, "CurrentRefreshRate");
            gpus.Add(new GpuInfo
            {
                Name = name,
                Vendor = HardwareText.ShortVendor(JsonOutput.Text(gpu, "AdapterCompatibility")),
                DriverVersion = HardwareText.Clean(JsonOutput.Text(gpu, "DriverVersion")),
                DriverDate = DateText(JsonOutput.Property(gpu, "DriverDate")),
                VramBytes = bytes,
                CurrentMode = width is > 0 && height is > 0
                    ? $"{width} × {height}{(refresh is > 1 ? $" @ {refresh} Hz" : "")}"
                    : null,
            });
        }
        return gpus;
    }

    // --- motherboard, firmware, chassis --------------------------------------

    private static BoardInfo? ParseBoard(JsonElement root, JsonElement? cs)
    {
        var board = First(root, "Board");
        var bios = First(root, "Bios");
        // Only the first ChassisTypes element is used. If it is not a number the chassis type is
        // null, even when later elements are numbers.
        var chassisType = First(root, "Enclosure") is { } enclosure
            && JsonOutput.Property(enclosure, "ChassisTypes") is { } types
            ? JsonOutput.Items(types).Select(t =>
                    t.ValueKind == JsonValueKind.Number && t.TryGetInt32(out var value) ? (int?)value : null)
                .FirstOrDefault()
            : null;

        var info = new BoardInfo
        {
            SystemVendor = cs.HasValue ? HardwareText.Clean(JsonOutput.Text(cs.Value, "Manufacturer")) : null,
            SystemModel = cs.HasValue ? HardwareText.Clean(JsonOutput.Text(cs.Value, "Model")) : null,
            BoardVendor = board.HasValue ? HardwareText.Clean(JsonOutput.Text(board.Value, "Manufacturer")) : null,
            BoardModel = board.HasValue ? HardwareText.Clean(JsonOutput.Text(board.Value, "Product")) : null,
            BoardVersion = board.HasValue ? HardwareText.Clean(JsonOutput.Text(board.Value, "Version")) : null,
            BiosVendor = bios.HasValue ? HardwareText.Clean(JsonOutput.Text(bios.Value, "Manufacturer")) : null,
            BiosVersion = bios.HasValue ? HardwareText.Clean(JsonOutput.Text(bios.Value, "SMBIOSBIOSVersion")) : null,
            BiosDate = bios.HasValue ? DateText(JsonOutput.Property(bios.Value, "ReleaseDate")) : null,
            Chassis = HardwareText.ChassisName(chassisType),
        };
        // The result is null when info equals a freshly constructed BoardInfo under BoardInfo's
        // equality operator.
        return info == new BoardInfo() ? null : info;
    }

    // --- storage -------------------------------------------------------------

    private static IReadOnlyList<DiskInfo> ParseDisks(JsonElement root)
    {
        // Volumes by drive letter, partitions by disk number.
        var volumes = Items(root, "Vols")
            .Select(v => (Letter: JsonOutput.Text(v, "Letter"),
                FileSystem: HardwareText.Clean(JsonOutput.Text(v, "FileSystem")),
                Label: HardwareText.Clean(JsonOutput.Text(v, "FileSystemLabel"))))
            .Where(v => v.Letter.Length == 1)
            .GroupBy(v => v.Letter, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        // Partitions are kept as a flat list and filtered per disk below by comparing DiskNumber
        // text with the disk's DeviceId text.
        var parts = Items(root, "Parts")
            .Select(p => (Disk: JsonOutput.Text(p, "DiskNumber"),
                Number: JsonOutput.Int64(p, "PartitionNumber") ?? 0,
                Letter: JsonOutput.Text(p, "Letter"),
                Size: JsonOutput.Int64(p, "Size") ?? 0))
            .ToList();
        var disks = new List<DiskInfo>();
        foreach (var disk in Items(root, "Disks"))
        {
            var device = JsonOutput.Text(disk, "DeviceId");
            var model = HardwareText.Clean(JsonOutput.Text(disk, "FriendlyName"))
                ?? HardwareText.Clean(JsonOutput.Text(disk, "Model")) ?? "Disk " + device;
            var media = PhysicalDiskParser.MediaTypeName(JsonOutput.Property(disk, "MediaType"));
            var bus = BusType(JsonOutput.Property(disk, "BusType"));
            var health = PhysicalDiskParser.HealthName(JsonOutput.Property(disk, "HealthStatus"));

            var partitions = parts
                .Where(p => p.Disk == device).OrderBy(p => p.Number)
                .Select(p =>
                {
                    // A partition without a single-letter drive, or whose letter has no volume
                    // entry, gets the default tuple, so its file system and label are null.
                    var volume = p.Letter.Length == 1 && volumes.TryGetValue(p.Letter, out var v) ? v : default;
                    return new PartitionInfo(
                        p.Letter.Length == 1 ? p.Letter.ToUpperInvariant() + ":" : L.T($"Bölüm {p.Number}"),
                        p.Size, volume.FileSystem,
                        // CIM carries no free-space figure.
                        null, volume.Label);
                }).ToList();

            disks.Add(new DiskInfo
            {
                Device = device.Length is > 0 ? "Disk " + device : "",
                Model = model,
                SizeBytes = JsonOutput.Int64(disk, "Size") ?? 0,
                Kind = DiskKindOf(model, media, bus),
                Bus = bus,
                Health = health switch
                {
                    "Healthy" => L.T("İyi"),
                    "Warning" => L.T("Uyarı — Windows bu diskte sorun bildiriyor; yedek alın"),
                    "Unhealthy" => L.T("Sağlıksız — yedek alın"),
                    _ => null,
                },
                Healthy = health switch { "Healthy" => true, "Warning" or "Unhealthy" => false, _ => null },
                Partitions = partitions,
            });
        }
        return disks;
    }

    /// <summary>
    /// Storage bus type, as a numeric code or as text, to a display name.
    /// </summary>
    public static string? BusType(JsonElement? value)
    {
        // Numeric codes are mapped here; 14 and 15 share the localized virtual label. A value that
        // is not an Int32 number falls through to the text path below.
        if (value is { } element && element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out var code))
            return code switch
            {
                1 => "SCSI", 2 => "ATAPI", 3 => "ATA", 4 => "IEEE 1394", 6 => "Fibre Channel",
                7 => "USB", 8 => "RAID", 9 => "iSCSI", 10 => "SAS", 11 => "SATA", 12 => "SD",
                13 => "MMC", 14 or 15 => L.T("Sanal"), 16 => L.T("Depolama Alanları"), 17 => "NVMe", _ => null,
            };
        // Text bus names keep their cleaned form, except that NVMe gets its canonical casing and
        // the listed acronyms are upper-cased: "sata" gives "SATA", "nvme" gives "NVMe".
        var name = HardwareText.Clean(JsonOutput.Text(value));
        return name is null ? null :
            name.Equals("NVMe", StringComparison.OrdinalIgnoreCase) ? "NVMe" :
            name.ToUpperInvariant() is "USB" or "SATA" or "SAS" or "ATA" or "SCSI" or "RAID" ? name.ToUpperInvariant() : name;
    }

    /// <summary>
    /// What the icon should be: virtual disks by bus or model, NVMe and USB by
    /// transport, SSD vs HDD from the media-type field otherwise.
    /// </summary>
    public static DiskKind DiskKindOf(string model, string mediaType, string? bus)
    {
        // Bus is compared with the same localized string BusType produces for codes 14 and 15, so
        // both must go through L.T. Virtual is checked first, so a virtual NVMe disk still shows
        // as Virtual.
        if (bus == L.T("Sanal") || model.Contains("Virtual", StringComparison.OrdinalIgnoreCase)
            || model.Contains("VMware", StringComparison.OrdinalIgnoreCase)
            || model.Contains("QEMU", StringComparison.OrdinalIgnoreCase)
            || model.Contains("VBOX", StringComparison.OrdinalIgnoreCase))
            return DiskKind.Virtual;
        if (bus == "NVMe")
            return DiskKind.Nvme;
        if (bus == "USB")
            return DiskKind.Usb;
        // The media type is the last resort, and "SCM" is counted as an SSD.
        return mediaType.ToUpperInvariant() switch { "SSD" or "SCM" => DiskKind.Ssd, "HDD" => DiskKind.Hdd, _ => DiskKind.Unknown };
    }

    /// <summary>
    /// IPAddress may be an array or a single string, and both forms are gathered. Entries sharing
    /// an Index are merged, then filtered to IPv4 and de-duplicated.
    /// </summary>
    private static IReadOnlyList<NetworkAdapterInfo> ParseNetwork(JsonElement root)
    {
        // IP bindings are keyed by the adapter's Index.
        var addresses = Items(root, "NetCfg")
            .Select(c => (Index: JsonOutput.Text(c, "Index"),
                Ipv4: JsonOutput.Property(c, "IPAddress") is { } ip
                    ? JsonOutput.Items(ip).Select(x => JsonOutput.Text(x))
                        .Concat(ip.ValueKind == JsonValueKind.String
                            ? new[] { ip.GetString() ?? "" } : Array.Empty<string>()).ToList()
                    : new List<string>()))
            .GroupBy(c => c.Index)
            .ToDictionary(g => g.Key,
                g => (IReadOnlyList<string>)g.SelectMany(x => x.Ipv4).Where(IsIPv4).Distinct().ToList());
        var adapters = new List<NetworkAdapterInfo>();
        foreach (var adapter in Items(root, "Net"))
        {
            // Virtual filter/bridge drivers, Bluetooth PAN, RAS shims and Hyper-V
            // internal switches are part of the box and not the thing someone is
            // looking at when they ask for the network adapter.
            var pnpId = JsonOutput.Text(adapter, "PNPDeviceID");
            var rawName = HardwareText.Clean(JsonOutput.Text(adapter, "Name")) ?? "";
            // Adapters whose PnP ID starts with ROOT\, SWD\ or BTH, or whose name mentions
            // Bluetooth, are skipped before any other field is read.
            if (pnpId.StartsWith(@"ROOT\", StringComparison.OrdinalIgnoreCase)
                || pnpId.StartsWith(@"SWD\", StringComparison.OrdinalIgnoreCase)
                || pnpId.StartsWith("BTH", StringComparison.OrdinalIgnoreCase)
                || rawName.Contains("Bluetooth", StringComparison.OrdinalIgnoreCase))
                continue;

            var connection = HardwareText.Clean(JsonOutput.Text(adapter, "NetConnectionID"));
            var speed = JsonOutput.Int64(adapter, "Speed");
            var status = JsonOutput.Int64(adapter, "NetConnectionStatus");
            // The wireless test looks at the driver name and the connection name together, so a
            // Wi-Fi connection name marks the adapter even when the driver name does not.
            // "Kablosuz" covers the localized connection names.
            var name = $"{rawName} {connection}";
            // When a connection name exists it becomes the display name, and the driver name moves
            // to Description.
            adapters.Add(new NetworkAdapterInfo
            {
                Name = connection ?? rawName,
                Description = connection is not null ? rawName : null,
                MacMasked = HardwarePrivacy.MaskMac(JsonOutput.Text(adapter, "MACAddress")),
                IPv4 = addresses.GetValueOrDefault(JsonOutput.Text(adapter, "Index")) ?? Array.Empty<string>(),
                SpeedBitsPerSecond = speed is > 0 and < 1_000_000_000_000 ? speed : null,
                Connected = status switch { 2 => true, null => null, _ => false },
                Wireless = name.Contains("Wi-Fi", StringComparison.OrdinalIgnoreCase)
                    || name.Contains("Wireless", StringComparison.OrdinalIgnoreCase)
                    || name.Contains("WLAN", StringComparison.OrdinalIgnoreCase)
                    || name.Contains("802.11", StringComparison.OrdinalIgnoreCase)
                    || name.Contains("Kablosuz", StringComparison.OrdinalIgnoreCase),
            });
        }
        return adapters;
    }

    private static bool IsIPv4(string s) => s.Count(c => c == '.') == 3 && !s.Contains(':');

    // --- batteries -----------------------------------------------------------

    private static IReadOnlyList<BatteryInfo> ParseBatteries(JsonElement root)
    {
        // Win32_Battery and BatteryStaticData are paired by position;
        // BatteryFullChargedCapacity and BatteryCycleCount are keyed by the
        // static data's instance name.
        var statics = Items(root, "Battery").ToList();
        var staticData = Items(root, "BatteryStatic").ToList();
        var full = Items(root, "BatteryFull")
            .ToDictionary(x => JsonOutput.Text(x, "InstanceName"),
                x => JsonOutput.Int64(x, "FullChargedCapacity"), StringComparer.OrdinalIgnoreCase);
        var cycles = Items(root, "BatteryCycle")
            .ToDictionary(x => JsonOutput.Text(x, "InstanceName"),
                x => JsonOutput.Int64(x, "CycleCount"), StringComparer.OrdinalIgnoreCase);
        var batteries = new List<BatteryInfo>();
        // The loop runs to the longer of the two lists, so an unmatched entry on either side still
        // yields a battery with the other half's fields null.
        for (var i = 0; i < Math.Max(statics.Count, staticData.Count); i++)
        {
            var status = i < statics.Count ? statics[i] : (JsonElement?)null;
            var info = i < staticData.Count ? staticData[i] : (JsonElement?)null;
            // Without static data the instance is "", and the capacity and cycle lookups then find
            // nothing unless an entry has an empty instance name.
            var instance = info is { } element ? JsonOutput.Text(element, "InstanceName") : "";
            var designed = info is { } static0 ? JsonOutput.Int64(static0, "DesignedCapacity") : null;
            var fullCharged = full.GetValueOrDefault(instance);
            var cycleCount = cycles.GetValueOrDefault(instance);
            batteries.Add(new BatteryInfo
            {
                Name = (status.HasValue ? HardwareText.Clean(JsonOutput.Text(status.Value, "Name")) : null) ?? $"Pil {i + 1}",
                Manufacturer = info.HasValue ? HardwareText.Clean(JsonOutput.Text(info.Value, "ManufactureName")) : null,
                Model = info.HasValue ? HardwareText.Clean(JsonOutput.Text(info.Value, "DeviceName")) : null,
                Technology = status.HasValue ? Chemistry(JsonOutput.Int64(status.Value, "Chemistry")) : null,
                DesignCapacity = designed is > 0 ? designed : null,
                FullCapacity = fullCharged is > 0 ? fullCharged : null,
                CapacityUnit = "mWh",   // Full-Charged Capacity is reported in mWh
                CycleCount = cycleCount is > 0 ? (int?)cycleCount : null,
                ChargePercent = status is { } s && JsonOutput.Int64(s, "EstimatedChargeRemaining") is >= 0 and <= 100 and var pct ? (int)pct : null,
                Status = status.HasValue ? BatteryStatus(JsonOutput.Int64(status.Value, "BatteryStatus")) : null,
            });
        }
        return batteries;
    }

    /// <summary>Win32_Battery.BatteryStatus: 6..9 are charging states, 10 is undefined, 11 partially charged.</summary>
    public static string? BatteryStatus(long? code) => code switch
    {
        1 => L.T("Pilden çalışıyor"), 2 => L.T("Fişe takılı"), 3 => L.T("Dolu"),
        4 => L.T("Düşük"), 5 => L.T("Kritik"), >= 6 and <= 9 => L.T("Şarj oluyor"), 11 => L.T("Kısmen dolu"),
        _ => null,
    };

    /// <summary>
    /// Win32_Battery Chemistry codes; codes not listed, including missing ones, give null.
    /// </summary>
    public static string? Chemistry(long? code) => code switch
    {
        3 => L.T("Kurşun asit"), 4 => L.T("Nikel kadmiyum (NiCd)"),
        5 => L.T("Nikel metal hidrür (NiMH)"), 6 => L.T("Lityum iyon (Li-ion)"),
        7 => L.T("Çinko hava"), 8 => L.T("Lityum polimer (Li-Po)"), _ => null,
    };

    // --- displays ------------------------------------------------------------

    private static IReadOnlyList<DisplayInfo> ParseDisplays(JsonElement root)
    {
        // Modes and sizes are keyed by the same instance name WmiMonitorID uses.
        var modes = Items(root, "MonitorModes")
            .ToDictionary(m => JsonOutput.Text(m, "InstanceName"), m => m, StringComparer.OrdinalIgnoreCase);
        // Modes and sizes are dictionaries keyed by instance name, so a monitor missing from
        // either simply lacks those fields.
        var sizes = Items(root, "MonitorSize")
            .ToDictionary(m => JsonOutput.Text(m, "InstanceName"), m => m, StringComparer.OrdinalIgnoreCase);
        var displays = new List<DisplayInfo>();
        foreach (var id in Items(root, "MonitorId"))
        {
            var instance = JsonOutput.Text(id, "InstanceName");
            var name = HardwareText.Clean(JsonOutput.Text(id, "Name"));
            var maker = HardwareText.Clean(JsonOutput.Text(id, "Maker"));
            int? width = null, height = null;
            double? refresh = null;
            double? diagonal = null;
            if (modes.TryGetValue(instance, out var mode))
            {
                width = JsonOutput.Int64(mode, "Width") is > 0 and var w ? (int)w : null;
                height = JsonOutput.Int64(mode, "Height") is > 0 and var h ? (int)h : null;
                var num = JsonOutput.Int64(mode, "RefreshNum");
                var den = JsonOutput.Int64(mode, "RefreshDen");
                // Refresh is a rational value rounded to two places: 59940/1000 gives 59.94.
                if (num is > 0 && den is > 0) refresh = Math.Round((double)num.Value / den.Value, 2);
            }
            // The diagonal is computed from the maximum image size in centimetres: 48 by 36 gives
            // a 60 cm hypotenuse, which is 23.6 inches.
            if (sizes.TryGetValue(instance, out var size)
                && JsonOutput.Int64(size, "MaxHorizontalImageSize") is > 0 and var hcm
                && JsonOutput.Int64(size, "MaxVerticalImageSize") is > 0 and var vcm)
                diagonal = Math.Round(Math.Sqrt(hcm * hcm + vcm * vcm) / 2.54, 1);
            displays.Add(new DisplayInfo
            {
                Name = name ?? (maker is not null ? L.T($"{maker} ekranı") : L.T("Ekran")),
                Width = width,
                Height = height,
                RefreshHz = refresh,
                IsNativeMode = true,
                DiagonalInches = diagonal,
            });
        }
        return displays;
    }

    // --- JSON plumbing -------------------------------------------------------

    private static JsonElement? First(JsonElement root, string name) => Items(root, name).Cast<JsonElement?>().FirstOrDefault();

    /// <summary>
    /// A missing property yields an empty sequence, and non-object entries are dropped, so callers
    /// only ever see objects.
    /// </summary>
    private static IEnumerable<JsonElement> Items(JsonElement root, string name)
        => JsonOutput.Property(root, name) is { } element ? JsonOutput.Items(element).Where(x => x.ValueKind == JsonValueKind.Object) : [];

    /// <summary>
    /// Only JSON true and false are read; strings such as "True", numbers and null all give null.
    /// </summary>
    private static bool? Bool(JsonElement e, string name) => JsonOutput.Property(e, name) is { } element
        ? element.ValueKind switch { JsonValueKind.True => true, JsonValueKind.False => false, _ => null }
        : null;

    private static string? NullIfEmpty(string s) => s.Length == 0 ? null : s;

    /// <summary>
    /// A parseable date is formatted by HardwareText.Date. Otherwise the raw text is handed to
    /// NormalizeDate.
    /// </summary>
    private static string? DateText(JsonElement? value) => Date(value) is { } date ? HardwareText.Date(date) : HardwareText.NormalizeDate(JsonOutput.Text(value));

    /// <summary>CIM dates, either a <c>/Date(ms)/</c> value or a date string; <c>null</c> when unreadable.</summary>
    public static DateTimeOffset? Date(JsonElement? value)
    {
        // Missing or blank values give null before any parsing is tried.
        var text = JsonOutput.Text(value).Trim();
        if (text.Length == 0) return null;
        // The index in TakeWhile counts from just after "/Date(", so a leading minus is accepted.
        // For example "/Date(86400000+0100)/" reads 86400000 ms, one day after the Unix epoch. The
        // year cutoff below does not apply to this form.
        if (text.StartsWith("/Date(", StringComparison.Ordinal))
            // The millisecond value is the instant; any trailing offset is ignored.
            return long.TryParse(new string(text[6..].TakeWhile((c, i) => char.IsAsciiDigit(c) || (i == 0 && c == '-')).ToArray()),
                NumberStyles.Integer, CultureInfo.InvariantCulture, out var ms)
                ? DateTimeOffset.FromUnixTimeMilliseconds(ms) : null;
        // A string without an offset is taken as local time; dates up to 1980
        // are placeholders and read as nothing.
        return DateTime.TryParse(text, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeLocal, out var fromText) && fromText.Year > 1980 ? new DateTimeOffset(fromText) : null;
    }
}
