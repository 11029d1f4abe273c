using Vallevan.Core.Localization;
using Vallevan.Core.Util;

namespace Vallevan.Core.Trends;

/// Pure trend math: a least-squares line through daily readings, the
/// day the disk fills at that line's pace, and a battery wear note.
/// No I/O, so the tests drive it directly.
public static class TrendAnalysis
{
    /// Fewer readings than this, or a span this short, and the fit is
    /// too noisy to mean anything. Numbers aside, it is about honesty:
    /// a "your disk will fill on <some date>" claim from three readings
    /// on one day is fiction, not a forecast.
    public const int ForecastMinSpanDays = 14;
    public const int ForecastMinSamples = 3;

    /// The fit reads only this recent stretch of history, so the recent
    /// pace is the basis rather than a one-time change months ago.
    public const int ForecastWindowDays = 90;

    /// Only a forecast that points inside this many days is worth an
    /// amber warning; farther away it is informational grey.
    public const int ForecastWarnDays = 60;

    /// A pace slower than this is reported as flat rather than as a
    /// date twenty years out — 1 MiB/day of net growth is 1 GiB in
    /// three years. Anything this real has its full days forecast.
    public const double ForecastMinGrowthPerDay = 1_048_576;

    /// Battery health uses a fixed recent window — 90 days or whatever
    /// was observed, whichever is shorter.
    public const int BatteryWindowDays = 90;
    public const int BatteryMinSpanDays = 14;

    /// Least squares over the points' recorded days, x = days since the
    /// first reading. Null for under two points — one point is a bearing,
    /// not a trend.
    /// A vertical line (every point recorded the same day) is null: no
    /// slope is definable, and fabricating one out of nothing is worse
    /// than saying nothing.
    public static LinearFit? Fit(IReadOnlyList<TrendPoint> points)
    {
        // Two points is the least a line can pass through; with fewer, the slope below has nothing
        // to divide.
        if (points.Count < 2) return null;
        var first = points[0].Day;
        // Days are counted from the first reading, so the points must arrive oldest first;
        // otherwise x goes negative and the span at the end comes out wrong.
        var xs = points.Select(p => (double)(p.Day.DayNumber - first.DayNumber)).ToArray();
        var ys = points.Select(p => p.Value).ToArray();
        var xm = xs.Average();
        var ym = ys.Average();
        double sxy = 0, sxx = 0, syy = 0;
        for (var i = 0; i < xs.Length; i++)
        {
            sxy += (xs[i] - xm) * (ys[i] - ym);
            sxx += (xs[i] - xm) * (xs[i] - xm);
            syy += (ys[i] - ym) * (ys[i] - ym);
        }
        // Every reading falls on one day, which makes the slope a division by zero.
        if (sxx == 0) return null;
        var slope = sxy / sxx;
        var intercept = ym - slope * xm;
        // Residual-based r²; a perfectly flat run of points fits exactly.
        double ssRes = 0;
        for (var i = 0; i < xs.Length; i++)
        {
            var d = ys[i] - (intercept + slope * xs[i]);
            ssRes += d * d;
        }
        // When all values are equal, syy is zero and the fit is exact, so r² is 1 rather than 0/0.
        // The clamp keeps floating-point drift inside 0–1.
        var rSquared = syy == 0 ? 1.0 : Math.Clamp(1 - ssRes / syy, 0, 1);
        // The span runs from the first reading to the last, not up to today.
        var span = points[^1].Day.DayNumber - first.DayNumber;
        return new LinearFit(slope, intercept, rSquared, points.Count, span);
    }

    /// Confidence from sample count and fit quality: 10+ samples at
    /// r² ≥ 0.8 is High, 5+ at r² ≥ 0.5 is Medium, anything else Low.
    public static TrendConfidence ConfidenceOf(LinearFit fit)
    {
        if (fit.Count >= 10 && fit.RSquared >= 0.8) return TrendConfidence.High;
        if (fit.Count >= 5 && fit.RSquared >= 0.5) return TrendConfidence.Medium;
        return TrendConfidence.Low;
    }

