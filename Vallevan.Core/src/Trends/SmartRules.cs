/*
 * Turns one disk's critical SMART readings into a SmartAssessment. Current problems come from the
 * readings themselves, and increases come from comparing each counter with its last stored trend
 * sample before the given day. The local helpers share the severity and the three string lists.
 * Because Raise only lifts severity, the result is the highest level raised. The body line lists
 * plain values when nothing was raised and otherwise lists problems and then increases; the advice
 * text is picked from the final severity.
 */
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Platform;

namespace Vallevan.Core.Trends;

/// <summary>Kritik SMART değerleri için kurallar: mevcut sorunlar + önceki güne göre artışlar.</summary>
public static class SmartRules
{
    /// <summary>Kullanım %'si bu eşik veya üzerindeyse düşük uyarısı üretilir.</summary>
    public const int WearLowPercent = 90;

    /// <summary>
    /// These advice texts are built on each read rather than stored; Evaluate picks one by final
    /// severity, and Info gets null.
    /// </summary>
    public static string ManualHigh => L.T("Verilerinizi hemen yedekleyin ve diski değiştirin.");
    public static string ManualMedium => L.T("Yedek alın, diski değiştirmeyi planlayın.");
    public static string ManualLow => L.T("Disk ömrünün sonuna yaklaşıyor: yedeklerinizi güncel tutun ve değişimi planlayın.");

    /// <summary>Anlık değerler (mevcut sorunlar) + geçmiş (artışlar).</summary>
    public static SmartAssessment Evaluate(DiskCriticalValues d, TrendHistory history, DateOnly today)
    {
        // Only Raise changes this, comparing by the enum's numeric order.
        var severity = Severity.Info;
        var problems = new List<string>();
        var increases = new List<string>();
        var values = new List<string>();

        void Raise(Severity db)
        {
            // Keeps the greater level, so a later Low cannot lower a Medium raised earlier.
            if (db > severity) severity = db;
        }

        // Aynı diskin SMART metriğinin, verilen gün öncesindeki en yakın örneğini bulur.
        double? Previous(string attr) =>
            history.Get("smart", TrendMetrics.SmartSubject(d.Key, attr))?.LastBefore(today)?.Value;

        // warnIfNonZero → 0'dan büyükse sorun; artış: bugünden önceki son değere göre.
        void Counter(string attr, string name, Func<long, string> counted, long? value, bool warnIfNonZero)
        {
            // A missing reading is skipped entirely: it adds no increase, no problem and no value.
            if (value is not { } v) return;
            // The comparison is strict, so an equal or lower value is not an increase; for example
            // prev 3 and v 5 add "name: 3 → 5" and raise Medium.
            if (Previous(attr) is { } prev && v > prev)
            {
                increases.Add($"{name}: {prev.ToString("0", System.Globalization.CultureInfo.InvariantCulture)} → {v.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
                Raise(Severity.Medium);
            }
            // A flagged counter above zero goes to problems, and the return keeps it out of
            // values; unflagged or zero counters are listed as plain values even when they
            // increased.
            if (warnIfNonZero && v > 0) { problems.Add(counted(v)); Raise(Severity.Medium); return; }
            values.Add($"{name} {v.ToString("N0", L.Culture)}");
        }

        // Kritik ATA öznitelikleri: artış her zaman, WarnIfNonZero listesindekiler 0'dan büyükse sorun.
        foreach (int id in SmartAttributes.Critical)
            if (d.Ata.TryGetValue(id, out long post))
                Counter(id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    SmartAttributes.AtaName(id), n => SmartAttributes.AtaCount(id, n), post,
                    Array.Exists(SmartAttributes.WarnIfNonZero, _ => _ == id));

        // Any nonzero NVMe critical warning raises High.
        if (d.CriticalWarning is { } criticalWarning and not 0)
        { problems.Add(L.T($"NVMe kritik uyarı: {string.Join(", ", SmartAttributes.DescribeCriticalWarning(criticalWarning))}")); Raise(Severity.High); }
        // Both numbers must exist and the threshold must be positive; for example spare 5 with
        // threshold 10 raises High, while threshold 0 skips the check.
        if (d.AvailableSpare is { } spare && d.SpareThreshold is { } threshold and > 0 && spare < threshold)
        { problems.Add(L.T($"yedek alan %{spare} (eşik %{threshold})")); Raise(Severity.High); }

        // All three counters pass true, so any nonzero count is a Medium problem.
        Counter("media_errors", L.T("ortam hatası"), n => L.T($"{n:N0} ortam hatası"), d.MediaErrors, true);
        Counter("read_errors_uncorrected", L.T("düzeltilemeyen okuma hatası"), n => L.T($"{n:N0} düzeltilemeyen okuma hatası"), d.ReadErrorsUncorrected, true);
        Counter("write_errors_uncorrected", L.T("düzeltilemeyen yazma hatası"), n => L.T($"{n:N0} düzeltilemeyen yazma hatası"), d.WriteErrorsUncorrected, true);

        // Kullanım: NVMe PercentageUsed varsa o, yoksa ATA aşınma yüzdesi.
        var wear = d.PercentageUsed ?? d.Wear;
        // A null wear fails the pattern; 90 or more adds a Low problem, which cannot lower a
        // higher severity.
        if (wear is >= WearLowPercent)
        { problems.Add(L.T($"ömür kullanımı %{wear}")); Raise(Severity.Low); }

        var bodyLine = severity == Severity.Info
            ? (values.Count > 0 ? L.T($"Kritik SMART değerlerinde sorun yok: {string.Join(" · ", values)}") : L.T("Kritik SMART değerlerinde sorun yok"))
            : string.Join(" · ", problems.Concat(increases.Select(i => L.T($"arttı: {i}"))));
        // Wear below the threshold is shown only when nothing was raised, so it is omitted from a
        // problem line.
        if (severity == Severity.Info && wear is { } used)
            bodyLine += " · " + L.T($"ömür kullanımı %{used}");

        return new SmartAssessment(
            severity, problems, increases, bodyLine,
            severity switch
            {
                Severity.High => ManualHigh,
                Severity.Medium => ManualMedium,
                Severity.Low => ManualLow,
                _ => null,
            });
    }
}
