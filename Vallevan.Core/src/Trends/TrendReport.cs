/*
 * Turns the stored measurement series in a TrendHistory into display lines and notification text.
 * Lines walks the disk-used, smart, battery-full and boot-seconds series and calls VolumeLine,
 * DiskLine and Battery for each subject; any helper that returns null is skipped. Alerts picks the
 * health module's warning findings and sorts them, and AlertText turns that sorted list into a
 * single notification, using DiskName to shorten the title. The class keeps no state, so its
 * methods can be called in any order.
 */
using System.Globalization;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Util;

namespace Vallevan.Core.Trends;

/// <summary>
/// Gecmisten turetilen ozetler: anlik deger + yon + dolma tahmini. <c>trend</c>
/// kategorisi bunlari rapora, ciktiya ve uyari bildirimlerine tasir.
/// </summary>
public static class TrendReport
{
    /// <summary>
    /// Bir bolum icin "kullanim / tahmin" satiri; tarih yoksa veya veri birikmediyse ne oldugunu soyler.
    /// </summary>
    public static string? VolumeLine(TrendHistory history, string subject, DateOnly today)
    {
        // Both disk-used and disk-total need a last point; without either there is nothing to
        // show, and Lines leaves this volume out.
        var used = history.Get("disk-used", subject);
        var total = history.Get("disk-total", subject);
        if (used?.Last is not { } u || total?.Last is not { } t) return null;

        // The forecast is anchored at the day of the last used point, not at today. Both values
        // are cast to long, which drops any fractional part.
        var forecast = TrendAnalysis.Forecast(subject, used, (long)u.Value, (long)t.Value, u.Day);
        if (forecast == null)
        {
            // A null forecast means there is not enough data yet. SpanDays measures how long
            // collection has run up to today, and a span of 0 gets the "first measurement today"
            // wording.
            var span = TrendAnalysis.SpanDays(used, today);
            return span == 0
                ? L.T($"Eğilim için ölçüm birikiyor (ilk ölçüm bugün; en az {14} gün gerekir)")
                : L.T($"Eğilim için ölçüm birikiyor (" +
                      $"{span} gündür ölçülüyor, {used.Points.Count} ölçüm; en az {14} gün gerekir)");
        }

        // Change30Text can be null; the 30-day change is then left out, otherwise it is joined to
        // the forecast text with " · ".
        var change = TrendAnalysis.Change30Text(forecast);
        return (change == null ? "" : change + " · ") + TrendAnalysis.ForecastText(forecast);
    }

    /// <summary>Bir bolum icin ham dolma tahmini; olcum yoksa null.</summary>
    public static DiskForecast? VolumeForecast(TrendHistory history, string subject)
    {
        // Same guard as VolumeLine, but it returns the raw forecast, which Forecast may itself
        // leave null.
        var used = history.Get("disk-used", subject);
        var total = history.Get("disk-total", subject);
        if (used?.Last is not { } u || total?.Last is not { } t) return null;
        return TrendAnalysis.Forecast(subject, used, (long)u.Value, (long)t.Value, u.Day);
    }

    public static string? DiskLine(TrendHistory history, string diskKey)
    {
        // Ayni diskin SMART serileri; konu adi TrendMetrics.SplitSmartSubject ile disk anahtari
        // ve ozellik adina ayrilir.
        var series = history.OfMetric("smart")
            .Select(s => (s, split: TrendMetrics.SplitSmartSubject(s.Subject)))
            .Where(x => x.split?.DiskKey == diskKey && x.s.Last != null)
            .ToList();
        // Returning null here makes Lines skip this disk.
        if (series.Count == 0) return null;
        // The newest day across all attributes of this disk becomes the evaluation day passed to
        // SmartRules.Evaluate.
        var last = series.Max(x => x.s.Last!.Day);

        // Only critical attributes that have a stored value get an entry, keyed by their numeric
        // id.
        var ata = new Dictionary<int, long>();
        foreach (var a in SmartAttributes.Critical)
        {
            var v = Find(a.ToString(CultureInfo.InvariantCulture));
            if (v != null) ata[a] = v.Value;
        }
        // The model name comes from the first matching series' label and falls back to the disk
        // key.
        var values = new DiskCriticalValues
        {
            Model = series[0].s.Label ?? diskKey,
            Key = diskKey,
            Ata = ata,
            MediaErrors = Find("media_errors"),
            PercentageUsed = Find("percentage_used") is { } pu ? (int)pu : null,
            AvailableSpare = Find("available_spare") is { } sp ? (int)sp : null,
            SpareThreshold = Find("spare_threshold") is { } th ? (int)th : null,
            CriticalWarning = Find("critical_warning") is { } cw ? (int)cw : null,
            ReadErrorsUncorrected = Find("read_errors_uncorrected"),
            WriteErrorsUncorrected = Find("write_errors_uncorrected"),
            Wear = Find("wear") is { } w ? (int)w : null,
        };

        var assessment = SmartRules.Evaluate(values, history, last);
        return L.T($"{assessment.Summary} (son ölçüm {last:dd.MM.yyyy})");

        // If no series matches, FirstOrDefault returns a default tuple whose s is null, so s?.Last
        // gives null. The split! is safe because the filter above kept only non-null splits.
        // Values are truncated from double to long.
        long? Find(string attr) => series.FirstOrDefault(x => x.split!.Value.Attr == attr).s?.Last is { } p
            ? (long)p.Value : null;
    }

