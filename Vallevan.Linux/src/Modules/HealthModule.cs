/*
 * Checks a Linux machine's health by running system tools and reading /proc and /sys, then turns
 * the results into findings with fixes, actions and undo records. CollectAsync fills one immutable
 * LinuxHealthProbe section by section through `with` copies, and each section is skipped when its
 * tool is missing. ScanCoreAsync records trend readings first when a trend store exists, attaches
 * the store's history, and hands the probe to LinuxHealthRules.Evaluate. The type of a finding's
 * payload selects which fix, action, capture and undo path runs. CaptureBeforeAsync stores the
 * prior state as JSON before a change, DescribeUndo turns that record into an undo entry, and
 * UndoAsync replays the inverse commands. System-wide changes go through the privileged runner,
 * and per-user ones through the ordinary command runner.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Vallevan.Core.Journal;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Platform;
using Vallevan.Core.Scanning;
using Vallevan.Core.Trends;
using Vallevan.Linux.Native;

namespace Vallevan.Linux.Modules;

/// <summary>
/// Sistem Sağlığı: başarısız servisler, günlük (journal) hataları, açılış performansı
/// (systemd-analyze) ve açılışı geciktiren servisler, arama dizinleyici, SMART, TRIM,
/// saat eşitleme, pil sağlığı ve şarj sınırı, disk doluluğu ve bellek baskısı.
/// </summary>
public sealed partial class HealthModule : CareModuleBase, IReversibleModule
{
    /// <summary>
    /// Id returns this key.
    /// </summary>
    public const string ModuleKey = "health";

    /// <summary>
    /// Supplies the command runner, the privileged runner, the home path and the optional trend
    /// store used across the scan, fix and undo paths.
    /// </summary>
    private readonly PlatformServices _s;

    public HealthModule(PlatformServices services) { _s = services; }

    /// <summary>Pil bilgilerinin okunduğu kök dizin.</summary>
    public string PowerSupplyRoot { get; init; } = "/sys/class/power_supply";

    public override string Id => ModuleKey;
    public override string Name => L.T("Sistem Sağlığı");

    public override string Description => L.T(
        "Başarısız servisler, günlük hataları, açılış süresi ve açılışı geciktirenler, " +
        "arama dizinleyici, disk sağlığı (SMART), TRIM, saat eşitleme, pil sağlığı, " +
        "doluluk ve bellek baskısı.");

    public override ModuleCategory Category => ModuleCategory.Protection;
    public override string FixVerb => L.T("Onar");

    /// <summary>
    /// Gathering and judging are kept apart: CollectAsync only measures, and every decision about
    /// what counts as a problem is made by LinuxHealthRules.Evaluate.
    /// </summary>
    protected override async Task<IReadOnlyList<Finding>> ScanCoreAsync(
        IProgress<ScanProgress> progress, List<string> warnings, CancellationToken ct)
    {
        var probe = await CollectAsync(progress, ct).ConfigureAwait(false);

        // Eğilim defteri varsa bu taramanın ölçümleri kaydedilir, geçmiş değerlendirmeye eklenir.
        if (_s.Trends is { } trends)
        {
            // Readings are built from the freshly collected probe plus a live battery read, and
            // they are recorded before History() is fetched.
            trends.Record(TrendReadings(probe, PowerSupplyRoot));
            // The probe is a record, so `with` returns a copy that also carries the trend history
            // and the Today value for the rules to compare against.
            probe = probe with { History = trends.History(), Today = trends.Today };
        }

        return LinuxHealthRules.Evaluate(probe);
    }

    /// <summary>
    /// Bu taramanın eğilim defterine yazılacak ölçümleri: birim doluluğu, disk kritik
    /// değerleri, pil ve açılış süresi.
    /// </summary>
    public static List<TrendReading> TrendReadings(LinuxHealthProbe probe,
                                                   string powerSupplyRoot = "/sys/class/power_supply")
    {
        // Readings are added in a fixed order: volumes, then disk critical values, then batteries,
        // then boot time.
        var readings = new List<TrendReading>();

        readings.AddRange(TrendFindings.VolumeReadings(probe.Volumes));

        foreach (var critical in probe.DiskCritical)
            readings.AddRange(critical.ToReadings());

        // Battery readings are read straight from sysfs under the given root rather than from the
        // probe, so they reflect the moment of this call.
        readings.AddRange(LinuxTrendSampler.BatteryReadings(powerSupplyRoot));

        TimeSpan? bootTotal = probe.BootTotal;
        // Only added when systemd-analyze gave a total. For example, a boot of 1min 15.4s becomes
        // a reading of 75.4 seconds.
        if (bootTotal != null)
            readings.Add(new TrendReading("boot-seconds", "toplam", bootTotal.Value.TotalSeconds, "Açılış süresi"));

        return readings;
    }

    /// <summary>
    /// Each section is independent: a missing tool or failed parse leaves that probe property at
    /// its default, and later sections still run. Progress reporting is optional.
    /// </summary>
    private async Task<LinuxHealthProbe> CollectAsync(IProgress<ScanProgress>? progress, CancellationToken ct)
    {
        var probe = new LinuxHealthProbe { SystemdAvailable = Systemctl.IsAvailable };

        // Başarısız servisler — önce sistem, sonra kullanıcı (`systemctl --user`) servisleri.
        if (Systemctl.IsAvailable)
        {
            progress?.Report(new ScanProgress(L.T("Başarısız servisler")));
            var units = new List<FailedUnit>();
            // Two passes: false queries system units, and true queries the per-user manager.
            foreach (var user in new[] { false, true })
            {
                var args = new List<string> { "list-units", "--state=failed", "--no-legend", "--plain", "--no-pager" };
                // Inserted at index 0 so that --user comes before the list-units subcommand.
                if (user) args.Insert(0, "--user");
                var r = await _s.Commands.RunAsync("systemctl", args, ct).ConfigureAwait(false);
                // At most 10 failed units per scope, so up to 20 in total. Each is tagged with its
                // scope, which later decides whether reset-failed and restart use the user runner
                // or the privileged one.
                units.AddRange(Systemctl.ParseUnits(r.StdOut).Take(10).Select(u => new FailedUnit(u, user)));
            }
            probe = probe with { FailedUnits = units };

            // Açılış süresi
            progress?.Report(new ScanProgress(L.T("Açılış süresi")));
            // The plain command prints the "Startup finished" summary, with a 15-second limit.
            var analyze = await _s.Commands.RunAsync("systemd-analyze", Array.Empty<string>(), ct,
                                     TimeSpan.FromSeconds(15))
                                 .ConfigureAwait(false);
            var (total, userspace) = ParseSystemdAnalyze(analyze.StdOut);
            // blame and critical-chain are queried only when a startup summary was parsed, so a
            // boot that systemd has not yet reported as finished skips all boot analysis.
            if (total != null)
            {
                var blame = await _s.Commands.RunAsync("systemd-analyze", new[] { "blame", "--no-pager" }, ct,
                                          TimeSpan.FromSeconds(15))
                                      .ConfigureAwait(false);
                // Runs with LC_ALL=C so the critical-chain text stays in the form
                // ParseCriticalChain expects.
                var chain = await _s.Commands.RunAsync("systemd-analyze", new[] { "critical-chain", "--no-pager" }, ct,
                                          TimeSpan.FromSeconds(15), null, CLocale)
                                      .ConfigureAwait(false);

                // Etkin ağ-çevrimiçi bekleyicileri.
                var waitEnabled = new List<string>();
                // Each known network-online waiter is checked on its own. Only the exact answer
                // "enabled" counts, so "static" or "enabled-runtime" units are not listed.
                foreach (var unit in BootAnalysis.WaitOnlineUnits)
                {
                    var e = await _s.Commands.RunAsync("systemctl", new[] { "is-enabled", unit }, ct,
                                       TimeSpan.FromSeconds(10))
                                   .ConfigureAwait(false);
                    if (e.StdOut.Trim() == "enabled") waitEnabled.Add(unit);
                }
                // BootSlowest keeps the first 8 raw blame lines, trimmed, next to the parsed
                // BootBlame. NetworkMounts is judged from both the live mount table and
                // /etc/fstab.
                probe = probe with
                {
                    BootTotal = total,
                    BootUserspace = userspace,
                    BootSlowest = blame.StdOutLines.Take(8).Select(l => l.Trim()).ToList(),
                    BootBlame = BootAnalysis.ParseBlame(blame.StdOut),
                    BootChain = BootAnalysis.ParseCriticalChain(chain.StdOut),
                    WaitOnlineEnabled = waitEnabled,
                    NetworkMounts = BootAnalysis.HasNetworkMounts(
                        ProcFs.ReadText("/proc/mounts"), ProcFs.ReadText("/etc/fstab")),
                };
            }
        }

        // Arama dizinleyici
        progress?.Report(new ScanProgress(L.T("Arama dizinleyici")));
        // Runs whether or not systemd exists, because indexer detection also covers Baloo, which
        // does not depend on systemd.
        probe = probe with { Indexers = await IndexersAsync(ct).ConfigureAwait(false) };

        // Bu açılışın hataları
        if (CommandRunner.IsAvailable("journalctl"))
        {
            progress?.Report(new ScanProgress(L.T("Günlük hataları")));
            // Lists error-or-worse messages from the current boot only. -n 2000 keeps the last
            // 2000 lines, so the error count tops out near that number.
            var errors = await _s.Commands.RunAsync("journalctl",
                new[] { "-b", "-p", "err", "-q", "--no-pager", "-o", "short", "-n", "2000" }, ct,
                TimeSpan.FromSeconds(30))
                           .ConfigureAwait(false);
            // Only one journalctl call fills both the count and the top sources, from the same
            // captured lines.
            var (errorCount, topSources) = ParseJournalErrors(errors.StdOutLines);

            // Çekirdeğin bellek yetmezliği (OOM) kayıtları.
            var oom = await _s.Commands.RunAsync("journalctl",
                new[] { "-k", "-b", "-q", "--no-pager", "-g", "Out of memory|oom-kill|Killed process" }, ct,
                TimeSpan.FromSeconds(20))
                          .ConfigureAwait(false);

            // OomEvents keeps every matching kernel line from the current boot. JournalSample
            // keeps the first 15 error lines. JournalViewer is set only when gnome-logs is
            // installed.
            probe = probe with
            {
                JournalErrorCount = errorCount,
                JournalTopSources = topSources,
                JournalSample = errors.StdOutLines.Take(15).ToList(),
                JournalViewer = CommandRunner.IsAvailable("gnome-logs") ? "gnome-logs" : null,
                OomEvents = oom.StdOutLines.ToList(),
            };
        }

        // Bellek
        progress?.Report(new ScanProgress(L.T("Bellek")));
        // /proc/meminfo values are in kB, and KbToBytes converts them for the two totals below.
        var meminfo = ProcFs.ReadKeyValues("/proc/meminfo");
        // A missing PSI file becomes an empty string, so ParsePressure returns null instead of
        // failing.
        probe = probe with
        {
            MemoryPressure = ParsePressure(ProcFs.ReadText("/proc/pressure/memory") ?? ""),
            SwapTotalBytes = ProcFs.KbToBytes(meminfo.GetValueOrDefault("SwapTotal")),
            MemTotalBytes = ProcFs.KbToBytes(meminfo.GetValueOrDefault("MemTotal")),
        };

        // Birim doluluğu
        progress?.Report(new ScanProgress(L.T("Disk sağlığı")));
        probe = probe with { Volumes = LinuxSystemInfoProvider.Volumes() };

        // iNode tüketimi — bayt dolmadan da iNode bitmiş olabilir.
        if (CommandRunner.IsAvailable("df"))
        {
            // --output=target,ipcent yields a mount point and an inode percentage per line. tmpfs,
            // devtmpfs and squashfs are excluded.
            var inodes = await _s.Commands.RunAsync("df",
                new[] { "-i", "--output=target,ipcent", "-x", "tmpfs", "-x", "devtmpfs", "-x", "squashfs" }, ct)
                              .ConfigureAwait(false);
            probe = probe with { InodeUsage = ParseDfInodes(inodes.StdOut) };
        }

        // SMART ve disk kritik değerleri
        if (CommandRunner.IsAvailable("udisksctl"))
        {
            // Drives must be read first because ReadCriticalAsync takes the drive list as input.
            var drives = await LinuxTrendSampler.ReadDrivesAsync(_s.Commands, ct).ConfigureAwait(false);
            probe = probe with { Drives = drives };

            var critical = await LinuxTrendSampler.ReadCriticalAsync(_s.Commands, drives, ct).ConfigureAwait(false);
            probe = probe with { DiskCritical = critical };
        }

        // TRIM — yalnız dönmeyen (SSD) tam disk varsa fstrim.timer denetlenir.
        if (Directory.Exists("/sys/block")
            && Directory.GetDirectories("/sys/block").Any(b =>
                LinuxPerformanceSampler.IsWholeDisk(Path.GetFileName(b)) &&
                ProcFs.ReadTrimmed(Path.Combine(b, "queue", "rotational")) == "0")
            && Systemctl.IsAvailable)
        {
            // Only runs when at least one whole disk reports rotational = 0 and systemd is
            // present. With no such disk, TrimTimerEnabled keeps its default.
            var fstrim = await _s.Commands.RunAsync("systemctl", new[] { "is-enabled", "fstrim.timer" }, ct)
                               .ConfigureAwait(false);
            var state = fstrim.StdOut.Trim();
            // "static" counts as enabled, since such a timer is pulled in by another unit rather
            // than being enabled directly.
            probe = probe with { TrimTimerEnabled = state is "enabled" or "static" };
        }

        // Saat eşitleme
        progress?.Report(new ScanProgress(L.T("Saat ve pil")));
        if (CommandRunner.IsAvailable("timedatectl"))
        {
            var ntp = await _s.Commands.RunAsync("timedatectl", new[] { "show", "-p", "NTPSynchronized", "--value" }, ct)
                                .ConfigureAwait(false);
            // Set only when timedatectl succeeded, and only the exact value "yes" counts as
            // synchronized. On failure NtpSynchronized keeps its default.
            if (ntp.Success) probe = probe with
            {
                NtpSynchronized = ntp.StdOut.Trim() == "yes"
            };
        }

        // Uses PowerSupplyRoot, so a different root (for example in tests) redirects battery
        // health, trend and charge-limit reads together.
        probe = probe with { Batteries = BatteryHealth(PowerSupplyRoot) };

        // Şarj sınırları
        var limits = await ChargeLimitReader.ReadAsync(_s.Commands, ct, PowerSupplyRoot).ConfigureAwait(false);
        probe = probe with { ChargeLimits = limits };

        // Güç yöneticileri
        if (Systemctl.IsAvailable)
        {
            // The argument list and the parsing both come from PowerManagerRules, so the query and
            // its parser stay paired.
            var managers = await _s.Commands
                .RunAsync("systemctl", PowerManagerRules.ListArgs, ct, TimeSpan.FromSeconds(15))
                .ConfigureAwait(false);
            probe = probe with { PowerManagers = PowerManagerRules.Parse(managers.StdOut) };
        }

        // Çalışma süresi
        if (double.TryParse(ProcFs.ReadTrimmed("/proc/uptime")?.Split(' ')[0],
                NumberStyles.Any, CultureInfo.InvariantCulture, out var up))
            probe = probe with { Uptime = TimeSpan.FromSeconds(up) };

        // dpkg denetimi — yarım kalmış kurulumlar.
        if (CommandRunner.IsAvailable("dpkg"))
        {
            // dpkg --audit prints nothing when every package is fully installed.
            progress?.Report(new ScanProgress(L.T("Paket denetimi")));
            var audit = await _s.Commands.RunAsync("dpkg", new[] { "--audit" }, ct,
                TimeSpan.FromSeconds(60)).ConfigureAwait(false);
            // Empty or whitespace-only output means no problems. Otherwise at most the first 10
            // lines are kept as the problem list.
            probe = probe with
            {
                DpkgAuditProblems = audit.StdOut.Trim().Length > 0
                    ? audit.StdOutLines.Take(10).ToList() : new List<string>()
            };
        }

        // Aygıt yazılımı güncellemeleri
        if (CommandRunner.IsAvailable("fwupdmgr"))
        {
            progress?.Report(new ScanProgress(L.T("Aygıt yazılımı")));
            // The JSON output is counted by CountFwupdUpdates, which returns 0 for anything it
            // cannot read.
            var fw = await _s.Commands.RunAsync("fwupdmgr", new[] { "get-updates", "--json" }, ct,
                TimeSpan.FromSeconds(40)).ConfigureAwait(false);
            // The value is a count of devices that have updates, not a count of releases.
            probe = probe with { FirmwareUpdates = CountFwupdUpdates(fw.StdOut) };
        }

        // Çalıştırılabilir dosyası bulunamayan kullanıcı menü girdileri.
        progress?.Report(new ScanProgress(L.T("Menü girdileri")));
        var broken = new List<BrokenDesktopEntry>();
        // XDG_DATA_HOME is used only when set and non-empty; otherwise ~/.local/share is used.
        // IndexersAsync applies the same rule.
        var localShare = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        var apps = Path.Combine(
            localShare is { Length: > 0 } ? localShare : Path.Combine(_s.Paths.Home, ".local", "share"),
            "applications");
        if (Directory.Exists(apps))
        {
            // Only *.desktop files directly inside the applications folder are checked, not
            // subfolders.
            foreach (var file in Directory.EnumerateFiles(apps, "*.desktop"))
            {
                var entry = DesktopEntry.Load(file);
                // Entries that fail to load, are not of type Application, or have a blank Exec are
                // ignored instead of reported.
                if (entry is null || entry.Type != "Application" || string.IsNullOrWhiteSpace(entry.Exec))
                    continue;
                // Flagged only when the Exec program cannot be resolved and the Exec text does not
                // mention flatpak, so Flatpak launchers are never reported here.
                if (DesktopEntry.ResolveExecutable(entry.Exec) is null
                    && !entry.Exec.Contains("flatpak", StringComparison.Ordinal))
                {
                    broken.Add(new BrokenDesktopEntry(entry.Name, file,
                        DesktopEntry.CleanExec(entry.Exec)));
                }
            }
        }

        return probe with { BrokenDesktopEntries = broken };
    }

    /// <summary>
    /// systemd-analyze çıktısından toplam ve kullanıcı alanı sürelerini çözümler;
    /// toplam yoksa kullanıcı alanı süresi toplam yerine geçer.
    /// </summary>
    public static (TimeSpan? Total, TimeSpan? Userspace) ParseSystemdAnalyze(string output)
    {
        // Only the first line beginning "Startup finished in" is used. Without it, both results
        // are null.
        var line = output.Split('\n').FirstOrDefault(l => l.StartsWith("Startup finished in", StringComparison.Ordinal));
        if (line is null) return (null, null);

        TimeSpan? total = null, userspace = null;
        // The total is taken from after '=', with the trailing period removed. For example, "...
        // 3.2s (kernel) + 12.1s (userspace) = 15.3s." gives 15.3s, and the regex gives 12.1s as
        // userspace.
        var eq = line.IndexOf('=');
        if (eq > 0) total = ParseSystemdDuration(line[(eq + 1)..].Trim().TrimEnd('.'));
        var m = UserspaceRegex().Match(line);
        if (m.Success) userspace = ParseSystemdDuration(m.Groups[1].Value);
        // When no '=' part could be parsed, userspace is returned as the total too, so callers
        // still get a boot time.
        return (total ?? userspace, userspace);
    }

    /// <summary>
    /// Captures one or more space-separated duration tokens (ms, s, min or h) sitting directly
    /// before " (userspace)", such as "1min 2.5s".
    /// </summary>
    [GeneratedRegex(@"([\d.]+(?:ms|s|min|h)(?: [\d.]+(?:ms|s|min|h))*) \(userspace\)")]
    private static partial Regex UserspaceRegex();

    /// <summary>"17.477s", "1min 15.4s" gibi süreyi çözümler.</summary>
    public static TimeSpan? ParseSystemdDuration(string text)
    {
        // Sums every number-plus-unit pair found. For example, "1min 15.4s" gives 60 + 15.4 = 75.4
        // seconds.
        double seconds = 0;
        bool any = false;
        foreach (Match m in DurationPartRegex().Matches(text))
        {
            var v = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            seconds += m.Groups[2].Value switch
            {
                "h" => v * 3600,
                "min" => v * 60,
                "s" => v,
                "ms" => v / 1000,
                "us" or "µs" => v / 1_000_000,
                _ => 0,
            };
            any = true;
        }
        // Returns null rather than zero when no pair matched, so "no duration" is distinct from an
        // instant boot.
        return any ? TimeSpan.FromSeconds(seconds) : null;
    }

    /// <summary>
    /// Accepts hours, minutes, seconds, milliseconds and microseconds (written us or µs), with
    /// optional spaces between the number and the unit.
    /// </summary>
    [GeneratedRegex("([\\d.]+)\\s*(h|min|ms|us|µs|s)")]
    private static partial Regex DurationPartRegex();

    /// <summary>journalctl çıktısındaki hataları ve en sık üç kaynağı sayar.</summary>
    public static (int Count, IReadOnlyList<(string Source, int Count)> Top) ParseJournalErrors(
        IEnumerable<string> lines)
    {
        // Tags are compared ordinally, so case variants of the same program are counted apart.
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        int total = 0;
        foreach (var line in lines)
        {
            // Lines beginning "-- " are journalctl marker lines, not messages, and are left out of
            // both the total and the tag counts.
            if (line.StartsWith("-- ", StringComparison.Ordinal)) continue;
            // Every other line counts toward the total, even when it has too few fields to yield a
            // tag.
            total++;
            // Biçim: "Ay gün SS:DD:ss makine etiket[pid]: mesaj".
            var parts = line.Split(' ', 6, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 5) continue;
            var tag = parts[4].TrimEnd(':');
            var bracket = tag.IndexOf('[');
            // bracket > 0 keeps a tag whole when it starts with '[' or has no PID part.
            if (bracket > 0) tag = tag[..bracket];
            counts[tag] = counts.GetValueOrDefault(tag) + 1;
        }
        // Only the three most frequent tags are returned. The full count still covers every
        // message.
        var top = counts.OrderByDescending(kv => kv.Value).Take(3)
                        .Select(kv => (kv.Key, kv.Value)).ToList();
        return (total, top);
    }

    /// <summary>PSI çıktısını (<c>some</c> satırı) çözümler.</summary>
    public static double? ParsePressure(string content)
    {
        // PSI files start with a "some" line, for example "some avg10=0.00 avg60=1.25 avg300=0.80
        // total=…", which yields 1.25 from avg60.
        var line = content.Split('\n').FirstOrDefault(l => l.StartsWith("some", StringComparison.Ordinal));
        var m = line is null ? null : Regex.Match(line, @"avg60=([\d.]+)");
        // Returns null when there is no "some" line or no avg60 field, so missing PSI support is
        // not mistaken for zero pressure.
        return m is { Success: true }
            ? double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : null;
    }

    /// <summary>df -i çıktısını (%iUse sütunu) çözümler.</summary>
    public static IReadOnlyList<(string MountPoint, int Percent)> ParseDfInodes(string output)
    {
        var result = new List<(string MountPoint, int Percent)>();
        // Skip(1) drops the df header row.
        foreach (var line in output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Skip(1))
        {
            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // The last column is the percentage. df prints "-" for filesystems without inode data,
            // which fails TryParse and is skipped. For example, "/ 12%" gives ("/", 12).
            if (parts.Length >= 2 && int.TryParse(parts[^1].TrimEnd('%'), out var pct))
                result.Add((parts[0], pct));
        }
        return result;
    }

    /// <summary>fwupdmgr get-updates --json çıktısını sayar.</summary>
    public static int CountFwupdUpdates(string json)
    {
        // Empty output, malformed JSON, or a Devices value that is not an array all end in the
        // catch block, which returns 0.
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("Devices", out var devices)) return 0;
            int count = 0;
            // Each device with a non-empty Releases array adds one, so a device offering three
            // releases still counts once.
            foreach (var device in devices.EnumerateArray())
                if (device.TryGetProperty("Releases", out var releases)) count += releases.GetArrayLength() > 0 ? 1 : 0;
            return count;
        }
        catch { return 0; }
    }

    /// <summary>Pil sağlığı — "design" kapasiteyle (energy_full_design / charge_full_design).</summary>
    public sealed record BatteryInfo(string Name, int HealthPercent, int? Cycles);

    /// <param name="root">Pil dizinlerinin okunduğu kök dizin.</param>
    public static IReadOnlyList<BatteryInfo> BatteryHealth(string root = "/sys/class/power_supply")
    {
        // Only folders named BAT* are read, which excludes AC adapters and other supply types.
        var result = new List<BatteryInfo>();
        if (!Directory.Exists(root)) return result;
        foreach (var dir in Directory.GetDirectories(root, "BAT*"))
        {
            // energy_* files are preferred, and charge_* files are the fallback when they are
            // absent.
            long? full = ReadLong(Path.Combine(dir, "energy_full")) ?? ReadLong(Path.Combine(dir, "charge_full"));
            long? design = ReadLong(Path.Combine(dir, "energy_full_design")) ?? ReadLong(Path.Combine(dir, "charge_full_design"));
            // A battery is skipped when either value is missing or the design value is 0, which
            // also prevents a division by zero.
            if (full is null || design is null or 0) continue;
            var cycles = ReadLong(Path.Combine(dir, "cycle_count"));
            // For example, full 42000000 and design 50000000 give 84. The clamp caps a battery
            // above its design capacity at 100. Cycles is null when cycle_count is missing or not
            // numeric.
            result.Add(new BatteryInfo(Path.GetFileName(dir),
                (int)Math.Clamp(100.0 * full.Value / design.Value, 0, 100),
                cycles is null ? null : (int)cycles.Value));
        }
        return result;
    }

    /// <summary>
    /// Null whenever the trimmed file content does not parse as a long.
    /// </summary>
    private static long? ReadLong(string path) =>
        long.TryParse(ProcFs.ReadTrimmed(path), out var v) ? v : null;

    /// <summary>Araç çıktısını ayrıştırılabilir (İngilizce) tutan ortam.</summary>
    private static readonly IReadOnlyDictionary<string, string> CLocale =
        new Dictionary<string, string> { ["LC_ALL"] = "C" };

    /// <summary>
    /// Dispatches on HealthFix.FixId. Command-based fixes share the result check at the end, while
    /// delete-desktop and the refusals return directly.
    /// </summary>
    protected override async Task<FixOutcome> FixOneAsync(Finding finding, CancellationToken ct)
    {
        // Only HealthFix payloads have automatic fixes. Charge-limit, trend and indexer findings
        // are handled through actions instead.
        if (finding.Payload is not HealthFix fix)
            return new FixOutcome(finding, false, 0, L.T("Otomatik onarımı yok."));

        CommandResult r;
        switch (fix.FixId)
        {
            case "reset-failed":
                // User-scope units are reset through the ordinary runner with --user. System units
                // need the privileged runner.
                r = fix.User
                    ? await _s.Commands.RunAsync("systemctl", new[] { "--user", "reset-failed", fix.Unit! }, ct)
                        .ConfigureAwait(false)
                    : await _s.Privileged.RunAsync("systemctl", new[] { "reset-failed", fix.Unit! }, ct)
                        .ConfigureAwait(false);
                break;
            case "fstrim":
                // --now starts the timer immediately as well as enabling it for later boots.
                r = await _s.Privileged.RunAsync("systemctl", new[] { "enable", "--now", "fstrim.timer" }, ct)
                                 .ConfigureAwait(false);
                break;
            case "ntp":
                r = await _s.Privileged.RunAsync("timedatectl", new[] { "set-ntp", "true" }, ct)
                                 .ConfigureAwait(false);
                break;
            case "dpkg-fix":
                // Runs through env so apt-get sees DEBIAN_FRONTEND=noninteractive and does not
                // wait for answers. It is allowed up to 30 minutes.
                r = await _s.Privileged.RunAsync(
                        "env", new[] { "DEBIAN_FRONTEND=noninteractive", "apt-get", "-f", "install", "-y" },
                        ct, TimeSpan.FromMinutes(30)).ConfigureAwait(false);
                break;
            case "disable-unit":
                // Yalnız bilinen ağ-çevrimiçi bekleyicileri devre dışı bırakılabilir.
                if (fix.Unit is not null && BootAnalysis.WaitOnlineUnits.Contains(fix.Unit))
                    r = await _s.Privileged.RunAsync("systemctl", new[] { "disable", fix.Unit }, ct)
                                     .ConfigureAwait(false);
                else
                    return new FixOutcome(finding, false, 0, L.T("Otomatik onarımı yok."));
                break;
            case "delete-desktop":
                // Only IO and permission errors become a failed outcome. Other exceptions leave
                // the method.
                try
                {
                    File.Delete(fix.Path!);
                    return new FixOutcome(finding, true, 0, null);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    return new FixOutcome(finding, false, 0, ex.Message);
                }
            default:
                return new FixOutcome(finding, false, 0, L.T("Otomatik onarımı yok."));
        }
        // Turns the command result of every fix that broke out of the switch into success or the
        // runner's error summary.
        return r.Success
            ? new FixOutcome(finding, true, 0, null)
            : new FixOutcome(finding, false, 0, r.ErrorSummary);
    }

    /// <summary>
    /// Payload types are checked in a fixed order: charge limit, trend, indexer, then HealthFix.
    /// Any other payload gets no actions.
    /// </summary>
    public override IReadOnlyList<FindingAction> GetActions(Finding finding)
    {
        if (finding.Payload is ChargeLimitState limit)
            return ChargeLimitRules.Actions(limit);

        if (finding.Payload is TrendFindingPayload)
            return TrendFindings.Actions(finding);

        if (finding.Payload is SearchIndexerStatus ix)
            return IndexerActions(ix);

        if (finding.Payload is not HealthFix fix)
            return Array.Empty<FindingAction>();

        var list = new List<FindingAction>();
        // Restart is offered only for failed-unit findings, and elevation is needed only for
        // system units.
        if (fix.FixId == "reset-failed")
            list.Add(new FindingAction("restart", L.T("Yeniden başlat"), IsDestructive: false,
                RequiresElevation: !fix.User));
        // Any fix with an OpenCommand gets an open action. Its label changes when the command is
        // fwupdmgr, which RunActionAsync does not launch.
        if (fix.OpenCommand is not null)
            list.Add(new FindingAction("open",
                fix.OpenCommand.StartsWith("fwupdmgr", StringComparison.Ordinal)
                    ? L.T("Terminalde güncelle") : L.T("Aç"), IsDestructive: false));
        return list;
    }

    /// <summary>
    /// Charge-limit payloads are checked first, then trend actions, then indexer payloads, then
    /// HealthFix actions.
    /// </summary>
    public override async Task<ActionResult> RunActionAsync(
        Finding finding, FindingAction action, CancellationToken ct)
    {
        if (finding.Payload is ChargeLimitState limit)
            return await SetChargeLimitAsync(limit, action.Id, ct).ConfigureAwait(false);

        // TrendFindings.Run is consulted for every action regardless of payload type, and a
        // non-null result means it handled the action.
        if (TrendFindings.Run(action) is { } trendResult)
            return trendResult;

        if (finding.Payload is SearchIndexerStatus ix)
            return await RunIndexerActionAsync(ix, action, ct).ConfigureAwait(false);

        if (finding.Payload is not HealthFix fix)
            return ActionResult.Fail(L.T("Bilinmeyen eylem."));

        switch (action.Id)
        {
            case "restart":
            {
                // Scope follows fix.User, as in reset-failed: --user through the ordinary runner,
                // otherwise the privileged runner.
                var r = fix.User
                    ? await _s.Commands.RunAsync("systemctl", new[] { "--user", "restart", fix.Unit! }, ct)
                        .ConfigureAwait(false)
                    : await _s.Privileged.RunAsync("systemctl", new[] { "restart", fix.Unit! }, ct)
                        .ConfigureAwait(false);
                return r.Success
                    ? ActionResult.Ok(L.T($"{fix.Unit} yeniden başlatıldı."), true)
                    : ActionResult.Fail(r.ErrorSummary);
            }
            case "open" when fix.OpenCommand is not null:
            {
                // Splits on spaces only: the first token is the program and the rest are its
                // arguments, with no shell involved.
                var parts = fix.OpenCommand.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // Aygıt yazılımı güncellemesi kullanıcının kendi terminalinde yapılır.
                if (parts[0] == "fwupdmgr")
                {
                    // A firmware update is never started from here. The user only gets the command
                    // to run in a terminal.
                    return ActionResult.Ok(
                        L.T("Terminalde şunu çalıştırın: fwupdmgr update"), rescanSuggested: false);
                }
                try
                {
                    // UseShellExecute = false starts the program directly with ArgumentList, so no
                    // shell parses the text.
                    var psi = new ProcessStartInfo(parts[0]) { UseShellExecute = false };
                    foreach (var a in parts.Skip(1)) psi.ArgumentList.Add(a);
                    Process.Start(psi);
                    // The process is started without waiting for it to exit, and no rescan is
                    // suggested.
                    return ActionResult.Ok(null, false);
                }
                catch (Exception ex)
                {
                    return ActionResult.Fail(ex.Message);
                }
            }
        }
        // Reached for unknown action ids and for "open" when the fix has no OpenCommand.
        return ActionResult.Fail(L.T("Bilinmeyen eylem."));
    }

    /// <summary>
    /// Şarj sınırını UPower üzerinden ya da sysfs'e yazarak ayarlar ve sonucu yeniden okuyarak doğrular.
    /// </summary>
    private async Task<ActionResult> SetChargeLimitAsync(
        ChargeLimitState limit, string actionId, CancellationToken ct)
    {
        // The UPower path turns UPower's own charge-threshold setting on or off through busctl.
        // The percentage path writes sysfs.
        if (actionId is "charge-limit:upower-on" or "charge-limit:upower-off")
        {
            bool enable = actionId == "charge-limit:upower-on";
            // Goes through the ordinary runner, not the privileged one, with a two-minute limit.
            var r = await _s.Commands.RunAsync("busctl",
                ChargeLimitRules.UPowerEnableArgs(limit.Battery, enable), ct,
                TimeSpan.FromMinutes(2)).ConfigureAwait(false);
            if (!r.Success)
                return ActionResult.Fail(L.T($"UPower şarj sınırını değiştiremedi: {r.ErrorSummary}"));

            // İsteğin kabulü ayarın değiştiği anlamına gelmez; yeniden okunur.
            var after = await ChargeLimitReader.ReadOneAsync(_s.Commands, limit.Battery, ct, PowerSupplyRoot)
                                  .ConfigureAwait(false);
            // Fails only when the re-read clearly shows the opposite of the request. A null
            // re-read or a missing UPowerEnabled value is accepted as success.
            if (after?.UPowerEnabled is { } onNow && onNow != enable)
                return ActionResult.Fail(
                    L.T("UPower isteği kabul etti ama ayar değişmedi; pil denetleyicisi sınırı reddetmiş olabilir."));

            string msg = enable
                ? (after?.UPowerEnd is { } end ? L.T($"Pil sağlığını koruma açık: şarj %{end}'de duracak ({limit.Battery}).")
                                               : L.T($"Pil sağlığını koruma açık: şarj belirlenen eşikte duracak ({limit.Battery})."))
                : L.T($"Şarj sınırı kapatıldı: pil %100'e kadar dolacak ({limit.Battery}).");
            return ActionResult.Ok(msg, true);
        }

        // PercentOf extracts the requested threshold from a percentage action id. It is null for
        // ids that are not percentage actions.
        if (ChargeLimitRules.PercentOf(actionId) is { } pct)
        {
            // The pattern fails when SysfsWrite returns null, meaning this battery has no writable
            // threshold file.
            if (ChargeLimitRules.SysfsWrite(limit.Battery, pct) is not var (path, value))
                return ActionResult.Fail(L.T($"{limit.Battery} için şarj sınırı Vallevan'tan yazılamaz."));

            // Sysfs threshold files need root, so the write goes through the privileged runner.
            var w = await _s.Privileged.WriteSysfsAsync(path, value, ct).ConfigureAwait(false);
            if (!w.Success)
                return ActionResult.Fail(L.T($"Şarj sınırı yazılamadı: {w.ErrorSummary}"));

            // Denetleyici istenenden farklı bir eşik seçmiş olabilir; gerçek değer yeniden okunur.
            var after = await ChargeLimitReader.ReadOneAsync(_s.Commands, limit.Battery, ct, PowerSupplyRoot)
                                  .ConfigureAwait(false);
            // A null or matching re-read counts as success. For example, with a previous value of
            // 100 and a request of 75: a re-read of 80 is reported as applied with a note, and a
            // re-read of 100 (unchanged) is a failure.
            if (after?.EndThreshold is { } applied && applied != pct)
                return applied != limit.EndThreshold
                    ? ActionResult.Ok(
                        L.T($"Çekirdek şarj sınırını %{applied} olarak ayarladı (istenen %{pct}; bu dizüstü yalnızca belirli eşikleri kabul ediyor olabilir)."),
                        rescanSuggested: true)
                    : ActionResult.Fail(
                        L.T($"Değer yazıldı ama çekirdek hâlâ %{applied} bildiriyor; bu dizüstü %{pct} eşiğini kabul etmiyor olabilir."));

            // A request of 100 is treated as removing the limit.
            string msg = pct < 100
                ? L.T($"Şarj %{pct}'de duracak ({limit.Battery}). Bazı dizüstüler değeri yeniden başlatınca unutur.")
                : L.T($"Şarj sınırı kaldırıldı: pil %100'e kadar dolacak ({limit.Battery}).");
            return ActionResult.Ok(msg, true);
        }

        // Reached for action ids that are neither UPower toggles nor percentages.
        return ActionResult.Fail(L.T("Bilinmeyen eylem."));
    }

    // -------------------------------------------------------------------
    // Arama dizinleyici
    // -------------------------------------------------------------------

    /// <summary>
    /// Kurulu arama dizinleyicilerini (LocalSearch/Tracker 3 ve Baloo) ve dizin boyutlarını toplar.
    /// </summary>
    private async Task<IReadOnlyList<SearchIndexerStatus>> IndexersAsync(CancellationToken ct)
    {
        var result = new List<SearchIndexerStatus>();
        // XDG_CACHE_HOME is used only when set and non-empty; otherwise ~/.cache is used.
        var cache = Environment.GetEnvironmentVariable("XDG_CACHE_HOME") is { Length: > 0 } c
            ? c : Path.Combine(_s.Paths.Home, ".cache");
        var data = Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } d
            ? d : Path.Combine(_s.Paths.Home, ".local", "share");

        // Önce LocalSearch, yoksa Tracker 3.
        var tracker = CommandRunner.IsAvailable("localsearch") ? (IndexerKind.LocalSearch, "localsearch")
                    : CommandRunner.IsAvailable("tracker3") ? (IndexerKind.Tracker3, "tracker3")
                    : ((IndexerKind, string)?)null;
        // At most one Tracker-family indexer is reported: localsearch when installed, otherwise
        // tracker3.
        if (tracker is { } t)
        {
            // The candidate user units are narrowed to those the user manager actually knows.
            var units = await ExistingUserUnitsAsync(SearchIndexer.CandidateUnits(t.Item1), ct).ConfigureAwait(false);
            bool maskedUnits = false;
            if (units.Count > 0)
            {
                // Only the first existing unit is checked. A "masked" answer marks the whole
                // indexer as masked.
                var en = await _s.Commands.RunAsync("systemctl", new[] { "--user", "is-enabled", units[0] }, ct,
                                       TimeSpan.FromSeconds(10))
                                   .ConfigureAwait(false);
                maskedUnits = en.StdOut.Trim().StartsWith("masked", StringComparison.Ordinal);
            }

            // Maskelenmiş birimde durum sorgulanmaz.
            long? files = null, dirs = null;
            string? status = null;
            // A masked indexer is not queried, so files, dirs and status stay null.
            if (!maskedUnits)
            {
                var reply = await _s.Commands
                    .RunAsync(t.Item2, new[] { "status" }, ct, TimeSpan.FromSeconds(20), null, CLocale)
                    .ConfigureAwait(false);
                (files, dirs, status) = SearchIndexer.ParseTrackerStatus(reply.StdOut);
            }

            // Whichever cache folder exists is used, with localsearch checked before tracker3
            // regardless of the tool chosen above.
            var dir = new[] { Path.Combine(cache, "localsearch"), Path.Combine(cache, "tracker3") }
                .FirstOrDefault(Directory.Exists);
            var size = dir is null ? 0
                : FolderSizer.Measure(dir, null, ct).Bytes;
            // Reported only when there is some sign of it: known units, a parsed status or a
            // non-empty cache folder.
            if (units.Count > 0 || files is not null || size > 0)
                result.Add(new SearchIndexerStatus(t.Item1, t.Item2, files, dirs, status, size, dir,
                    maskedUnits, false, units));
        }

        // Baloo (KDE)
        var baloo = CommandRunner.IsAvailable("balooctl6") ? "balooctl6"
                  : CommandRunner.IsAvailable("balooctl") ? "balooctl" : null;
        if (baloo is not null)
        {
            // stdout and stderr are joined before parsing.
            var reply = await _s.Commands.RunAsync(baloo, new[] { "status" }, ct, TimeSpan.FromSeconds(20), null, CLocale)
                               .ConfigureAwait(false);
            var (disabled, documents, concern, bytes) =
                SearchIndexer.ParseBalooStatus(reply.StdOut + "\n" + reply.StdErr);
            var dir = Path.Combine(data, "baloo");
            // The size comes from balooctl's own byte figure when it gives one, and otherwise from
            // measuring the folder. It is 0 when neither exists.
            long size = bytes ?? (Directory.Exists(dir) ? FolderSizer.Measure(dir, null, ct).Bytes : 0);
            // Baloo is always reported once its tool exists. Suspended is true only when the
            // concern text is exactly "duraklatılmış".
            result.Add(new SearchIndexerStatus(IndexerKind.Baloo, baloo, documents, null, concern, size,
                Directory.Exists(dir) ? dir : null, disabled,
                concern == "duraklatılmış", Array.Empty<string>()));
        }

        return result;
    }

    private async Task<IReadOnlyList<string>> ExistingUserUnitsAsync(
        IReadOnlyList<string> candidates, CancellationToken ct)
    {
        // Returns an empty list without running anything when there are no candidates or no
        // systemd.
        if (candidates.Count == 0 || !Systemctl.IsAvailable) return Array.Empty<string>();
        // Candidate names are passed as patterns, so only matching unit files are listed. The
        // first column of each line is the unit name.
        var listed = await _s.Commands.RunAsync(
            "systemctl", new[] { "--user", "list-unit-files", "--no-legend", "--plain" }
                .Concat(candidates).ToArray(), ct, TimeSpan.FromSeconds(10)).ConfigureAwait(false);
        var present = new HashSet<string>(listed.StdOutLines
            .Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? ""),
            StringComparer.Ordinal);
        // Keeps the candidates' own order, because callers treat units[0] as the main unit.
        return candidates.Where(present.Contains).ToList();
    }

    /// <summary>
    /// A disabled indexer only offers enable. Otherwise reset is always offered, suspend or resume
    /// only for Baloo, and disable only for Baloo or when systemd units exist.
    /// </summary>
    private static IReadOnlyList<FindingAction> IndexerActions(SearchIndexerStatus ix)
    {
        if (ix.Disabled)
            return new[] { new FindingAction("indexer-enable", L.T("Dizinlemeyi aç")) };
        var actions = new List<FindingAction>
        {
            new("indexer-reset", L.T("Dizini sıfırla"), IsDestructive: true),
        };
        if (ix.Kind == IndexerKind.Baloo)
            actions.Add(ix.Suspended
                ? new FindingAction("indexer-resume", L.T("Sürdür"))
                : new FindingAction("indexer-suspend", L.T("Duraklat"), IsDestructive: true));
        if (ix.Kind == IndexerKind.Baloo || ix.Units.Count > 0)
            actions.Add(new FindingAction("indexer-disable", L.T("Dizinlemeyi kapat"), IsDestructive: true));
        return actions;
    }

    private async Task<ActionResult> RunIndexerActionAsync(
        SearchIndexerStatus ix, FindingAction action, CancellationToken ct)
    {
        // Maps the action to one or more tool invocations. Suspend and resume apply only to Baloo,
        // and anything else maps to an empty list.
        IReadOnlyList<(string Tool, string[] Args)> commands = action.Id switch
        {
            "indexer-reset" => new[] { (ix.Tool, SearchIndexer.ResetArgs(ix.Kind)) },
            "indexer-disable" => SearchIndexer.DisableCommands(ix.Kind, ix.Tool, ix.Units),
            "indexer-enable" => SearchIndexer.EnableCommands(ix.Kind, ix.Tool, ix.Units),
            "indexer-suspend" when ix.Kind == IndexerKind.Baloo => new[] { (ix.Tool, new[] { "suspend" }) },
            "indexer-resume" when ix.Kind == IndexerKind.Baloo => new[] { (ix.Tool, new[] { "resume" }) },
            _ => Array.Empty<(string, string[])>(),
        };
        if (commands.Count == 0)
            return ActionResult.Fail(L.T("Bu dizinleyicide böyle bir eylem yok."));

        // Commands run in order and stop at the first failure. Earlier commands are not rolled
        // back.
        foreach (var (tool, args) in commands)
        {
            // Reset feeds "y" and a newline on stdin so a yes/no confirmation is answered.
            var r = await _s.Commands.RunAsync(tool, args, ct, TimeSpan.FromMinutes(2), null, CLocale,
                stdin: action.Id == "indexer-reset" ? "y\n" : null).ConfigureAwait(false);
            if (!r.Success)
                return ActionResult.Fail($"{tool} {string.Join(' ', args)}: {r.ErrorSummary}");
        }
        // The default arm covers indexer-resume, the only other id that can reach this point.
        return ActionResult.Ok(action.Id switch
        {
            "indexer-reset" => L.T($"{ix.DisplayName} dizini silindi; dizinleyici yeniden başlayınca (en geç bir sonraki oturumda) baştan kurar."),
            "indexer-disable" => L.T($"{ix.DisplayName} kapatıldı. Değişiklikler'den geri alabilirsiniz."),
            "indexer-enable" => L.T($"{ix.DisplayName} yeniden açıldı."),
            "indexer-suspend" => L.T($"{ix.DisplayName} duraklatıldı."),
            _ => L.T($"{ix.DisplayName} sürdürülüyor."),
        }, rescanSuggested: true);
    }

    // -------------------------------------------------------------------
    // IReversibleModule — ağ-çevrimiçi bekleyicisi, arama dizinleyici, şarj sınırı
    // -------------------------------------------------------------------

    /// <summary>Değişiklikten önceki durumu geri alma kaydı için yakalar.</summary>
    public async Task<JsonElement?> CaptureBeforeAsync(Finding finding, FindingAction? action, CancellationToken ct)
    {
        // Charge-limit findings get their own capture. Everything else goes through the tweak
        // capture, which returns null for changes it does not record.
        if (finding.Payload is ChargeLimitState)
            return await CaptureChargeLimitBeforeAsync(finding, action, ct).ConfigureAwait(false);
        return await CaptureTweakBeforeAsync(finding, action, ct).ConfigureAwait(false);
    }

    private async Task<JsonElement?> CaptureChargeLimitBeforeAsync(
        Finding finding, FindingAction? action, CancellationToken ct)
    {
        // Nothing is captured without an action, for other payloads, or for actions
        // ChargeLimitRules does not treat as charge-limit changes.
        if (action is null || finding.Payload is not ChargeLimitState limit
            || !ChargeLimitRules.IsChargeLimitAction(action.Id))
            return null;

        // Tarama ile eylem arasında değişmiş olabilecek güncel durum okunur.
        var live = await ChargeLimitReader.ReadOneAsync(_s.Commands, limit.Battery, ct, PowerSupplyRoot)
                           .ConfigureAwait(false);
        // Falls back to the scan-time state when the live read returns null.
        var undo = ChargeLimitRules.Before(live ?? limit, action.Id);
        return undo is null ? null : JournalJson.ToElement(undo);
    }

    private async Task<JsonElement?> CaptureTweakBeforeAsync(
        Finding finding, FindingAction? action, CancellationToken ct)
    {
        // Recorded only for the automatic fix path (no action) that disables a known wait-online
        // unit.
        if (action is null && finding.Payload is HealthFix fix
            && fix.FixId == "disable-unit" && fix.Unit is not null
            && BootAnalysis.WaitOnlineUnits.Contains(fix.Unit))
        {
            // Both the enabled and active states are captured, so UnitUndo can restore each one
            // separately.
            var en = await _s.Commands.RunAsync("systemctl", new[] { "is-enabled", fix.Unit }, ct,
                                   TimeSpan.FromSeconds(10))
                               .ConfigureAwait(false);
            var ac = await _s.Commands.RunAsync("systemctl", new[] { "is-active", fix.Unit }, ct,
                                   TimeSpan.FromSeconds(10))
                               .ConfigureAwait(false);
            var state = en.StdOut.Trim();
            // "enabled-runtime" also counts as enabled here, unlike the strict check during the
            // scan.
            bool wasEnabled = state is "enabled" or "enabled-runtime";
            return JournalJson.ToElement(new UnitUndo(fix.Unit, "disable", wasEnabled, ac.StdOut.Trim() == "active"));
        }

        // indexer-reset is not listed because a reset index is rebuilt and has nothing to restore.
        bool indexerAction = action is { Id: "indexer-disable" or "indexer-enable"
                                           or "indexer-suspend" or "indexer-resume" };
        if (indexerAction
            && finding.Payload is SearchIndexerStatus ix)
        {
            // indexerAction being true implies action is non-null.
            return JournalJson.ToElement(new IndexerUndo(ix.Kind, ix.Tool, action!.Id, ix.Units));
        }
        return null;
    }

    /// <summary>Uygulanan değişikliğin geri alınıp alınamayacağını ve başlığını bildirir.</summary>
    public UndoInfo? DescribeUndo(AppliedChange change)
    {
        // Routes to the charge-limit or tweak description by payload type, as in
        // CaptureBeforeAsync.
        if (change.Finding.Payload is ChargeLimitState)
            return DescribeChargeLimitUndo(change);
        return DescribeTweakUndo(change);
    }

    private UndoInfo? DescribeTweakUndo(AppliedChange change)
    {
        // Failed changes never get an undo entry.
        if (!change.Success) return null;
        if (change.Finding.Payload is SearchIndexerStatus ix && change.Action?.Id == "indexer-reset")
        {
            // Dizin kendiliğinden yeniden kurulur.
            return UndoInfo.NotReversible(
                L.T("Dizin kendiliğinden yeniden kurulur; geri alınacak bir şey yok."),
                L.T($"Arama dizini ({ix.DisplayName}) sıfırlandı"));
        }

        // The stored Before state is read as an indexer record. It is used only when it has an
        // action and the finding is an indexer finding.
        var undo = JournalJson.FromElement<IndexerUndo>(change.Before);
        if (undo?.Action is { Length: > 0 } && change.Finding.Payload is SearchIndexerStatus indexer)
        {
            var what = undo.Action switch
            {
                "indexer-disable" => L.T($"Arama dizinleyici ({indexer.DisplayName}) kapatıldı"),
                "indexer-enable" => L.T($"Arama dizinleyici ({indexer.DisplayName}) açıldı"),
                "indexer-suspend" => L.T($"Arama dizinleyici ({indexer.DisplayName}) duraklatıldı"),
                _ => L.T($"Arama dizinleyici ({indexer.DisplayName}) sürdürüldü"),
            };
            // Marked undoable only when SearchIndexer can build inverse commands for the recorded
            // action.
            return SearchIndexer.UndoCommands(undo).Count > 0
                ? UndoInfo.Undoable(undo, what)
                : UndoInfo.NotReversible(L.T("Vallevan bu değişikliği geri alamaz."), what);
        }

        // Below this point, only disable-unit fixes are described.
        if (change.Finding.Payload is not HealthFix { FixId: "disable-unit" }) return null;
        var u = JournalJson.FromElement<UnitUndo>(change.Before);
        if (u is null || u.Unit is not { Length: > 0 }) return null;
        var label = L.T($"{u.Unit} açılıştan kaldırıldı (açılış ağı beklemeyecek)");
        // When the recorded state produces no commands, for example because the unit was already
        // off, there is nothing to restore and the change is marked not reversible.
        return u.Commands().Count == 0
            ? UndoInfo.NotReversible(L.T("Servis zaten kapalıydı; geri alınacak bir şey yok."), label,
                ChangeKind.Startup)
            : new UndoInfo { Reversible = true, Payload = change.Before, Title = label,
                             Kind = ChangeKind.Startup };
    }

    /// <summary>
    /// Charge-limit entries are detected by their id prefix or stored method. All others go through
    /// the tweak undo.
    /// </summary>
    public async Task<UndoResult> UndoAsync(JournalEntry entry, CancellationToken ct)
    {
        if (IsChargeLimitEntry(entry))
            return await UndoChargeLimitAsync(entry, ct).ConfigureAwait(false);
        return await UndoTweakAsync(entry, ct).ConfigureAwait(false);
    }

    private async Task<UndoResult> UndoTweakAsync(JournalEntry entry, CancellationToken ct)
    {
        // Entries are routed by their FindingId prefix, because the journal entry has no payload
        // object.
        if (entry.FindingId?.StartsWith("wait-online:", StringComparison.Ordinal) == true)
        {
            var u = entry.UndoAs<UnitUndo>();
            // The unit is checked again against the known waiter list before any privileged
            // systemctl call.
            if (u is not { Unit.Length: > 0 } || !BootAnalysis.WaitOnlineUnits.Contains(u.Unit))
                return UndoResult.Fail(L.T("Geri alma kaydı okunamadı."));
            // Commands run in order and stop at the first failure, reporting the exact command
            // that failed.
            foreach (var args in u.Commands())
            {
                var r = await _s.Privileged.RunAsync("systemctl", args, ct).ConfigureAwait(false);
                if (!r.Success) return UndoResult.Fail("systemctl " + string.Join(' ', args) + ": " + r.ErrorSummary);
            }
            return UndoResult.Ok(L.T($"{u.Unit} yeniden açılışta başlayacak."));
        }

        // Indexer undo runs as the user, through the ordinary runner, with LC_ALL=C.
        if (entry.FindingId?.StartsWith("indexer:", StringComparison.Ordinal) == true)
        {
            var undo = entry.UndoAs<IndexerUndo>();
            // IsKnown must accept the record before any of its tool names or arguments are run.
            if (undo?.Action is not { Length: > 0 } || !SearchIndexer.IsKnown(undo))
                return UndoResult.Fail(L.T("Geri alma kaydı okunamadı."));
            var commands = SearchIndexer.UndoCommands(undo);
            if (commands.Count == 0) return UndoResult.Fail(L.T("Bu değişiklik geri alınamıyor."));

            foreach (var (tool, args) in commands)
            {
                var r = await _s.Commands.RunAsync(tool, args, ct, TimeSpan.FromMinutes(1), null, CLocale)
                                .ConfigureAwait(false);
                if (!r.Success) return UndoResult.Fail($"{tool} {string.Join(' ', args)}: {r.ErrorSummary}");
            }
            return UndoResult.Ok(L.T("Arama dizinleyici önceki durumuna döndü."));
        }

        // Entries matching neither prefix cannot be undone.
        return UndoResult.Fail(L.T("Bu değişiklik geri alınamıyor."));
    }

    /// <summary>
    /// An entry counts as charge-limit when its id has the "charge-limit:" prefix or its stored
    /// undo record uses the "upower" or "sysfs" method.
    /// </summary>
    private static bool IsChargeLimitEntry(JournalEntry entry) =>
        entry.FindingId?.StartsWith("charge-limit:", StringComparison.Ordinal) == true
        || entry.UndoAs<ChargeLimitUndo>() is { Method: "upower" or "sysfs" };

    /// <summary>
    /// Only successful charge-limit actions that ChargeLimitRules recognises get an undo entry.
    /// </summary>
    private UndoInfo? DescribeChargeLimitUndo(AppliedChange change)
    {
        if (change.Action is null || change.Finding.Payload is not ChargeLimitState
            || !ChargeLimitRules.IsChargeLimitAction(change.Action.Id) || !change.Success)
            return null;

        // A missing prior state still produces a not-reversible entry, so the change is listed
        // even though it cannot be restored.
        var undo = JournalJson.FromElement<ChargeLimitUndo>(change.Before);
        if (undo is null)
            return UndoInfo.NotReversible(L.T("Önceki şarj sınırı okunamadı; gerekirse Sistem Sağlığı'ndaki satırdan yeniden ayarlayın."));

        // The note depends on the method: UPower says whether the limit returns on or off, and
        // sysfs names the previous percentage and warns about the password prompt.
        string description = undo.Method == "upower"
            ? undo.PreviousEnabled == true ? L.T("Şarj sınırı yeniden açılır.")
                                           : L.T("Şarj sınırı yeniden kapanır; pil %100'e kadar dolar.")
            : L.T($"Şarj sınırı önceki değerine (%{undo.PreviousEnd}) döner; yönetici parolası sorulur.");

        return UndoInfo.Undoable(undo, ChargeLimitRules.Title(undo), kind: ChangeKind.Setting,
            note: description);
    }

    private async Task<UndoResult> UndoChargeLimitAsync(JournalEntry entry, CancellationToken ct)
    {
        // The record stored by CaptureChargeLimitBeforeAsync is read back from the entry.
        var undo = entry.UndoAs<ChargeLimitUndo>();
        if (undo is null)
            return UndoResult.Fail(L.T("Geri alma kaydı okunamadı."));

        // The UPower path restores the previous on/off state through busctl, without elevation.
        if (undo.Method == "upower" && undo.PreviousEnabled is { } before)
        {
            var r = await _s.Commands.RunAsync("busctl", ChargeLimitRules.UPowerEnableArgs(undo.Battery, before), ct,
                                   TimeSpan.FromMinutes(2))
                               .ConfigureAwait(false);
            if (!r.Success)
                return UndoResult.Fail(L.T($"UPower şarj sınırını değiştiremedi: {r.ErrorSummary}"));
            return UndoResult.Ok(before
                ? L.T($"Şarj sınırı yeniden açıldı ({undo.Battery}).")
                : L.T($"Şarj sınırı yeniden kapatıldı ({undo.Battery})."));
        }

        // The sysfs path needs a previous percentage and a writable threshold file for the
        // battery. Otherwise it falls through to the failure below.
        if (undo.Method == "sysfs" && undo.PreviousEnd is { } previous
            && ChargeLimitRules.SysfsWrite(undo.Battery, previous) is var (path, value))
        {
            var r = await _s.Privileged.WriteSysfsAsync(path, value, ct).ConfigureAwait(false);
            // The previous percentage is formatted with the invariant culture in the message.
            return r.Success ? UndoResult.Ok(L.T($"Şarj sınırı yeniden %{previous.ToString(CultureInfo.InvariantCulture)} ({undo.Battery})."))
                             : UndoResult.Fail(L.T($"Şarj sınırı yazılamadı: {r.ErrorSummary}"));
        }

        // Reached when the record's method is unknown or lacks the value its method needs.
        return UndoResult.Fail(L.T("Bu şarj sınırı değişikliği geri alınamıyor."));
    }
}
