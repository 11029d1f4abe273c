using Vallevan.Core;
using Vallevan.Core.Platform;
using Vallevan.Core.Trends;
using Vallevan.Linux.Native;

namespace Vallevan.Linux.Modules;

/// <summary>
/// Raw Linux facts feeding the Health workspace: the systemd failed-unit
/// list, /proc/pressure memory and io, mounted filesystems and the
/// package-manager's view of packages needing attention.
/// </summary>
/// <remarks>
/// Every producer degrades independently. With no systemd (WSL, containers),
/// <see cref="SystemdAvailable"/> is false and <see cref="FailedUnits"/> empty
/// while the rest of the report still renders.
/// </remarks>
public sealed record LinuxHealthProbe
{
    /// <summary>
    /// Whether <c>systemctl</c> answered. False everywhere without a running
    /// systemd; <see cref="FailedUnits"/> is then empty as well.
    /// </summary>
    public bool SystemdAvailable { get; init; }

    /// <summary>
    /// Units systemd holds in the failed state. Empty, never null, when none
    /// are or when systemd is unavailable; <see cref="SystemdAvailable"/>
    /// distinguishes the two.
    /// </summary>
    public IReadOnlyList<FailedUnit> FailedUnits { get; init; } = Array.Empty<FailedUnit>();

    /// <summary>
    /// Total boot time per <c>systemd-analyze time</c>, kernel through
    /// userspace. Null without systemd or where the boot is not finished.
    /// </summary>
    public TimeSpan? BootTotal { get; init; }

    /// <summary>
    /// The userspace portion of <see cref="BootTotal"/> alone.
    /// </summary>
    public TimeSpan? BootUserspace { get; init; }

    /// <summary>
    /// The slowest units of the boot, by unit name.
    /// </summary>
    public IReadOnlyList<string> BootSlowest { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Per-unit activation times, slowest first, straight from
    /// <c>systemd-analyze blame</c>. Empty without systemd.
    /// </summary>
    public IReadOnlyList<BootUnitTime> BootBlame { get; init; } = Array.Empty<BootUnitTime>();

    /// <summary>
    /// The chain the boot waited along, straight from
    /// <c>systemd-analyze critical-chain</c>.
    /// </summary>
    public IReadOnlyList<CriticalChainLink> BootChain { get; init; } = Array.Empty<CriticalChainLink>();

    /// <summary>
    /// Network wait services that are enabled.
    /// </summary>
    public IReadOnlyList<string> WaitOnlineEnabled { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Whether a remote share is mounted.
    /// </summary>
    public bool NetworkMounts { get; init; }

    /// <summary>
    /// Per-user content indexers and their status. Empty on hosts with no
    /// recognised indexer.
    /// </summary>
    public IReadOnlyList<SearchIndexerStatus> Indexers { get; init; } = Array.Empty<SearchIndexerStatus>();

    /// <summary>
    /// Priority-error journal entries since boot, or null where the journal
    /// is unreadable.
    /// </summary>
    public int? JournalErrorCount { get; init; }

    /// <summary>
    /// Priority-error journal entries by the unit logging them, most frequent
    /// first. Empty without <c>journalctl</c>.
    /// </summary>
    public IReadOnlyList<(string Source, int Count)> JournalTopSources { get; init; } = Array.Empty<(string, int)>();

    /// <summary>
    /// <c>journalctl -p 3</c> lines since boot, truncated. Context for the
    /// report's error count.
    /// </summary>
    public IReadOnlyList<string> JournalSample { get; init; } = Array.Empty<string>();

    /// <summary>
    /// The program offered for reading the journal, or null where none is known.
    /// </summary>
    public string? JournalViewer { get; init; }

    /// <summary>
    /// Recorded <c>oom-kill</c> events, one line each. Empty when none are
    /// recorded: an empty list reads as no finding, never as "healthy".
    /// </summary>
    public IReadOnlyList<string> OomEvents { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Memory-pressure average, in percent, or null where
    /// <c>/proc/pressure/memory</c> is unreadable.
    /// </summary>
    public double? MemoryPressure { get; init; }

    /// <summary>
    /// Configured swap in bytes, zero when none.
    /// </summary>
    public long SwapTotalBytes { get; init; }

    /// <summary>
    /// Installed RAM in bytes, the denominator that makes
    /// <see cref="SwapTotalBytes"/> meaningful. Zero where MemTotal is missing.
    /// </summary>
    public long MemTotalBytes { get; init; }

    /// <summary>
    /// Mounted filesystems sampled for the report. Empty where no filesystem
    /// could be sampled.
    /// </summary>
    public IReadOnlyList<VolumeInfo> Volumes { get; init; } = Array.Empty<VolumeInfo>();

    /// <summary>
    /// Inode usage in percent per mount point. Empty where no filesystem
    /// could be sampled.
    /// </summary>
    public IReadOnlyList<(string MountPoint, int Percent)> InodeUsage { get; init; }
        = Array.Empty<(string, int)>();

    /// <summary>
    /// One entry per drive reporting SMART. Empty when the host exposes none.
    /// </summary>
    public IReadOnlyList<DriveSmart> Drives { get; init; } = Array.Empty<DriveSmart>();

    /// <summary>
    /// Whether the periodic TRIM timer is enabled; null where unknown.
    /// </summary>
    public bool? TrimTimerEnabled { get; init; }

    /// <summary>
    /// Whether the clock is NTP-synchronised. Null when it cannot be read.
    /// </summary>
    public bool? NtpSynchronized { get; init; }

    /// <summary>
    /// Batteries under <c>/sys/class/power_supply</c>; empty on a desktop.
    /// </summary>
    public IReadOnlyList<HealthModule.BatteryInfo> Batteries { get; init; } = Array.Empty<HealthModule.BatteryInfo>();

    /// <summary>
    /// Wall-clock uptime.
    /// </summary>
    public TimeSpan? Uptime { get; init; }

    /// <summary>
    /// Lines of <c>dpkg --audit</c>, which names packages left unconfigured
    /// or half-installed. Empty when clean.
    /// </summary>
    public IReadOnlyList<string> DpkgAuditProblems { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Pending firmware updates, as counted by <c>fwupdmgr</c>.
    /// </summary>
    public int FirmwareUpdates { get; init; }

    /// <summary>
    /// Installed desktop entries whose Exec= points at a program the host lacks.
    /// </summary>
    public IReadOnlyList<BrokenDesktopEntry> BrokenDesktopEntries { get; init; }
        = Array.Empty<BrokenDesktopEntry>();

    /// <summary>
    /// Disk readings behind the trend monitor. Empty where nothing sampled.
    /// </summary>
    public IReadOnlyList<DiskCriticalValues> DiskCritical { get; init; }
        = Array.Empty<DiskCriticalValues>();

    /// <summary>
    /// Charge-limit states; empty where none is present.
    /// </summary>
    public IReadOnlyList<ChargeLimitState> ChargeLimits { get; init; } = Array.Empty<ChargeLimitState>();

    /// <summary>
    /// The desktop power managers present on the host.
    /// </summary>
    public IReadOnlyList<PowerManagerUnit> PowerManagers { get; init; } = Array.Empty<PowerManagerUnit>();

    /// <summary>
    /// History read for escalation continuity; Empty when unavailable,
    /// which degrades to today's behavior.
    /// </summary>
    public TrendHistory History { get; init; } = TrendHistory.Empty;

    /// <summary>Today, for the same reason: a seam.</summary>
    public DateOnly Today { get; init; } = DateOnly.FromDateTime(DateTime.Now);
}
