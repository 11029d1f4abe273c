namespace Vallevan.Core.PhoneLink;

/// <summary>
/// Telefon bağlantı protokolünün sabitleri.
/// </summary>
public static class PhoneLinkProtocol
{
    /// <summary>
    /// Sent in every response so the phone can detect a protocol it does not understand.
    /// </summary>
    public const int Schema = 1;

    /// <summary>Bilgisayarın dinlediği varsayılan yerel ağ portu.</summary>
    public const int DefaultPort = 47831;
    /// <summary>
    /// Ports below 1024 are excluded because they need elevated rights on Unix.
    /// </summary>
    public const int MinPort = 1024;
    public const int MaxPort = 65535;

    public const string PairPath = "/eslestir";
    public const string StatusPath = "/durum";

    /// <summary>İstek gövdesinin üst sınırı.</summary>
    public const int MaxBodyBytes = 65536;

    /// <summary>Başlık kümesinin üst sınırı.</summary>
    public const int MaxHeaderBytes = 8192;
    /// <summary>
    /// Together with MaxHeaderBytes this bounds the memory a single request can use before it is
    /// rejected.
    /// </summary>
    public const int MaxHeaderCount = 32;

    /// <summary>Bearer anahtarının uzunluğu (32 bayt).</summary>
    public const int TokenBytes = 32;

    /// <summary>
    /// Arka arkaya bu kadar yanlış kodda kod kilitleniyor; bilgisayarda
    /// yeni kod oluşturmak gerekiyor.
    /// </summary>
    public const int MaxCodeAttempts = 5;

    /// <summary>Telefon başına saklanan en çok durum kaydı.</summary>
    public const int HistoryLimit = 30;

    /// <summary>Eşlenebilecek en çok telefon.</summary>
    public const int MaxPhones = 10;

    /// <summary>Aynı anda işlenen en çok bağlantı.</summary>
    public const int MaxConcurrentConnections = 4;

    /// <summary>Eşleme kodunun geçerlilik süresi.</summary>
    public static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Bilgisayarda "doğru telefon" cevabı için süre. Süre aşılırsa temiz
    /// reddediliyor.
    /// </summary>
    public static readonly TimeSpan ConfirmTimeout = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Limits how long a connection may stay open while its request is still being read.
    /// </summary>
    public static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(15);
}
