/*
 * Turns the console text of sfc and of DISM /RestoreHealth into a RepairSummary of outcome and
 * message. Both methods strip NUL characters and trim first, then test English and Turkish phrases
 * case-insensitively in a fixed order where the first hit decides. Empty output gives Unknown, and
 * text that matches no phrase gives Unknown with a pointer to the tool's log.
 */
using System.Text.RegularExpressions;
using Vallevan.Core.Localization;

namespace Vallevan.Windows.Parsing;

public sealed record RepairSummary(RepairOutcome Outcome, string Message)
{
    /// <summary>
    /// Only NoProblems and Repaired count as success; PartiallyRepaired, CouldNotRun and Unknown do
    /// not.
    /// </summary>
    public bool Success => Outcome is RepairOutcome.NoProblems or RepairOutcome.Repaired;
}

/// <summary>
/// sfc ve DISM /RestoreHealth çıktısını kullanıcıya gösterilecek bir özete çevirir.
/// </summary>
public static class RepairOutputSummary
{
    /// <summary>
    /// Captures the code after "Error:" or "Hata :" as hex with a 0x prefix or as decimal digits;
    /// the keywords themselves are matched case-sensitively, since no IgnoreCase option is set.
    /// </summary>
    static readonly Regex ErrorCode = new(@"(?:Error|Hata)\s*:\s*(?<code>0x[0-9A-Fa-f]+|\d+)",
                                         RegexOptions.Compiled);
    public static RepairSummary Sfc(string? output)
    {
        string clean = Clean(output);
        if (clean.Length == 0) return new(RepairOutcome.Unknown, L.T("sfc çıktı vermedi; sonuç bilinmiyor."));

        // The order sets precedence: output holding both "successfully repaired" and "unable to
        // fix" is reported as Repaired, because that branch is tested first.
        if (Has(clean, "did not find any integrity violations") || Has(clean, "bütünlük ihlali bulmadı") || Has(clean, "bütünlük ihlali bulunmadı"))
            return new(RepairOutcome.NoProblems, L.T("Sistem dosyalarında bütünlük ihlali bulunmadı."));
        if (Has(clean, "successfully repaired") || Has(clean, "başarıyla onardı") || Has(clean, "başarıyla onarıldı"))
            return new(RepairOutcome.Repaired, L.T(@"Bozuk sistem dosyaları bulundu ve onarıldı. Ayrıntılar: %WinDir%\Logs\CBS\CBS.log"));
        if (Has(clean, "unable to fix") || Has(clean, "düzeltemedi") || Has(clean, "onaramadı"))
            return new(RepairOutcome.PartiallyRepaired, L.T("Bozuk dosyalar bulundu ama bazıları onarılamadı. Sırada 'DISM /RestoreHealth' çalıştırıp sfc'yi yinelemek gerekir."));
        if (Has(clean, "could not perform the requested operation") || Has(clean, "istenen işlemi gerçekleştiremedi"))
            return new(RepairOutcome.CouldNotRun, L.T("sfc istenen işlemi gerçekleştiremedi. 'DISM /RestoreHealth' sonrasında ya da güvenli modda yeniden deneyin."));
        if (Has(clean, "must be an administrator") || Has(clean, "yönetici olmanız"))
            return new(RepairOutcome.CouldNotRun, L.T("sfc yönetici yetkisi ister."));

        return new(RepairOutcome.Unknown, L.T(@"sfc bitti ama sonuç satırı tanınmadı. Ayrıntılar: %WinDir%\Logs\CBS\CBS.log"));
    }

    public static RepairSummary DismRestoreHealth(string? output)
    {
        string clean = Clean(output);
        if (clean.Length == 0) return new(RepairOutcome.Unknown, L.T("DISM çıktı vermedi; sonuç bilinmiyor."));

        // Only the first error code is used, and any match wins over the success phrases below, so
        // "Error: 87" next to "completed successfully" yields CouldNotRun.
        var errorMatch = ErrorCode.Match(clean);
        if (errorMatch.Success)
        {
            string code = errorMatch.Groups["code"].Value;
            // The missing-source hint is chosen by code 0x800f081f or by the source phrase; the
            // administrator hint only by the exact decimal text "740", so the same code written as
            // 0x2E4 gets no hint.
            string hint = code.Equals("0x800f081f", StringComparison.OrdinalIgnoreCase) || Has(clean, "source files could not be found") || Has(clean, "kaynak dosyalar bulunamadı")
                ? L.T("Kaynak dosyalar bulunamadı: Windows Update'e erişim gerekir ya da bir kurulum ortamı /Source ile verilmelidir.")
                : code == "740" ? L.T("Yönetici yetkisi gerekir.") : "";
            return new(RepairOutcome.CouldNotRun, hint.Length > 0
                ? L.T($"DISM hata verdi ({code}). {hint} Ayrıntılar: %WinDir%\\Logs\\DISM\\dism.log")
                : L.T($@"DISM hata verdi ({code}). Ayrıntılar: %WinDir%\Logs\DISM\dism.log"));
        }

        if (Has(clean, "completed successfully") || Has(clean, "başarıyla tamamlandı"))
        {
            // Within a successful run, the repaired phrase is tested before the no-corruption
            // phrase, and a success with neither still counts as NoProblems.
            if (Has(clean, "corruption was repaired") || Has(clean, "bozulma onarıldı") || Has(clean, "bozulması onarıldı"))
                return new(RepairOutcome.Repaired, L.T("Bileşen deposundaki bozulma onarıldı. Şimdi 'sfc /scannow' yeniden çalıştırılabilir."));
            if (Has(clean, "no component store corruption") || Has(clean, "bozulma algılanmadı") || Has(clean, "bozulması algılanmadı"))
                return new(RepairOutcome.NoProblems, L.T("Bileşen deposunda bozulma algılanmadı."));
            return new(RepairOutcome.NoProblems, L.T("DISM onarımı başarıyla tamamlandı."));
        }

        return new(RepairOutcome.Unknown, L.T(@"DISM bitti ama sonuç satırı tanınmadı. Ayrıntılar: %WinDir%\Logs\DISM\dism.log"));
    }

    static string Clean(string? s) => (s ?? "").Replace("\0", "").Trim();

    static bool Has(string text, string needle) => text.Contains(needle, StringComparison.OrdinalIgnoreCase);
}
