/*
 * Gathers one batch of trend readings per call from three sources: volume usage, SMART values of
 * internal drives read through udisksctl and busctl, and battery data from the power-supply sysfs
 * tree. `CollectAsync` runs the steps in sequence: volumes first, then the drive list, then the
 * per-drive attribute reads, then batteries. The attribute step only sees drives returned by the
 * list step. Each step is public and static so it can run alone. When a tool is missing or a
 * command fails, that step contributes nothing instead of failing the whole batch.
 */
using Vallevan.Core.Hardware;
using Vallevan.Core.Platform;
using Vallevan.Core.Trends;
using Vallevan.Linux.Hardware;
using Vallevan.Linux.Native;

namespace Vallevan.Linux;

/// <summary>Linux adapter of <see cref="ITrendSampler"/>: volumes, UDisks2
/// SMART per connected drive and batteries.</summary>
public sealed class LinuxTrendSampler : ITrendSampler
{
    private readonly CommandRunner _commands;
    private readonly string _powerSupplyRoot;

    /// <summary>
    /// `commands` runs every external process here. `powerSupplyRoot` can point battery reads at a
    /// directory other than the sysfs default.
    /// </summary>
    public LinuxTrendSampler(CommandRunner commands, string powerSupplyRoot = "/sys/class/power_supply")
    {
        _commands = commands;
        _powerSupplyRoot = powerSupplyRoot;
    }

    public async Task<IReadOnlyList<TrendReading>> CollectAsync(CancellationToken ct)
    {
        var readings = new List<TrendReading>();
        readings.AddRange(TrendFindings.VolumeReadings(LinuxSystemInfoProvider.Volumes()));
        var drives = await ReadDrivesAsync(_commands, ct).ConfigureAwait(false);
        // Drive attributes are read only for drives from the dump, so this must follow
        // `ReadDrivesAsync`.
        var diskValues = await ReadCriticalAsync(_commands, drives, ct).ConfigureAwait(false);

        foreach (var disk in diskValues)
            readings.AddRange(disk.ToReadings());
        readings.AddRange(BatteryReadings(_powerSupplyRoot));
        return readings;
    }

    /// <summary>Drives from the udisksctl dump. Empty on a host without
    /// udisksctl or when the dump fails.</summary>
    public static async Task<IReadOnlyList<DriveSmart>> ReadDrivesAsync(CommandRunner commands, CancellationToken ct)
    {
        // Availability is checked before spawning the process. The dump gets a 20-second timeout,
        // and a failed dump gives an empty list.
        if (!CommandRunner.IsAvailable("udisksctl"))
            return Array.Empty<DriveSmart>();
        var dump = await commands.RunAsync("udisksctl", new[] { "dump" }, ct, TimeSpan.FromSeconds(20)).ConfigureAwait(false);
        return dump.Success ? UdisksSmart.Parse(dump.StdOut) : Array.Empty<DriveSmart>();
    }

    /// <summary>ATA/NVMe attribute reads per smart-capable, non-USB disk, assembled
    /// from <see cref="UdisksSmartAttributes"/>. Disks without any critical
    /// value are dropped.</summary>
    public static async Task<IReadOnlyList<DiskCriticalValues>> ReadCriticalAsync(
        CommandRunner commands,
        IReadOnlyList<DriveSmart> drives,
        CancellationToken ct)
    {
        var result = new List<DiskCriticalValues>();
        // Checked once for the whole loop. Without busctl, each drive still reaches `ToCritical`,
        // with an empty ATA map and an all-null NVMe tuple.
        var busctl = CommandRunner.IsAvailable("busctl");
        foreach (var drive in drives)
        {
            // Drives without SMART and drives attached over USB are skipped.
            if (!drive.HasSmart || drive.ConnectionBus == "usb") continue;
            IReadOnlyDictionary<int, long> ata = new Dictionary<int, long>();
            (long? Percentage, int? Available, int? Spare, int? Threshold) nvme = default;
            if (busctl && drive.ObjectPath is { } path)
            {
                // ATA is tried first, and the NVMe controller interface is queried only when ATA
                // SMART is not enabled and the drive is NVMe. Each call has a 15-second timeout.
                // Drives are read one after another, and a failed call leaves the defaults in
                // place.
                if (drive.AtaSmartEnabled)
                {
                    var read = await commands.RunAsync("busctl", UdisksSmartAttributes.CallArgs(path, "org.freedesktop.UDisks2.Drive.Ata"), ct, TimeSpan.FromSeconds(15)).ConfigureAwait(false);
                    if (read.Success) ata = UdisksSmartAttributes.ParseAta(read.StdOut);
                }
                else if (drive.IsNvme)
                {
                    var read = await commands.RunAsync("busctl", UdisksSmartAttributes.CallArgs(path, "org.freedesktop.UDisks2.NVMe.Controller"), ct, TimeSpan.FromSeconds(15)).ConfigureAwait(false);
                    if (read.Success) nvme = UdisksSmartAttributes.ParseNvme(read.StdOut);
                }
            }
            var critical = UdisksSmartAttributes.ToCritical(drive, ata, nvme);
            // Drives with no critical value at all are left out of the result.
            if (critical.HasAny) result.Add(critical);
        }
        return result;
    }

    /// <summary>
    /// Each battery is labelled by its model, or by its name when there is no model.
    /// </summary>
    public static IReadOnlyList<TrendReading> BatteryReadings(string root = "/sys/class/power_supply")
        => LinuxHardwareInventory.ReadBatteries(root)
            .SelectMany(b => TrendMetrics.BatteryReadings(
                b.Name, b.FullCapacity, b.DesignCapacity, b.CycleCount, b.Model ?? b.Name))
            .ToList();
}
