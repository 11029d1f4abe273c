using Vallevan.Core.Localization;

namespace Vallevan.Core.Downloads;

/// <summary>
/// Transfer sırasında artan sayaçlar. Bayt sayısı kilitsiz artar; etiketler
/// kilitle okunur. Görünüm kare kare bunu yoklar.
/// </summary>
public sealed class DownloadProgress
{
    private readonly object _gate = new();
    private long _downloaded;
    private int _connections;

    /// <summary>
    /// Reads go through Interlocked so a 64-bit count is never torn on 32-bit platforms while
    /// another thread adds to it.
    /// </summary>
    public long Downloaded => Interlocked.Read(ref _downloaded);
    /// <summary>
    /// Bytes may be added from several connections at once; no lock is taken, so this never waits
    /// on the label lock.
    /// </summary>
    public void Add(long bytes) => Interlocked.Add(ref _downloaded, bytes);

    /// <summary>
    /// Sayacı verilen değere kurar (yeniden denemede aynı bölüm iki kez sayılmasın).
    /// </summary>
    public void SetDownloaded(long bytes) => Interlocked.Exchange(ref _downloaded, bytes);

    /// <summary>Şu an veri taşıyan bağlantı sayısı.</summary>
    public int Connections => Volatile.Read(ref _connections);

    /// <summary>
    /// Each opened connection must be paired with exactly one close, or the count drifts; nothing
    /// here stops it going below zero.
    /// </summary>
    public void ConnectionOpened() => Interlocked.Increment(ref _connections);
    public void ConnectionClosed() => Interlocked.Decrement(ref _connections);

    // Arka plandakiler parçayı ve etiketi değiştirebiliyor; kare bu anı okuyor.
    public long? Total { get { lock (_gate) return _total; } set { lock (_gate) _total = value; } }
    public string? Phase { get { lock (_gate) return _phase; } set { lock (_gate) _phase = value; } }
    public string? Note { get { lock (_gate) return _note; } set { lock (_gate) _note = value; } }
    public bool? Resumable { get { lock (_gate) return _resumable; } set { lock (_gate) _resumable = value; } }
    public DownloadKind? Kind { get { lock (_gate) return _kind; } set { lock (_gate) _kind = value; } }
    public string? Title { get { lock (_gate) return _title; } set { lock (_gate) _title = value; } }

    /// <summary>
    /// Çok parçalı kaynaklarda (HLS/DASH), bitirilmiş ve toplam parça sayısı.
    /// Kare bunu kilit altında okuyor.
    /// </summary>
    public (int Done, int Total)? Parts
    {
        // Parts reads as null until SetParts has run; once a total is known, a missing done count
        // reads as 0.
        get { lock (_gate) return _partsTotal is { } t ? (_partsDone ?? 0, t) : null; }
    }

    public void SetParts(int done, int total)
    {
        // Done and total are set under one lock, so a frame never sees a done count from one call
        // paired with a total from another.
        lock (_gate) { _partsDone = done; _partsTotal = total; }
    }

    /// <summary>
    /// Yol, ad ve sınıf tek kilit altında birlikte okunur; biri ötekinden bayat kalmasın.
    /// </summary>
    public (string? FilePath, string? FileName, string? Category) Resolved
    {
        get { lock (_gate) return (_filePath, _fileName, _category); }
    }

    public void SetResolved(string filePath, string? category)
    {
        lock (_gate)
        {
            _filePath = filePath;
            _fileName = Path.GetFileName(filePath);
            // A null category keeps the earlier one, so a later call that only knows the path does
            // not erase the category.
            _category = category ?? _category;
        }
    }

    private string? _filePath, _fileName, _category;
    private long? _total;
    private string? _phase, _note;
    private bool? _resumable;
    private DownloadKind? _kind;
    private int? _partsDone, _partsTotal;
    private string? _title;
}
