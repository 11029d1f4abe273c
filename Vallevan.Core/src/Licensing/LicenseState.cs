using System;

namespace Vallevan.Core.Licensing;

/// <summary>
/// The license decision: its kind, the days left, the end date and,
/// when locked, the reason.
/// </summary>
public sealed record LicenseState(
    LicenseKind Kind,
    int DaysLeft = 0,
    DateTimeOffset? EndsAt = null,
    LockReason Reason = LockReason.None)
{
    /// <summary>The state before the license has been checked; nothing is
    /// allowed yet.</summary>
    public static LicenseState Loading { get; } = new(LicenseKind.Loading);

    /// <summary>True for a running trial or subscription.</summary>
    public bool IsAllowed => Kind is LicenseKind.Trial or LicenseKind.Subscriber;
}
