/*
 * Turns timings and failure counts into display strings, formatting numbers with the localization
 * culture.
 */
using Vallevan.Core.Localization;

namespace Vallevan.Core.Network;

public static class DnsFormat
{
    /// <summary>Milisaniye gösterimi; 10 ms altı bir ondalıkla, değer yoksa tire.</summary>
    public static string Ms(double? ms) => ms switch
    {
        null => "—",
        < 10 => ms.Value.ToString("0.0", L.Culture) + " ms",
        _ => Math.Round(ms.Value).ToString("0", L.Culture) + " ms"
    };

    /// <summary>
    /// The localized no-reply note is added only for resolvers that were given up on.
    /// </summary>
    public static string Failures(DnsResolverStats s)
        => s.GaveUp
            ? L.T($"{s.Failed}/{s.Sent} (yanıt yok)")
            : $"{s.Failed}/{s.Sent}";
}
