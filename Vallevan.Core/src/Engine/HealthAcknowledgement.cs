using System.Linq;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;

namespace Vallevan.Core.Engine;

/// <summary>
/// Kullanıcının kendi başına düzeltemediği bir sorunu bilerek bıraktığını kaydeder; böyle bir sorun puana girmez.
/// Dışlama sınırsız olmasın diye her satır bir anahtara ve isteğe bağlı bir son tarihe bağlı; süresi bitince puana döner.
/// </summary>
/// <param name="Key">Hangi sorun — bkz. <see cref="KeyFor"/>.</param>
/// <param name="AcknowledgedAt">Ne zaman bırakıldı.</param>
/// <param name="ExpiresAt">Bu tarihe kadar puana girmez; <c>null</c> ise durum değişene kadar.</param>
public sealed record HealthAcknowledgement(
    string Key,
    DateTimeOffset AcknowledgedAt,
    DateTimeOffset? ExpiresAt = null)
{
    /// <summary>Yüksek önem sonsuza bırakılmasın — en uzun bu kadar.</summary>
    public const int HighMaxDays = 30;

    /// <summary>
    /// With no expiry the row stays active; otherwise it ends exactly at ExpiresAt, which is
    /// exclusive.
    /// </summary>
    public bool IsActive(DateTimeOffset now) => ExpiresAt is not { } until || now < until;

    /// <summary>Bastırmanın ne zamana kadar geçerli olduğunu anlatan metin.</summary>
    public string UntilText => ExpiresAt is { } until
        ? L.T($"{until.ToLocalTime():dd.MM.yyyy} tarihine kadar")
        : L.T("durum değişene kadar");

    /// <summary>Sorunun kararlı kimliği. Önem de dahil — sorun kötüleşince bastırma düşer ve yeniden sorar.</summary>
    public static string KeyFor(string moduleId, Finding finding) => $"{moduleId}:{finding.Id}:{finding.Severity}";

    /// <summary>Yalnızca elle yapılacak sorunlar bilerek bırakılabilir.</summary>
    public static bool CanAcknowledge(HealthBlocker blocker) => blocker.Kind == HealthFixKind.Manual;

    /// <summary>
    /// Yüksek önemdeki sorunlar en fazla <see cref="HighMaxDays"/> gün bastırılabilir. <see langword="null"/> ise
    /// belirsiz tut demek — sorun değişmezse süresiz kalır.
    /// </summary>
    public static int? DaysFor(Finding finding)
    {
        // A requested day count below one is raised to one, so 0 or -5 still gives a one-day
        // suppression rather than one that is already expired.
        var days = finding.AcknowledgeForDays is { } sorulan
            ? Math.Max(1, sorulan)
            : (int?)null;
        // High or worse severity is capped: no request gives 30 days, a request of 90 gives 30, a
        // request of 7 stays 7.
        return finding.Severity >= Severity.High
            ? Math.Min(days ?? HighMaxDays, HighMaxDays)
            : days;
    }

    /// <summary>Düğmenin etiketi: bulgunun kendi etiketi, yoksa duruma göre varsayılan metin.</summary>
    public static string ButtonLabel(Finding finding) =>
        string.IsNullOrWhiteSpace(finding.AcknowledgeLabel)
            ? finding.AcknowledgeAsNoUpdate
                ? L.T("Güncelleme yok")
                : L.T("Yapamıyorum, böyle kalsın")
            : finding.AcknowledgeLabel;

    /// <summary>Düğmenin altındaki not — sorunun ne zaman yeniden sorulacağını söyler.</summary>
    public static string Hint(Finding finding) =>
        DaysFor(finding) is { } days
            ? L.T($"Puana girmez; {days} gün sonra yeniden sorulur.")
            : L.T("Puana girmez; durum değişirse yeniden sayılır.");

    public static HealthAcknowledgement Create(HealthBlocker blocker, DateTimeOffset now)
    {
        // Only manual blockers may be acknowledged; other kinds throw rather than producing a row.
        if (!CanAcknowledge(blocker)) throw new InvalidOperationException(
            "Yalnızca elle yapılacak sorunlar bilerek bırakılabilir.");
        return new(KeyFor(blocker.Module.Id, blocker.Finding), now, DaysFor(blocker.Finding) is { } days ? now.AddDays(days) : null);
    }

    /// <summary>Yeni dışlamayı ekler; aynı anahtarda eskisinin yerini alır.</summary>
    public static List<HealthAcknowledgement> Add(
        IEnumerable<HealthAcknowledgement> list,
        HealthBlocker blocker,
        DateTimeOffset now)
    {
        var created = Create(blocker, now);
        var result = new List<HealthAcknowledgement>();
        // Expired rows are dropped first, and any row with the same key is replaced, so each key
        // appears at most once.
        result.AddRange(WithoutExpired(list, now).Where(a => a.Key != created.Key));
        result.Add(created);
        return result;
    }

    /// <summary>
    /// Removes every row with this key, whether or not it is still active.
    /// </summary>
    public static List<HealthAcknowledgement> Remove(IEnumerable<HealthAcknowledgement> list, string key) =>
        list.Where(a => a.Key != key).ToList();

    /// <summary>Süresi geçmiş satırlar artık bastırma değil, sadece ölü kayıt.</summary>
    public static List<HealthAcknowledgement> WithoutExpired(IEnumerable<HealthAcknowledgement> list, DateTimeOffset now) =>
        list.Where(a => a.IsActive(now)).ToList();

    /// <summary>
    /// Süresi dolmuş ve artık sorun olmayan dışlamaları listeden çıkarır.
    /// </summary>
    /// <remarks>
    /// Bir anahtar yalnızca modülü bu taramada başarıyla tarandıysa ve sorun artık bırakılabilir sorunlar arasında
    /// yoksa silinir; taranmamış ya da taranamamış modüllerin anahtarlarına dokunulmaz.
    /// </remarks>
    public static List<HealthAcknowledgement> Prune(
        IEnumerable<HealthAcknowledgement> list,
        IEnumerable<ICareModule> modules,
        IEnumerable<ScanResult> results,
        DateTimeOffset now)
    {
        var moduleList = modules.ToList();
        var resultList = results.ToList();
        var known = moduleList.Select(m => m.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Failed scans and results from unknown modules do not count as scanned, so their rows
        // survive pruning.
        var scanned = resultList.Where(r => !r.Failed && known.Contains(r.ModuleId))
            .Select(r => r.ModuleId).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Keys include severity, so a finding that got worse produces a new key and its old row is
        // dropped here.
        var current = HealthScoring.Blockers(moduleList, resultList)
            .Where(CanAcknowledge).Select(b => b.AcknowledgementKey).ToHashSet(StringComparer.Ordinal);
        // Keep a row only while it is active and either its module was not successfully scanned
        // this time or its key is still among acknowledgeable blockers.
        return list.Where(a => a.IsActive(now) && (!scanned.Contains(ModuleOf(a.Key)) || current.Contains(a.Key))).ToList();
    }

    private static string ModuleOf(string key)
    {
        // Module ids are assumed to contain no colon; the text before the first colon is taken as
        // the module id.
        var i = key.IndexOf(':');
        return i < 0 ? key : key[..i];
    }
}
