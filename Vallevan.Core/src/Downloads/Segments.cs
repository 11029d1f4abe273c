namespace Vallevan.Core.Downloads;

/// <summary>İndirilen dosyanın bir bölümü.</summary>
public sealed class Segment
{
    /// <summary>Bölümün dosyadaki ilk baytı.</summary>
    public long Start { get; set; }
    /// <summary>Bölüm sonu (hariç); uzunluğu bilinmeyen akışlar için <see cref="long.MaxValue"/>.</summary>
    public long End { get; set; }
    /// <summary>Bölümde indirilmiş bayt sayısı.</summary>
    public long Done { get; set; }
    public long Position => Start + Done;
    /// <summary>
    /// Open-ended segments report MaxValue so that they always sort as the largest remaining.
    /// </summary>
    public long Remaining => End == long.MaxValue ? long.MaxValue : Math.Max(0, End - Position);
    public bool IsComplete => End != long.MaxValue && Position >= End;
    public Segment Copy() => new() { Start = Start, End = End, Done = Done };
}

/// <summary>
/// Parçalı indirme planı: dosya baştan bağlantı sayısınca bölünür; boşalan bir
/// bağlantı en uzun kalan bölümün yarısını devralır.
/// </summary>
public static class SegmentPlanner
{
    /// <summary>Bundan küçük bölümlere ayrılmaz.</summary>
    public const long MinSegmentBytes = 1 * 1024 * 1024;

    /// <param name="total">İçerik uzunluğu; bilinmiyorsa sıfır</param>
    /// <param name="connections">İstenen bağlantı sayısı; <paramref name="minSegment"/> ile sınırlanır, üst sınır 16</param>
    public static List<Segment> InitialSplit(long total, int connections, long minSegment = MinSegmentBytes)
    {
        // Unknown length yields a single zero-length segment; for a finite End, IsComplete is then
        // true at once.
        if (total <= 0)
            return [new Segment { Start = 0, End = 0 }];

        minSegment = Math.Max(1, minSegment);
        // Caps the count so that no segment drops below minSegment. 5 MB with a 1 MB minimum
        // allows at most 5 parts.
        int byteCount = (int)Math.Min(int.MaxValue, Math.Max(1, total / minSegment));
        int count = Math.Clamp(Math.Min(connections, byteCount), 1, DownloadSettings.MaxConnectionCount);
        long segment = total / count;
        var list = new List<Segment>(count);
        for (int i = 0; i < count; i++)
        {
            long start = i * segment;
            // The last segment takes the division remainder. 10 bytes over 3 parts gives 0–3, 3–6
            // and 6–10.
            long end = i == count - 1 ? total : start + segment;
            list.Add(new Segment { Start = start, End = end });
        }
        return list;
    }

    /// <summary>
    /// Kalan aralığı ikiye bölen noktayı 4 KB'ye hizalayarak döndürür. Bölüm açık
    /// uçluysa ya da kalan, <paramref name="minSplit"/>'in iki katından azsa <c>null</c>.
    /// </summary>
    public static long? SplitPoint(long position, long end, long minSplit = MinSegmentBytes)
    {
        if (end == long.MaxValue) return null;
        long remaining = end - position;
        // Both halves must be at least minSplit long.
        if (remaining < 2 * Math.Max(1, minSplit)) return null;
        long mid = position + remaining / 2;
        // Rounds down to a 4096-byte boundary. Position 0 and end 10,000,000 give 5,000,000,
        // aligned to 4,997,120.
        mid -= mid % (4 * 1024);
        // If alignment pushes the point onto or before the position, the unaligned midpoint is
        // used instead.
        if (mid <= position || mid >= end) mid = position + remaining / 2;
        return mid;
    }
}

/// <summary>
/// Bölümlerin bağlantılara dağıtımı. Her bağlantı <see cref="Acquire"/> ile bir
/// bölüm alır, işi bitince <see cref="Release"/> ile bırakır; boşta bölüm
/// kalmadığında çalışan en uzun bölüm ikiye bölünür.
/// </summary>
public sealed class SegmentBoard
{
    private readonly List<Segment> _segments;
    private readonly long _minSplit;
    private readonly object _gate = new();
    private readonly HashSet<Segment> _active = [];

    public SegmentBoard(IEnumerable<Segment> segments, long minSplit = SegmentPlanner.MinSegmentBytes)
    {
        // The list is kept sorted by Start so that Acquire hands out the earliest unfinished gap
        // first.
        _segments = segments.OrderBy(s => s.Start).ToList();
        _minSplit = minSplit;
    }

    public long Downloaded { get { lock (_gate) return _segments.Sum(s => s.Done); } }
    public int ActiveCount { get { lock (_gate) return _active.Count; } }
    public bool IsComplete { get { lock (_gate) return _segments.All(s => s.IsComplete); } }
    public List<Segment> Snapshot() { lock (_gate) return _segments.OrderBy(s => s.Start).Select(s => s.Copy()).ToList(); }

    /// <summary>
    /// Yeni bir bağlantının izleyeceği bölüm. Önce bitmemiş ve sahipsiz ilk bölüm
    /// verilir; hepsi alınmışsa kalanı en uzun olan çalışan bölüm ortasından bölünür.
    /// Bölünecek yer yoksa <c>null</c>.
    /// </summary>
    public Segment? Acquire()
    {
        lock (_gate)
        {
            var free = _segments.FirstOrDefault(s => !s.IsComplete && !_active.Contains(s));
            if (free is not null) { _active.Add(free); return free; }

            // Only segments that already have an owner are split; the new half goes to the caller
            // while the owner keeps the front.
            var biggest = _active.Where(s => !s.IsComplete).OrderByDescending(s => s.Remaining).FirstOrDefault();
            if (biggest is null) return null;
            var split = SegmentPlanner.SplitPoint(biggest.Position, biggest.End, _minSplit);
            if (split is null) return null;

            var fresh = new Segment { Start = split.Value, End = biggest.End };
            // The original's End shrinks under its running connection; Clamp and Advance read End
            // under the same lock, so the owner stops at the new boundary.
            biggest.End = split.Value;
            _segments.Add(fresh);
            _segments.Sort((a, b) => a.Start.CompareTo(b.Start));
            _active.Add(fresh);
            return fresh;
        }
    }

