using System.Text.Json.Serialization;

namespace Vallevan.Core.Trends;

/// <summary>Bir ölçütün (<see cref="Metric"/>) bir konu (<see cref="Subject"/> — disk
/// serisi, RTX kimliği, ağ bağdaştırıcısı) için günlük değerlerinin birikmiş hali.
/// <see cref="Points"/> <c>Day</c>'e göre artan sırada tutulur;
/// <see cref="LastBefore"/> ikili arama yerine doğrusal tarıyor (en fazla 400 nokta).</summary>
public sealed record TrendSeries(string Metric, string Subject, string? Label,
    IReadOnlyList<TrendPoint> Points)
{
    /// <summary><see cref="Points"/> listesinin son noktası; liste boşsa <c>null</c>.</summary>
    [JsonIgnore]
    public TrendPoint? Last
        => Points.Count == 0 ? null : Points[^1];

    /// <summary><paramref name="day"/>'den ÖNCE gelen son kayıt — "7 gün önce" tam
    /// o güne denk gelmiyor olabilir (kesinti). Hiç yoksa <c>null</c>.</summary>
    public TrendPoint? LastBefore(DateOnly day)
    {
        // Scanning from the end relies on Points being in ascending Day order.
        for (var i = Points.Count - 1; i >= 0; i--)
        {
            // The comparison is strict, so a point on the given day itself is never returned. With
            // points on days 3, 5 and 9, asking for day 9 gives day 5.
            if (Points[i].Day < day)
            {
                return Points[i];
            }
        }
        return null;
    }

    /// <summary><paramref name="from"/> günü ve sonrasındaki noktalar; hepsi
    /// daha eski ise boş liste.</summary>
    public IReadOnlyList<TrendPoint> Since(DateOnly from)
        => Points.Where(p => p.Day >= from).ToList();
}
