/*
 * Records that carry trend results: a linear fit summary, a disk fill forecast and a battery
 * health trend. FillsSoon is true only when DaysUntilFull is known and under 60, so a null gives
 * false.
 */
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Platform;

namespace Vallevan.Core.Trends;

public sealed record LinearFit(double SlopePerDay, double Intercept, double RSquared, int Count, int SpanDays);

public sealed record DiskForecast(string Subject, double BytesPerDay, double? DaysUntilFull,
                                  TrendConfidence Confidence, int Samples, int SpanDays,
                                  long UsedBytes, long TotalBytes, double? Change30Days)
{
    /// <summary>60 gün içinde dolacaksa erken uyarı adayı.</summary>
    public bool FillsSoon => DaysUntilFull is < 60;
}

/// <summary>Pil sağlık trendi: sağlık geçmişi ve belirli gün içindeki değişim.</summary>
public sealed record BatteryTrend(string Subject, IReadOnlyList<TrendPoint> Health,
    double? Change, int ChangeDays)
{
    /// <summary>
    /// Current reads the last point and First reads the first; an empty Health list gives null for
    /// both.
    /// </summary>
    public double? Current => Health.Count > 0 ? Health[^1].Value : null;
    public double? First => Health.Count > 0 ? Health[0].Value : null;
}
