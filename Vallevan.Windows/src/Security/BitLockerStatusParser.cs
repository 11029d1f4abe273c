using System.Text.RegularExpressions;
using Vallevan.Windows.Parsing;

namespace Vallevan.Windows.Security;

/// <summary>
/// <c>manage-bde -status</c> çıktısını ayrıştırır. Çıktı arayüz diline göre
/// değiştiği için "Protection Status" ve "Koruma Durumu" satırlarına bakılır.
/// </summary>
public static class BitLockerStatusParser
{
    private static readonly Regex OnWord  = new(@"\b(on|açık|açik)\b",   RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex OffWord = new(@"\b(off|kapalı|kapali)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static BitLockerState Parse(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return BitLockerState.Unavailable;

        // Yalnız koruma durumu satırına bakıyoruz.
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (!line.Contains("Protection Status", StringComparison.OrdinalIgnoreCase)
             && !line.Contains("Koruma Durumu",     StringComparison.OrdinalIgnoreCase))
                continue;

            var colon = line.IndexOf(':');
            // Only the text after the first colon is searched, so words in the label itself cannot
            // match.
            var value = colon >= 0 ? line[(colon + 1)..] : line;

            // Önce kapalı, sonra açık sözcüğü aranır; eşleme sözcük sınırlarıyla yapılır.
            if (OffWord.IsMatch(value)) return BitLockerState.Off;
            if (OnWord.IsMatch(value))  return BitLockerState.On;
        }
        // No status line or no recognised word gives Unknown; only blank input gives Unavailable.
        return BitLockerState.Unknown;
    }
}
