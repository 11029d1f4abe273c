/*
 * Produces one performance snapshot per call from /proc and /sys, turning the kernel's cumulative
 * counters into percentages and rates by differencing against the values kept from the previous
 * call. The first call therefore reports 0 for CPU load and all four byte rates, and the figures
 * are averages over the interval between calls. Memory and swap come straight from /proc/meminfo.
 * The temperature sensor file is searched for on the first call and then reread each time.
 */
using System.Globalization;
using Vallevan.Core.Platform;
using Vallevan.Linux.Native;

namespace Vallevan.Linux;

/// <summary>
/// Bellekte tutulan örnekleyici: CPU/ağ/disk için önceki sayaçlar, sıcaklık için
/// bir kez tespit edilen sensör yolu (/sys/class/hwmon, yoksa thermal_zone).
/// </summary>
public sealed class LinuxPerformanceSampler : IPerformanceSampler
{
    /// <summary>
    /// Counters saved by the previous call; null until the first sample has been taken.
    /// </summary>
    private (long Total, long Idle)? _prevCpu;
    private (DateTimeOffset At, long Rx, long Tx)? _prevNet;
    private (DateTimeOffset At, long Read, long Written)? _prevDisk;
    private string? _tempPath;
    /// <summary>
    /// Set after the first search so that a machine without a sensor is not rescanned; _tempPath
    /// then stays null.
    /// </summary>
    private bool _tempProbed;

    public Task<PerformanceSample> SampleAsync(CancellationToken ct)
    {
        var now = DateTimeOffset.Now;
        var cpu = ProcFs.CpuTicks();
        var cpuPercent = 0.0;
        // Busy share of the tick delta: previous Total 1000/Idle 800 and now 1200/950 give 200
        // total and 150 idle, so (200-150)/200 = 25%. If the total did not grow, the value stays 0
        // and no division happens.
        if (_prevCpu is { } prev && cpu.Total > prev.Total)
        {
            var total = cpu.Total - prev.Total;
            var idle = cpu.Idle - prev.Idle;
            cpuPercent = Math.Clamp(100.0 * (total - idle) / total, 0, 100);
        }
        _prevCpu = cpu;

        var mem = ProcFs.ReadKeyValues("/proc/meminfo");
        // meminfo reports kB, converted to bytes here; used memory is total minus MemAvailable,
        // and used swap is total minus free, each clamped at 0 below.
        var memTotal = ProcFs.KbToBytes(mem.GetValueOrDefault("MemTotal"));
        var memAvailable = ProcFs.KbToBytes(mem.GetValueOrDefault("MemAvailable"));
        var swapTotal = ProcFs.KbToBytes(mem.GetValueOrDefault("SwapTotal"));
        var swapFree = ProcFs.KbToBytes(mem.GetValueOrDefault("SwapFree"));

        var (rx, tx) = NetTotals();
        long downBps = 0, upBps = 0;
        if (_prevNet is { } net)
        {
            // Elapsed time is floored at 1 ms to avoid dividing by zero; e.g. rx rising from
            // 1,000,000 to 1,500,000 over 2 s gives 250,000 B/s. A negative delta, as after a
            // counter reset, clamps to 0.
            var seconds = Math.Max(0.001, (now - net.At).TotalSeconds);
            downBps = (long)Math.Max(0, (rx - net.Rx) / seconds);
            upBps = (long)Math.Max(0, (tx - net.Tx) / seconds);
        }
        _prevNet = (now, rx, tx);

        var (read, written) = DiskTotals();
        long readBps = 0, writeBps = 0;
        if (_prevDisk is { } disk)
        {
            var seconds = Math.Max(0.001, (now - disk.At).TotalSeconds);
            readBps = (long)Math.Max(0, (read - disk.Read) / seconds);
            writeBps = (long)Math.Max(0, (written - disk.Written) / seconds);
        }
        _prevDisk = (now, read, written);

        return Task.FromResult(new PerformanceSample(
            now,
            cpuPercent,
            Math.Max(0, memTotal - memAvailable),
            memTotal,
            Math.Max(0, swapTotal - swapFree),
            swapTotal,
            Temperature(),
            downBps, upBps, readBps, writeBps));
    }

