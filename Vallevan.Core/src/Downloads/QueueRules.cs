namespace Vallevan.Core.Downloads;

/// <summary>
/// Kuyruk kararları: hangi indirmelerin başlayacağı, kaçının eşzamanlı
/// çalışacağı ve zamanlayıcı penceresinin hesabı. Durum tutmaz; böylece farklı
/// çağıranlar aynı girdilerle aynı yanıtı alır.
/// </summary>
public static class QueueRules
{
    /// <summary>
    /// O anki dakika pencere içinde mi. Başlangıç ile bitiş aynıyken 24 saatlik
    /// pencere; başlangıç bitişten önceyse o aralıkta, sonrasındaysa ikisinin
    /// dışında (geceyarısı geçişi).
    /// </summary>
    public static bool InWindow(TimeOnly now, TimeOnly start, TimeOnly stop)
    {
        // Equal start and stop means "always open", not "never".
        if (start == stop) return true;
        // Start is inclusive and stop is exclusive. With start 22:00 and stop 06:00, 23:30 and
        // 05:59 are inside, 06:00 is not.
        return start < stop
            ? now >= start && now < stop
            : now >= start || now < stop;
    }

    /// <summary>
    /// Öğe şimdi başlatılabilir mi. Bekleyen bir öğe, zamanlanmışsa ve zamanlama
    /// açıksa yalnız pencere içinde başlar.
    /// </summary>
    public static bool Eligible(DownloadItem item, DownloadSettings settings, TimeOnly now)
    {
        if (item.Status is not (DownloadStatus.Queued or DownloadStatus.Scheduled)) return false;
        // Unscheduled items, or any item while scheduling is off, ignore the window entirely.
        if (!item.Scheduled || !settings.ScheduleEnabled) return true;
        return InWindow(now, settings.StartTime, settings.StopTime);
    }

    /// <summary>
    /// Eşzamanlı sınırını aşmadan, önceliğe ve sıraya göre şimdi başlayacak olanlar.
    /// </summary>
    public static IReadOnlyList<DownloadItem> ToStart(
        IEnumerable<DownloadItem> items, DownloadSettings settings, TimeOnly now)
    {
        var list = items.ToList();
        int running = list.Count(i => i.Status == DownloadStatus.Running);
        // Clamped at zero, so a lowered MaxConcurrent with more running items starts nothing and
        // stops nothing.
        int free = Math.Max(0, settings.MaxConcurrent - running);
        if (free == 0) return [];
        return list.Where(i => Eligible(i, settings, now))
            .OrderByDescending(i => i.Priority).ThenBy(i => i.Order)
            .Take(free).ToList();
    }

    /// <summary>
    /// Pencere kapandığında durdurulacaklar: yalnız çalışan zamanlanmış öğeler.
    /// Zamanlama kapalıysa ya da pencere açıksa hiçbiri.
    /// </summary>
    public static IReadOnlyList<DownloadItem> ToStop(
        IEnumerable<DownloadItem> items, DownloadSettings settings, TimeOnly now)
    {
        if (!settings.ScheduleEnabled || InWindow(now, settings.StartTime, settings.StopTime))
            return [];
        return [.. items.Where(i => i.Status == DownloadStatus.Running && i.Scheduled)];
    }

    /// <summary>
    /// Bekleyen bir öğenin göstereceği durum: pencere dışındaki zamanlanmış öğe
    /// <see cref="DownloadStatus.Scheduled"/>, diğerleri <see cref="DownloadStatus.Queued"/>.
    /// </summary>
    public static DownloadStatus WaitingStatus(DownloadItem item, DownloadSettings settings, TimeOnly now)
    {
        if (item.Scheduled && settings.ScheduleEnabled && !InWindow(now, settings.StartTime, settings.StopTime))
            return DownloadStatus.Scheduled;
        return DownloadStatus.Queued;
    }

    /// <summary>
    /// Başlangıç saatinin verilen andan sonraki ilk geçişi: bugün henüz gelmediyse
    /// bugün, geçtiyse yarın.
    /// </summary>
    public static DateTime NextStart(DateTime now, TimeOnly start)
    {
        var today = now.Date + start.ToTimeSpan();
        // An exact match with now counts as passed, so the result is always strictly in the
        // future. Start 08:00 at 08:00 today gives 08:00 tomorrow.
        return today > now ? today : today.AddDays(1);
    }
}
