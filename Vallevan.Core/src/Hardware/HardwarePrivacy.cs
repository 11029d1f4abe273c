using System.Text;

namespace Vallevan.Core.Hardware;

/// <summary>Donanım bilgisini gösterirken gizliliği koruyan küçük yardımcılar.</summary>
public static class HardwarePrivacy
{
    /// <summary>
    /// Ağ arayüzünün MAC adresini, başı maskelenmiş ama sonu duran bir hâle getirir:
    /// <c>••:••:••:••:8A:9C</c>. Adresin son iki çifti her zaman görünür kalır.
    /// </summary>
    public static string? MaskMac(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;

        // Ayırıcıyı da ayıkla: ':', '-' ya da '.' ya da hiçbiri olabilir.
        var hex = new StringBuilder();
        var raw2 = raw.Trim();
        for (var i = 0; i < raw2.Length; i++)
        {
            var ch = raw2[i];
            if (Uri.IsHexDigit(ch)) hex.Append(char.ToUpperInvariant(ch));
            else if (ch is ' ' or '-' or '.' or ':') continue;
            else return null;   // bu bir MAC adresine benzemiyor
        }

        // En az dört çift ve tam çift sayıda hane gerekir. Tamamen sıfır olan
        // adreslerin bir anlamı yok; bunlar da gösterilmez.
        if (hex.Length < 8 || hex.Length % 2 != 0) return null;
        if (hex.ToString().All(c => c == '0')) return null;

        var pairs = hex.Length / 2;
        var masked = new List<string>(pairs);
        for (var i = 0; i < pairs - 2; i++) masked.Add("••");
        masked.Add(hex.ToString(hex.Length - 4, 2));
        masked.Add(hex.ToString(hex.Length - 2, 2));
        return string.Join(':', masked);
    }
}
