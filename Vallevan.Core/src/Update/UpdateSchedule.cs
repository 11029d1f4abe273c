using Vallevan.Core.Settings;

namespace Vallevan.Core.Update;

/// <summary>Cadence of the silent "is there an update?" background check.</summary>
public static class UpdateSchedule
{
    /// <summary>One check per day.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromHours(24);

    /// <summary>
    /// Whether a background check should run now. Pure (the clock is injected), so the same inputs
    /// always give the same decision.
    /// </summary>
    public static bool IsAutoCheckDue(bool enabled, DateTimeOffset? lastCheck, DateTimeOffset now) =>
        enabled && (lastCheck is not { } last || last > now || now - last >= Interval);

    /// <summary>Convenience overload over persisted settings.</summary>
    public static bool IsAutoCheckDue(VallevanSettings settings, DateTimeOffset now) =>
        IsAutoCheckDue(settings.AutoUpdateCheck, settings.LastUpdateCheck, now);
}
