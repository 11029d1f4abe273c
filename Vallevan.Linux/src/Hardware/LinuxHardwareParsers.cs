using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Vallevan.Core.Hardware;
using Vallevan.Core.Localization;
using Vallevan.Linux.Native;

namespace Vallevan.Linux.Hardware;

/// <summary>
/// Pure parsers behind <see cref="LinuxHardwareInventory"/>: tool output (lspci, lscpu,
/// lsblk, dmidecode), /proc and /sys values, EDID blocks. Null or malformed input gives an
/// empty or null result, never an exception.
/// </summary>
public static partial class LinuxHardwareParsers
{
    /// <summary>
    /// Every number below is parsed with the invariant culture, so the machine's locale cannot
    /// change how tool output like "2400.000" is read.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // ------------------------------------------------------------------ PCI

    /// <summary><c>lspci -mm -D</c>: slot, then quoted class, vendor and device.</summary>
    public static IReadOnlyList<PciDevice> ParseLspci(string? output)
    {
        var list = new List<PciDevice>();
        // A trailing newline yields an empty line; its empty slot makes the check below skip it.
        foreach (var line in (output ?? "").Split('\n'))
        {
            var slot = line.Split(' ', 2)[0];
            // Only the first three quoted fields are used (class, vendor, device); later quoted
            // fields are ignored and lines with fewer than three are dropped.
            var quoted = QuotedRegex().Matches(line).Select(m => m.Groups[1].Value).ToList();
            if (slot.Length == 0 || quoted.Count < 3) continue;
            list.Add(new PciDevice(slot, quoted[0], quoted[1], quoted[2]));
        }
        return list;
    }

    /// <summary>
    /// The PCI address in a sysfs device path (<c>/sys/devices/pci0000:00/0000:00:1f.6</c>);
    /// the nearest one wins, so a virtio child resolves to its PCI parent.
    /// </summary>
    public static string? PciSlotFromPath(string? devicePath) =>
        devicePath?.Split('/', StringSplitOptions.RemoveEmptyEntries).Reverse()
            .FirstOrDefault(s => PciSlotRegex().IsMatch(s));

    /// <summary>
    /// "NVIDIA GeForce RTX 2080": the marketing name lspci keeps in brackets when it has one,
    /// prefixed by the short vendor unless it already starts with it.
    /// </summary>
    public static string DisplayName(PciDevice device)
    {
        // The first bracketed part wins: "TU104 [GeForce RTX 2080]" gives "GeForce RTX 2080".
        // Without brackets the whole device string is used.
        var name = BracketRegex().Match(device.Device) is { Success: true } m ? m.Groups[1].Value : device.Device;
        var vendor = HardwareText.ShortVendor(device.Vendor);
        // With no known short vendor the name stands alone; the case-insensitive prefix test keeps
        // "NVIDIA nvidia ..." from appearing.
        return vendor is null || name.StartsWith(vendor, StringComparison.OrdinalIgnoreCase) ? name.Trim() : $"{vendor} {name.Trim()}";
    }

    // ------------------------------------------------------------------ CPU

    /// <summary><c>lscpu -J</c>; both the flat and the nested (children) layouts are read.</summary>
    public static CpuInfo? ParseLscpu(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        var f = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            using var doc = JsonDocument.Parse(json);
            // A missing or non-array "lscpu" member gives null rather than a partial result.
            if (!doc.RootElement.TryGetProperty("lscpu", out var rows) || rows.ValueKind != JsonValueKind.Array) return null;
            void Walk(JsonElement arr)
            {
                foreach (var r in arr.EnumerateArray())
                {
                    // Field names arrive with a trailing colon ("Model name:"), which is trimmed
                    // so lookups use the bare name. TryAdd keeps the first value of a repeated
                    // field, and a parent row is read before its children. Rows whose data is not
                    // a string are skipped, but their children are still walked.
                    if (r.TryGetProperty("field", out var k) && r.TryGetProperty("data", out var v) && v.ValueKind == JsonValueKind.String)
                        f.TryAdd(k.GetString()!.Trim().TrimEnd(':'), v.GetString()!.Trim());
                    if (r.TryGetProperty("children", out var c) && c.ValueKind == JsonValueKind.Array) Walk(c);
                }
            }
            Walk(rows);
        }
        catch (JsonException) { return null; }

