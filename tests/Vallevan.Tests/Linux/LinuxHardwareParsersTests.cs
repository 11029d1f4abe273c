/*
 * Feeds fixed samples of tool output, /proc text, sysfs values and a hand-built EDID block
 * straight into the static parsers of LinuxHardwareParsers, and checks the records they return.
 * Nothing is read from the running machine. The first test covers CPU, memory, PCI and block
 * devices; the block-device parser also takes SMART entries passed in beside the lsblk JSON. The
 * second test covers network adapters, batteries, DRM connector names, mode lines and EDID.
 */
using Vallevan.Core.Hardware;
using Vallevan.Linux.Hardware;
using Vallevan.Linux.Native;
using Xunit;

namespace Vallevan.Tests.Linux;

public sealed class LinuxHardwareParsersTests
{
    [Fact]
    public void Tool_output_gives_cpu_memory_pci_and_disks()
    {
        // Each line holds a slot and the quoted class, vendor and device, then a -r revision and
        // the subsystem fields; two lines give two entries, in input order.
        var pci = LinuxHardwareParsers.ParseLspci(
            "0000:01:00.0 \"VGA compatible controller\" \"NVIDIA Corporation\" \"TU104 [GeForce RTX 2080 Rev. A]\" " +
            "-ra1 \"ASUSTeK\" \"Device 8678\"\n" +
            "0000:00:1f.6 \"Ethernet controller\" \"Intel Corporation\" \"Ethernet Connection (7) I219-V\" -r10 \"ASUSTeK\" \"Device 8672\"\n");
        Assert.Equal(2, pci.Count);
        Assert.True(pci[0].IsGpu);
        // Going by the expected text, the display name keeps the vendor's first word and the
        // bracketed part of the device field, dropping the chip code before the bracket.
        Assert.Equal("NVIDIA GeForce RTX 2080 Rev. A", LinuxHardwareParsers.DisplayName(pci[0]));
        // The slot is the last PCI-address segment of the sysfs path, so the trailing device
        // folder is skipped.
        Assert.Equal("0000:00:1f.6", LinuxHardwareParsers.PciSlotFromPath("/sys/devices/pci0000:00/0000:00:1f.6/virtio3"));
        // Null output, as when the tool cannot run, gives an empty list rather than an exception.
        Assert.Empty(LinuxHardwareParsers.ParseLspci(null));

        // Model, cores per socket and max MHz sit under the vendor entry's "children", so the
        // parser has to read nested fields; the model name carries a double space.
        var cpu = LinuxHardwareParsers.ParseLscpu("""
            {"lscpu":[{"field":"Architecture:","data":"x86_64"},{"field":"CPU(s):","data":"16"},
             {"field":"Vendor ID:","data":"GenuineIntel","children":[{"field":"Model name:","data":"Intel(R) Core(TM)  i9-9900K CPU @ 3.60GHz"},
             {"field":"Core(s) per socket:","data":"8"},{"field":"Socket(s):","data":"1"},{"field":"CPU max MHz:","data":"5000.0000"}]},
             {"field":"Virtualization:","data":"VT-x"},{"field":"L3 cache:","data":"16 MiB (1 instance)"}]}
            """)!;
        // The double space collapses to one; threads come from "CPU(s)" (16), cores from 8 per
        // socket times 1 socket, and "5000.0000" becomes 5000.0.
        Assert.Equal(("Intel(R) Core(TM) i9-9900K CPU @ 3.60GHz", 8, 16, 5000.0, "VT-x"),
            (cpu.Model, cpu.Cores, cpu.Threads, cpu.MaxMHz, cpu.Virtualization));
        // Blank lines split cpuinfo into one block per logical processor; only the first block has
        // "cpu cores" and flags.
        var fromProc = LinuxHardwareParsers.ParseCpuInfo(
            "processor\t: 0\nvendor_id\t: AuthenticAMD\nmodel name\t: AMD Ryzen 5\ncpu cores\t: 2\nphysical id\t: 0\nflags\t: fpu svm\n\n" +
            "processor\t: 1\nmodel name\t: AMD Ryzen 5\nphysical id\t: 0\n")!;
        // Two processor blocks give 2 threads, "cpu cores" gives 2 cores, and the svm flag gives
        // the expected virtualization label.
        Assert.Equal((2, 2, "AMD-V"), (fromProc.Cores!.Value, fromProc.Threads!.Value, fromProc.Virtualization));
        Assert.Contains("x64", HardwareText.Architecture(System.Runtime.InteropServices.Architecture.X64));

        // The result is (total, available) in bytes at 1024 per kB: 16777216 kB is 16 GiB and
        // 8388608 kB is 8 GiB; MemFree plays no part.
        Assert.Equal((16L << 30, 8L << 30),
            LinuxHardwareParsers.ParseMemInfo("MemTotal:       16777216 kB\nMemFree: 1 kB\nMemAvailable:    8388608 kB\n"));
        // Each "Memory Device" record counts as a slot, whether or not a module is fitted.
        var (slots, modules) = LinuxHardwareParsers.ParseDmidecodeMemory(
            "Handle 0x0040, DMI type 17\nMemory Device\n\tSize: 8 GB\n\tLocator: DIMM A1\n\tType: DDR4\n" +
            "\tSpeed: 3200 MT/s\n\tManufacturer: Unknown\n\n" +
            "Handle 0x0041, DMI type 17\nMemory Device\n\tSize: No Module Installed\n\tLocator: DIMM A2\n");
        Assert.Equal(2, slots);
        // The empty slot gives no module, and the expected module leaves Manufacturer unset, so
        // "Unknown" is not carried over.
        Assert.Equal(new MemoryModule { Slot = "DIMM A1", SizeBytes = 8L << 30, SpeedMTs = 3200, Type = "DDR4" }, Assert.Single(modules));

        var smart = new[] { new DriveSmart("Samsung SSD 970", 500107862016, true, false, 40, 100, null, 3, "0") };
        // Size and rota come both as JSON numbers and as strings, partitions nest under
        // "children", and a crypt device nests under the second partition.
        var disks = LinuxHardwareParsers.ParseLsblk("""
            {"blockdevices":[
             {"name":"nvme0n1","model":"Samsung SSD 970","size":500107862016,"rota":false,"tran":"nvme","type":"disk","children":[
               {"name":"nvme0n1p1","size":536870912,"type":"part","fstype":"vfat","mountpoint":"/boot/efi"},
               {"name":"nvme0n1p2","size":499570991104,"type":"part","fstype":"crypto_LUKS","children":[
                 {"name":"root","type":"crypt","mountpoint":"/"}]}]},
             {"name":"sda","model":"WDC WD10","size":"1000204886016","rota":"1","tran":"sata","type":"disk"},
             {"name":"sr0","type":"rom"}]}
            """, smart);
        // Only "disk" entries become disks, named with a /dev/ prefix, so the rom drive is
        // dropped.
        Assert.Equal(["/dev/nvme0n1", "/dev/sda"], disks.Select(d => d.Device));
        // Transport "nvme" gives Nvme, health comes from the SMART entry, and the second
        // partition's mount point is taken from the crypt child mounted at "/".
        Assert.Equal((DiskKind.Nvme, true, "/"), (disks[0].Kind, disks[0].Healthy!.Value, disks[0].Partitions[1].MountPoint));
        // The string size is parsed, rota "1" gives Hdd, and a disk with no SMART entry has null
        // health.
        Assert.Equal((DiskKind.Hdd, 1000204886016L, (bool?)null), (disks[1].Kind, disks[1].SizeBytes, disks[1].Healthy));
    }

