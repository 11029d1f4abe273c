using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Util;

namespace Vallevan.Core.Journal;

/// <summary>
/// The shared change vocabulary: which catalogue slot a module belongs to, how its
/// past-tense verb reads in both languages, and the standard reversibility reason. One
/// place to keep the vocabulary of the change log consistent across the history screen,
/// the CLI and any future surface.
/// </summary>
public static class ChangeCatalog
{
    /// <summary>
    /// Module ids whose changes are file deletions or moves; compared case-insensitively, so "Junk"
    /// and "junk" both count.
    /// </summary>
    private static readonly HashSet<string> FileCleanupModules = new(StringComparer.OrdinalIgnoreCase)
    {
        "junk", "privacy", "largefiles", "duplicates", "downloads", "emptyfolders", "disk", "shortcuts", "leftovers"
    };

    /// <summary>
    /// Case-insensitive like the file set; an id in either set keeps a module out of the
    /// system-level group.
    /// </summary>
    private static readonly HashSet<string> TransientModules = new(StringComparer.OrdinalIgnoreCase)
    {
        // Processes and trims are real, auditable actions that leave no lasting trace — they
        // stay in the ordinary log but are never presented as something to undo.
        "processes", "diskopt"
    };

    /// <summary>Maps a module id to its ordinary catalogue bucket.</summary>
    public static ChangeKind KindOf(string moduleId) => moduleId.ToLowerInvariant() switch
    {
        "junk" or "disk" or "privacy" or "largefiles" or "duplicates" or "downloads"
            or "shortcuts" or "leftovers" or "emptyfolders" => ChangeKind.Files,
        "registry" or "contextmenu" => ChangeKind.Registry,
        "updates" or "drivers" or "uninstall" or "preinstalled" or "packages" => ChangeKind.Package,
        "antitracking" or "security" or "backup" => ChangeKind.Setting,
        "services" => ChangeKind.Service,
        "startup" => ChangeKind.Startup,
        "dns" => ChangeKind.Network,
        _ => ChangeKind.Other,
    };

    /// <summary>True for a module that is neither a file cleanup nor a transient action —
    /// these belong to the "system changes" group.</summary>
    public static bool IsSystemLevel(ICareModule module, Finding finding)
        => !FileCleanupModules.Contains(module.Id) && !TransientModules.Contains(module.Id);

    /// <summary>
    /// Why a change of this module/kind can't be undone from inside Vallevan: a module-specific
    /// reason where one is known, otherwise one chosen by kind.
    /// </summary>
    public static string DefaultIrreversibleReason(string moduleId, ChangeKind kind) =>
        moduleId.ToLowerInvariant() switch
        {
            "junk" or "privacy" => L.T("Silinen önbellek ve iz dosyaları geri getirilemez (uygulamalar gerekirse yeniden oluşturur)."),
            "emptyfolders" => L.T("Silinen boş klasörler geri getirilmez."),
            "updates" => L.T("Kurulan güncellemeler Vallevan'tan geri alınamaz."),
            "packages" => L.T("Kaldırılan paketler gerekirse paket yöneticisiyle yeniden kurulur."),
            "uninstall" => L.T("Kaldırılan program gerekirse yeniden kurulmalı."),
            "preinstalled" => L.T("Microsoft Store'dan yeniden yükleyin (Önceden Yüklü Uygulamalar sayfasında bağlantısı var)."),
            "drivers" => L.T("Sürücü ve aygıt yazılımı değişiklikleri Vallevan'tan geri alınamaz."),
            "processes" => L.T("Sonlandırılan süreç geri getirilemez; gerekirse programı yeniden açın."),
            "repair" => L.T("Onarım işlemleri geri alınmaz."),
            "diskopt" => L.T("Birleştirme ve TRIM geri alınmaz; gerekmez de."),
            "contextmenu" => L.T("Sağ Tık Menüsü sayfasından yeniden etkinleştirebilirsiniz."),
            _ => kind switch
            {
                ChangeKind.Files => L.T("Silinen dosyalar geri getirilemez."),
                ChangeKind.Package => L.T("Paket işlemleri Vallevan'tan geri alınamaz."),
                _ => L.T("Vallevan bu değişikliği geri alamaz."),
            },
        };

    /// <summary>
    /// A short, plainspoken headline derived from the original finding when the caller gave
    /// no explicit title. Past tense throughout, naming the thing that was changed; the trash
    /// move, when there is one, takes the place of the finding's title.
    /// </summary>
    public static string DefaultTitle(ICareModule module, Finding finding, FindingAction? action,
        bool success, long bytes, IReadOnlyList<TrashedItem> trashed, bool recycleBin = false)
    {
        // A zero or negative byte count adds no size suffix, so a change that freed nothing reads
        // without " · 0 B".
        var size = bytes > 0 ? " · " + SizeFormatter.Format(bytes) : "";
        // When anything went to the trash, the move itself is the headline and the verb table is
        // never consulted.
        if (trashed.Count > 0)
        {
            // A single item is named by its file name; the trailing slash is trimmed first so a
            // folder path still yields its own name rather than an empty string.
            var moved = trashed.Count == 1
                ? recycleBin
                    ? L.T($"{Path.GetFileName(trashed[0].OriginalPath.TrimEnd('/', '\\'))} Geri Dönüşüm Kutusu'na taşındı")
                    : L.T($"{Path.GetFileName(trashed[0].OriginalPath.TrimEnd('/', '\\'))} çöp kutusuna taşındı")
                : recycleBin
                    ? L.T($"{trashed.Count} öğe Geri Dönüşüm Kutusu'na taşındı")
                    : L.T($"{trashed.Count} öğe çöp kutusuna taşındı");
            // On partial failure the size suffix is still appended, since it reports what was
            // actually moved.
            return (success ? moved : L.T($"{moved} (bazıları taşınamadı)")) + size;
        }

        // An explicit action label wins over the module's default fix verb.
        var verb = action?.Label ?? module.FixVerb;
        return success
            ? $"{finding.Title} — {PastTense(verb)}{size}"
            : $"{finding.Title} — {FailedTense(verb)}";
    }