    public static BatteryTrend? Battery(TrendHistory history, string subject)
    {
        var full = history.Get("battery-full", subject);
        if (full?.Last is not { } f) return null;
        // The battery-design series may be missing; it is passed through as null.
        return TrendAnalysis.Battery(subject, full, history.Get("battery-design", subject), f.Day);
    }

    /// <summary>
    /// Egilim, disk sagligi (SMART), pil ve acilis suresi satirlarini toplar.
    /// </summary>
    public static IReadOnlyList<TrendLine> Lines(TrendHistory history, DateOnly today)
    {
        var lines = new List<TrendLine>();

        foreach (var used in history.OfMetric("disk-used"))
        {
            var line = VolumeLine(history, used.Subject, today);
            if (line != null) lines.Add(new TrendLine($"Disk {used.Label ?? used.Subject} ({used.Subject})", line));
        }

        // Yields each disk key once. Subjects that SplitSmartSubject cannot split become null and
        // are dropped by OfType.
        foreach (var disk in history.OfMetric("smart")
                     .Select(s => TrendMetrics.SplitSmartSubject(s.Subject)?.DiskKey)
                     .OfType<string>()
                     .Distinct(StringComparer.Ordinal))
        {
            var line = DiskLine(history, disk);
            if (line != null) lines.Add(new TrendLine($"SMART {disk}", line));
        }

        foreach (var full in history.OfMetric("battery-full"))
        {
            var b = Battery(history, full.Subject);
            if (b == null) continue;
            // The cycle count is appended only when a battery-cycles series has a last value.
            var cycles = history.Get("battery-cycles", full.Subject)?.Last?.Value is { } c
                ? " · " + L.T($"{c:N0} döngü") : "";
            lines.Add(new TrendLine(L.T($"Pil {full.Subject}"),
                L.T($"sağlık %{b.Current.Value:0.#} · {TrendAnalysis.BatteryText(b)}{cycles}")));
        }

        var boot = history.Get("boot-seconds", "toplam");
        if (boot?.Last is { } bootLast)
        {
            // Since(last day minus 29) covers 30 days including the last day. The mean is shown
            // only when that window holds at least 3 measurements.
            var window = boot.Since(bootLast.Day.AddDays(-29));
            var meanText = window.Count < 3
                ? ""
                : " · " + L.T($"son 30 günün ortalaması {TimeFormatter.Duration(TimeSpan.FromSeconds(window.Average(p => p.Value)))} ({window.Count} ölçüm)");
            lines.Add(new TrendLine(L.T("Açılış süresi"),
                L.T($"son ölçüm {TimeFormatter.Duration(TimeSpan.FromSeconds(bootLast.Value))}{meanText}")));
        }

        return lines;
    }

    /// <summary>
    /// <c>health</c> modulunun disk dolma tahmini ve disk sagligi uyarilarini, onem sirasina gore.
    /// </summary>
    public static IReadOnlyList<Finding> Alerts(IEnumerable<ScanResult> results) =>
        results.Where(r => !r.Failed && r.ModuleId == "health")
            .SelectMany(r => r.Findings)
            .Where(f => f.Severity > Severity.Info &&
                        (f.Id.StartsWith("forecast:", StringComparison.Ordinal) ||
                         f.Id.StartsWith("smart:", StringComparison.Ordinal) ||
                         f.Id.StartsWith("disk:", StringComparison.Ordinal)))
            .OrderByDescending(f => f.Severity)
            .ToList();

    /// <summary>Bildirim metni.</summary>
    public static string? AlertText(IReadOnlyList<Finding> alerts)
    {
        // With an empty list there is no notification.
        if (alerts.Count == 0) return null;
        var first = alerts[0];
        // For example, 3 alerts give " (+2 uyarı daha)".
        var more = alerts.Count > 1 ? L.T($" (+{alerts.Count - 1} uyarı daha)") : "";
        // Alerts come sorted by severity, highest first, so the first alert decides the wording.
        if (first.Id.StartsWith("forecast:", StringComparison.Ordinal))
            return L.T($"Disk dolmak üzere: {first.Title}{more}");
        var diskName = DiskName(first);
        // Lowercases the first character of ManualSteps and trims trailing periods, so "Yedek
        // alın." becomes " — yedek alın". It is used only when ManualSteps is longer than one
        // character.
        var detail = first.ManualSteps is { Length: > 1 } steps
            ? " — " + char.ToLower(steps[0], L.Culture) + steps[1..].TrimEnd('.') : "";
        return L.T($"Disk sağlığı uyarısı: {diskName}{detail}{more}");
    }

    private static string DiskName(Finding f)
    {
        // Titles ending in " dikkat" lose that suffix.
        if (f.Title.EndsWith(" dikkat", StringComparison.Ordinal))
            return f.Title[..^" dikkat".Length];
        // For smart: findings, the title is cut after its last ')' when text follows it, so "Disk
        // (X) arızalı" becomes "Disk (X)". Other titles are kept whole.
        var end = f.Title.LastIndexOf(')');
        return f.Id.StartsWith("smart:", StringComparison.Ordinal) && end > 0 && end < f.Title.Length - 1
            ? f.Title[..(end + 1)]
            : f.Title;
    }
}
