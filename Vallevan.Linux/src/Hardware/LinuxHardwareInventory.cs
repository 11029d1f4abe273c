using System.Globalization;
using Vallevan.Core.Hardware;
using Vallevan.Core.Localization;
using Vallevan.Core.Platform;
using Vallevan.Linux.Native;

namespace Vallevan.Linux.Hardware;

/// <summary>
/// Reads hardware facts from the standard <c>/sys</c>, <c>/proc</c> and <c>/etc</c>
/// interfaces and from the common diagnostic tools. A tool that is not installed is
/// skipped, and the report says which parts are missing because of it.
/// </summary>
public sealed class LinuxHardwareInventory(CommandRunner commands) : IHardwareInventoryProvider
{
    /// <summary>
    /// Bound to call sites, never to a language: the text is resolved when it is built, so
    /// it always follows the culture that is active at that moment.
    /// </summary>
    public static string MemoryModulesNeedRoot => L.T("Bellek modülleri root yetkisi olmadan okunamıyor.");

    // The five diagnostic processes are independent. Started together they cost the
    // longest one's time instead of their sum, which is the difference between a
    // refresh that feels instant and one that does not.
    public async Task<HardwareInventory> ReadAsync(CancellationToken ct)
    {
        var notes = new List<string>();
        var lscpuTask = RunAsync("lscpu", ["-J"], ct);
        var lsblkTask = RunAsync("lsblk", ["-J", "-b", "-o", "NAME,MODEL,SIZE,ROTA,TRAN,TYPE,FSTYPE,MOUNTPOINT,LABEL"], ct);
        var lspciTask = RunAsync("lspci", ["-mm", "-D"], ct);
        // Disk health: one dump covers every drive on the machine, whatever the bus.
        var udisksTask = RunAsync("udisksctl", ["dump"], ct, timeout: TimeSpan.FromSeconds(20));
        // Memory modules need root; without it dmidecode is not started at all.
        var dmidecodeTask = Environment.IsPrivilegedProcess ? RunAsync("dmidecode", ["-t", "17"], ct) : Task.FromResult<string?>(null);

        await Task.WhenAll(lscpuTask, lsblkTask, lspciTask, udisksTask, dmidecodeTask)
            .ConfigureAwait(false);

        // Everything past the processes is pure /proc, /sys and file reads. Running it here,
        // rather than stitching the results up on the caller's thread, keeps the UI thread
        // from ever touching the disk.
        return await Task.Run(() =>
        {
        var pci = LinuxHardwareParsers.ParseLspci(lspciTask.Result);
        // The null check comes after parsing, so ParseLspci is also handed null when lspci is
        // missing; the GPU and network readers then work with whatever list it returns.
        if (lspciTask.Result is null)
        {
            notes.Add(L.T("lspci bulunamadı (pciutils paketi); ekran kartı ve ağ bağdaştırıcısı adları eksik olabilir."));
        }
        if (lsblkTask.Result is null)
        {
            notes.Add(L.T("lsblk çalıştırılamadı; diskler listelenemedi."));
        }

        // Without a udisks dump, smart stays null and the disks are listed without health data.
        var smart = udisksTask.Result is { } dump ? Vallevan.Linux.Native.UdisksSmart.Parse(dump) : null;

        // lscpu output is preferred; /proc/cpuinfo is parsed only when lscpu is missing, failed or
        // could not be parsed.
        var cpu = LinuxHardwareParsers.ParseLscpu(lscpuTask.Result)
                  ?? LinuxHardwareParsers.ParseCpuInfo(ProcFs.ReadText("/proc/cpuinfo"));
        if (cpu is not null)
        {
            // Only cpu0's cpufreq directory is read, so the base and maximum frequencies shown are
            // those of the first core.
            cpu = WithCpuFreq(cpu, "/sys/devices/system/cpu/cpu0/cpufreq");
        }

            return new HardwareInventory
            {
            Os = ReadOs(),
            Cpu = cpu,
            Memory = ReadMemory(dmidecodeTask.Result),
            Gpus = ReadGpus(pci),
            Board = LinuxHardwareParsers.BoardFromDmi(ReadFiles("/sys/class/dmi/id", DmiFiles)),
            Disks = LinuxHardwareParsers.ParseLsblk(lsblkTask.Result, smart),
            NetworkAdapters = ReadNetwork(pci),
            Batteries = ReadBatteries(),
            Displays = ReadDisplays(),
            Notes = notes,
            ReadAt = DateTimeOffset.Now,
            };
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Every probe runs under <c>LC_ALL=C</c>, so its output reads the same in every locale.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> CLocale = new Dictionary<string, string> { ["LC_ALL"] = "C" };

    private static readonly string[] DmiFiles =
    [
        "sys_vendor", "product_name", "board_vendor", "board_name", "board_version",
        "bios_vendor", "bios_version", "bios_date", "chassis_type",
    ];

    private async Task<string?> RunAsync(string file, IReadOnlyList<string> args, CancellationToken ct, TimeSpan? timeout = null)
    {
        // A missing tool returns null without starting a process, so each task in ReadAsync
        // completes at once instead of waiting on a failure.
        if (!CommandRunner.IsAvailable(file))
        {
            return null;
        }

        var result = await commands.RunAsync(file, args, ct, timeout ?? TimeSpan.FromSeconds(10), environment: CLocale).ConfigureAwait(false);
        // A run that fails or prints only whitespace counts the same as a missing tool, so every
        // caller handles exactly one case: null.
        return result.Success && !string.IsNullOrWhiteSpace(result.StdOut) ? result.StdOut : null;
    }

    // ------------------------------------------------------------------ OS

    private static OsInfo ReadOs()
    {
        var release = LinuxSystemInfoProvider.ParseOsRelease(null);
        var versionId = release.GetValueOrDefault("VERSION_ID");
        var codename = release.GetValueOrDefault("VERSION_CODENAME");
        // An unreadable or malformed uptime becomes 0, and then Uptime is reported as null rather
        // than as zero.
        var seconds = double.TryParse(
            ProcFs.ReadTrimmed("/proc/uptime")?.Split(' ')[0],
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out var up) ? up : 0.0;

        return new OsInfo
        {
            Name = release.GetValueOrDefault("PRETTY_NAME") ?? release.GetValueOrDefault("NAME") ?? "Linux",
            Version = versionId is null ? null : string.IsNullOrEmpty(codename) ? versionId : $"{versionId} ({codename})",
            Kernel = ProcFs.ReadTrimmed("/proc/sys/kernel/osrelease"),
            Architecture = HardwareText.Architecture(System.Runtime.InteropServices.RuntimeInformation.OSArchitecture),
            Hostname = Environment.MachineName,
            Uptime = seconds > 0 ? TimeSpan.FromSeconds(seconds) : null,
            InstalledAt = FileSystemId.BirthTime("/"),
            Firmware = Directory.Exists("/sys/firmware/efi") ? FirmwareMode.Uefi : FirmwareMode.Bios,
            SecureBoot = Modules.SecurityModule.ReadSecureBoot(),
        };
    }

    // ------------------------------------------------------------------ CPU

    /// <summary>
    /// Idle cores are clocked down, so <c>cpu MHz</c> is a measurement of the instant it was
    /// taken and says little about the CPU. The cpufreq files report the base and maximum
    /// frequencies; they fill in only what the parsed values left empty.
    /// </summary>
    public static CpuInfo WithCpuFreq(CpuInfo cpu, string cpufreqDir)
    {
        // cpufreq files are in kHz; 3600000 becomes 3600 MHz. Zero, negative or unreadable values
        // give null, so they never override a parsed value with nonsense.
        double? Khz(string path) => long.TryParse(ProcFs.ReadTrimmed(path), out var v) && v > 0 ? v / 1000.0 : null;

        return cpu with
        {
            BaseMHz = cpu.BaseMHz ?? Khz(Path.Combine(cpufreqDir, "base_frequency")),
            MaxMHz = cpu.MaxMHz ?? Khz(Path.Combine(cpufreqDir, "cpuinfo_max_freq")),
        };
    }

    // ------------------------------------------------------------------ memory

    private static MemoryInfo ReadMemory(string? dmidecode)
    {
        var (total, available) = LinuxHardwareParsers.ParseMemInfo(ProcFs.ReadText("/proc/meminfo"));

        if (dmidecode is not null)
        {
            var (declared, modules) = LinuxHardwareParsers.ParseDmidecodeMemory(dmidecode);
            // A dump that lists no modules is treated like no dump at all, so the result falls
            // back to the root-required note rather than an empty module list.
            if (modules.Count > 0)
            {
                // A declared slot count of zero is reported as unknown rather than as zero slots.
                return new MemoryInfo { TotalBytes = total, AvailableBytes = available, Slots = declared > 0 ? declared : null, Modules = modules };
            }
        }

        return new MemoryInfo { TotalBytes = total, AvailableBytes = available, ModulesNote = MemoryModulesNeedRoot };
    }

    // ------------------------------------------------------------------ GPU

    /// <summary>
    /// Every graphics controller lspci lists, with the driver the kernel has bound to it.
    /// Without lspci, the cards the kernel has bound a driver to are listed instead.
    /// </summary>
    public static IReadOnlyList<GpuInfo> ReadGpus(
        IReadOnlyList<PciDevice> pci,
        string drmRoot = "/sys/class/drm",
        string moduleRoot = "/sys/module")
    {
        // Collect (slot, driver, memory, vendorId) for every card that has a device.
        var bound = new List<(string Slot, string? Driver, long? VramBytes, string? VendorId)>();
        foreach (var connector in SafeDirectories(drmRoot).Where(d => DrmCard(Path.GetFileName(d))))
        {
            // The card entry is resolved first so that "device" is looked up beside the real sysfs
            // node; a card without a backing device is skipped.
            var device = Real(Path.Combine(Real(connector) ?? connector, "device"));
            if (device is null)
            {
                continue;
            }

            var driver = DriverName(device);
            var vram = long.TryParse(ProcFs.ReadTrimmed(Path.Combine(device, "mem_info_vram_total")), out var v) && v > 0 ? (long?)v : null;
            // Some devices keep the vendor file one directory up; the parent directory is tried
            // only when the device itself has none.
            var vendorId = ProcFs.ReadTrimmed(Path.Combine(device, "vendor"))
                           ?? ProcFs.ReadTrimmed(Path.Combine(Path.GetDirectoryName(device) ?? device, "vendor"));
            bound.Add((LinuxHardwareParsers.PciSlotFromPath(device), driver, vram, vendorId));
        }

        var result = new List<GpuInfo>();

        foreach (var device in pci.Where(p => p.IsGpu))
        {
            // A PCI GPU with no bound card gets the default tuple, so its driver, VRAM and version
            // are all null rather than borrowed from another card.
            var b = bound.FirstOrDefault(c => string.Equals(c.Slot, device.Slot, StringComparison.OrdinalIgnoreCase));
            // Drivers the kernel ships have no version of their own; they report the
            // kernel's, which would look like a driver version. Show the name instead
            // of a number that belongs to something else.
            var driverVersion = ModuleVersion(b.Driver, moduleRoot);
            result.Add(new GpuInfo
            {
                Name = LinuxHardwareParsers.DisplayName(device),
                Vendor = HardwareText.ShortVendor(device.Vendor),
                Driver = b.Driver is null ? null : driverVersion is null ? L.T($"{b.Driver} (çekirdekle gelir)") : b.Driver,
                DriverVersion = driverVersion,
                VramBytes = b.VramBytes,
            });
        }

        // This fallback runs only when lspci gave no graphics controller; cards with no bound
        // driver are left out because nothing identifies them.
        if (result.Count == 0)
        {
            foreach (var b in bound.Where(c => c.Driver is not null))
            {
                result.Add(new GpuInfo
                {
                    Name = L.T($"Ekran kartı ({VendorFromId(b.VendorId) ?? b.VendorId ?? "?"})"),
                    Vendor = VendorFromId(b.VendorId),
                    Driver = b.Driver,
                    DriverVersion = ModuleVersion(b.Driver, moduleRoot),
                    VramBytes = b.VramBytes,
                });
            }
        }

        return result;
    }

    /// <summary>
    /// The kernel module that serves a device. The virtio PCI driver only names the
    /// transport, so the device underneath is looked up too.
    /// </summary>
    private static string? DriverName(string device)
    {
        var driver = Real(Path.Combine(device, "driver"));
        var name = driver is null ? null : Path.GetFileName(driver);
        if (name == "virtio-pci")
        {
            // The first child whose name starts with "virtio" is taken as the device under the
            // transport; if it has no driver, the transport name is kept.
            var inner = SafeDirectories(device).FirstOrDefault(d => Path.GetFileName(d).StartsWith("virtio", StringComparison.Ordinal));
            if (inner is not null)
            {
                var innerDriver = Real(Path.Combine(inner, "driver"));
                if (innerDriver is not null)
                {
                    name = Path.GetFileName(innerDriver);
                }
            }
        }

        return name;
    }

    /// <summary>
    /// Only out-of-tree drivers carry a version; the kernel's own ones report the kernel's.
    /// </summary>
    private static string? ModuleVersion(string? driver, string moduleRoot)
    {
        if (driver is null)
        {
            return null;
        }

        // Module directories use underscores where driver names may use hyphens, so the name is
        // converted before the lookup.
        var version = ProcFs.ReadTrimmed(Path.Combine(moduleRoot, driver.Replace('-', '_'), "version"));
        // A version without a dot is not reported, since it is not taken as a driver's own
        // version.
        return version is not null && version.Contains('.') ? version : null;
    }

    public static string? VendorFromId(string? id) => id?.ToLowerInvariant() switch
    {
        "0x10de" => "NVIDIA",
        "0x1002" => "AMD",
        "0x8086" => "Intel",
        "0x1af4" => "Red Hat (VirtIO)",
        "0x15ad" => "VMware",
        "0x1234" => "QEMU",
        "0x80ee" => "VirtualBox",
        _ => null,
    };

    /// <summary>
    /// <c>drm</c> also holds connectors (<c>card1-eDP-1</c>), render nodes
    /// (<c>renderD128</c>) and control nodes (<c>controlD64</c>); only whole cards
    /// count as graphics controllers.
    /// </summary>
    private static bool DrmCard(string name)
    {
        // "card" alone and names such as "card1-eDP-1" fail the digit check, so only card0, card1
        // and the like pass.
        return name.StartsWith("card", StringComparison.Ordinal)
               && name.Length > 4
               && name[4..].All(char.IsAsciiDigit);
    }

    // ------------------------------------------------------------------ network

    /// <summary>
    /// Every interface under <c>/sys</c>, with the IPv4 addresses the socket interfaces
    /// report for it; <c>/sys</c> lists the interfaces without any addresses.
    /// </summary>
    public static IReadOnlyList<NetworkAdapterInfo> ReadNetwork(IReadOnlyList<PciDevice> pci, string root = "/sys/class/net")
    {
        var addresses = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        try
        {
            // Addresses are gathered once, up front, so each /sys interface below is a dictionary
            // lookup rather than a fresh enumeration.
            foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                // A later interface with the same name overwrites an earlier one. Only IPv4
                // unicast addresses are kept.
                addresses[nic.Name] = nic.GetIPProperties().UnicastAddresses
                    .Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    .Select(a => a.Address.ToString())
                    .ToList();
            }
        }
        catch (System.Net.NetworkInformation.NetworkInformationException)
        {
            // The socket interfaces are unavailable; addresses are omitted, not guessed.
        }

        var result = new List<NetworkAdapterInfo>();
        // Sorting ordinally keeps the adapter order stable between refreshes, whatever order the
        // directory listing returns.
        foreach (var dir in SafeDirectories(root).OrderBy(d => d, StringComparer.Ordinal))
        {
            var values = ReadFiles(dir, ["type", "address", "operstate", "speed"]);
            var device = Real(Path.Combine(Real(dir) ?? dir, "device"));
            // For virtual interfaces, device is null; the PCI lookup then finds no match and the
            // adapter has no hardware name.
            var slot = LinuxHardwareParsers.PciSlotFromPath(device);
            var pciDevice = pci.FirstOrDefault(p => p.IsNetwork && string.Equals(p.Slot, slot, StringComparison.OrdinalIgnoreCase));

            var adapter = LinuxHardwareParsers.AdapterFromValues(
                Path.GetFileName(dir),
                values,
                hasDevice: device is not null,
                isWireless: Directory.Exists(Path.Combine(dir, "wireless")) || Directory.Exists(Path.Combine(dir, "phy80211")),
                addresses: addresses.GetValueOrDefault(Path.GetFileName(dir)) ?? Array.Empty<string>(),
                hardwareName: pciDevice is null ? null : LinuxHardwareParsers.DisplayName(pciDevice));
            // AdapterFromValues may reject an interface, and a rejected interface is simply
            // skipped.
            if (adapter is not null)
            {
                result.Add(adapter);
            }
        }

        return result;
    }

    // ------------------------------------------------------------------ battery

    public static IReadOnlyList<BatteryInfo> ReadBatteries(string root = "/sys/class/power_supply")
    {
        var result = new List<BatteryInfo>();
        foreach (var dir in SafeDirectories(root).OrderBy(d => d, StringComparer.Ordinal))
        {
            var values = ReadFiles(dir, [
                "type", "scope", "manufacturer", "model_name", "technology",
                "energy_full_design", "energy_full", "charge_full_design", "charge_full",
                "cycle_count", "capacity", "status", "charge_control_end_threshold"]);
            var battery = LinuxHardwareParsers.BatteryFromValues(Path.GetFileName(dir), values);
            if (battery is not null)
            {
                result.Add(battery);
            }
        }

        return result;
    }

    // ------------------------------------------------------------------ displays

    public static IReadOnlyList<DisplayInfo> ReadDisplays(string root = "/sys/class/drm")
    {
        var result = new List<DisplayInfo>();
        foreach (var connector in SafeDirectories(root).OrderBy(d => d, StringComparer.Ordinal))
        {
            var name = LinuxHardwareParsers.ConnectorName(Path.GetFileName(connector));
            // Only connectors that parse as a connector name and report "connected" are listed;
            // cards, render nodes and disconnected ports are skipped.
            if (name is null || ProcFs.ReadTrimmed(Path.Combine(connector, "status")) != "connected")
            {
                continue;
            }

            EdidInfo? edid = null;
            try
            {
                edid = LinuxHardwareParsers.ParseEdid(File.ReadAllBytes(Path.Combine(connector, "edid")));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // No EDID means nothing beyond the connector; the row still says it is used.
            }

            // Only the first listed mode is used, and only as a fallback when the EDID gives no
            // size.
            var mode = LinuxHardwareParsers.ParseMode(ProcFs.ReadLines(Path.Combine(connector, "modes")).FirstOrDefault());
            var internalDisplay = LinuxHardwareParsers.IsInternalConnector(name);
            var fallbackName = internalDisplay ? L.T("Dahili ekran") : L.T($"Ekran ({name})");

            result.Add(new DisplayInfo
            {
                Name = edid?.Name ?? fallbackName,
                Connector = name,
                Width = edid?.Width ?? mode?.Width,
                Height = edid?.Height ?? mode?.Height,
                RefreshHz = edid?.RefreshHz,
                IsNativeMode = true,
                DiagonalInches = edid?.DiagonalInches,
            });
        }

        return result;
    }

    /// <summary>
    /// Reads each named file under <paramref name="dir"/>, keyed by its name; files that
    /// cannot be read are left out.
    /// </summary>
    public static Dictionary<string, string> ReadFiles(string dir, IEnumerable<string> names)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var name in names)
        {
            var value = ProcFs.ReadTrimmed(Path.Combine(dir, name));
            if (value is not null)
            {
                result[name] = value;
            }
        }

        return result;
    }

    private static IEnumerable<string> SafeDirectories(string root)
    {
        try
        {
            // An unreadable or missing root produces an empty list instead of an exception, so one
            // inaccessible sysfs class cannot abort the whole report.
            return Directory.Exists(root) ? Directory.GetDirectories(root) : [];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>
    /// The directory a path finally points to, or <c>null</c> when it does not exist.
    /// </summary>
    private static string? Real(string path)
    {
        try
        {
            // The link is followed to its final target so that chains of sysfs symlinks end at the
            // real device directory; a dangling link gives null.
            var target = Directory.ResolveLinkTarget(path, returnFinalTarget: true);
            if (target is not null)
            {
                return target.Exists ? target.FullName : null;
            }

            // A path that is not a link is accepted as it stands, provided it is a directory.
            return Directory.Exists(path) ? path : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }
}
