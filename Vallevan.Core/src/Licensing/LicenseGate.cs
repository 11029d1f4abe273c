/*
 * Holds one optional, process-wide license manager and turns license states into the text users
 * see. Allowed reads the manager's current state. It stays true while no manager is assigned, so
 * nothing is blocked before one is set. CheckOffline builds its own manager to load a state
 * without a server round trip, and never touches Manager.
 */
using Vallevan.Core.Localization;
using Vallevan.Core.Platform;

namespace Vallevan.Core.Licensing;

/// <summary>
/// Process-wide access to the license manager and its state. Without a
/// manager everything is allowed.
/// </summary>
public static class LicenseGate
{
    /// <summary>
    /// Assigning null makes Allowed true again.
    /// </summary>
    public static LicenseManager? Manager { get; set; }

    public static bool Allowed => Manager?.State.IsAllowed ?? true;

    /// <summary>Offline preview without the server round trip.</summary>
    public static LicenseState CheckOffline(AppPaths paths) =>
        new LicenseManager(paths).LoadOffline();

    /// <summary>
    /// A locked state picks its message by reason, and any other reason asks the user to connect.
    /// Loading and any other kind return an empty string.
    /// </summary>
    public static string Describe(LicenseState s) => s.Kind switch
    {
        LicenseKind.Trial => L.T($"Deneme sürümü: {s.DaysLeft} gün kaldı."),
        LicenseKind.Subscriber => L.T($"Abonelik etkin ({s.EndsAt?.LocalDateTime:d} tarihine kadar)."),
        LicenseKind.Locked => s.Reason switch
        {
            LockReason.TrialEnded =>
                L.T("7 günlük deneme süresi doldu. Devam etmek için Google Play veya App Store'dan abone olun."),
            LockReason.SubscriptionEnded =>
                L.T("Aboneliğiniz sona erdi ya da yenilenemedi."),
            LockReason.ClockSetBack =>
                L.T("Bilgisayar saati geriye alınmış görünüyor. Lisansı yenilemek için internete bağlanın."),
            _ => L.T("Lisans doğrulanamadı. Denemeyi başlatmak veya lisansı yenilemek için internete bağlanın."),
        },
        _ => "",
    };
}
