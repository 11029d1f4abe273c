using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Vallevan.Core.Settings;

namespace Vallevan.Core.Trends;

/// <summary>
/// Sağlık trend geçmişinin (<c>saglik-gecmisi.json</c>) tutulduğu yer.
/// Yazma <see cref="Record"/> ile kilit altında yapılır; okuma tarafı
/// <see cref="Snapshot"/> üzerinden kendi kopyasını alır.
/// </summary>
public sealed class TrendStore
{
    public const string FileName = "saglik-gecmisi.json";
    public const int MaxDays = 400; // ~13 ay

    private readonly object _lock = new();
    private IReadOnlyList<TrendSeries> _series;

    public TrendStore(string file)
    {
        File = file;
        // A missing, unreadable or corrupt file leaves the store empty instead of throwing.
        _series = Load(file);
    }

    public string File { get; }
    public string? LastError { get; private set; }

    /// <summary>Hafızadaki serilerin anlık görüntüsü.</summary>
    public TrendHistory Snapshot()
    {
        lock (_lock)
        {
            return new TrendHistory(_series);
        }
    }

    /// <summary>Okumaları <paramref name="day"/> gününe işler ve dosyaya yazar.
    /// Boş <paramref name="readings"/> → no-op.</summary>
    public void Record(IEnumerable<TrendReading> readings, DateOnly day)
    {
        var rs = readings.ToList();
        if (rs.Count == 0)
        {
            return;
        }

        lock (_lock)
        {
            // The merge and the write happen under the same lock, so two Record calls cannot
            // interleave or write an older list after a newer one.
            _series = Apply(_series, rs, day);
            var json = JsonSerializer.Serialize(new StoreFile(Version: 1, _series.ToList()), Json);
            // A failed write only sets LastError. The in-memory series are still updated and stay
            // visible through Snapshot.
            LastError = StateFile.Write(File, json);
        }
    }

    /// <summary>Saf birleştirme/eskitme: aynı günün değeri yenisiyle değişir, nokta
    /// kronolojik yerine eklenir, <paramref name="maxDays"/> günden eski noktalar
    /// atılır ve boş kalan seriler düşer.</summary>
    public static IReadOnlyList<TrendSeries> Apply(
        IReadOnlyList<TrendSeries> series, IEnumerable<TrendReading> readings,
        DateOnly day, int maxDays = MaxDays)
    {
        var byKey = new Dictionary<(string, string), TrendSeries>();
        // This list keeps the stored order and appends new keys after it, so the file order stays
        // stable between writes.
        var ordered = new List<(string Metric, string Subject)>();
        foreach (var s in series)
        {
            var key = (s.Metric, s.Subject);
            // With duplicate keys in the stored list, the first one is kept and the rest are
            // dropped.
            if (byKey.TryAdd(key, s))
            {
                ordered.Add(key);
            }
        }

        var incoming = new Dictionary<(string Metric, string Subject), TrendReading>();
        foreach (var r in readings)
        {
            // Readings with a blank key, a NaN, an infinite value or a negative value are skipped,
            // so the existing point for that day survives.
            if (string.IsNullOrWhiteSpace(r.Metric) || string.IsNullOrWhiteSpace(r.Subject)
                || double.IsNaN(r.Value) || double.IsInfinity(r.Value) || r.Value < 0)
            {
                continue; // gelen bozuk değer mevcutu ezmesin
            }
            incoming[(r.Metric, r.Subject)] = r; // aynı konuyu iki okuyucu dönerse sonuncu
        }

        foreach (var (key, reading) in incoming)
        {
            var points = byKey.TryGetValue(key, out var existing)
                ? existing.Points.Where(p => p.Day != day).ToList() // aynı gün tekrar okuma: eski değeri ez
                : [];

            // Doğru yer: saat geri alınmış olsa bile o günün kaydı
            // kronolojik olarak doğru olan yerde kalsın.
            var at = points.FindIndex(p => p.Day > day);
            if (at < 0)
            {
                points.Add(new TrendPoint(day, reading.Value));
            }
            else
            {
                points.Insert(at, new TrendPoint(day, reading.Value));
            }

            if (existing is null)
            {
                ordered.Add(key);
            }

            byKey[key] = new TrendSeries(reading.Metric, reading.Subject,
                reading.Label ?? existing?.Label, points);
        }

        // Eskitme referansı: kayıtlı en yeni gün ile bugünün büyüğü.
        var reference = byKey.Values.SelectMany(s => s.Points).Select(p => p.Day)
            .DefaultIfEmpty(day).Max();
        // If the clock has gone back, a newer stored day stays the reference, so older points are
        // not trimmed early.
        if (reference < day)
        {
            reference = day;
        }

        // The window includes the reference day. With maxDays 400 it keeps the reference day and
        // the 399 days before it.
        var cutoff = reference.AddDays(-(maxDays - 1));
        var trimmed = new List<TrendSeries>(ordered.Count);
        foreach (var key in ordered)
        {
            var s = byKey[key];
            var points = s.Points.Where(p => p.Day >= cutoff).ToList();
            // This only matters for loaded data that has repeated days, because Apply leaves one
            // point per day.
            if (points.Count > maxDays)
            {
                // Pencere içinde maxDays'ten fazla nokta birikmişse en sondakiler tutulur.
                points = points.Skip(points.Count - maxDays).ToList();
            }

            // A series with no points left is dropped, so an empty series is never written.
            if (points.Count > 0)
            {
                // An unchanged series keeps the same instance.
                trimmed.Add(points.Count != s.Points.Count ? s with { Points = points } : s);
            }
        }

        return trimmed;
    }

    private static IReadOnlyList<TrendSeries> Load(string file)
    {
        try
        {
            var text = StateFile.Read(file);
            // An empty or whitespace-only file counts as no history, not as a corrupt file.
            if (string.IsNullOrWhiteSpace(text))
            {
                return [];
            }

            var stored = JsonSerializer.Deserialize<StoreFile>(text, Json);
            // Entries with empty keys or null points are removed, and points are sorted, because
            // Apply and LastBefore depend on ascending days.
            return (stored?.Series ?? [])
                .Where(s => s is not null && s.Metric is { Length: > 0 } && s.Subject is { Length: > 0 } && s.Points is not null)
                .Select(s => s with { Points = s.Points.OrderBy(p => p.Day).ToList() })
                .ToList();
        }
        catch (JsonException)
        {
            // Bozuk dosya elle düzeltilebilsin diye ".bozuk" adıyla kenara alınır.
            try
            {
                // With overwrite set, an earlier ".bozuk" file is replaced, so only the latest
                // corrupt copy is kept.
                System.IO.File.Move(file, file + ".bozuk", overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                /* Taşınamasa da boş başlanır. */
            }
            return [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private sealed record StoreFile(int Version, List<TrendSeries> Series);
}
