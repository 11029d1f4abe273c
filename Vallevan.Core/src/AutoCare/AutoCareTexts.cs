using Vallevan.Core.Localization;
using Vallevan.Core.Util;

namespace Vallevan.Core.AutoCare;

/// <summary>The words the background cleaning leaves behind.</summary>
/// <remarks>
/// Pure formatting, so the strings can be tested without instantiating WPF.
/// </remarks>
public static class AutoCareTexts
{
    /// <summary>
    /// Only ShouldNotify decides whether a notification is shown; this is just its heading.
    /// </summary>
    public static string NotificationTitle => L.T("Vallevan bakım yaptı");

    /// <summary>Only notify when the user could plausibly want to know.</summary>
    /// <remarks>
    /// A run that found nothing to do happens every day, and a notification saying "nothing
    /// to do" every day is how an app becomes something nobody enables.
    /// </remarks>
    public static bool ShouldNotify(AutoCareRunSummary summary) =>
        !summary.Skipped && (summary.DidSomething || summary.NewPending > 0);

    /// <summary>The one-line body, in plain words.</summary>
    public static string Body(AutoCareRunSummary summary)
    {
        var parts = new List<string>();

        if (summary.BytesFreed > 0)
        {
            parts.Add(L.T($"{SizeFormatter.Format(summary.BytesFreed)} açıldı"));
        }

        // Applied counts updates too, so updates are taken out here and reported on their own
        // line; with 5 applied and 2 updated this shows 3 fixes and 2 updates.
        var fixes = summary.Applied - summary.Updated;
        if (fixes > 0)
        {
            parts.Add(L.T($"{fixes} sorun düzeltildi"));
        }

        if (summary.Updated > 0)
        {
            parts.Add(L.T($"{summary.Updated} program güncellendi"));
        }

        if (summary.Failed > 0)
        {
            parts.Add(L.T($"{summary.Failed} öğe yapılamadı"));
        }

        if (summary.Pending > 0)
        {
            parts.Add(L.T($"{summary.Pending} değişiklik onayını bekliyor"));
        }

        if (summary.SkippedNeedsAdmin > 0)
        {
            parts.Add(L.T($"{summary.SkippedNeedsAdmin} öğe yönetici izni beklediği için atlandı"));
        }

        // Parts appear in a fixed order: space freed, fixes, updates, failures, pending, admin
        // skips.
        return parts.Count == 0 ? L.T("Her şey yolunda; yapılacak bir şey yoktu.") : string.Join(" · ", parts);
    }

    /// <summary>The line shown beside the button - quieter than a notification.</summary>
    public static string? LastRunLine(AutoCareRunSummary? summary, DateTimeOffset now) =>
        summary is null ? null : L.T($"Son bakım {When(summary.StartedAt, now)}: {Body(summary)}");

    /// <summary>When, relative to now - "yesterday 23:12", not a full timestamp.</summary>
    public static string When(DateTimeOffset at, DateTimeOffset now)
    {
        // Both times are converted to local time, so "bugün" and "dün" match the user's own clock.
        var local = at.ToLocalTime();
        var today = now.ToLocalTime().Date;
        var time = local.ToString("HH:mm", L.Culture);

        // Checked before the day comparisons, so a run from one minute ago reads "az önce" even
        // when it was just before midnight.
        if (now - at < TimeSpan.FromMinutes(2))
        {
            return L.T("az önce");
        }
        if (local.Date == today)
        {
            return L.T($"bugün {time}");
        }
        // Local dates are compared, so "dün" follows the user's calendar day rather than a 24-hour
        // span.
        if (local.Date == today.AddDays(-1))
        {
            return L.T($"dün {time}");
        }
        // Anything older than yesterday gets a full day and month, formatted in the UI culture.
        return local.ToString("d MMMM HH:mm", L.Culture);
    }

    /// <summary>
    /// Any reason without its own label falls back to the generic "Değişiklik".
    /// </summary>
    public static string ReasonLabel(AutoCareReason reason) => reason switch
    {
        AutoCareReason.Disable => L.T("Kapatma / kaldırma"),
        AutoCareReason.PersonalData => L.T("Kişisel dosyalar"),
        _ => L.T("Değişiklik"),
    };

    /// <summary>
    /// Manual, and any trigger without its own label, reads as "elle".
    /// </summary>
    public static string TriggerLabel(AutoCareTrigger trigger) => trigger switch
    {
        AutoCareTrigger.Scheduled => L.T("zamanlanmış"),
        AutoCareTrigger.Idle => L.T("bilgisayar boştayken"),
        AutoCareTrigger.LowDisk => L.T("disk dolmak üzereyken"),
        _ => L.T("elle"),
    };
}
