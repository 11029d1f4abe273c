namespace Vallevan.Core.AutoCare;

/// <summary>When the background cleaning should run - a pure decision, no timers or hooks.</summary>
public static class AutoCareTriggers
{
    /// <summary>How long "usually once a day" is allowed to slide.</summary>
    public static readonly TimeSpan DailyInterval = TimeSpan.FromHours(20);

    /// <summary>Idle this long counts as "you left".</summary>
    public static readonly TimeSpan IdleThreshold = TimeSpan.FromMinutes(10);

    /// <summary>If the day is genuinely overdue run once more even if the user never went idle.</summary>
    public static readonly TimeSpan OverdueWithoutIdle = TimeSpan.FromHours(26);

    /// <summary>So a machine sitting at the threshold does not clean itself all afternoon.</summary>
    public static readonly TimeSpan LowDiskCooldown = TimeSpan.FromHours(6);

    /// <summary>A recorded run older than this is presumed dead, not running.</summary>
    public static readonly TimeSpan StaleRunAfter = TimeSpan.FromHours(2);

    /// <summary>How long a hand-over survives without being acted on.</summary>
    public static readonly TimeSpan RequestValidFor = TimeSpan.FromMinutes(10);

    /// <summary>Idle less than this means somebody is at the machine.</summary>
    public static readonly TimeSpan ActiveUserThreshold = TimeSpan.FromMinutes(2);

    /// <summary>The least time between two memory trims.</summary>
    public static readonly TimeSpan MemoryTrimCooldown = TimeSpan.FromMinutes(30);

    /// <summary>High for this many consecutive samples.</summary>
    public const int MemoryHighSamples = 3;

    /// <summary>The level memory has to be at.</summary>
    public const double MemoryHighPercent = 90;

    private const long GiB = 1024L * 1024 * 1024;

    public static bool IsLowDisk(long free, long total)
    {
        // A missing or invalid reading never counts as low disk, so bad probe data cannot start a
        // cleanup.
        if (total <= 0 || free < 0)
        {
            return false;
        }

        // Below 5 GiB the disk is low whatever its size.
        if (free < 5 * GiB)
        {
            return true;
        }

        // Otherwise the disk must be under 10% free and under 20 GiB; 15 GiB free of 500 GiB
        // counts, 15 GiB free of 100 GiB does not.
        return free * 10 < total && free < 20 * GiB;
    }

    /// <summary>
    /// A run recorded more than two hours ago is treated as crashed, so a stale RunningSince cannot
    /// block cleaning forever.
    /// </summary>
    public static bool IsRunning(AutoCareState state, DateTimeOffset now) =>
        state.RunningSince is { } started && now - started < StaleRunAfter;

    public static bool IsDue(AutoCareState state, DateTimeOffset now) =>
        state.LastRun is not { } last || now - last.StartedAt >= DailyInterval;

    /// <summary>What, if anything, should start a cleaning right now.</summary>
    public static AutoCareTrigger? Decide(AutoCareState state, AutoCareProbe probe)
    {
        // A run in progress and an active game both block every trigger, including low disk.
        if (IsRunning(state, probe.Now))
        {
            return null;
        }

        if (probe.GameModeActive)
        {
            return null;
        }

        // Low disk is checked before the daily schedule, so it can run more than once a day,
        // limited only by the six-hour cooldown.
        if (probe.SystemDriveFree is { } free && probe.SystemDriveTotal is { } total
            && IsLowDisk(free, total)
            && (state.LastLowDiskRun is not { } recent || probe.Now - recent >= LowDiskCooldown))
        {
            return AutoCareTrigger.LowDisk;
        }

        if (!IsDue(state, probe.Now))
        {
            return null;
        }

        // With a known idle time, an overdue run still waits until the user has been idle for 10
        // minutes.
        if (probe.IdleFor is { } idle)
        {
            return idle >= IdleThreshold ? AutoCareTrigger.Idle : null;
        }

        // With no idle reading, the run happens only after 26 hours or when nothing has run yet.
        return state.LastRun is { } last && probe.Now - last.StartedAt < OverdueWithoutIdle
            ? null
            : AutoCareTrigger.Idle;
    }

    /// <summary>
    /// Whether memory has been high for long enough, and trimming has not been done lately.
    /// </summary>
    /// <remarks>
    /// All recent samples must be above the threshold (one busy moment is not a trend), and
    /// nothing may have been trimmed inside the cooldown.
    /// </remarks>
    public static bool ShouldTrimMemory(
        IReadOnlyList<double> recentPercents,
        DateTimeOffset? lastTrim,
        DateTimeOffset now)
    {
        // Fewer samples than the window means high memory has not been shown to last.
        if (recentPercents.Count < MemoryHighSamples)
        {
            return false;
        }

        if (lastTrim is { } at && now - at < MemoryTrimCooldown)
        {
            return false;
        }

        // Only the newest three samples count; older high readings do not make up for a recent low
        // one.
        return recentPercents.Skip(recentPercents.Count - MemoryHighSamples)
            .All(p => p >= MemoryHighPercent);
    }

    /// <summary>
    /// For a start by the OS scheduler: a fresh hand-over wins, otherwise the usual due, game and
    /// activity checks apply.
    /// </summary>
    public static AutoCareTrigger? ForScheduledStart(
        AutoCareState state,
        DateTimeOffset now,
        TimeSpan? idleFor = null,
        bool gameModeActive = false)
    {
        // A hand-over expires after 10 minutes, so an old request cannot fire later on.
        if (state.RequestedTrigger is { } requested
            && state.RequestedAt is { } at
            && now - at < RequestValidFor)
        {
            // Game mode blocks a requested trigger unless the user asked for it by hand.
            return !gameModeActive || requested == AutoCareTrigger.Manual ? requested : null;
        }

        if (gameModeActive || !IsDue(state, now))
        {
            return null;
        }

        // An unknown idle time does not block; only a reading below 2 minutes counts as someone at
        // the machine.
        if (idleFor is not { } known)
        {
            return AutoCareTrigger.Scheduled;
        }

        return known < ActiveUserThreshold ? null : AutoCareTrigger.Scheduled;
    }
}
