using System.Text.Json;
using System.Text.Json.Serialization;

namespace Vallevan.Core.Trends;

/// <summary>
/// Olculen bir deger; <see cref="TrendHistory"/> gecmisine kaydedilir.
/// </summary>
/// <param name="Metric">Olcut kimligi (disk-used, smart, boot-seconds, ...).</param>
/// <param name="Subject">Olcutun altindaki varlik: bolum harfi, disk anahtari, model adi...</param>
/// <param name="Value">Olculen ham deger (byte, saniye, ...).</param>
/// <param name="Label">Goruntu etiketi.</param>
public sealed record TrendReading(string Metric, string Subject, double Value, string? Label = null);

/// <summary>Gun duzeyinde zaman damgali tek olcum.</summary>
public sealed record TrendPoint([property: JsonPropertyName("d")] DateOnly Day, [property: JsonPropertyName("v")] double Value);