    public void Release(Segment segment)
    {
        lock (_gate) _active.Remove(segment);
    }

    /// <summary>
    /// Yazılacak bayt sayısını bölüm sonunu aşmayacak şekilde sınırlar.
    /// </summary>
    public int Clamp(Segment segment, int count)
    {
        lock (_gate)
            return segment.End == long.MaxValue
                ? count
                : (int)Math.Clamp(segment.End - segment.Position, 0, count);
    }

    /// <summary>Bölüme okunan baytları ekler; bölüm bitince <c>true</c> döner.</summary>
    public bool Advance(Segment segment, int count)
    {
        lock (_gate)
        {
            segment.Done += count;
            // Sonu aştıysa sona çek.
            if (segment.End != long.MaxValue && segment.Position > segment.End)
                segment.Done = segment.End - segment.Start;
            return segment.IsComplete;
        }
    }

    /// <summary>Açık uçlu bölümü bulunduğu konumda kapatır; bölümün sonunu döndürür.</summary>
    public long CloseOpenEnded(Segment segment)
    {
        lock (_gate)
        {
            // Used when an open-ended stream ends: the bytes received so far become the length,
            // and the segment counts as complete.
            if (segment.End == long.MaxValue) segment.End = segment.Position;
            return segment.End;
        }
    }

    /// <summary>Tüm bölümleri atıp baştan tek bölüm kurar; uzunluk bilinmiyorsa açık uçlu.</summary>
    public void Reset(long? total)
    {
        lock (_gate)
        {
            _segments.Clear();
            _active.Clear();
            // A null total gives one open-ended segment that can never be split.
            _segments.Add(new Segment { Start = 0, End = total ?? long.MaxValue });
        }
    }
}

/// <summary>
/// Hız sınırı için jeton kovası: saniyede <see cref="Rate"/> bayt dolar,
/// kapasiteyi aşan istek bekletilir.
/// </summary>
public sealed class TokenBucket
{
    private readonly TimeProvider _time;
    private readonly long _origin;
    private long _rate;
    private double _tokens;
    private TimeSpan _last;
    private readonly object _gate = new();

    public TokenBucket(long bytesPerSecond, TimeProvider? time = null)
    {
        _time = time ?? TimeProvider.System;
        _origin = _time.GetTimestamp();
        _rate = Math.Max(0, bytesPerSecond);
        _tokens = Capacity;
    }

    /// <summary>Saniyede bayt; sıfır sınırsız demektir, negatif değer sıfır sayılır.</summary>
    public long Rate
    {
        get { lock (_gate) return _rate; }
        set
        {
            lock (_gate)
            {
                _rate = Math.Max(0, value);
                // Lowering the rate also lowers Capacity, so stored tokens are trimmed to stay
                // within the new capacity.
                _tokens = Math.Min(_tokens, Capacity);
            }
        }
    }

    /// <summary>
    /// Kova kapasitesi: çeyrek saniyelik hız, en az 16 KB.
    /// </summary>
    public double Capacity => Math.Max(16 * 1024, _rate / 4.0);

    /// <summary>
    /// <paramref name="bytes"/> kadar jeton ayırır ve bunun için beklenmesi gereken
    /// süreyi döndürür; hız sınırı yoksa sıfır.
    /// </summary>
    public TimeSpan Reserve(long bytes, TimeSpan now)
    {
        lock (_gate)
        {
            // With no limit set, _last is still moved forward so that a later limit does not
            // credit the idle time.
            if (_rate <= 0) { _last = now; return TimeSpan.Zero; }
            double delta = (now - _last).TotalSeconds;
            if (delta > 0) _tokens = Math.Min(Capacity, _tokens + delta * _rate);
            _last = now;
            // Tokens may go negative: the debt is recorded now and the returned wait covers it.
            // −50,000 tokens at 100,000 B/s means a 0.5 s wait.
            _tokens -= bytes;
            return _tokens >= 0 ? TimeSpan.Zero : TimeSpan.FromSeconds(-_tokens / _rate);
        }
    }

    public async ValueTask WaitAsync(long bytes, CancellationToken ct)
    {
        var wait = Reserve(bytes, _time.GetElapsedTime(_origin));
        if (wait > TimeSpan.Zero)
            await Task.Delay(wait, _time, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Etkin kovaların en düşük hızına göre okuma tamponu boyu (4 KB ile 64 KB
    /// arası); hiçbirinde sınır yoksa 64 KB.
    /// </summary>
    public static int ReadSize(params TokenBucket?[] buckets)
    {
        long? rate = null;
        foreach (var b in buckets)
            if (b is { Rate: > 0 } bucket) rate = Math.Min(rate ?? long.MaxValue, bucket.Rate);
        // Buffer is about one eighth of a second at the lowest rate. 100,000 B/s gives 12,500; 1
        // MB/s is capped at 64 KB.
        return rate is { } r ? (int)Math.Clamp(r / 8, 4 * 1024, 64 * 1024) : 64 * 1024;
    }
}