    /// "high" / "medium" / "low" — the wording the detail text uses.
    public static string ConfidenceText(TrendConfidence c) => c switch
    {
        TrendConfidence.High => L.T("yüksek"),
        TrendConfidence.Medium => L.T("orta"),
        _ => L.T("düşük"),
    };

    /// How many days of readings a series holds, relative to the current
    /// scan day; 0 for a missing or empty series.
    public static int SpanDays(TrendSeries? series, DateOnly today)
    {
        if (series is not { Points.Count: > 0 }) return 0;
        return Math.Max(0, today.DayNumber - series.Points[0].Day.DayNumber);
    }

    /// The disk fill forecast: a fit over the last 90 days of used-space
    /// readings — the recent pace, which survives a one-time bulk change
    /// months ago rather than extrapolating it forever. Today's actual
    /// measurement joins as the newest point. Null when there's too little
    /// history to be worth a date; close is still "maybe", which the
    /// confidence tier carries.
    public static DiskForecast? Forecast(
        string subject, TrendSeries? used, long usedNow, long totalBytes, DateOnly today)
    {
        if (totalBytes <= 0) return null;
        var from = today.AddDays(-ForecastWindowDays);
        // Readings from today are dropped because usedNow is added as today's point just below. If
        // they were kept, the same day would be counted twice.
        var points = (used?.Points ?? []).Where(p => p.Day >= from && p.Day < today).ToList();
        points.Add(new TrendPoint(today, usedNow));
        // The span is measured against today, so two old readings plus today's can meet the 14-day
        // minimum on their own.
        if (points.Count < ForecastMinSamples || today.DayNumber - points[0].Day.DayNumber < ForecastMinSpanDays)
            return null;
        var fit = Fit(points);
        if (fit is null) return null;
        // Days left is free space divided by the daily pace. Example: 50 GiB free at 2 GiB/day
        // gives 25 days. If the disk is already over capacity the result is negative, and it is
        // held at 0.
        double? days = fit.SlopePerDay >= ForecastMinGrowthPerDay
            ? Math.Max(0, (totalBytes - usedNow) / fit.SlopePerDay)
            : null;

        // Change over the last 30 days alongside the pace — the same fact
        // told two ways, since "45 days until full" alone reads as more
        // certain than either number then supports.
        double? change30 = null;
        // The anchor is the oldest reading inside the last 30 days. Points are in date order, so
        // this is the earliest one in that range. It may be today's own point, and the 7-day check
        // then rejects it.
        var anchor = points.FirstOrDefault(p => p.Day >= today.AddDays(-30));
        // A change measured over less than a week would claim a 30-day window it never observed.
        if (anchor is not null && today.DayNumber - anchor.Day.DayNumber >= 7)
            change30 = usedNow - anchor.Value;

        return new DiskForecast(subject, fit.SlopePerDay, days, ConfidenceOf(fit), fit.Count, fit.SpanDays, usedNow, totalBytes, change30);
    }

    /// The human sentence: "Bu hızla ~84 gün içinde dolacak (12 ölçüm, 18
    /// gün; güven: orta)". Fast growth has its days; a faint pace gets
    /// plain words instead of years; no growth says so.
    public static string ForecastText(DiskForecast f)
    {
        // The switch arms are checked in order: null first, then under one day, then up to a year,
        // then anything longer.
        var when = f.DaysUntilFull switch
        {
            null => f.BytesPerDay <= 0
                ? L.T("Kullanılan alan artmıyor")
                : L.T("Kullanılan alan yok denecek kadar yavaş artıyor"),
            < 1 => L.T("Bu hızla bir gün içinde dolabilir"),
            <= 365 => L.T($"Bu hızla ~{Math.Round(f.DaysUntilFull.Value):0} gün içinde dolacak"),
            _ => L.T("Bu hızla bir yıldan uzun süre yeter"),
        };
        // The daily rate is shown only when it clears the forecast threshold. Slower paces already
        // get their own wording above.
        var growth = f.BytesPerDay >= ForecastMinGrowthPerDay
            ? L.T($"günde ~{SizeFormatter.Format((long)f.BytesPerDay)}; ")
            : "";
        return L.T($"{when} ({growth}{f.Samples} ölçüm, {f.SpanDays} gün; güven: {ConfidenceText(f.Confidence)})");
    }

