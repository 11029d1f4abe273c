/*
 * Reads battery charge-limit state from sysfs power_supply directories and, when busctl is
 * available, from UPower, returning one ChargeLimitState per battery that has something to tune.
 * ReadAsync walks the directories in ordinal name order and skips non-battery and device-scoped
 * supplies. For each remaining battery it reads the thresholds through Percent and merges in the
 * UPower fields parsed by ChargeLimitRules. ReadOneAsync reruns the full scan and picks one
 * battery by exact name.
 */
namespace Vallevan.Linux.Modules;

using System.Globalization;
using System.IO;
using Vallevan.Core.Localization;
using Vallevan.Core.Platform;
using Vallevan.Core.Util;
using Vallevan.Linux.Native;

public static class ChargeLimitReader
{
    // battery: the power_supply battery directories carrying a charge-control file.
    public static async Task<IReadOnlyList<ChargeLimitState>> ReadAsync(
        CommandRunner commands, CancellationToken ct, string root = "/sys/class/power_supply")
    {
        var states = new List<ChargeLimitState>();
        if (!Directory.Exists(root)) return states;
        string[] dirs;
        try { dirs = Directory.GetDirectories(root); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return states; }
        var upower = CommandRunner.IsAvailable("busctl");
        // Ordinal ordering keeps the result order stable, for example BAT0 before BAT1.
        foreach (var dir in dirs.OrderBy(d => d, StringComparer.Ordinal))
        {
            var name = Path.GetFileName(dir);
            // A missing or unreadable type file yields null, so the directory is still treated as
            // a battery rather than skipped.
            if (ProcFs.ReadTrimmed(Path.Combine(dir, "type")) is { } type
                && !type.Equals("Battery", StringComparison.OrdinalIgnoreCase)) continue;
            // Skip peripheral batteries (keyboard/mouse packs) that expose
            // charge-control thresholds — their setting is meaningless for the laptop.
            if (string.Equals(ProcFs.ReadTrimmed(Path.Combine(dir, "scope")),
                    "Device", StringComparison.OrdinalIgnoreCase)) continue;
            // An end threshold of 0 becomes null, so the battery counts as having no vendor end
            // threshold, while a start threshold of 0 is kept.
            var st = new ChargeLimitState
            {
                Battery = name,
                EndThreshold = Percent(ProcFs.ReadTrimmed(Path.Combine(dir, "charge_control_end_threshold"))) is > 0 and var end ? end : null,
                StartThreshold = Percent(ProcFs.ReadTrimmed(Path.Combine(dir, "charge_control_start_threshold"))),
            };
            if (upower)
            {
                // Each battery gets its own busctl call with a 10 second timeout, and a failed
                // call leaves the UPower fields at their defaults.
                var r = await commands.RunAsync("busctl", ChargeLimitRules.UPowerReadArgs(name),
                    ct, timeout: TimeSpan.FromSeconds(10)).ConfigureAwait(false);
                if (r.Success)
                {
                    var (supported, enabled, start, upEnd) = ChargeLimitRules.ParseUPower(r.StdOut);
                    // A null supported flag is stored as false, which later excludes the battery
                    // unless it has an end threshold.
                    st = st with { UPowerSupported = supported ?? false, UPowerEnabled = enabled, UPowerStart = start, UPowerEnd = upEnd };
                }
            }
            // Skip batteries that expose neither vendor thresholds nor a
            // supported UPower knob — there is nothing for the user to tune.
            if (st.EndThreshold is not null || st.UPowerSupported) states.Add(st);
        }
        return states;
    }

    public static async Task<ChargeLimitState?> ReadOneAsync(
        CommandRunner commands, string battery, CancellationToken ct, string root = "/sys/class/power_supply")
    {
        var states = await ReadAsync(commands, ct, root).ConfigureAwait(false);
        // Returns null when no battery has that name or the battery was filtered out by the scan.
        return states.FirstOrDefault(s => s.Battery == battery);
    }

    // A non-numeric sysfs value yields null. A percentage charge threshold
    // outside 0-100 is invalid.
    private static int? Percent(string? text)
        => int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var v) && v is >= 0 and <= 100 ? v : null;
}
