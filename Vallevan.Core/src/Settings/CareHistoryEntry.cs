namespace Vallevan.Core.Settings;

/// <summary>Bakım geçmişindeki kaydın türü: tarama ya da yama.</summary>
public enum CareHistoryKind
{
    Scan,
    Fix,
}

/// <summary>Bakım geçmişindeki bir kayıt: bir tarama ya da bir yama, tarih ve özet sayılarıyla.</summary>
public sealed record CareHistoryEntry(
    DateTimeOffset At,
    CareHistoryKind Kind,
    IReadOnlyList<string> Modules,
    int Count,
    long Bytes);