    /// <summary>Toplam indirilen/gönderilen bayt (loopback hariç).</summary>
    private static (long Rx, long Tx) NetTotals()
    {
        long rx = 0, tx = 0;
        // The first two lines are headers; after the colon, field 0 is received bytes and field 8
        // transmitted bytes, and lo is skipped so local traffic is not counted.
        foreach (var line in ProcFs.ReadLines("/proc/net/dev").Skip(2))
        {
            var colon = line.IndexOf(':');
            if (colon < 0) continue;
            if (line[..colon].Trim() == "lo") continue;
            var fields = line[(colon + 1)..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (fields.Length < 9) continue;
            if (long.TryParse(fields[0], out var r)) rx += r;
            if (long.TryParse(fields[8], out var t)) tx += t;
        }
        return (rx, tx);
    }

    /// <summary>
    /// Tüm disklerin toplam okunan/yazılan bayti (yalnız anaygıt; bölümlerdeki tekrar
    /// sayılmasın diye disk başına bir kez alınır).
    /// </summary>
    private static (long Read, long Written) DiskTotals()
    {
        long read = 0, written = 0;
        foreach (var line in ProcFs.ReadLines("/proc/diskstats"))
        {
            // Fields 5 and 9 hold sectors read and written.
            var fields = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // major minor ad ... — yalnız tam diskler (sda, nvme0n1, vda); bölümler atlanır.
            if (fields.Length < 10) continue;
            if (!IsWholeDisk(fields[2])) continue;
            if (long.TryParse(fields[5], out var r)) read += r * 512;     // sektör: her zaman 512 bayt
            if (long.TryParse(fields[9], out var w)) written += w * 512;
        }
        return (read, written);
    }

    /// <summary>
    /// Examples: sda and vdb count, sda1 ends in a digit and does not, nvme0n1 counts while
    /// nvme0n1p2 does not, and loop0 or names outside these families such as xvda return false.
    /// </summary>
    public static bool IsWholeDisk(string name)
    {
        if (name.StartsWith("loop", StringComparison.Ordinal)
            || name.StartsWith("ram", StringComparison.Ordinal)
            || name.StartsWith("dm-", StringComparison.Ordinal)
            || name.StartsWith("zram", StringComparison.Ordinal))
            return false;
        // nvme0n1 (tam) / nvme0n1p1 (bölüm): bölümler 'p' içerir.
        if (name.StartsWith("nvme", StringComparison.Ordinal))
            return !name.Contains('p');
        if (name.StartsWith("mmcblk", StringComparison.Ordinal))
            return !name.Contains('p');
        return (name.StartsWith("sd", StringComparison.Ordinal)
                    || name.StartsWith("vd", StringComparison.Ordinal)
                    || name.StartsWith("hd", StringComparison.Ordinal))
               && !char.IsDigit(name[^1]);
    }

    private double? Temperature()
    {
        if (!_tempProbed)
        {
            _tempProbed = true;
            _tempPath = FindTemperatureSource();
        }
        if (_tempPath == null)
            return null;
        var raw = ProcFs.ReadTrimmed(_tempPath);
        // Sensor files hold millidegrees, e.g. 45000 becomes 45.0; a zero, negative or unparsable
        // reading gives null.
        return double.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out var milli)
               && milli > 0
            ? milli / 1000.0
            : null;
    }

    /// <summary>
    /// CPU sıcaklığı sensörü: önce bilinen CPU sürücüleri, sonra bilinen termal bölgeler,
    /// son çare ilk mevcut termal bölge.
    /// </summary>
    private static string? FindTemperatureSource()
    {
        try
        {
            string[] cpuDrivers = { "coretemp", "k10temp", "zenpower", "cpu_thermal", "cpu-thermal", "soc_thermal" };
            var hwmons = Directory.Exists("/sys/class/hwmon")
                ? Directory.GetDirectories("/sys/class/hwmon")
                : Array.Empty<string>();
            // The driver list is the outer loop, so its order sets priority: coretemp wins over
            // k10temp whatever the directory order, and only temp1_input of a matched hwmon is
            // used.
            foreach (var driver in cpuDrivers)
            {
                foreach (var hwmon in hwmons)
                {
                    var name = ProcFs.ReadTrimmed(Path.Combine(hwmon, "name"));
                    if (!string.Equals(name, driver, StringComparison.OrdinalIgnoreCase))
                        continue;
                    var input = Path.Combine(hwmon, "temp1_input");
                    if (File.Exists(input))
                        return input;
                }
            }
            string[] cpuZones = { "x86_pkg_temp", "cpu-thermal", "cpu_thermal", "soc_thermal", "acpitz" };
            var zones = Directory.Exists("/sys/class/thermal")
                ? Directory.GetDirectories("/sys/class/thermal", "thermal_zone*")
                : Array.Empty<string>();
            foreach (var wanted in cpuZones)
            {
                foreach (var zone in zones)
                {
                    var type = ProcFs.ReadTrimmed(Path.Combine(zone, "type"));
                    if (!string.Equals(type, wanted, StringComparison.OrdinalIgnoreCase))
                        continue;
                    var temp = Path.Combine(zone, "temp");
                    if (File.Exists(temp))
                        return temp;
                }
            }
            // Last resort: the first thermal zone that has a temp file, even one whose type is not
            // in the list above.
            return zones.Select(z => Path.Combine(z, "temp"))
                .FirstOrDefault(File.Exists);
        }
        catch
        {
            // Any exception during the search yields null, and since the probe runs once the
            // sampler then reports no temperature for its lifetime.
            return null;
        }
    }
}
