/*
 * Builds a snapshot of the Linux machine as a `SystemInfo` by reading `/proc`, `/etc/os-release`,
 * `Environment`, `RuntimeInformation` and `DriveInfo` on a thread-pool task. `GetAsync` calls the
 * two public static helpers, `ParseOsRelease` and `Volumes`, and each helper can also be called on
 * its own. Wherever a read comes back null or unparsable, a fallback value is used instead.
 * `Volumes` also drops mounts it does not treat as real storage and merges bind mounts.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using Vallevan.Core.Localization;
using Vallevan.Core.Platform;
using Vallevan.Linux.Native;

namespace Vallevan.Linux;

public sealed class LinuxSystemInfoProvider : ISystemInfoProvider
{
    public Task<SystemInfo> GetAsync(CancellationToken ct)
        => Task.Run(() =>
        {
            var osRelease = ParseOsRelease();
            // Takes the first "model name" line and keeps the trimmed text after its first colon,
            // so "model name : Foo CPU" becomes "Foo CPU". When no such line exists, the process
            // architecture name is used instead.
            var cpu = ProcFs.ReadLines("/proc/cpuinfo")
                .FirstOrDefault(line => line.StartsWith("model name", StringComparison.Ordinal))
                ?.Split(':', 2)[1].Trim()
                ?? RuntimeInformation.ProcessArchitecture.ToString();
            var meminfo = ProcFs.ReadKeyValues("/proc/meminfo");
            // /proc/meminfo gives MemTotal in kB, so it is converted to bytes. A missing key
            // passes null to the converter.
            var totalBytes = ProcFs.KbToBytes(meminfo.GetValueOrDefault("MemTotal"));
            // /proc/uptime holds two numbers, for example "12345.67 54321.00". Only the first, the
            // seconds since boot, is used. The invariant culture keeps the '.' parsing the same
            // under any locale, and a missing or bad value becomes 0.
            var uptimeSeconds = double.TryParse(
                ProcFs.ReadTrimmed("/proc/uptime")?.Split(' ')[0],
                CultureInfo.InvariantCulture,
                out var seconds)
                ? seconds
                : 0d;

            // The OS name falls back from PRETTY_NAME to NAME to "Linux", and VERSION_ID falls
            // back to an empty string. The architecture is lowercased, so X64 becomes "x64".
            return new SystemInfo(
                OsName: osRelease.GetValueOrDefault("PRETTY_NAME")
                    ?? osRelease.GetValueOrDefault("NAME")
                    ?? "Linux",
                OsVersion: osRelease.GetValueOrDefault("VERSION_ID") ?? "",
                Kernel: ProcFs.ReadTrimmed("/proc/sys/kernel/osrelease") ?? Environment.OSVersion.Version.ToString(),
                Hostname: Environment.MachineName,
                UserName: Environment.UserName,
                CpuModel: cpu,
                CpuCores: Environment.ProcessorCount,
                TotalMemoryBytes: totalBytes,
                Uptime: TimeSpan.FromSeconds(uptimeSeconds),
                Volumes: Volumes(),
                IsElevated: Environment.IsPrivilegedProcess,
                Architecture: RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant());
        }, ct);

    /// <summary>KEY=value lines of /etc/os-release; unquotes values. Null content reads /etc/os-release.</summary>
    public static Dictionary<string, string> ParseOsRelease(string? content = null)
    {
        // Tests can pass text in `content`. When it is null the file is read, and an unreadable
        // file gives an empty map.
        content ??= ProcFs.ReadText("/etc/os-release") ?? "";
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var line in content.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var idx = line.IndexOf('=');
            // `idx <= 0` skips lines with no '=' and lines that start with '='. Comment lines are
            // skipped as well.
            if (idx <= 0 || line.StartsWith('#')) continue;
            // NAME="Ubuntu" becomes key NAME with value Ubuntu, since only double quotes at the
            // ends are stripped. A repeated key keeps its last value.
            map[line[..idx].Trim()] = line[(idx + 1)..].Trim().Trim('"');
        }
        return map;
    }

    /// <summary>
    /// These entries are compared against `DriveInfo.DriveFormat` without regard to case.
    /// </summary>
    private static readonly HashSet<string> PseudoFileSystems = new(StringComparer.OrdinalIgnoreCase)
    {
        "squashfs", "tmpfs", "devtmpfs", "overlay", "proc", "sysfs", "cgroup", "cgroup2",
        "fuse.gvfsd-fuse", "fuse.portal", "efivarfs", "autofs", "ramfs", "debugfs",
        "tracefs", "securityfs", "pstore", "bpf", "configfs", "mqueue", "hugetlbfs",
        "binfmt_misc", "nsfs", "fusectl",
    };

    /// <summary>
    /// Real mounted volumes via DriveInfo: snap squashfs, tmpfs, and other
    /// pseudo filesystems filtered out; bind mounts with the same geometry
    /// deduplicated. Any DriveInfo failure yields an empty list.
    /// </summary>
    public static IReadOnlyList<VolumeInfo> Volumes()
    {
        var result = new List<VolumeInfo>();
        DriveInfo[] drives;
        try
        {
            // If enumeration fails, the method returns an empty list rather than throwing.
            drives = DriveInfo.GetDrives();
        }
        catch
        {
            return result;
        }

        // A bind mount reports the same total, free space and format as its source. The first
        // mount with that triple wins and later ones are skipped, so which mount is kept depends
        // on the order `GetDrives` returns.
        var seen = new HashSet<(long Total, long Free, string Format)>();
        foreach (var d in drives)
        {
            // A property that throws skips only that drive.
            try
            {
                if (!d.IsReady) continue;
                if (d.DriveType is not (DriveType.Fixed or DriveType.Network or DriveType.Removable)) continue;
                var mount = d.RootDirectory.FullName;
                if (mount.StartsWith("/snap/", StringComparison.Ordinal) ||
                    mount.StartsWith("/var/snap/", StringComparison.Ordinal)) continue;
                // System prefixes are excluded, but /run/media/ is kept because it holds removable
                // media.
                if ((mount.StartsWith("/boot", StringComparison.Ordinal) || mount.StartsWith("/run/", StringComparison.Ordinal) ||
                     mount.StartsWith("/dev", StringComparison.Ordinal) || mount.StartsWith("/sys", StringComparison.Ordinal) || mount.StartsWith("/proc", StringComparison.Ordinal))
                    && !mount.StartsWith("/run/media/", StringComparison.Ordinal)) continue;
                if (PseudoFileSystems.Contains(d.DriveFormat)) continue;
                if (d.TotalSize <= 0) continue;
                if (!seen.Add((d.TotalSize, d.TotalFreeSpace, d.DriveFormat))) continue;

                // "/" and "/home" get fixed labels. A media mount such as "/run/media/u/USB/" is
                // shown as "USB" after the trailing slash is trimmed. Any other mount shows its
                // path.
                var name = mount switch
                {
                    "/" => L.T("Sistem"),
                    "/home" => L.T("Ev dizini"),
                    _ when mount.StartsWith("/run/media/", StringComparison.Ordinal) || mount.StartsWith("/media/", StringComparison.Ordinal)
                        => Path.GetFileName(mount.TrimEnd('/')),
                    _ => mount,
                };
                // The reported free space is `AvailableFreeSpace`, while the deduplication key
                // used `TotalFreeSpace`.
                result.Add(new VolumeInfo(name, mount, d.DriveFormat, d.TotalSize, d.AvailableFreeSpace));
            }
            catch
            {
            }
        }
        // Shorter paths come first, so "/" (length 1) precedes "/home" (length 5). `OrderBy` is
        // stable, so ties keep their enumeration order.
        return result.OrderBy(v => v.MountPoint.Length).ToList();
    }
}
