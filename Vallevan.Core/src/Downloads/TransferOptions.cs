namespace Vallevan.Core.Downloads;

/// <summary>
/// Bir indirme denemesinde kullanılan ayarlar.
/// </summary>
public sealed record TransferOptions
{
    /// <summary>Eşzamanlı bağlantı (bölüm) sayısı. Çok fazlası yerine yaygın 8 yeterli.</summary>
    public int Connections { get; init; } = DownloadSettings.DefaultConnectionCount;

    /// <summary>Tekil bir bölüm kaç kere denesin.</summary>
    public int MaxRetries { get; init; } = 6;

    /// <summary>Bu indirmeye özel hız sınırı; sınırsız için <see langword="null"/>.</summary>
    public TokenBucket? Limit { get; init; }

    /// <summary>Tüm indirmelere uygulanan paylaşılan üst sınır; yoksa <see langword="null"/>.</summary>
    public TokenBucket? GlobalLimit { get; init; }

    /// <summary>Tek bir istek/okuma için zaman aşımı.</summary>
    public TimeSpan ReadTimeout { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Dosyayı parçalara AYIRMAK için gereken eşik. Bundan küçük bir indirme tek akış
    /// olarak iner.
    /// </summary>
    public long MinSplit { get; init; } = 1 << 20; // 1 MB

    /// <summary>Devam durumunun (state) ne sıklıkta yazılacağı.</summary>
    public TimeSpan SaveInterval { get; init; } = TimeSpan.FromSeconds(1);
}
