namespace Vallevan.Core.Trends;

/// <summary>
/// Yerelde biriken sağlık trendlerinin hafızada tutulan, salt okunur hali.
/// Seriler ölçüt + konu anahtarıyla aranabilir.
/// </summary>
public sealed class TrendHistory
{
    private readonly Dictionary<(string Metric, string Subject), TrendSeries> _byKey;

    public TrendHistory(IReadOnlyList<TrendSeries> series)
    {
        // The list is kept as passed in, not copied.
        Series = series;
        // When two series share a metric and subject, the later one wins here, but Series still
        // holds both, so Get and OfMetric can disagree.
        _byKey = [];
        foreach (var s in series)
        {
            _byKey[(s.Metric, s.Subject)] = s;
        }
    }

    public IReadOnlyList<TrendSeries> Series { get; }

    /// <summary><paramref name="metric"/> ölçütünün <paramref name="subject"/> konusu için
    /// serisi; hiç örnek yoksa <c>null</c>.</summary>
    public TrendSeries? Get(string metric, string subject)
        => _byKey.GetValueOrDefault((metric, subject));

    /// <summary>Bir ölçütün tüm serileri (her konu).</summary>
    public IEnumerable<TrendSeries> OfMetric(string metric)
        => Series.Where(s => s.Metric == metric);

    /// <summary>Tüm serilerdeki en son örnek günü — hiç örnek yoksa <c>null</c>.</summary>
    public DateOnly? LastDay
        => Series.Count == 0 ? null : Series.Max(s => s.Last?.Day);

    /// <summary>Hiç örnek olmayan kayıt.</summary>
    public static readonly TrendHistory Empty = new([]);
}
