using System.Text.Json;
using Vallevan.Core.Localization;
using Vallevan.Core.Settings;

namespace Vallevan.Core.Downloads;

/// <summary>
/// Yarım kalmış bir indirmenin durum kaydı. `Segments` her bölümün kaldığı yeri,
/// `PartsDone` bitmiş parçaları tutar; bir sonraki açılışta aynı adresle gelindiğinde
/// o yerden sürdürülür.
/// </summary>
public sealed class PartState
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    public int Version { get; set; } = 1;

    public string Url { get; set; } = "";
    public DownloadKind Kind { get; set; }
    public string? FinalUrl { get; set; }
    public long? TotalBytes { get; set; }
    public string? ETag { get; set; }
    public string? LastModified { get; set; }
    public bool AcceptsRanges { get; set; }

    /// <summary>Yalnız HLS: çalma listesinin adresi.</summary>
    public string? PlaylistUrl { get; set; }

    public int? PartCount { get; set; }

    public List<Segment> Segments { get; set; } = [];
    public List<int> PartsDone { get; set; } = [];

    public static PartState? Load(string path)
    {
        try
        {
            string? json = StateFile.Read(path);
            // A missing file gives null, and so does a document that deserializes to null.
            return json == null ? null : JsonSerializer.Deserialize<PartState>(json, Json);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // Unreadable or malformed state is treated as absent, which makes the caller start
            // fresh instead of failing.
            return null;           // okunamadı
        }
    }

    public string Save(string path) => StateFile.Write(path, JsonSerializer.Serialize(this, Json));

    /// <summary>Bu yarım dosya gerçekten bu adrese mi ait? Adı aynı başkasıysa hayır.</summary>
    public static bool BelongsTo(string filePath, string url)
    {
        if (!File.Exists(DownloadFileNames.PartPath(filePath)))
            return false;
        PartState? s = Load(DownloadFileNames.StatePath(filePath));
        // A state file that cannot be read counts as not belonging, even when the part file
        // exists.
        return s != null && s.Url == url;
    }
}

/// <summary>
/// Kayıtlı bir durumdan devam edilip edilemeyeceğine karar verir. Ölçü: aynı boyut,
/// (biliniyorsa) aynı ETag ya da Last-Modified ve sunucunun aralık desteği. Sunucu
/// ne ETag ne Last-Modified gönderiyorsa ve boyut da bilinmiyorsa devam edilmez;
/// dosya baştan indirilir.
/// </summary>
public static class ResumeValidator
{
    public static (bool CanResume, string? Reason) Check(PartState state, ProbeResult probe)
    {
        // With nothing downloaded there is nothing to lose, so any server answer is accepted.
        bool hasProgress = state.Segments.Any(s => s.Done > 0) || state.PartsDone.Count > 0;
        if (!hasProgress)
            return (true, null);

        // Boyut değişimi; ardından ETag ya da (ETag yoksa) Last-Modified.
        if (state.TotalBytes is { } prevSize && probe.TotalBytes is { } curSize
            && prevSize != curSize)
            return (false, L.T("Sunucudaki dosyanın boyutu değişmiş; baştan indiriliyor."));

        // ETag takes precedence. Last-Modified is compared only when one side lacks an ETag, so
        // two matching ETags pass even if their dates differ.
        if (state.ETag is not null && probe.ETag is not null)
        {
            if (state.ETag != probe.ETag)
                return (false, L.T("Sunucudaki dosya değişmiş (ETag); baştan indiriliyor."));
        }
        else if (state.LastModified is not null && probe.LastModified is not null
                 && state.LastModified != probe.LastModified)
            return (false, L.T("Sunucudaki dosya değişmiş (tarih); baştan indiriliyor."));

        // Checked only after the size and identity tests, so a changed file reports that it
        // changed rather than that ranges are missing. Without range support, appended bytes
        // cannot be requested from a saved offset.
        if (!probe.AcceptsRanges)
            return (false,
                L.T("Sunucu kaldığı yerden sürdürmeyi desteklemiyor; baştan indiriliyor."));

        // Sunucu `ETag`/`Last-Modified` göndermiyorsa boyut tek ölçü: bilinmiyorsa
        // devam edilmiyor; baştan almak, eskisini bozmaktan iyidir.
        if (state.ETag == null && state.LastModified == null)
        {
            // With no ETag or Last-Modified, a matching size is the only sign that the file is the
            // same. If either size is unknown, nothing can be compared, so the download starts
            // over.
            if (state.TotalBytes is null || probe.TotalBytes is null)
                return (false, L.T("Sunucudaki dosyanın değişip değişmediği anlaşılamıyor; baştan indiriliyor."));
        }

        return (true, null);
    }
}
