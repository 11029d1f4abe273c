namespace Vallevan.Core.DiskMap;

/// <summary>
/// En büyük dosyaları tutan, sabit kapasiteli bir küçük-yığın.
/// </summary>
internal sealed class TopFiles
{
    private readonly int _capacity;
    private readonly PriorityQueue<DiskMapFile, long> _heap;

    public TopFiles(int capacity)
    {
        _capacity = capacity;
        // Initial size is capped at 1024 so a very large capacity does not allocate up front.
        _heap = new(Math.Min(capacity, 1024));
    }

    /// <summary>
    /// Verilen boyuttaki bir dosyanın adaylara girip giremeyeceği.
    /// </summary>
    public bool Accepts(long bytes) =>
        _capacity > 0 && (_heap.Count < _capacity
            || (_heap.TryPeek(out _, out long min) && bytes > min));

    public void Add(DiskMapFile file)
    {
        if (_heap.Count < _capacity) _heap.Enqueue(file, file.Bytes);
        else _heap.EnqueueDequeue(file, file.Bytes);
    }

    /// <summary>
    /// Büyükten küçüğe sıralı liste; eşit boyutlarda yola göre (sonuç kararlı olsun diye).
    /// </summary>
    public List<DiskMapFile> ToSortedList() =>
        [.. _heap.UnorderedItems.Select(x => x.Element)
            .OrderByDescending(f => f.Bytes)
            .ThenBy(f => f.Path, StringComparer.Ordinal)];

    /// <summary>
    /// Çalışanların adaylarını tek, sıralı listede birleştirir.
    /// </summary>
    public static List<DiskMapFile> Merge(IEnumerable<TopFiles> parts, int count) =>
        [.. parts.SelectMany(p => p._heap.UnorderedItems.Select(x => x.Element))
            .OrderByDescending(f => f.Bytes)
            .ThenBy(f => f.Path, StringComparer.Ordinal)
            .Take(count)];
}
