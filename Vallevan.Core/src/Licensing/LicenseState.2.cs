/*
 * License kinds, including Loading, and the reasons a license can lock.
 */
namespace Vallevan.Core.Licensing;

public enum LicenseKind
{
    Loading,

    Trial,
    Subscriber,
    Locked,
}

public enum LockReason
{
    None,
    TrialEnded,
    SubscriptionEnded,
    NeedsInternet,
    ClockSetBack,
}
