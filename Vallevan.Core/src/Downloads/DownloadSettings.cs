/*
 * Holds the download options with their bounds, plus a store that keeps them as JSON in the config
 * directory. Normalize clamps the numeric values, rewrites the schedule times and fills in missing
 * dictionaries; the store runs it after loading and after every change, so any instance it holds
 * is already normalized. Update clones the current settings under the lock, lets the caller edit
 * that clone, normalizes it and swaps it in, then writes the file and raises Changed outside the
 * lock. Current and Changed hand out clones, so no caller can edit the stored instance.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Vallevan.Core.Settings;

namespace Vallevan.Core.Downloads;

/// <summary>
/// İndirme alt sisteminin ayarları ve sınır değerleri.
/// </summary>
public sealed class DownloadSettings
{
    public const int DefaultConnectionCount = 8;
    public const int MaxConnectionCount = 16;
    public const int DefaultMaxConcurrent = 3;
    public const int MaxConcurrentLimit = 10;

    public int MaxConcurrent { get; set; } = DefaultMaxConcurrent;
    public int Connections { get; set; } = DefaultConnectionCount;
    public long GlobalSpeedLimit { get; set; }
    public string? BaseFolder { get; set; }
    public bool UseCategoryFolders { get; set; } = true;
    public Dictionary<string, string> CategoryFolders { get; set; } =
        new(StringComparer.Ordinal);
    public Dictionary<string, List<string>> CategoryExtensions { get; set; } =
        new(StringComparer.Ordinal);
    public bool ScheduleEnabled { get; set; }
    public string ScheduleStart { get; set; } = "02:00";
    public string ScheduleStop { get; set; } = "07:00";

    /// <summary>
    /// If ScheduleStart does not parse, this falls back to 02:00, which is the same as the default
    /// string.
    /// </summary>
    public TimeOnly StartTime => ParseTime(ScheduleStart, new TimeOnly(2, 0));
    public TimeOnly StopTime => ParseTime(ScheduleStop, new TimeOnly(7, 0));

    /// <summary>
    /// The text is trimmed and parsed with the invariant culture: " 7:30 " gives 07:30, while null,
    /// "25:00" or "2:5" return the fallback, because mm needs two digits.
    /// </summary>
    public static TimeOnly ParseTime(string? text, TimeOnly fallback) =>
        TimeOnly.TryParseExact(text?.Trim(), ["HH:mm", "H:mm"],
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var time)
            ? time : fallback;

    public bool NotifyOnComplete { get; set; } = true;
    public bool ClipboardMonitoring { get; set; }
    public bool HlsRemuxToMp4 { get; set; } = true;
    // Video kaynaklarında tercih edilen kalite; Normalize bilinen bir anahtara çevirir.
    public string VideoQuality { get; set; } = "en-iyi";
    public int MaxRetries { get; set; } = 6;
    public int HistoryLimit { get; set; } = 500;

    /// <summary>Değerleri sınırlar içine çeker; eksik sözlükleri tamamlar.</summary>
    public DownloadSettings Normalize()
    {
        MaxConcurrent = Math.Clamp(MaxConcurrent, 1, MaxConcurrentLimit);
        Connections = Math.Clamp(Connections, 1, MaxConnectionCount);
        GlobalSpeedLimit = Math.Max(0, GlobalSpeedLimit);
        MaxRetries = Math.Clamp(MaxRetries, 0, 50);
        // The lower bound is MaxConcurrentLimit, so a stored 3 becomes 10 and 20000 becomes 10000.
        HistoryLimit = Math.Clamp(HistoryLimit, MaxConcurrentLimit, 10_000);
        // Boş ya da ayrıştırılamayan metin varsayılanla düzelt.
        ScheduleStart = StartTime.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        // Because of this round trip the file always ends up in the two-digit form, for example
        // "7:30" is stored back as "07:30".
        ScheduleStop = StopTime.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        // An explicit null in the JSON leaves these dictionaries null after deserialization, and
        // Clone would then read them.
        CategoryFolders ??= new Dictionary<string, string>(StringComparer.Ordinal);
        CategoryExtensions ??= new Dictionary<string, List<string>>(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(BaseFolder)) BaseFolder = null;
        VideoQuality = VideoQualityRules.Key(VideoQualityRules.Parse(VideoQuality));
        return this;
    }

    /// <summary>Sözlükleri de kopyalayan bağımsız kopya.</summary>
    public DownloadSettings Clone()
    {
        // MemberwiseClone would share both dictionaries with the original. Both are rebuilt here,
        // and each extension list is copied with ToList, so editing a copy never changes the
        // stored settings.
        var copy = (DownloadSettings)MemberwiseClone();
        copy.CategoryFolders = new Dictionary<string, string>(CategoryFolders, StringComparer.Ordinal);
        copy.CategoryExtensions = CategoryExtensions.ToDictionary(
            kv => kv.Key, kv => kv.Value.ToList(), StringComparer.Ordinal);
        return copy;
    }
}

/// <summary>
/// Ayarları diskte tutan ve her değişikliği duyuran sahip.
/// </summary>
public sealed class DownloadSettingsStore
{
    public const string FileName = "indirme-ayarlari.json";

    /// <summary>
    /// Girintili, camelCase yazar; boş değerleri atlar, yorumlara ve sondaki virgüllere izin verir.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    private readonly string _path;
    private readonly object _gate = new();
    private DownloadSettings _current;

    public DownloadSettingsStore(string configDir)
    {
        _path = Path.Combine(configDir, FileName);
        // Load falls back to defaults on JSON, IO and access errors, so construction gets past
        // them.
        _current = Load(_path);
    }

    public string FilePath => _path;

    /// <summary>
    /// The clone is taken under the lock, so a caller never sees an instance that Update is
    /// swapping halfway.
    /// </summary>
    public DownloadSettings Current { get { lock (_gate) return _current.Clone(); } }

    public event Action<DownloadSettings>? Changed;

    /// <summary>Anlık görüntü değiştirilir, sınırlandırılır ve saklanır.</summary>
    public string? Update(Action<DownloadSettings> change)
    {
        DownloadSettings snapshot;
        lock (_gate)
        {
            // change only edits the clone. If it throws, the exception leaves the lock before the
            // swap and _current stays as it was.
            snapshot = _current.Clone();
            change(snapshot);
            snapshot.Normalize();
            _current = snapshot;
        }
        // The file is written after _current is replaced. If the write fails, memory already holds
        // the new values and the caller only gets the error text.
        var error = StateFile.Write(_path, JsonSerializer.Serialize(snapshot, Json));
        // All handlers share one clone, which is separate from _current.
        Changed?.Invoke(snapshot.Clone());
        return error;
    }

    private static DownloadSettings Load(string path)
    {
        try
        {
            var text = StateFile.Read(path);
            // If Read returns null or the JSON is the literal null, control falls through to the
            // defaults below.
            if (text is not null && JsonSerializer.Deserialize<DownloadSettings>(text, Json) is { } loaded)
                return loaded.Normalize();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException) { }
        return new DownloadSettings().Normalize();
    }
}
