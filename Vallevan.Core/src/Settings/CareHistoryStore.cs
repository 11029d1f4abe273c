using System.Text.Json;
using Vallevan.Core.Platform;

namespace Vallevan.Core.Settings;

/// <summary>Bakım geçmişi: her tarama ve her uygulanan yama yalnızca özet olarak ve el altında tutulur.</summary>
public sealed class CareHistoryStore
{
    /// <summary>
    /// Only the newest 200 entries are kept; older ones are dropped from the front on every Append.
    /// </summary>
    private const int MaxEntries = 200;

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly object _lock = new();
    private readonly string _file;
    private List<CareHistoryEntry> _entries;

    public CareHistoryStore(AppPaths paths)
        : this(paths.HistoryFile)
    {
    }

    public CareHistoryStore(string file)
    {
        _file = file;
        _entries = Load();
    }

    public IReadOnlyList<CareHistoryEntry> Entries
    {
        get
        {
            // A copy is returned so that callers can enumerate it while Append changes the list on
            // another thread.
            lock (_lock) return _entries.ToList();
        }
    }

    /// <summary>En son uygulanan yamanın zamanı; hiç uygulanmadıysa boş.</summary>
    public DateTimeOffset? LastFixAt => Entries
        .Where(entry => entry.Kind == CareHistoryKind.Fix)
        .Select(entry => (DateTimeOffset?)entry.At)
        .LastOrDefault();

    /// <summary>En son yapılan taramanın zamanı; hiç taranmadıysa boş.</summary>
    public DateTimeOffset? LastScanAt => Entries
        .Where(entry => entry.Kind == CareHistoryKind.Scan)
        .Select(entry => (DateTimeOffset?)entry.At)
        .LastOrDefault();

    /// <summary>Şimdiye kadar yamalarla boşaltılan toplam alan.</summary>
    public long TotalFreedBytes => Entries
        .Where(entry => entry.Kind == CareHistoryKind.Fix)
        .Sum(entry => entry.Bytes);

    /// <summary>Tarama ya da yama sonucunu işler; dosya yazılamazsa sessizce geçer.</summary>
    public void Append(CareHistoryEntry entry)
    {
        lock (_lock)
        {
            _entries.Add(entry);
            // Trimming happens before writing, so the file on disk never holds more than
            // MaxEntries items.
            if (_entries.Count > MaxEntries) _entries.RemoveRange(0, _entries.Count - MaxEntries);

            try
            {
                // The directory may not exist on first use; GetDirectoryName assumes _file has a
                // parent folder.
                Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
                // The write sits inside the lock so that two Appends cannot interleave their file
                // contents.
                File.WriteAllText(_file, JsonSerializer.Serialize(_entries, JsonOptions));
            }
            catch
            {
                // Geçmiş işin yanında yardımcı kaydıdır; yazılamaması taramayı bozmaz.
            }
        }
    }

    private List<CareHistoryEntry> Load()
    {
        try
        {
            // A JSON "null" also yields an empty list, so _entries is never null.
            if (File.Exists(_file))
                return JsonSerializer.Deserialize<List<CareHistoryEntry>>(File.ReadAllText(_file), JsonOptions) ?? [];
        }
        catch
        {
            // Bozuk geçmiş dosyası boş geçmiş sayılır.
        }
        return [];
    }
}