    /// <summary>
    /// Match is the lower-cased lookup key; Failed is optional, and verbs without it fall back to
    /// the generic failure wording.
    /// </summary>
    private sealed record VerbForms(string Match, string Label, string Past, string? Failed = null);

    // The verbs the interface offers, in Turkish. Lookup is by the Turkish form first;
    // English verb strings fall back to a label match.
    private static readonly VerbForms[] Verbs =
    [
        new("temizle", "Temizle", L.N("temizlendi"), L.N("temizlenemedi")),
        new("onar", "Onar", L.N("onarıldı"), L.N("onarılamadı")),
        new("kapat", "Kapat", L.N("kapatıldı"), L.N("kapatılamadı")),
        new("aç", "Aç", L.N("açıldı"), L.N("açılamadı")),
        new("güncelle", "Güncelle", L.N("güncellendi"), L.N("güncellenemedi")),
        new("kaldır", "Kaldır", L.N("kaldırıldı"), L.N("kaldırılamadı")),
        new("seçilenleri kaldır", "Seçilenleri kaldır", L.N("kaldırıldı"), L.N("kaldırılamadı")),
        new("sil", "Sil", L.N("silindi"), L.N("silinemedi")),
        new("kalıcı sil", "Kalıcı sil", L.N("kalıcı olarak silindi"), L.N("silinemedi")),
        new("klasörleri sil", "Klasörleri sil", L.N("klasörler silindi"), L.N("silinemedi")),
        new("durdur", "Durdur", L.N("durduruldu"), L.N("durdurulamadı")),
        new("başlat", "Başlat", L.N("başlatıldı"), L.N("başlatılamadı")),
        new("etkinleştir", "Etkinleştir", L.N("etkinleştirildi")),
        new("devre dışı bırak", "Devre dışı bırak", L.N("devre dışı bırakıldı"), L.N("devre dışı bırakılamadı")),
        new("açılıştan kaldır", "Açılıştan kaldır", L.N("açılıştan kaldırıldı")),
        new("açılışta başlat", "Açılışta başlat", L.N("açılışta başlayacak")),
        new("elle başlat", "Elle başlat", L.N("elle başlatmaya alındı")),
        new("sonlandır", "Sonlandır", L.N("sonlandırıldı")),
        new("seçilenleri sonlandır", "Seçilenleri sonlandır", L.N("sonlandırıldı")),
        new("zorla sonlandır", "Zorla sonlandır", L.N("zorla sonlandırıldı")),
        new("iyileştir", "İyileştir", L.N("iyileştirildi")),
        new("kur / güncelle", "Kur / Güncelle", L.N("kuruldu / güncellendi")),
        new("uygula", "Uygula", L.N("uygulandı")),
        new("çöp kutusuna taşı", "Çöp kutusuna taşı", L.N("çöp kutusuna taşındı")),
        new("kopyaları çöpe taşı", "Kopyaları çöpe taşı", L.N("kopyalar çöpe taşındı")),
        new("geri dönüşüm kutusu'na taşı", "Geri Dönüşüm Kutusu'na taşı", L.N("Geri Dönüşüm Kutusu'na taşındı")),
        new("geri al", "Geri al", L.N("geri alındı")),
        new("yeniden başlat", "Yeniden başlat", L.N("yeniden başlatıldı")),
    ];

    /// <summary>
    /// With failed set, a form lacking a failure phrase is skipped, so the lookup can move on to a
    /// later match or return null instead of a form with no Failed text.
    /// </summary>
    private static VerbForms? FormsOf(string verb, bool failed)
    {
        // Trim and lower-case so "  Temizle " finds "temizle"; Match values must therefore stay
        // lower case.
        var key = verb.Trim().ToLowerInvariant();
        foreach (var form in Verbs)
            if (form.Match == key && (!failed || form.Failed is not null)) return form;
        // The label fallback only runs in English mode; a Turkish verb missing from the table gets
        // the generic wording.
        if (!L.IsEnglish) return null;
        // English verb strings: match the catalogue label, like the rest of the UI does.
        var candidate = verb.Trim();
        // Duplicate labels are harmless here because the first matching entry wins.
        foreach (var form in Verbs)
            if ((!failed || form.Failed is not null) && L.IsAction(candidate, form.Label)) return form;
        return null;
    }

    /// <summary>"temizlendi" / "cleaned"; an approximation for an unknown verb so the
    /// heading still reads rather than leaking either raw verb string.</summary>
    public static string PastTense(string verb) =>
        FormsOf(verb, false) is { } forms ? L.T(forms.Past) : L.T($"\"{verb}\" uygulandı");

    /// <summary>
    /// Uses Failed directly, so a form found by FormsOf(verb, true) always has a non-null failure
    /// phrase.
    /// </summary>
    private static string FailedTense(string verb) =>
        FormsOf(verb, true)?.Failed is { } failed ? L.T(failed) : L.T($"\"{verb}\" başarısız");
}
