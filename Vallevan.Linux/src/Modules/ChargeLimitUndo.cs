namespace Vallevan.Linux.Modules;

/// <summary>
/// Şarj eşiği değişikliğini geri almak için gereken ham bilgi: kullanılan yol, önceki ve yeni değerler.
///
/// Önceki değerin YOK olduğu durum da bir bilgidir (<see cref="PreviousEnd"/> boş).
/// </summary>
public sealed record ChargeLimitUndo(string Battery, string Method, int? PreviousEnd, bool? PreviousEnabled,
                                     int? NewEnd = null, bool? NewEnabled = null);