    /// "son 30 günde +3 GB" / "−9 GB", or null when the long view is a
    /// short one — a thirty-day delta over a week of data would claim a
    /// window it did not observe.
    public static string? Change30Text(DiskForecast f)
    {
        if (f.Change30Days is not { } d) return null;
        return L.T($"son 30 günde {(d >= 0 ? "+" : "−")}{SizeFormatter.Format((long)Math.Abs(d))}");
    }

    /// Battery health over the recent window: full-charge capacity as a
    /// percentage of the design capacity, clamped to 0–100. Null without
    /// full-charge and design readings; the change is only given once two
    /// or more points span at least BatteryMinSpanDays.
    public static BatteryTrend? Battery(
        string subject, TrendSeries? full, TrendSeries? design, DateOnly today)
    {
        if (full is null || full.Points.Count == 0 || design is null || design.Points.Count == 0)
            return null;
        // The window includes today, so it covers 89 earlier days plus today, 90 days in all.
        var from = today.AddDays(-(BatteryWindowDays - 1));
        var points = new List<TrendPoint>();
        foreach (var p in full.Points.Where(p => p.Day >= from && p.Day <= today))
        {
            // The design value for this reading's day — the latest design
            // point at or before it, or the first design point when none
            // precedes it.
            var d = design.Points.LastOrDefault(x => x.Day <= p.Day) ?? design.Points[0];
            // A zero or negative design capacity would mean dividing by it, so that reading is
            // skipped instead.
            if (d.Value <= 0) continue;
            // Example: 42,000 full against 50,000 design gives 84. A full value above design is
            // held at 100.
            points.Add(new TrendPoint(p.Day, Math.Clamp(100.0 * p.Value / d.Value, 0, 100)));
        }
        if (points.Count == 0) return null;
        var span = points[^1].Day.DayNumber - points[0].Day.DayNumber;
        double? change = points.Count < 2 || span < BatteryMinSpanDays
            ? null
            : points[0].Value - points[^1].Value;
        return new BatteryTrend(subject, points, change, span);
    }

    /// "son 30 günde %2,1 azaldı (…)", or the insufficient-data note when
    /// change is not yet knowable.
    public static string BatteryText(BatteryTrend t)
    {
        // A ChangeDays of 0 means every point falls on a single day, so the text says measuring
        // has only just begun.
        if (t.Change is not { } change)
            return t.ChangeDays == 0
                ? L.T($"Eğilim için ölçüm birikiyor (ilk ölçüm; en az {BatteryMinSpanDays} gün gerekir)")
                : L.T($"Eğilim için ölçüm birikiyor ({t.ChangeDays} gündür ölçülüyor; en az {BatteryMinSpanDays} gün gerekir)");
        var from = Percent(t.First.Value);
        var to = Percent(t.Current.Value);
        var range = $"{from} → {to}";
        return change switch
        {
            // Half-point floor: under 0.5 points the line is scatter, and
            // "not meaningfully changed" reads truer than a tiny "decline".
            >= 0.5 => L.T($"son {t.ChangeDays} günde %{change:0.#} azaldı ({range})"),
            <= -0.5 => L.T($"son {t.ChangeDays} günde %{-change:0.#} arttı ({range}; pil denetleyicisi kapasiteyi yeniden ölçmüş olabilir)"),
            _ => L.T($"son {t.ChangeDays} günde belirgin değişmedi ({Percent(t.Current.Value)})"),
        };
    }

    /// A percentage with one decimal in the UI culture.
    private static string Percent(double value) =>
        L.Percent(value.ToString("0.#", L.Culture));
}
