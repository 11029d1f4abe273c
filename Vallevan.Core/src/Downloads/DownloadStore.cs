/*
 * Saves the download list as JSON inside an object with "surum" and "indirmeler" keys. Load drops
 * entries without an Id or Url and turns Running items back into Queued, so a restarted program
 * treats them as waiting. On a read or parse failure it sets LoadError, copies the unreadable file
 * to a ".bozuk" sibling and returns an empty list. Save serializes the whole list each time and
 * returns what StateFile.Write reports.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Vallevan.Core.Localization;
using Vallevan.Core.Settings;

namespace Vallevan.Core.Downloads;

/// <summary>
/// İndirme listesini durum dizinindeki `indirmeler.json` dosyasında saklar.
/// </summary>
public sealed class DownloadStore
{
    public const string FileName = "indirmeler.json";

    private readonly string _path;

    public DownloadStore(string configDir) => _path = Path.Combine(configDir, FileName);

    public string FilePath => _path;

    /// <summary>Son okuma başarısız olduysa kullanıcıya gösterilecek ileti.</summary>
    public string? LoadError { get; private set; }

    /// <summary>
    /// Dosya yoksa boş liste; okunamazsa <see cref="LoadError"/> dolar ve boş liste döner.
    /// Yarıda kalmış kalemler kuyruğa geri alınır.
    /// </summary>
    public List<DownloadItem> Load()
    {
        try
        {
            var text = StateFile.Read(_path);
            if (text is null) return [];
            var model = JsonSerializer.Deserialize<FileModel>(text, Json);
            // If the file holds the literal null, model is null and the ?? gives an empty list.
            // Items with an empty Id or Url are dropped and are gone after the next Save.
            var items = model?.Items.Where(i => !string.IsNullOrEmpty(i.Id) && !string.IsNullOrEmpty(i.Url)).ToList()
                        ?? [];
            foreach (var item in items)
                if (item.Status == DownloadStatus.Running) item.Status = DownloadStatus.Queued;
            return items;
        }
        catch (Exception ex) when (ex is JsonException or IOException
            or UnauthorizedAccessException or NotSupportedException)
        {
            LoadError = L.T($"İndirme listesi okunamadı ({ex.Message}); boş listeyle açıldı.");
            // Okunamayan dosya, sonraki kayıt üzerine yazmadan önce `.bozuk` uzantısıyla yedeklenir.
            try { if (File.Exists(_path)) File.Copy(_path, _path + ".bozuk", overwrite: true); }
            catch (Exception copyError) when (copyError is IOException or UnauthorizedAccessException) { }
            return [];
        }
    }

    /// <summary>
    /// The spread reads the sequence once into a new list, and the file is always rewritten in
    /// full.
    /// </summary>
    public string? Save(IEnumerable<DownloadItem> items) =>
        StateFile.Write(_path, JsonSerializer.Serialize(new FileModel { Items = [.. items] }, Json));

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        AllowTrailingCommas = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
    };

    private sealed class FileModel
    {
        /// <summary>
        /// Save always writes 1 here, and Load never reads this value.
        /// </summary>
        [JsonPropertyName("surum")] public int Version { get; set; } = 1;
        [JsonPropertyName("indirmeler")] public List<DownloadItem> Items { get; set; } = [];
    }
}
