using Vallevan.Core.Localization;
using Vallevan.Core.Util;

namespace Vallevan.Linux.Modules;

public sealed record BootUnitTime(string Unit, TimeSpan Time);

public sealed record CriticalChainLink(string Unit, TimeSpan? At, TimeSpan? Took);

public static class BootAnalysis
{
    // 'systemd-analyze blame' lines: "34.574s NetworkManager-wait-online.service".
    public static IReadOnlyList<BootUnitTime> ParseBlame(string output)
    {
        var list = new List<BootUnitTime>();
        foreach (var raw in output.Split('\n'))
        {
            var line = raw.Trim();
            // The unit name is the last space-separated token, so a duration containing spaces
            // such as "1min 2.3s" stays whole on the left.
            var split = line.LastIndexOf(' ');
            if (split <= 0) continue;
            var unit = line[(split + 1)..];
            // Names without a dot are not unit names, which drops headers and blank lines.
            if (!unit.Contains('.')) continue;
            var time = HealthModule.ParseSystemdDuration(line[..split]);
            if (time is not null) list.Add(new BootUnitTime(unit, time.Value));
        }
        return list;
    }

    // 'systemd-analyze critical-chain' tree lines:
    //   "└─multi-user.target @1min 10.452s"  /  "└─foo.service @3.1s +3.212s"
    // "@T" is the started-at time, "+D" the time used; either may be absent.
    public static IReadOnlyList<CriticalChainLink> ParseCriticalChain(string output)
    {
        var chain = new List<CriticalChainLink>();
        foreach (var raw in output.Split('\n'))
        {
            // Tree glyphs and ASCII fallbacks are stripped from the front so the unit name begins
            // the line.
            var line = raw.TrimStart(' ', '\t', '└', '─', '│', '├', '`', '|', '-').TrimEnd();
            if (line.Length == 0 || line.StartsWith("The time", StringComparison.Ordinal)) continue;
            var at = line.IndexOf(" @", StringComparison.Ordinal);
            var unit = at >= 0 ? line[..at] : line;
            // A unit part with a space or without a dot is a header or prose line, not a chain
            // entry.
            if (unit.Contains(' ') || !unit.Contains('.')) continue;
            TimeSpan? started = null, took = null;
            if (at >= 0)
            {
                var tail = line[(at + 2)..];
                var plus = tail.IndexOf(" +", StringComparison.Ordinal);
                // "@3.1s +3.212s" gives started 3.1 s and took 3.212 s; without " +" the whole
                // tail is the start time.
                started = HealthModule.ParseSystemdDuration(plus >= 0 ? tail[..plus] : tail);
                if (plus >= 0) took = HealthModule.ParseSystemdDuration(tail[(plus + 2)..]);
            }
            chain.Add(new CriticalChainLink(unit, started, took));
        }
        return chain;
    }

    // Slow .service units: >= 500 ms, descending by wall time.
    public static IReadOnlyList<BootUnitTime> SlowServices(IReadOnlyList<BootUnitTime> blame, int max = 8)
        => blame.Where(b => b.Unit.EndsWith(".service", StringComparison.Ordinal) && b.Time >= TimeSpan.FromMilliseconds(500))
            .OrderByDescending(b => b.Time)
            .Take(max)
            .ToList();

    public static string Format(TimeSpan t)
    {
        // Below one second: 0.4 s shows as "400 ms"; below ten: 3.25 s shows as "3.3 sn".
        if (t.TotalSeconds < 1) return L.T($"{t.TotalMilliseconds:0} ms");
        if (t.TotalSeconds < 10) return L.T($"{t.TotalSeconds:0.#} sn");
        return TimeFormatter.Duration(t);
    }

    // Units on the critical chain hold up the boot; the others run in parallel.
    public static IReadOnlyList<string> Describe(
        IReadOnlyList<BootUnitTime> slow, IReadOnlyList<CriticalChainLink> chain)
    {
        // Ordinal matching, so a unit spelled differently in blame and chain is not seen as on the
        // chain.
        var onChain = new HashSet<string>(chain.Select(c => c.Unit), StringComparer.Ordinal);
        var lines = slow.Select(s =>
            onChain.Contains(s.Unit)
                ? L.T($"{s.Unit} — {Format(s.Time)} · açılışı bekletiyor (kritik zincir)")
                : L.T($"{s.Unit} — {Format(s.Time)} · paralel / arka planda")).ToList();
        // Chain services that took at least 500 ms but are not in the slow list.
        foreach (var c in chain.Where(c =>
                     c.Took is { } t && t >= TimeSpan.FromMilliseconds(500) &&
                     c.Unit.EndsWith(".service", StringComparison.Ordinal) &&
                     !slow.Any(s => s.Unit == c.Unit)))
            lines.Add(L.T($"{c.Unit} — {Format(c.Took!.Value)} · açılışı bekletiyor (kritik zincir)"));
        return lines;
    }

    // The wall time a unit is known to have cost: blame's time vs the
    // chain's time, whichever is larger.
    public static TimeSpan? WaitTime(string unit, IReadOnlyList<BootUnitTime> blame,
        IReadOnlyList<CriticalChainLink> chain)
    {
        var blameTime = blame.FirstOrDefault(b => b.Unit == unit)?.Time;
        var chainTook = chain.FirstOrDefault(c => c.Unit == unit)?.Took;
        // Blame 2 s with chain 3 s returns 3 s; blame alone is returned when the chain has no
        // time, null when neither knows the unit.
        return blameTime is not null && (chainTook is null || (blameTime > chainTook)) ? blameTime : chainTook;
    }

    // True when /proc/mounts or fstab lists a network file system or a _netdev mount.
    public static bool HasNetworkMounts(string procMounts, string fstab)
    {
        foreach (var text in new[] { procMounts, fstab })
        {
            if (string.IsNullOrEmpty(text)) continue;
            foreach (var raw in text.Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith('#')) continue;
                // Splitting on any whitespace handles both the spaces of /proc/mounts and the tabs
                // common in fstab.
                var fields = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length < 3) continue;
                if (NetworkFileSystems.Contains(fields[2])) return true;
                // Only the fourth field, the option list, is checked for an exact _netdev entry,
                // so options that merely contain it do not match.
                if (fields.Length >= 4 && fields[3].Split(',').Contains("_netdev", StringComparer.Ordinal)) return true;
            }
        }
        return false;
    }

    // Units that wait for the network to come online.
    public static readonly IReadOnlyList<string> WaitOnlineUnits =
        ["NetworkManager-wait-online.service", "systemd-networkd-wait-online.service"];

    public static readonly TimeSpan WaitOnlineThreshold = TimeSpan.FromSeconds(1);

    // File system types (third field of /proc/mounts and fstab) that need the network.
    static readonly HashSet<string> NetworkFileSystems = new(StringComparer.Ordinal)
    {
        "nfs", "nfs4", "cifs", "smb3", "smbfs", "fuse.sshfs", "sshfs", "glusterfs", "ceph",
        "davfs", "fuse.davfs2", "fuse.rclone", "9p", "afs", "ncpfs", "iscsi",
    };
}
