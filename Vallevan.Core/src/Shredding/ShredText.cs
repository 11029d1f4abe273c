/*
 * Builds the texts shown around shredding, each passed through L.T: the confirmation before a run,
 * the summary and journal title after it, status names and two fixed warnings. Parse turns
 * command-line arguments into an Options record holding the target paths, an apply flag and a pass
 * count, or returns an error message instead. None of these methods touches files.
 */
using System.Globalization;
using Vallevan.Core.Engine;
using Vallevan.Core.Localization;
using Vallevan.Core.Util;

namespace Vallevan.Core.Shredding;

/// <summary>Metin sarmalayıcıları ve rapor biçemi: çekirdek metinleri tek yerde tutar; arayüz yalnızca gösterir.</summary>
public static class ShredText
{
    /// <summary>Kaldırmanın dürüst sınırı: SSD ve eşitlenen dosyalarda üzerine yazma garanti edilemez.</summary>
    public static string HonestNote => L.T(
        "Parçalama dosyanın içeriğinin üzerine yazar, adını değiştirir ve siler; kurtarma programları dosyayı geri getiremesin diye. Ama SSD'lerde (aşınma dengeleme, TRIM), sıkıştırılmış ya da şifreli dosyalarda, OneDrive gibi eşitlenen klasörlerde ve gölge kopyalarda eski içerik diskte başka bir yerde kalabilir: buralarda güvenli silme garanti edilemez. Tam güvence için diski baştan şifreleyin (BitLocker).");

    /// <summary>Kaç madde, kaç dosya, kaç byte kalıcı olarak gider; kat sayısı da söylenir.</summary>
    public static string Confirmation(ShredPlan plan, ShredOptions options)
    {
        var toplam = L.T($"{plan.Targets.Count} öğe ({plan.FileCount} dosya, {SizeFormatter.Format(plan.TotalBytes)})");
        // Any pass count other than 1 gets the zero, one, random wording.
        var gecis = options.Passes != 1 ? L.T($"{options.Passes} geçiş (sıfır, bir, rastgele)") : L.T("1 geçiş, rastgele veri");
        return L.T($"{toplam} geri getirilemeyecek biçimde silinecek: {gecis}. Geri Dönüşüm Kutusu'na gitmez, Vallevan geri alamaz.");
    }

    /// <summary>Günlükte ve konsolda özet: geri alınamayan işlemin kaydı tam olmalı.</summary>
    public static string Summary(ShredReport report)
    {
        // The overwritten byte total is divided by the pass count to show the size once, so 30 MB
        // written in 3 passes is shown as 10 MB. Math.Max keeps a pass count of zero from dividing
        // by zero, and a zero total leaves the size out entirely.
        var boyut = report.BytesOverwritten > 0
            ? " · " + SizeFormatter.Format(report.BytesOverwritten / Math.Max(1, report.Passes))
            : "";

        string metin;
        // A report with folders but no files still reaches the last branch and reads as 0 files
        // and N folders.
        if (report.ShreddedFiles == 0 && report.ShreddedFolders == 0)
            metin = L.T("Hiçbir şey parçalanmadı.");
        else if (report.ShreddedFolders <= 0)
            metin = L.T($"{report.ShreddedFiles} dosya parçalandı{boyut} ({report.Passes} geçiş).");
        else
            metin = L.T($"{report.ShreddedFiles} dosya ve {report.ShreddedFolders} klasör parçalandı{boyut} ({report.Passes} geçiş).");

        var notlar = new List<string>();
        // Cancellation and problem notes are appended after the main sentence, separated by
        // spaces, in that order.
        if (report.Cancelled) notlar.Add(L.T("İptal edildi: yarıda kalan dosyanın içeriği kısmen değişmiş olabilir, silinmedi."));
        var sorun = report.Problems.Count;
        if (sorun > 0) notlar.Add(L.T($"{sorun} öğe parçalanmadı (ayrıntılar listede)."));

        return notlar.Count == 0 ? metin : metin + " " + string.Join(" ", notlar);
    }

    /// <summary>Günlük kayıtlarındaki başlık: kaç öğe, hangi geçişle.</summary>
    public static string JournalTitle(ShredReport report) => report.ShreddedFolders <= 0
        ? L.T($"{report.ShreddedFiles} dosya parçalandı ({report.Passes} geçiş)")
        : L.T($"{report.ShreddedFiles} dosya ve {report.ShreddedFolders} klasör parçalandı ({report.Passes} geçiş)");

    /// <summary>Onay ekranındaki geri alınamaz notu.</summary>
    public static string IrreversibleNote => L.T(
        "Parçalanan dosyalar geri getirilemez: içerikleri silinmeden önce üzerine yazıldı, Geri Dönüşüm Kutusu'na gitmediler.");

    /// <summary>Bir maddenin durumunun okunur biçimi.</summary>
    public static string StatusName(ShredItemStatus status) => status switch
    {
        ShredItemStatus.Shredded => L.T("parçalandı"),
        ShredItemStatus.Refused => L.T("dokunulmadı"),
        ShredItemStatus.Skipped => L.T("atlandı"),
        _ => L.T("olmadı"),
    };

    /// <summary>Komut satırı dizilerini çevirir: yollar, --evet onay, --gecis kat sayısı (1 ya da 3).</summary>
    public static (Options? Options, string? Error) Parse(IReadOnlyList<string> args)
    {
        var paths = new List<string>();
        var apply = false;
        var passes = 1;
        for (var i = 0; i < args.Count; i++)
        {
            var arg = args[i];
            switch (arg)
            {
                case "--evet":
                    apply = true;
                    continue;
                // Both the ASCII and the Turkish spelling of the option are accepted.
                case "--gecis" or "--geçiş":
                {
                    // The value is consumed with ++i so the loop does not later treat it as a
                    // path. A missing, non-numeric or disallowed value ends parsing with an error
                    // rather than falling back to one pass.
                    if (i + 1 < args.Count
                        && int.TryParse(args[++i], NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
                        && ShredOptions.AllowedPasses.Contains(n))
                    {
                        passes = n;
                        continue;
                    }
                    return (null, L.T("--gecis 1 ya da 3 olmalı."));
                }
            }

            // Any other double-dash word is rejected. The options --evet and a valid --gecis never
            // get here because their cases continue the loop.
            if (arg.StartsWith("--", StringComparison.Ordinal))
                return (null, L.T($"Bilinmeyen seçenek: {arg}"));

            // Surrounding spaces and quotes are trimmed, and an argument left empty is dropped
            // silently.
            var path = arg.Trim().Trim('"');
            if (path.Length > 0) paths.Add(path);
        }

        // At least one path is required, so --evet or --gecis alone cannot produce a run.
        if (paths.Count == 0)
            return (null, L.T("Parçalanacak dosya ya da klasörü verin: vallevan-cli parcala \"C:\\…\\gizli.docx\" [--evet] [--gecis 3]"));

        return (new Options(paths, apply, passes), null);
    }

    /// <summary>Komut satırı yorumunun sonucu: hedef yollar, onay ve kat sayısı.</summary>
    public sealed record Options(IReadOnlyList<string> Paths, bool Apply, int Passes);
}