        // Without a model name no CpuInfo is produced at all.
        if (!f.TryGetValue("Model name", out var model)) return null;
        // Zero, negative or unparsable values count as absent.
        int? Int(string key) => f.TryGetValue(key, out var s) && int.TryParse(s, NumberStyles.Integer, Inv, out var i) && i > 0 ? i : null;
        double? Mhz(string key) => f.TryGetValue(key, out var s) && double.TryParse(s, NumberStyles.Float, Inv, out var d) && d > 0 ? d : null;
        var sockets = Int("Socket(s)");
        // The per-cluster count is only a fallback when per-socket is missing.
        var perSocket = Int("Core(s) per socket") ?? Int("Core(s) per cluster");
        // Cores stays null when no per-socket count exists, since null times the socket count is
        // null. With 8 per socket on 2 sockets it is 16. Sockets is reported only above 1.
        return new CpuInfo
        {
            Model = Regex.Replace(model, @"\s{2,}", " "),
            Vendor = HardwareText.CpuVendor(f.GetValueOrDefault("Vendor ID")),
            Cores = perSocket * (sockets ?? 1),
            Threads = Int("CPU(s)"),
            Sockets = sockets is > 1 ? sockets : null,
            MaxMHz = Mhz("CPU max MHz"),
            Architecture = f.GetValueOrDefault("Architecture"),
            Virtualization = f.GetValueOrDefault("Virtualization")!,
            Hypervisor = f.GetValueOrDefault("Hypervisor vendor"),
            L2Cache = f.GetValueOrDefault("L2 cache") ?? f.GetValueOrDefault("L2"),
            L3Cache = f.GetValueOrDefault("L3 cache") ?? f.GetValueOrDefault("L3"),
        };
    }

    /// <summary>/proc/cpuinfo, for machines without lscpu.</summary>
    public static CpuInfo? ParseCpuInfo(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Blocks are split on blank lines and only those with a "processor" key count, so each
        // block is one logical CPU and their number becomes Threads. A repeated key in a block
        // keeps its first value.
        var blocks = text.Split("\n\n", StringSplitOptions.RemoveEmptyEntries)
            .Select(b => b.Split('\n').Select(l => l.Split(':', 2)).Where(p => p.Length == 2)
                .GroupBy(p => p[0].Trim()).ToDictionary(g => g.Key, g => g.First()[1].Trim()))
            .Where(d => d.ContainsKey("processor")).ToList();
        if (blocks.Count == 0) return null;
        var first = blocks[0];
        // Model keys are tried in this order: "model name", "Model", "Hardware".
        var model = first.GetValueOrDefault("model name") ?? first.GetValueOrDefault("Model") ?? first.GetValueOrDefault("Hardware");
        if (model is null) return null;
        // Flags are compared as whole space-separated tokens, not substrings.
        var flags = (first.GetValueOrDefault("flags") ?? "").Split(' ');
        // Distinct physical ids give the socket count. Without that key it is 0, and Max(1, …)
        // then counts one socket; "cpu cores" 8 with two ids gives 16.
        int sockets = blocks.Select(b => b.GetValueOrDefault("physical id")).Where(x => x is not null).Distinct().Count();
        int? cores = int.TryParse(first.GetValueOrDefault("cpu cores"), NumberStyles.Integer, Inv, out var c) && c > 0
            ? c * Math.Max(1, sockets)
            : null;
        // The hypervisor flag shows only that one is present, not which, so a fixed localized
        // label is reported.
        return new CpuInfo
        {
            Model = Regex.Replace(model, @"\s{2,}", " "),
            Vendor = HardwareText.CpuVendor(first.GetValueOrDefault("vendor_id")),
            Cores = cores,
            Threads = blocks.Count,
            Sockets = sockets > 1 ? sockets : null,
            Virtualization = flags.Contains("vmx") ? "VT-x" : flags.Contains("svm") ? "AMD-V" : null!,
            Hypervisor = flags.Contains("hypervisor") ? L.T("bilinmeyen") : null,
        };
    }

    // ------------------------------------------------------------------ memory

    /// <summary>MemTotal and MemAvailable of /proc/meminfo in bytes.</summary>
    public static (long Total, long? Available) ParseMemInfo(string? text)
    {
        // Values are in kB: "MemTotal: 16384 kB" gives 16,777,216 bytes. Matching "key:" keeps a
        // key from matching a longer one that starts with the same text.
        long? Kb(string key)
        {
            var line = (text ?? "").Split('\n').FirstOrDefault(l => l.StartsWith(key + ":", StringComparison.Ordinal));
            var num = line?.Split(' ', StringSplitOptions.RemoveEmptyEntries).ElementAtOrDefault(1);
            return long.TryParse(num, NumberStyles.Integer, Inv, out var v) ? v * 1024 : null;
        }
        // A missing MemTotal reads as 0, a missing MemAvailable as null.
        return (Kb("MemTotal") ?? 0, Kb("MemAvailable"));
    }

    /// <summary>
    /// <c>dmidecode -t 17</c>: every "Memory Device" is a slot; the installed ones become
    /// modules.
    /// </summary>
    public static (int Declared, IReadOnlyList<MemoryModule> Modules) ParseDmidecodeMemory(string text)
    {
        var modules = new List<MemoryModule>();
        int declared = 0;
        foreach (var block in text.Split("\n\n"))
        {
            if (!block.Contains("Memory Device", StringComparison.Ordinal)) continue;
            // Every Memory Device block counts as a declared slot. Blocks without a usable size
            // still add to the count but give no module.
            declared++;
            var v = block.Split('\n').Select(l => l.Split(':', 2)).Where(p => p.Length == 2)
                .GroupBy(p => p[0].Trim()).ToDictionary(g => g.Key, g => g.First()[1].Trim());
            var size = ParseDmiSize(v.GetValueOrDefault("Size"));
            if (size is not > 0) continue;
            // dmidecode's placeholder values become null.
            string? Known(string key) => v.GetValueOrDefault(key) is { } s && s is not ("Unknown" or "Not Specified" or "None" or "")
                ? HardwareText.Clean(s) : null;
            // Configured speed is preferred. Only the leading number is kept, so "3200 MT/s" gives
            // 3200.
            int? speed = (Known("Configured Memory Speed") ?? Known("Speed"))?.Split(' ')[0] is { } sp
                         && int.TryParse(sp, NumberStyles.Integer, Inv, out var mts) ? mts : null;
            modules.Add(new MemoryModule
            {
                Slot = Known("Locator"), SizeBytes = size.Value, SpeedMTs = speed, Type = Known("Type"),
                Manufacturer = Known("Manufacturer"), PartNumber = Known("Part Number"),
            });
        }
        return (declared, modules);
    }

    private static long? ParseDmiSize(string? s)
    {
        var p = (s ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Both number and unit are required: "16 GB" gives 16 << 30 = 17,179,869,184 bytes. Any
        // unit not listed gives null.
        if (p.Length < 2 || !long.TryParse(p[0], NumberStyles.Integer, Inv, out var n)) return null;
        return p[1].ToUpperInvariant() switch { "KB" => n << 10, "MB" => n << 20, "GB" => n << 30, "TB" => n << 40, _ => null };
    }

    // ------------------------------------------------------------------ board, disks

    /// <summary>/sys/class/dmi/id files (keyed by file name) → board and firmware identity.</summary>
    public static BoardInfo BoardFromDmi(IReadOnlyDictionary<string, string> v)
    {
        // A missing file gives a null field. An unparsable chassis_type passes null on.
        string? Get(string key) => v.TryGetValue(key, out var s) ? HardwareText.Clean(s) : null;
        return new BoardInfo
        {
            SystemVendor = Get("sys_vendor"), SystemModel = Get("product_name"),
            BoardVendor = Get("board_vendor"), BoardModel = Get("board_name"), BoardVersion = Get("board_version"),
            BiosVendor = Get("bios_vendor"), BiosVersion = Get("bios_version"),
            BiosDate = HardwareText.NormalizeDate(Get("bios_date")),
            Chassis = HardwareText.ChassisName(int.TryParse(Get("chassis_type"), NumberStyles.Integer, Inv, out var c) ? c : null),
        };
    }

    /// <summary>
    /// <c>lsblk -J -b</c> disks with their partitions (mount points looked up through LUKS/LVM
    /// children); health comes from the udisks drive of the same model and size when there is one.
    /// </summary>
    public static IReadOnlyList<DiskInfo> ParseLsblk(string? json, IReadOnlyList<DriveSmart>? smart)
    {
        var disks = new List<DiskInfo>();
        if (string.IsNullOrWhiteSpace(json)) return disks;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("blockdevices", out var devs)) return disks;
            foreach (var d in devs.EnumerateArray())
            {
                // Only whole disks are listed; other top-level types are skipped.
                if (Str(d, "type") != "disk") continue;
                var name = Str(d, "name") ?? "";
                var model = HardwareText.Clean(Str(d, "model")) ?? "";
                var size = Long(d, "size") ?? 0;
                var tran = Str(d, "tran");
                // rota is accepted as a JSON boolean or as a "1"/"0" string; anything else is null
                // and ends as Unknown unless an earlier test matches.
                var rota = d.TryGetProperty("rota", out var r) ? r.ValueKind switch
                {
                    JsonValueKind.True => true, JsonValueKind.False => false,
                    JsonValueKind.String => r.GetString() == "1", _ => (bool?)null,
                } : null;
                // Order matters: transport and name tests come before rotation, so an NVMe, USB or
                // virtual disk is never classed by its rota value.
                var kind = tran == "nvme" || name.StartsWith("nvme", StringComparison.Ordinal) ? DiskKind.Nvme
                    : tran == "usb" ? DiskKind.Usb
                    : name.StartsWith("vd", StringComparison.Ordinal) || tran == "virtio" ? DiskKind.Virtual
                    : rota == true ? DiskKind.Hdd : rota == false ? DiskKind.Ssd : DiskKind.Unknown;
                // A drive needs an exact trimmed model and an equal size; a udisks size of 0
                // matches any size. The first match wins, so two identical drives get the same
                // health.
                var drive = smart?.FirstOrDefault(s => s.HasSmart && s.Model.Trim() == model && (s.SizeBytes == 0 || s.SizeBytes == size));
                var parts = new List<PartitionInfo>();
                // Only direct children become partitions; MountOf goes deeper to find a mount
                // through LUKS or LVM layers.
                if (d.TryGetProperty("children", out var children))
                    foreach (var p in children.EnumerateArray())
                        parts.Add(new PartitionInfo(Str(p, "name") ?? "", Long(p, "size") ?? 0, Str(p, "fstype"), MountOf(p), Str(p, "label")));
                // In Health, Failing outranks the warning, and bad sectors or any critical warning
                // bit give the warning. Healthy applies the same three tests.
                disks.Add(new DiskInfo
                {
                    Device = "/dev/" + name, Model = model, SizeBytes = size, Kind = kind, Bus = tran?.ToUpperInvariant(),
                    Health = drive is null ? null
                        : drive.Failing is true ? L.T("Arıza bekleniyor — hemen yedek alın")
                        : drive.BadSectors is > 0 || drive.CriticalWarningBits is > 0 ? L.T("Uyarı — yedek alın")
                        : L.T("İyi"),
                    Healthy = drive is null ? null : drive.Failing is not true && drive.BadSectors is not > 0 && drive.CriticalWarningBits is not > 0,
                    Partitions = parts,
                });
            }
        }
        catch (JsonException) { }
        // Disks parsed before a JSON error are still returned, since the catch leaves the list as
        // it is.
        return disks;
    }

    private static string? MountOf(JsonElement e)
    {
        // Depth-first: the entry's own mount point, else the first descendant that has one.
        if (Str(e, "mountpoint") is { } m) return m;
        if (e.TryGetProperty("children", out var c))
            foreach (var child in c.EnumerateArray())
                if (MountOf(child) is { } inner) return inner;
        return null;
    }

    /// <summary>
    /// Empty strings count as missing.
    /// </summary>
    private static string? Str(JsonElement e, string key) =>
        e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String && v.GetString() is { Length: > 0 } s ? s : null;

    /// <summary>
    /// Accepts a JSON number or a numeric string; anything else gives null.
    /// </summary>
    private static long? Long(JsonElement e, string key) =>
        !e.TryGetProperty(key, out var v) ? null
        : v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n
        : v.ValueKind == JsonValueKind.String && long.TryParse(v.GetString(), NumberStyles.Integer, Inv, out var s) ? s : null;

    // ------------------------------------------------------------------ network, battery

    /// <summary>
    /// One /sys/class/net interface. Null for loopback and for interfaces with no device behind
    /// them (bridges, veth, docker0, tunnels): only physical adapters are listed.
    /// </summary>
    public static NetworkAdapterInfo? AdapterFromValues(string name, IReadOnlyDictionary<string, string> values, bool hasDevice,
        bool isWireless, IReadOnlyList<string> addresses, string? hardwareName)
    {
        if (!hasDevice || name == "lo" || values.GetValueOrDefault("type") == "772") return null;
        // The speed file is in Mb/s, so 1000 gives 1,000,000,000 b/s. Zero, negative or unreadable
        // values give null.
        long? speed = long.TryParse(values.GetValueOrDefault("speed"), NumberStyles.Integer, Inv, out var mbps) && mbps > 0 ? mbps * 1_000_000 : null;
        return new NetworkAdapterInfo
        {
            Name = name, Description = hardwareName,
            MacMasked = HardwarePrivacy.MaskMac(values.GetValueOrDefault("address")),
            Connected = values.GetValueOrDefault("operstate") switch { "up" => true, "down" or "dormant" or "lowerlayerdown" => false, _ => null },
            IPv4 = addresses, SpeedBitsPerSecond = speed, Wireless = isWireless,
        };
    }

    /// <summary>
    /// One /sys/class/power_supply entry; null for chargers and for device batteries (mouse,
    /// headset). Energy values are µWh and charge values µAh.
    /// </summary>
    public static BatteryInfo? BatteryFromValues(string name, IReadOnlyDictionary<string, string> v)
    {
        // A missing scope passes; only an explicit "Device" scope is dropped.
        if (v.GetValueOrDefault("type") != "Battery" || v.GetValueOrDefault("scope") == "Device") return null;
        // Dividing by 1000 turns µWh into mWh and µAh into mAh: 50,000,000 µWh gives 50,000 mWh.
        // Zero or missing gives null.
        long? Micro(string key) => long.TryParse(v.GetValueOrDefault(key), NumberStyles.Integer, Inv, out var x) && x > 0 ? x / 1000 : null;
        int? Int(string key) => int.TryParse(v.GetValueOrDefault(key), NumberStyles.Integer, Inv, out var x) && x >= 0 ? x : null;
        // Either energy key selects energy values for both capacities and the unit; otherwise
        // charge values are used.
        bool energy = v.ContainsKey("energy_full") || v.ContainsKey("energy_full_design");
        // A cycle count of 0 reads as null. A charge limit is kept only from 1 to 99.
        return new BatteryInfo
        {
            Name = name,
            Manufacturer = HardwareText.Clean(v.GetValueOrDefault("manufacturer")),
            Model = HardwareText.Clean(v.GetValueOrDefault("model_name")),
            Technology = HardwareText.Clean(v.GetValueOrDefault("technology")),
            DesignCapacity = energy ? Micro("energy_full_design") : Micro("charge_full_design"),
            FullCapacity = energy ? Micro("energy_full") : Micro("charge_full"),
            CapacityUnit = energy ? "mWh" : "mAh",
            CycleCount = Int("cycle_count") is > 0 and var cycles ? cycles : null,
            ChargePercent = Int("capacity"),
            Status = v.GetValueOrDefault("status"),
            ChargeLimitPercent = Int("charge_control_end_threshold") is > 0 and < 100 and var limit ? limit : null,
        };
    }

    // ------------------------------------------------------------------ displays

    /// <summary><c>card1-eDP-1</c> → <c>eDP-1</c>; null for cards and render nodes.</summary>
    public static string? ConnectorName(string dirName) =>
        ConnectorRegex().Match(dirName) is { Success: true } m ? m.Groups[1].Value : null;

    /// <summary>
    /// eDP, LVDS and DSI names count as built-in panels; any other name returns false.
    /// </summary>
    public static bool IsInternalConnector(string name) =>
        name.StartsWith("eDP", StringComparison.Ordinal) || name.StartsWith("LVDS", StringComparison.Ordinal)
        || name.StartsWith("DSI", StringComparison.Ordinal);

    /// <summary>The first line of a connector's <c>modes</c> file ("1920x1080").</summary>
    public static (int Width, int Height)? ParseMode(string? line)
    {
        // Only the leading "WxH" digits are used; anything after them is ignored.
        var m = ModeRegex().Match(line ?? "");
        return m.Success ? (int.Parse(m.Groups[1].Value, Inv), int.Parse(m.Groups[2].Value, Inv)) : null;
    }

    /// <summary>
    /// EDID base block: monitor name descriptor (or the panel's text, or the maker's code),
    /// preferred timing and its physical size. Null when the header is not EDID.
    /// </summary>
    public static EdidInfo? ParseEdid(byte[] edid)
    {
        ReadOnlySpan<byte> header = [0x00, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x00];
        // Fewer than 128 bytes or a different first 8 bytes gives null, so every fixed offset
        // below is in range.
        if (edid.Length < 128 || !edid.AsSpan(0, 8).SequenceEqual(header)) return null;

        string? name = null, text = null;
        // Four 18-byte descriptors start at 54, 72, 90 and 108. A text descriptor has its tag at
        // +3 and 13 text bytes at +5, cut at the first newline. Only the first of each tag is
        // kept.
        for (int off = 54; off <= 108; off += 18)
        {
            if (edid[off] != 0 || edid[off + 1] != 0) continue;   // a timing, not a text descriptor
            var s = Encoding.ASCII.GetString(edid, off + 5, 13).Split('\n')[0].Trim();
            if (edid[off + 3] == 0xFC && s.Length > 0) name ??= s;
            else if (edid[off + 3] == 0xFE && s.Length > 0) text ??= s;
        }
        // Bytes 8 and 9 hold three 5-bit letters where 1 means 'A'; bits 00001 00010 00011 give
        // "ABC".
        int id = (edid[8] << 8) | edid[9];
        string maker = new([(char)('A' - 1 + ((id >> 10) & 31)), (char)('A' - 1 + ((id >> 5) & 31)), (char)('A' - 1 + (id & 31))]);

        int? w = null, h = null, wMm = null, hMm = null;
        double? hz = null;
        // The first descriptor is read as the preferred timing. A clock of 0 means it is not a
        // timing.
        var t = edid.AsSpan(54, 18);
        int clock = t[0] | (t[1] << 8);
        if (clock > 0)
        {
            // Each value is 8 low bits plus a 4-bit nibble from byte 4 or 7: t[2] = 0x80 with a
            // high nibble of 7 gives 0x780 = 1920.
            int hActive = t[2] | ((t[4] & 0xF0) << 4), hBlank = t[3] | ((t[4] & 0x0F) << 8);
            int vActive = t[5] | ((t[7] & 0xF0) << 4), vBlank = t[6] | ((t[7] & 0x0F) << 8);
            w = hActive; h = vActive;
            // The clock is in 10 kHz units. Clock 14850 over 2200 × 1125 total gives 148,500,000 /
            // 2,475,000 = 60 Hz.
            if ((hActive + hBlank) * (vActive + vBlank) > 0)
                hz = Math.Round(clock * 10_000.0 / ((hActive + hBlank) * (vActive + vBlank)), 2);
            wMm = t[12] | ((t[14] & 0xF0) << 4);
            hMm = t[13] | ((t[14] & 0x0F) << 8);
        }
        // The timing's size is in mm; the basic block's fallback is in cm.
        if (wMm is not > 0 || hMm is not > 0) { wMm = edid[21] * 10; hMm = edid[22] * 10; }
        // The name falls back from monitor name to panel text to maker code.
        return new EdidInfo(name ?? text ?? maker, w, h, hz, wMm, hMm);
    }

    /// <summary>
    /// Captures the text between quotes, without the quotes.
    /// </summary>
    [GeneratedRegex("\"([^\"]*)\"")]
    private static partial Regex QuotedRegex();
    /// <summary>
    /// Requires the domain-qualified form, so a path part like "pci0000:00" is never taken for a
    /// slot.
    /// </summary>
    [GeneratedRegex(@"^[0-9a-fA-F]{4}:[0-9a-fA-F]{2}:[0-9a-fA-F]{2}\.[0-7]$")]
    private static partial Regex PciSlotRegex();
    [GeneratedRegex(@"\[([^\]]+)\]")]
    private static partial Regex BracketRegex();
    [GeneratedRegex(@"^card\d+-(.+)$")]
    private static partial Regex ConnectorRegex();
    [GeneratedRegex(@"^(\d+)x(\d+)")]
    private static partial Regex ModeRegex();
}