    [Fact]
    public void Sysfs_values_and_edid_give_adapters_batteries_and_displays()
    {
        // Values are keyed by sysfs file name; speed is in Mb/s, so 1000 becomes 1,000,000,000
        // bits per second.
        var nic = LinuxHardwareParsers.AdapterFromValues("enp3s0",
            new Dictionary<string, string> { ["type"] = "1", ["address"] = "aa:bb:cc:dd:ee:ff", ["operstate"] = "up", ["speed"] = "1000" },
            hasDevice: true, isWireless: false, ["192.168.1.5"], "Intel I219-V")!;
        Assert.Equal((true, 1_000_000_000L, "Intel I219-V"), (nic.Connected!.Value, nic.SpeedBitsPerSecond!.Value, nic.Description));
        // An interface with no device and no values yields null rather than an empty adapter.
        Assert.Null(LinuxHardwareParsers.AdapterFromValues("docker0", new Dictionary<string, string>(), false, false, [], null));

        // The energy figures are in µWh: 50000000 becomes 50000 mWh, and health is 45000000 /
        // 50000000 = 90 percent.
        var bat = LinuxHardwareParsers.BatteryFromValues("BAT0", new Dictionary<string, string>
        {
            ["type"] = "Battery", ["energy_full_design"] = "50000000", ["energy_full"] = "45000000",
            ["cycle_count"] = "120", ["capacity"] = "80", ["charge_control_end_threshold"] = "80",
        })!;
        Assert.Equal((50000L, 90, 80, "mWh"), (bat.DesignCapacity!.Value, bat.HealthPercent!.Value, bat.ChargeLimitPercent!.Value, bat.CapacityUnit));
        // A battery with scope "Device" yields null and is not listed as a system battery.
        Assert.Null(LinuxHardwareParsers.BatteryFromValues("hid-mouse",
            new Dictionary<string, string> { ["type"] = "Battery", ["scope"] = "Device" }));

        // The "cardN-" prefix is cut from DRM entry names; an entry without it, such as a render
        // node, gives null.
        Assert.Equal("eDP-1", LinuxHardwareParsers.ConnectorName("card1-eDP-1"));
        Assert.Null(LinuxHardwareParsers.ConnectorName("renderD128"));
        Assert.True(LinuxHardwareParsers.IsInternalConnector("eDP-1"));
        // The trailing newline is trimmed and the first mode becomes (width, height).
        Assert.Equal((2560, 1440), LinuxHardwareParsers.ParseMode("2560x1440\n"));

        // 1920x1080 at 148.5 MHz (2200 x 1125 total) = 60 Hz, 600 x 340 mm, named "DELL U2720Q".
        var edid = new byte[128];
        // The EDID header pattern goes at offset 0, where the parser checks for it.
        new byte[] { 0, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0 }.CopyTo(edid, 0);
        // The timing bytes go at offset 54, the first descriptor slot of the EDID layout.
        new byte[] { 0x02, 0x3A, 0x80, 0x18, 0x71, 0x38, 0x2D, 0x40, 0, 0, 0, 0, 0x58, 0x54, 0x21 }.CopyTo(edid, 54);
        // The name descriptor goes at offset 72; the name ends at the newline, so the padding
        // after it is not kept.
        new byte[] { 0, 0, 0, 0xFC, 0 }.Concat("DELL U2720Q\n "u8.ToArray()).ToArray().CopyTo(edid, 72);
        Assert.Equal(new EdidInfo("DELL U2720Q", 1920, 1080, 60, 600, 340), LinuxHardwareParsers.ParseEdid(edid));
        // A block without the header pattern yields null.
        Assert.Null(LinuxHardwareParsers.ParseEdid(new byte[128]));
    }
}
