using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace Vallevan.Windows.Parsing;

/// <summary>
/// root\SecurityCenter2 (AntiVirusProduct.productState) çıktısı -> tarayıcısı "Açık" olan
/// 3. parti AV ürün adları. Aynı ad birden fazla kez gelirse tek girişe indirilir. Boş çıktıda boş liste, bozuk çıktıda null.
/// </summary>
public static class SecurityCenterAntivirusParser
{
    /// <summary>
    /// Bit 12 (0x1000 = 4096) of productState is read as the scanner-on flag.
    /// </summary>
    private const long ScannerOnBit = 1L << 12;

    /// <summary>AntiVirusProduct JSON çıktısını ayrıştırır; productState değeri sayısal olarak değerlendirilir.</summary>
    public static IReadOnlyList<string>? Parse(string json)
    {
        // Empty or blank output means no products, not a parse failure, so an empty list is
        // returned instead of null.
        if (string.IsNullOrWhiteSpace(json)) return Array.Empty<string>();
        using var document = JsonOutput.Parse(json);
        // null signals unreadable JSON, kept distinct from an empty result.
        if (document is null) return null;                                      // bozuk çıktı
        var names = new List<string>();
        foreach (var item in JsonOutput.Items(document.RootElement))
        {
            if (item.ValueKind != JsonValueKind.Object) continue;
            var name = JsonOutput.Text(item, "displayName");
            // Nameless entries and Defender are skipped even when Defender's scanner is on.
            if (name.Length == 0 || IsMicrosoftDefender(name)) continue;        // yalnız 3. parti AV'ler
            // productState arriving as text or a number is read through its text form; a
            // non-numeric value drops the entry.
            if (!long.TryParse(JsonOutput.Text(item, "productState"), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out var state)) continue;     // sayısal olmayan durum atlanır
            // Tarayıcı açık bayrağı 12. bittir (0x1000).
            if ((state & ScannerOnBit) != 0 && !names.Contains(name, StringComparer.OrdinalIgnoreCase))
                names.Add(name);
        }
        return names;
    }

    /// <summary>true: Windows yerleşik Defender (tarayıcı açık olsa da atlanır).</summary>
    public static bool IsMicrosoftDefender(string displayName) =>
        displayName.Contains("Windows Defender", StringComparison.OrdinalIgnoreCase) ||
        displayName.Contains("Microsoft Defender", StringComparison.OrdinalIgnoreCase);
}
