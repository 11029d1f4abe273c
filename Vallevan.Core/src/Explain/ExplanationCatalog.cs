/*
 * Maps a finding to a plain-language what/why/action explanation, drawn from two parallel tables
 * of entries: one in Turkish and one in English, with matching key lists. On first use, a lazily
 * built index files every Turkish entry under the module id of each of its keys. Find and Pick
 * scan one module's list, keep only keys that match the finding, and rank the survivors by
 * selector kind and then by selector length. Explain turns the winner into an Explanation, or
 * falls back to Generic, which builds sentences from the module and the finding when nothing
 * matches. Language is swapped only at the edges: Localized replaces a Turkish entry with the
 * English entry that has the same key set, found through a second lazy map keyed by object
 * identity.
 */
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;

namespace Vallevan.Core.Explain;

/// <summary>
/// The explanation catalog: the plain-language answer to "what is this result". One entry covers
/// a whole group of finding ids (by exact id, a prefix pattern, or a "module:group" bucket).
/// <see cref="Explain"/> picks the best entry for a finding and falls back to a generic sentence
/// built from the module's own text.
/// </summary>
public static class ExplanationCatalog
{
    /// <summary>Every catalog entry in authoring order, in the original Turkish wording.</summary>
    public static IReadOnlyList<ExplanationEntry> Entries => AllEntries;

    /// <summary>The English entries, regardless of the running language.</summary>
    public static IReadOnlyList<ExplanationEntry> EnglishEntries => AllEntriesEnglish;

    /// <summary>A catalog entry in the running language.</summary>
    public static ExplanationEntry Localized(ExplanationEntry entry) =>
        L.IsEnglish && EnglishByEntry.Value.TryGetValue(entry, out var en) ? en : entry;

    /// <summary>All keys of every entry, in authoring order (may repeat across entries).</summary>
    public static IEnumerable<ExplainKey> Keys =>
        Index.Value.Values.SelectMany(l => l).Select(x => x.Key);

    // --- lookup ---
    /// <summary>
    /// Finds the best-matching entry for a finding, localized to the running language.
    /// Prefers the higher selector kind, then the longer (more specific) value.
    /// Returns null if nothing matches.
    /// </summary>
    public static (ExplainKey Key, ExplanationEntry Entry)? Find(string moduleId, Finding finding)
    {
        // Module ids are looked up without regard to case, because BuildIndex creates the
        // dictionary with StringComparer.OrdinalIgnoreCase, so "JUNK" and "junk" reach the same
        // list. Reading Index.Value here is what builds the index on the first lookup. A module
        // with no catalog entries at all goes straight to the null result, and Explain then falls
        // back to Generic for it.
        if (Index.Value.TryGetValue(moduleId, out var list))
        {
            // The list holds one tuple per key, not one per entry, so an entry with three keys is
            // tested three times, and the best-ranking of its keys is the one reported back. The
            // list is in authoring order, which decides ties inside Pick.
            var best = Pick(list, finding);
            // Only the winning entry is localized, and only after ranking, so ranking always runs
            // on the Turkish entries and their keys. The returned key is the same in both
            // languages. In Turkish mode, or when no English twin exists, Localized hands back the
            // very same entry object.
            if (best is { } found) return (found.Key, Localized(found.Entry));
        }
        // Null covers two cases: a module id with no list, and a known module whose keys all fail
        // Matches for this finding.
        return null;
    }

    /// <summary>The best-scoring candidate among already-filtered entries.</summary>
    public static (ExplainKey Key, ExplanationEntry Entry)? Pick(
        IEnumerable<(ExplainKey Key, ExplanationEntry Entry)> candidates, Finding finding)
    {
        (ExplainKey Key, ExplanationEntry Entry)? best = null;
        // This is a single pass with no sorting. The best pair so far is kept in a nullable tuple
        // and replaced only when a later matching candidate beats it. An empty sequence, or one
        // where nothing matches, leaves best null. The sequence is enumerated once, so a lazy
        // query passed in by a caller is evaluated exactly once here.
        foreach (var candidate in candidates)
        {
            // Matching is decided entirely by ExplainKey.Matches. Candidates that fail are never
            // ranked, so a high-ranking key that does not match cannot block a lower-ranking one
            // that does.
            if (!candidate.Key.Matches(finding)) continue;
            // Better returns true only for a strictly higher kind or a strictly longer value, so a
            // tie keeps the earlier candidate. Example: two matching keys of the same kind whose
            // values are both 5 characters long leave the first in place; if the second were 7
            // characters long, it would replace the first.
            if (best is null || Better(candidate.Key, best.Value.Key)) best = candidate;
        }
        // The pair is returned as found, without localization. Find applies Localized afterwards,
        // while direct callers of Pick get back whichever entry objects they passed in.
        return best;
    }

    /// <summary>
    /// The explanation for a concrete finding: the matching catalog entry, or a generic one built
    /// from the module's name/description plus the finding's own detail.
    /// </summary>
    public static Explanation Explain(ExplainModule module, Finding finding)
    {
        // When Find yields null, the positional pattern fails and the finding gets a Generic
        // explanation instead. Otherwise key and entry are taken from the tuple, and the entry is
        // already localized by Find.
        if (Find(module.Id, finding) is not var (key, entry))
            return Generic(module, finding);
        // The three text fields come straight from the entry, and the matched key's Raw text goes
        // in as the fourth argument. Generic passes null in that position, so this argument is
        // what separates catalog answers from fallback ones.
        return new Explanation(entry.What, entry.Why, entry.Action, key.Raw);
    }

    /// <summary>Every catalog entry for a module, with its keys, in running-language form.</summary>
    public static IReadOnlyList<(ExplainKey Key, ExplanationEntry Entry)> ForModule(string moduleId)
    {
        // Returns an empty collection rather than null, so callers can enumerate the result
        // without a check. As in Find, the module id is matched without regard to case.
        if (!Index.Value.TryGetValue(moduleId, out var list)) return [];
        // In Turkish mode the cached index list is returned as is, with no copy. Every caller
        // therefore receives the same List instance, seen through the read-only interface.
        if (!L.IsEnglish) return list;
        // English mode builds a new list on every call, pairing each original key with its entry's
        // English twin. Keys are never translated, so Raw and Kind are identical in both modes. An
        // entry with no English twin stays in Turkish inside this list.
        return list.Select(x => (x.Key, Localized(x.Entry))).ToList();
    }

    /// <summary>The module ids that have catalog entries, in no particular order.</summary>
    public static IReadOnlyCollection<string> Modules => Index.Value.Keys;

    // --- navigation ---

    /// <summary>
    /// The catalog entry registered under exactly this finding id or selector (case-insensitive).
    /// If there is none, the best entry matching a finding with this id is returned, unless that
    /// entry matched through a group selector. Returns the entry localized to the running language,
    /// like <see cref="Find"/>.
    /// </summary>
    public static (ExplainKey Key, ExplanationEntry Entry)? FindById(string moduleId, string findingIdOrSelector)
    {
        // First pass: compare the caller's text with the selector part of every key in the module,
        // in authoring order. ForModule has already localized the entries, so a hit needs no
        // further conversion. The first key whose selector text equals the argument wins, even if
        // a later entry carries the same selector.
        foreach (var (key, entry) in ForModule(moduleId))
        {
            // Cuts the module id and one separator character off the front of the raw key, which
            // requires Raw to begin with moduleId plus one character. Example: Raw
            // "privacy:*cache" under module "privacy" (7 characters) becomes "*cache". Raw
            // "antitracking:tracking:apport" becomes "tracking:apport", so any later colon is
            // kept.
            var id = key.Raw[(moduleId.Length + 1)..];
            // The comparison is literal and ignores case. Passing "*CACHE" for module "privacy"
            // finds the "privacy:*cache" entry by its selector text, and the asterisk is not
            // treated as a pattern.
            if (string.Equals(id, findingIdOrSelector, StringComparison.OrdinalIgnoreCase))
                return (key, entry);
        }
        // Otherwise match a stand-in finding that carries this id.
        var probe = new Finding { Id = findingIdOrSelector, ModuleId = moduleId, Group = "", Title = findingIdOrSelector };
        // Second pass: a Finding is built that carries the given text as both Id and Title, the
        // module id, and an empty Group. The normal ranking in Find then runs on it, so an id that
        // no key spells out exactly can still resolve to the selector that would explain it. If
        // nothing matches at all, the result is null.
        if (Find(moduleId, probe) is not var (resolved, resolvedEntry)) return null;
        // The check looks only at the winning key's Kind. If the best match came through a group
        // selector, the whole lookup returns null, and a lower-ranked match made by the id is not
        // tried as a second choice.
        if (resolved.Kind == ExplainSelectorKind.Group) return null;
        // The pair from Find is already localized, just like a hit in the first pass.
        return (resolved, resolvedEntry);
    }

    /// <summary>
    /// Explanation for a finding with no catalog entry: built from the module's own name and
    /// description, the finding's severity, its own detail, and its manual steps or fix verb.
    /// </summary>
    public static Explanation Generic(ExplainModule module, Finding finding)
    {
        // The first sentence names the module. EnsurePeriod trims the description and adds a final
        // period when the text lacks closing punctuation, so the description reads as its own
        // sentence. The whole interpolated string is built first and then passed to L.T as a
        // single value.
        var what = L.T($"Bu satır {module.Name} bölümünden geliyor. {EnsurePeriod(module.Description)}");

        // Severity selects one of four fixed sentences. Only High, Medium and Low have their own
        // arms; every other Severity value falls into the discard arm and gets the informational
        // sentence.
        var why = finding.Severity switch
        {
            Severity.High => L.T("Önemi yüksek: ilk fırsatta ilgilenmeniz önerilir."),
            Severity.Medium => L.T("Önemi orta: yakında ilgilenmeniz iyi olur, acil değildir."),
            Severity.Low => L.T("Önemi düşük: acil değil, uygun bir zamanda bakabilirsiniz."),
            _ => L.T("Bilgi amaçlıdır: sağlık puanını düşürmez, bir şey yapmanız gerekmez."),
        };
        // The finding's Detail is appended only when it contains non-whitespace text, and it is
        // trimmed and given closing punctuation first. Example: Severity.Low with Detail "  3
        // dosya " gives the Low sentence followed by the note ending "3 dosya.". The combined
        // string is passed through L.T again as a whole.
        if (!string.IsNullOrWhiteSpace(finding.Detail))
            why = L.T($"{why} Vallevan'ın notu: {EnsurePeriod(finding.Detail.Trim())}");

        // The action text is chosen in a fixed order. ManualSteps with non-whitespace text wins,
        // whatever CanFix says. Otherwise, a fixable finding whose module has a non-null FixVerb
        // gets a sentence quoting that verb. Every other case, CanFix with a null FixVerb as well
        // as CanFix false, gets the same informational sentence. Example: CanFix true, FixVerb
        // "Temizle" and empty ManualSteps give the button sentence with "Temizle" in quotes. An
        // empty-string FixVerb is still non-null and is quoted as empty.
        string action = !string.IsNullOrWhiteSpace(finding.ManualSteps)
            ? L.T($"Vallevan bunu kendisi değiştirmez; elle yapılacak adım: {EnsurePeriod(finding.ManualSteps.Trim())}")
            : finding.CanFix
                ? module.FixVerb is { } verb
                    ? L.T($"Satır seçiliyken \"{verb}\" düğmesiyle uygulanır. Kapatma ya da silme içeren işler için varsayılan olarak önce onay istenir.")
                    : L.T("Bu satır bilgi içindir; Vallevan burada kendiliğinden bir şey değiştirmez. Satırdaki düğmeler varsa işi tek tek, sorarak yapar.")
                : L.T("Bu satır bilgi içindir; Vallevan burada kendiliğinden bir şey değiştirmez. Satırdaki düğmeler varsa işi tek tek, sorarak yapar.");

        // The last argument is null because no catalog key was involved; Explain passes key.Raw in
        // that position.
        return new Explanation(what, why, action, null);
    }

    // ---------------------------------------------------------------- internals

    private static bool Better(ExplainKey candidate, ExplainKey current)
    {
        // Selector kind comes first: a key of a higher ExplainSelectorKind beats one of a lower
        // kind, whatever the length of either value. The comparison uses the enum's underlying
        // numeric order, so reordering the enum's members changes which kind outranks which.
        if (candidate.Kind != current.Kind) return candidate.Kind > current.Kind;
        // Within one kind, the strictly longer Value wins, with length standing for specificity.
        // Equal lengths return false, so Pick keeps the candidate it met first. Example: two
        // values of the same kind with lengths 6 and 9: the 9-character one wins, whichever came
        // first.
        return candidate.Value.Length > current.Value.Length;
    }

    /// <summary>
    /// Used by Generic to turn the module description, the finding's detail and its manual steps
    /// into full sentences before they are joined.
    /// </summary>
    private static string EnsurePeriod(string text)
    {
        // Generic does not trim the description before the call, so this trim is what stops
        // trailing spaces from hiding the final punctuation mark.
        text = text.Trim();
        // An empty string stays empty instead of becoming ".". Text ending in '.', '!', '?', ')'
        // or '…' is returned unchanged; anything else gets a period. Examples: "Disk dolu" becomes
        // "Disk dolu.", while "Tamam!" and "(bkz. Ayarlar)" stay as they are. Three separate dots
        // also pass unchanged, because the last character is '.'.
        return text.Length == 0 || text[^1] is '.' or '!' or '?' or ')' or '…' ? text : text + ".";
    }

    /// <summary>
    /// Lazy stops BuildIndex from running during static initialization. Static field initializers
    /// run in textual order, and AllEntries is declared further down, so an eager build at this
    /// point would still see it as null. In the default Lazy mode the factory runs once, on the
    /// first read of Value, and concurrent first callers share that one result.
    /// </summary>
    private static readonly Lazy<Dictionary<string, List<(ExplainKey Key, ExplanationEntry Entry)>>> Index =
        new(BuildIndex);

    /// <summary>
    /// Groups key/entry pairs by module id. An entry appears once for each key it owns, and it can
    /// land in several modules when its keys name different ones.
    /// </summary>
    private static Dictionary<string, List<(ExplainKey Key, ExplanationEntry Entry)>> BuildIndex()
    {
        // Keyed without regard to case, so lookups in Find, ForModule and FindById do not depend
        // on the caller's casing. Selector text inside a key is not normalized here; how it
        // compares is left to ExplainKey.
        var map = new Dictionary<string, List<(ExplainKey, ExplanationEntry)>>(StringComparer.OrdinalIgnoreCase);
        // Only the Turkish array is indexed; English text is reached through Localized. Ranking
        // and matching therefore never depend on the running language, and a key present only in
        // the English array would never be found.
        foreach (var entry in AllEntries)
            foreach (var key in entry.Keys)
            {
                // ExplainKey.Parse turns each raw string into the key whose ModuleId, Kind, Value
                // and Matches the lookups use. What happens with malformed text is decided by
                // Parse.
                var k = ExplainKey.Parse(key);
                // Creates the module's list the first time the module appears and stores it in the
                // map in the same statement. Example: the entry with keys "diskopt:fstrim-timer",
                // "diskopt:fstrim-now" and "health:trim" adds two pairs to the diskopt list and
                // one to the health list, all sharing the same entry instance.
                if (!map.TryGetValue(k.ModuleId, out var list)) map[k.ModuleId] = list = [];
                // Appending keeps authoring order within each module list. Pick relies on that
                // order for ties, and the first pass of FindById relies on it for its first hit.
                list.Add((k, entry));
            }
        // Nothing in this class changes the dictionary or its lists after this point, so
        // Index.Value serves the same lists to every caller for the life of the process.
        return map;
    }

    // Reference identity on purpose: two entries can have identical keys and wording, so an
    // equality comparer would fold distinct entries together.
    private static readonly Lazy<Dictionary<ExplanationEntry, ExplanationEntry>> EnglishByEntry =
        new(BuildEnglishMap);

    // Pairs each Turkish entry with the English entry that has the same set of keys.
    private static Dictionary<ExplanationEntry, ExplanationEntry> BuildEnglishMap()
    {
        // The signature ignores key order and letter case: keys are lower-cased with the invariant
        // culture, sorted ordinally and joined by newlines. Example: ["junk:thumbcache",
        // "junk:*thumbnails"] gives "junk:*thumbnails\njunk:thumbcache", because '*' sorts before
        // 't' in ordinal order. Any other difference, even a single character, gives a different
        // signature and leaves the entry unpaired.
        string Signature(ExplanationEntry e) =>
            string.Join("\n", e.Keys.Select(k => k.ToLowerInvariant()).Order(StringComparer.Ordinal));

        // Uses ordinal comparison on signatures that are already lower-cased, so a pairing needs
        // an exact match.
        var byKeys = new Dictionary<string, ExplanationEntry>(StringComparer.Ordinal);
        // TryAdd keeps the first English entry for each signature; a later English entry with the
        // same key set is ignored.
        foreach (var entry in AllEntriesEnglish) byKeys.TryAdd(Signature(entry), entry);

        // Lookups must use the exact instances held in AllEntries, which is what the index hands
        // out. An ExplanationEntry built elsewhere with equal contents is not found, and Localized
        // returns it unchanged.
        var map = new Dictionary<ExplanationEntry, ExplanationEntry>(ReferenceEqualityComparer.Instance);
        // A Turkish entry whose signature has no English counterpart gets no mapping, so in
        // English mode it is shown in Turkish rather than dropped. Several Turkish entries with
        // the same key set would all map to the same English entry.
        foreach (var entry in AllEntries)
            if (byKeys.TryGetValue(Signature(entry), out var en)) map[entry] = en;
        // Built lazily for the same reason as Index: it reads both static arrays, and their
        // initializers run after the Lazy fields are created.
        return map;
    }

    // Keys are derived from the original Turkish data; the English build keeps them
    // identical so findings still match, and translates only the text fields.
    private static ExplanationEntry E(string key, string what, string why, string action) =>
        new([key], what, why, action);

    /// <summary>
    /// Array overload for entries that explain several keys at once. The single-string overload
    /// above wraps its key in a one-element array, so both overloads produce entries of the same
    /// shape.
    /// </summary>
    private static ExplanationEntry E(string[] keys, string what, string why, string action) =>
        new(keys, what, why, action);

    /// <summary>
    /// Order in this array matters: BuildIndex appends pairs in this order, Pick keeps the earlier
    /// of two equally ranked matches, and FindById returns the first exact selector hit. Keys
    /// within one module can overlap. For example, "antitracking:tracking:*" and
    /// "antitracking:tracking:apport" may both match one finding, and "repair:*" sits beside
    /// "repair:dns". In those cases Better chooses by kind and then by value length, not by
    /// position, and only the winner's text is shown.
    /// </summary>
    private static readonly ExplanationEntry[] AllEntries =
    [
        E(["junk:*thumbnails", "junk:thumbcache"],
            "Dosya yöneticisinin resim ve videolar için ürettiği küçük önizlemeler. Bir klasörü her açtığınızda yeniden hesaplanmasın diye saklanır.",
            "Zamanla, çoktan sildiğiniz dosyaların önizlemeleriyle birlikte yüzlerce MB'a büyüyebilir. Silmek zararsızdır; tek etkisi, bir klasörü ilk açtığınızda önizlemelerin bir an geç gelmesidir.",
            "Vallevan önbelleği boşaltır; önizlemeler gerektikçe kendiliğinden yeniden oluşur."),
        E("junk:@Uygulama önbellekleri",
            "Programların daha hızlı açılmak için diske sakladığı geçici dosyalar: indirilmiş görseller, derlenmiş betikler, çizim önbellekleri. Electron, Flatpak ve Snap uygulamalarınınkiler de bu gruptadır.",
            "Önbellekler kendiliğinden küçülmez; artık kullanmadığınız programlarınki de yer kaplamaya devam eder. Silinmeleri güvenlidir: program ilk açılışta biraz yavaş başlar, sonra önbelleğini yeniden kurar.",
            "Vallevan yalnızca önbellek klasörünün içini boşaltır; programa ve ayarlarına dokunmaz. Yeniden üretimi uzun sürenler (ör. gölgelendirici ya da model önbellekleri) işaretsiz gelir. En iyi sonuç için önce ilgili programı kapatın."),
        E("junk:@Geliştirici önbellekleri",
            "Yazılım geliştirme araçlarının (npm, pip, NuGet, Gradle, Cargo, Maven…) indirdiği paketler, derleme önbellekleri ve günlükleri.",
            "Birkaç GB'a ulaşabilirler ama geliştirme yapıyorsanız işe yararlar: silinirse bir sonraki derlemede paketler yeniden indirilir ve bu arada çevrimdışı derleme çalışmaz. Geliştirme yapmıyorsanız güvenle silinebilirler.",
            "Yeniden indirmesi pahalı olanlar işaretsiz gelir. Bu grubu hiç görmek istemiyorsanız Ayarlar'daki \"Geliştirici önbelleklerini dahil et\" seçeneğini kapatın."),
        E(["junk:@Çöp kutusu", "junk:recycle-bin"],
            "Sildiğiniz ama henüz kalıcı olarak atılmamış dosyalar. Çöp kutusu (Windows'ta Geri Dönüşüm Kutusu) bir güvenlik ağıdır: yanlışlıkla silinen bir şeyi oradan geri getirebilirsiniz.",
            "Boşaltılana kadar diskte aynı yeri kaplamaya devam eder. Boşaltmak ise geri alınamaz.",
            "Vallevan çöp kutusunu boşaltır; bu işlem Değişiklikler sayfasından geri alınamaz. İçinde lazım olabilecek bir şey varsa önce onu geri yükleyin ya da satırın işaretini kaldırın."),
        E(["junk:temp", "junk:user-temp", "junk:windows-temp"],
            "Programların çalışırken bıraktığı geçici dosyalar (Linux'ta /tmp ve /var/tmp, Windows'ta %TEMP% ve Windows\\Temp). Çoğu, işi biten bir programın silmeyi unuttuğu artıklardır.",
            "Yalnızca Ayarlar'daki \"Geçici dosya yaşı\"ndan eski dosyalar listelenir, bu yüzden çalışan bir programın işine yarayan bir dosyaya denk gelme olasılığı düşüktür. Silmek güvenlidir ve yer açar.",
            "Vallevan yalnızca bu yaştan eski dosyaları siler; Linux'ta yalnızca size ait olanları. Yarım kalmış bir kurulum varsa önce onu bitirmeniz iyi olur."),
        E("junk:apt-cache",
            "APT'nin kurulum ve güncelleme sırasında indirdiği .deb paket dosyaları (/var/cache/apt/archives).",
            "Paketler kurulduktan sonra bu kopyalara gerek kalmaz; yalnızca aynı sürümü internetsiz yeniden kurmak için işe yararlar. Silmek güvenlidir.",
            "Vallevan \"apt-get clean\" çalıştırır; bunun için yönetici parolası bir kez sorulur. Gerekirse paketler yeniden indirilir."),
        E("junk:journal",
            "systemd'nin sistem günlüğü (journal): servislerin, çekirdeğin ve uygulamaların tuttuğu kayıtlar.",
            "Sorun giderirken işe yarar ama eski kayıtlar zamanla GB'larca yer tutabilir. Ayarlardaki gün sayısından (varsayılan 14) eski kayıtları silmek son günlerin kayıtlarına dokunmaz.",
            "Vallevan \"journalctl --vacuum-time\" ile yalnızca eski kayıtları siler; yönetici parolası sorulur. Günlüğün yeniden büyümemesi için kalıcı sınır önerisine de bakabilirsiniz."),
        E("junk:journald-limit",
            "Sistem günlüğüne kalıcı bir boyut sınırı koyan küçük bir ayar dosyası (/etc/systemd/journald.conf.d/90-vallevan.conf, SystemMaxUse=500M).",
            "Sınır yoksa günlük temizlense bile yeniden büyür. 500 MB çoğu kişi için haftalarca kayıt demektir; sorun gidermeye yeter.",
            "Uygulanırsa dosya yazılır ve journald yeniden başlatılır; yönetici parolası sorulur. Satır işaretsiz gelir ve Değişiklikler sayfasından geri alınabilir."),
        E("junk:snap:*",
            "Snap'in uygulamalar için sakladığı eski sürümler. Snap, bir güncelleme sorun çıkarırsa önceki sürüme dönebilmek için bunları tutar.",
            "Her eski sürüm uygulamanın tamamı kadar yer kaplayabilir. Silmek yalnızca o uygulamada önceki sürüme dönme olanağını kaldırır; kullandığınız sürüm etkilenmez.",
            "Vallevan yalnızca devre dışı (kullanılmayan) sürümleri \"snap remove --revision\" ile kaldırır; yönetici parolası sorulur."),
        E(["junk:crash-own", "junk:crash-sys", "junk:*/systemd/coredump", "junk:crash-user", "junk:crash-system", "junk:wer-user", "junk:wer-system"],
            "Bir program çöktüğünde bırakılan raporlar ve bellek dökümleri (Linux'ta apport raporları ve coredump'lar, Windows'ta çökme dökümleri ve Windows Hata Bildirimi).",
            "Geliştiricilerin hatayı bulmasına yarar; sorunu bildirmeyecekseniz sizin için bir işlevleri yoktur. Bellek dökümleri tek başına yüzlerce MB olabilir.",
            "Vallevan bunları siler; sistem klasörlerindekiler için yönetici izni istenir. Windows'ta son 7 günün sistem dökümleri, yakın zamanda yaşanan bir mavi ekranın nedenini bulabilmek için tutulur."),
        E(["junk:rotated-logs", "junk:update-logs", "junk:cbs-logs"],
            "Eski günlük dosyaları: Linux'ta logrotate'in sıkıştırıp kenara aldığı /var/log arşivleri, Windows'ta Windows Update, DISM ve CBS günlükleri.",
            "Yalnızca geçmişteki bir sorunu incelerken gerekirler. Silmek güvenlidir; güncel günlük dosyalarına dokunulmaz.",
            "Vallevan bu dosyaları siler; yönetici izni gerekir."),
        E(["junk:xsession", "junk:*.xsession-errors.old"],
            "Masaüstü oturumunun hata günlüğü (~/.xsession-errors) ve eski kopyası. Bazı uygulamalar buraya durmadan yazar.",
            "Dosya bazen yüzlerce MB'a ulaşır. Oturum açıkken kullanımda olduğu için silinmez, yalnızca içi boşaltılır; eski kopyası (.old) silinir.",
            "Vallevan dosyanın içini sıfırlar; oturumunuz etkilenmez. Hızla yeniden büyüyorsa bir uygulama sürekli hata veriyor olabilir."),
        E(["junk:wu-download", "junk:do-cache"],
            "Windows Update'in indirdiği güncelleme dosyaları ve Teslim İyileştirme'nin (güncellemeleri yerel ağdaki bilgisayarlarla paylaşma) önbelleği.",
            "Güncellemeler kurulduktan sonra bu dosyalar genellikle gereksizdir. Bir güncelleme şu an indiriliyor ya da kuruluyorsa beklemek en iyisidir.",
            "Vallevan klasörlerin içini siler; yönetici izni gerekir. Teslim İyileştirme önbelleği işaretsiz gelir; Windows onu kendisi de yönetir."),
        E("junk:windows-old",
            "Windows'u büyük bir sürüme yükselttiğinizde eski kurulumun saklandığı Windows.old klasörü.",
            "Birkaç GB olabilir ve yalnızca önceki Windows sürümüne dönmek için gerekir; Windows onu bir süre sonra kendisi de siler. Yeni sürümden memnunsanız silinebilir.",
            "Vallevan bu klasörü kendisi silmez, yalnızca boyutunu gösterir. Satırdaki düğme Windows'un Disk Temizleme aracını açar; orada \"Önceki Windows yüklemeleri\"ni seçin."),
        E(["junk:shader-cache", "junk:steam-shadercache:*"],
            "Ekran kartı sürücüsünün ve oyunların derlenmiş gölgelendiricileri (DirectX, NVIDIA, AMD ve Steam önbellekleri).",
            "Silinirse oyunlar ve bazı uygulamalar gölgelendiriciler yeniden derlenene kadar ilk açılışta takılabilir. Bu yüzden işaretsiz gelir; yer darlığı yoksa dokunmayın.",
            "Vallevan bunları yalnızca siz işaretlerseniz siler. Bir oyunda görüntü bozulması varsa önbelleği silmek bazen işe yarar."),
        E("junk:iconcache",
            "Gezgin'in simgeleri hızlı gösterebilmek için sakladığı simge önbelleği.",
            "Bozulduğunda simgeler yanlış ya da boş görünebilir. Silmek güvenlidir; Windows önbelleği yeniden oluşturur.",
            "Vallevan dosyaları siler; silinemeyen (kullanımdaki) dosyalar yerinde kalır. Simgeler bir sonraki oturumda ya da Gezgin yeniden başlayınca tazelenir."),
        E("junk:inetcache",
            "Internet Explorer'dan kalma, bugün Office ve bazı Windows bileşenlerinin kullandığı web önbelleği (INetCache).",
            "Sayfaları ve görselleri tekrar indirmemek için tutulur; silmek güvenlidir, yalnızca ilk açılışlar biraz yavaşlar.",
            "Vallevan klasörün içini siler; silinemeyen (kullanımdaki) dosyalar yerinde kalır."),
        E("junk:installer-patchcache",
            "Windows Installer'ın ($PatchCache$) kurulu programların yamalarını yeniden uygulayabilmek için sakladığı kopyalar.",
            "Silinirse bazı programlar onarım ya da kaldırma sırasında kurulum medyasını isteyebilir. Bu yüzden işaretsiz gelir.",
            "Yer sıkıntınız yoksa bırakın. Silmek isterseniz işaretleyin; yönetici izni gerekir."),
        E("junk:disk-cleanup",
            "Windows'un kendi Disk Temizleme aracına (cleanmgr) kısayol; özellikle eski Windows Update dosyalarını temizler.",
            "Bu dosyaları güvenle kaldırabilen Windows'un kendisidir; Vallevan onların içine dokunmaz.",
            "Satırdaki düğme Disk Temizleme'yi açar; \"Sistem dosyalarını temizle\"yi seçip istediklerinizi işaretleyin."),
        E("packages:autoremove",
            "Bir zamanlar başka bir paket için kurulmuş, artık hiçbir paketin gerek duymadığı bağımlılıklar.",
            "Yer kaplarlar ve güncellemelerde boşuna indirilirler. apt yalnızca kendiliğinden kurulmuş ve kimsenin istemediği paketleri seçtiği için kaldırmak genellikle güvenlidir.",
            "Vallevan \"apt-get autoremove\" çalıştırır; yönetici parolası sorulur. Ayrıntı listesinde doğrudan kullandığınız bir program görürseniz satırı uygulamayın."),
        E("packages:residual-config",
            "Kaldırılmış paketlerin sistemde kalan ayar dosyaları (dpkg'de \"rc\" durumundakiler).",
            "Çok az yer tutarlar; tek işlevleri, paket yeniden kurulursa eski ayarları geri getirmektir. Temizlemek sistemi hızlandırmaz, yalnızca listeyi sadeleştirir.",
            "Vallevan bunları \"apt-get purge\" ile siler; yönetici parolası sorulur. Ev klasörünüzdeki kişisel ayarlarınız etkilenmez."),
        E("packages:kernel:*",
            "Güncellemelerle birikmiş eski bir Linux çekirdeği. Şu an çalışan ve en yeni çekirdek bu listede yer almaz.",
            "Her çekirdek birkaç yüz MB tutar ve /boot bölümünü doldurabilir. Öte yandan eski bir çekirdek, yeni sürüm sorun çıkarırsa açılış menüsünden dönmek için bir yedektir.",
            "Satırlar işaretsiz gelir; en az bir eski çekirdeği tutmak iyi bir alışkanlıktır. Kaldırmak isterseniz işaretleyin; yönetici parolası sorulur."),
        E("packages:flatpak-unused",
            "Hiçbir kurulu Flatpak uygulamasının kullanmadığı çalışma zamanları ve uzantılar.",
            "Uygulamalar güncellendikçe ya da kaldırıldıkça geride kalırlar ve GB'larca yer tutabilirler. Kaldırmak kurulu uygulamaları etkilemez.",
            "Vallevan \"flatpak uninstall --unused\" çalıştırır. Satır işaretsiz gelir; ileride bir uygulama gerek duyarsa yeniden indirilirler."),
        E("packages:docker:*",
            "Docker'ın kullanılmayan imajları, durmuş kapsayıcıları, yapı önbelleği ve sahipsiz birimleri (volume).",
            "Geliştirme yaparken hızla birikirler. Yapı önbelleğini silmek güvenlidir; durmuş kapsayıcılar ve özellikle birimler ise içlerindeki verileri de götürür.",
            "Veri kaybettirebilenler işaretsiz gelir. Birimleri silmeden önce içlerinde veritabanı gibi lazım olacak bir şey olmadığından emin olun."),
        E(["privacy:*cache", "privacy:*cache2"],
            "Tarayıcının (ya da e-posta, mesajlaşma uygulamasının) ziyaret ettiğiniz sayfalardan sakladığı görseller, betikler ve dosyalar.",
            "Siteler daha hızlı açılsın diye tutulur; kişisel veri içermese de nerelerde gezindiğinizin izini taşır. Silmek güvenlidir: siteler bir kez biraz yavaş açılır, veri kaybı olmaz.",
            "Vallevan önbelleği siler; tarayıcı açıkken dokunmaz ve satır bunu söyler. Önce tarayıcıyı kapatmanız yeterlidir."),
        E("privacy:*history",
            "Tarayıcının ziyaret geçmişi ve adres çubuğunun buna dayanan önerileri.",
            "Bilgisayarı başkasıyla paylaşıyorsanız nerelerde gezindiğinizi gösterir. Silmek girişlerinizi ve açık sekmelerinizi etkilemez ama adres çubuğu önerileri sıfırlanır. Firefox'ta geçmiş yer imleriyle aynı dosyadadır (places.sqlite): silmek yer imlerini de siler.",
            "Satır işaretsiz gelir; Vallevan yalnızca tarayıcı kapalıyken siler. Firefox'ta silmeden önce yer imlerinizi dışa aktarın ya da eşitlemenin açık olduğundan emin olun."),
        E(["privacy:*cookies", "privacy:*cookies.sqlite", "privacy:cookies:*"],
            "Çerezler, sitelerin tarayıcınıza bıraktığı küçük kayıtlar: oturum açık bilgisi, dil ve sepet tercihleri, ama izleme kimlikleri de.",
            "Silmek sitelerin sizi izlemesini zorlaştırır; bedeli, girdiğiniz bütün sitelerden çıkış yapılmasıdır. Bu yüzden işaretsiz gelir.",
            "Ayarlar › Çerez istisnaları'na eklediğiniz sitelerin çerezleri korunur (\"istisnalar hariç\" satırı), gerisi silinir. Tarayıcı açıkken çerezlere dokunulmaz."),
        E("privacy:*:logins",
            "Tarayıcının kayıtlı oturum açma verileri: sakladığınız kullanıcı adları ve parolalar (Login Data).",
            "Silinirse bu parolalar tarayıcıdan gider; eşitleme ya da başka bir yedek yoksa geri gelmez. Paylaşılan ya da satılacak bir bilgisayarda silmek anlamlıdır.",
            "Satır işaretsiz gelir ve Vallevan yalnızca siz seçerseniz, tarayıcı kapalıyken siler. Önce parolalarınızın bir parola yöneticisinde ya da hesabınızda eşitlendiğinden emin olun."),
        E(["privacy:*:forms", "privacy:*formhistory.sqlite"],
            "Firefox'un formlara yazdığınız değerlerden (ad, adres, arama sözcükleri) sakladığı otomatik doldurma önerileri.",
            "Başkası aynı bilgisayarı kullanıyorsa yazdıklarınızı görebilir. Silmek yalnızca önerileri sıfırlar; kayıtlı parolalara dokunmaz.",
            "Satır işaretsiz gelir; Vallevan yalnızca Firefox kapalıyken siler."),
        E("privacy:*sessionstore-backups",
            "Firefox'un kapattığınız sekmeleri ve önceki oturumu geri getirebilmek için tuttuğu yedekler.",
            "Hangi sayfaların açık olduğunu gösterir. Silerseniz Firefox bir çökmeden sonra önceki oturumu geri yükleyemeyebilir.",
            "Satır işaretsiz gelir; Vallevan yalnızca Firefox kapalıyken siler."),
        E("privacy:recent",
            "Son açtığınız dosyaların listesi (Linux'ta masaüstünün \"Son Kullanılanlar\"ı, Windows'ta Son öğeler).",
            "Dosyalara hızlı dönmenizi sağlar ama başkası neler açtığınızı görebilir. Temizlemek dosyaların kendisine dokunmaz, yalnızca listeyi boşaltır.",
            "Vallevan listeyi sıfırlar. GNOME'da listenin hiç tutulmamasını isterseniz Onarım › \"Son kullanılan dosyaları izlemeyi kapat\"ı kullanabilirsiniz."),
        E(["privacy:*_history", "privacy:*.lesshst", "privacy:*.wget-hsts", "privacy:*.viminfo", "privacy:*.shada"],
            "Terminalde ve düzenleyicilerde yazdığınız komutların geçmişi (bash, zsh, python, vim, mysql, psql…).",
            "Yukarı okla eski komutlara dönmenizi sağlar. Komutların içinde parola ya da gizli anahtar yazdıysanız burada düz metin olarak durur.",
            "Satır işaretsiz gelir. Açık bir terminal kapanırken geçmişi yeniden yazabilir; en iyisi terminalleri kapattıktan sonra temizlemektir."),
        E("privacy:*zeitgeist",
            "Zeitgeist, masaüstünün hangi dosyayı ve uygulamayı ne zaman kullandığınızı kaydeden etkinlik günlüğüdür.",
            "Bazı arama ve \"son etkinlik\" özellikleri bunu kullanır; gizlilik açısından ayrıntılı bir iz tutar.",
            "Satır işaretsiz gelir; silerseniz günlük yeniden, boş olarak başlar."),
        E("privacy:@Windows izleri",
            "Windows'un son kullandıklarınızı hatırladığı listeler: atlama listeleri, Çalıştır (Win+R) ve Gezgin adres/arama geçmişi, etkinlik geçmişi, bildirim geçmişi.",
            "Hızlı erişim sağlarlar ama başkası neler açtığınızı ve aradığınızı görebilir. Temizlemek dosyalarınıza dokunmaz.",
            "Vallevan seçtiğiniz listeleri siler; bazıları işaretsiz gelir. Listeler kullanmaya devam ettikçe yeniden dolar."),
        E("privacy:@Microsoft Office",
            "Microsoft Office uygulamalarının (Word, Excel, PowerPoint…) son açılan belgeler ve konumlar listesi.",
            "Belgelere hızlı dönmenizi sağlar; başkası hangi dosyalarla çalıştığınızı görebilir. Silmek belgelere dokunmaz.",
            "Satır işaretsiz gelir; Vallevan yalnızca listeyi temizler."),
        E(["startup:autostart:*", "startup:reg:*", "startup:file:*"],
            "Oturum açtığınızda kendiliğinden başlayan bir program.",
            "Her biri açılışı biraz uzatır ve arka planda bellek kullanır. Hepsi gereksiz değildir: bulut eşitleme, parola yöneticisi ya da sürücü yardımcıları işinize yarıyor olabilir.",
            "Vallevan bunları kendiliğinden kapatmaz. Satırdaki düğmeyle açılışta başlamasını durdurabilirsiniz; Değişiklikler sayfasından geri alınır. Tanımadığınız bir girdiyi kapatmadan önce adını aratmak iyi bir fikirdir."),
        E("startup:user-unit:*",
            "Oturumunuzla birlikte başlayan bir kullanıcı servisi (systemd --user).",
            "Çoğu masaüstünün parçasıdır (ses, dizinleme, eşitleme); bazıları sizin kurduğunuz programlardan gelir.",
            "Masaüstünü ayakta tutan servislerde düğme sunulmaz. Diğerlerini satırdaki düğmeyle durdurup açılıştan kaldırabilirsiniz; Değişiklikler'den geri alınır."),
        E("startup:task:*",
            "Oturum açılışında çalışan zamanlanmış bir görev. Bazı programlar kendilerini Başlangıç listesi yerine Görev Zamanlayıcı'dan başlatır.",
            "Güncelleyiciler ve yardımcı araçlar çoğunlukla buradadır ve açılışı yavaşlatabilir. Microsoft'un kendi görevleri listelenmez.",
            "Vallevan bu satırlarda yalnızca bilgi verir. Kapatmak isterseniz programın kendi ayarlarındaki \"açılışta başlat\" seçeneğini ya da Görev Zamanlayıcı'yı kullanın."),
        E("processes:pid:*",
            "Şu an çalışan bir program ya da arka plan süreci; bellek ve işlemci kullanımıyla birlikte.",
            "Çok bellek ya da işlemci kullanan bir süreç bilgisayarı yavaşlatabilir, ama yüksek kullanım tek başına sorun değildir (tarayıcı, derleme, oyun). Masaüstünü ayakta tutan sistem süreçleri korunur.",
            "Vallevan süreçleri kendiliğinden kapatmaz. Donmuş bir programı satırdaki düğmeyle sonlandırabilirsiniz; kaydedilmemiş işler kaybolur."),
        E(["processes:drop-caches", "processes:empty-working-sets"],
            "\"Bellek temizleme\": Linux'ta çekirdeğin dosya önbelleğini (drop_caches), Windows'ta programların çalışma kümelerini (EmptyWorkingSet) boşaltır.",
            "Boş bellek boşa harcanmış bellektir; işletim sistemi onu hızlanmak için kullanır. Boşaltmak bilgisayarı hızlandırmaz, çoğu zaman kısa süreliğine yavaşlatır; yalnızca ölçüm ya da sorun giderme için anlamlıdır.",
            "Satır işaretsiz gelir ve Vallevan bunu önermez; yine de isterseniz işaretleyip uygulayabilirsiniz."),
        E("processes:swap",
            "Takas alanı (swap): bellek dolduğunda az kullanılan verilerin geçici olarak diske alındığı yer.",
            "Biraz takas kullanımı normaldir. Sürekli yüksekse ve bilgisayar takılıyorsa bellek yetmiyor olabilir.",
            "Vallevan burada bir şey değiştirmez. Yavaşlık varsa kullanmadığınız programları ve sekmeleri kapatın; sık yaşanıyorsa daha fazla bellek düşünülebilir."),
        E(["services:unit:*", "services:svc:*"],
            "İşletim sisteminin arka planda çalışan bir servisi (Linux'ta systemd, Windows'ta Hizmetler).",
            "Servislerin çoğu sistemin çalışması için gereklidir; bazıları yalnızca belirli bir donanım ya da özellik içindir. Gereksiz bir servisi kapatmanın kazancı küçük, yanlış olanı kapatmanın bedeli büyük olabilir.",
            "Vallevan hiçbir servisi kendiliğinden kapatmaz; korunan servislerde düğme sunulmaz. Emin olduğunuz bir servisi durdurabilir ya da açılıştan kaldırabilirsiniz; Değişiklikler'den geri alınır."),
        E(["diskopt:fstrim-timer", "diskopt:fstrim-now", "health:trim"],
            "TRIM, SSD'ye artık kullanılmayan blokları bildirir; böylece disk yazma hızını ve ömrünü korur. Linux'ta bunu haftalık fstrim zamanlayıcısı, Windows'ta sistemin kendi ayarı yapar.",
            "TRIM kapalıysa SSD zamanla yavaşlayabilir. Açmak güvenlidir ve güncel sistemlerde zaten varsayılandır.",
            "Kapalıysa Vallevan açar; bu, sormadan uygulanabilen güvenli bir onarımdır. \"Şimdi TRIM uygula\" beklemeden bir kez çalıştırır; gerekli değildir."),
        E(["diskopt:btrfs-defrag", "diskopt:ext4-frag-analyze", "diskopt:fs", "health:defrag*"],
            "Parçalanma, bir dosyanın diskte dağınık parçalar hâlinde durmasıdır; birleştirme (defrag) parçaları yan yana getirir.",
            "Yalnızca döner diskleri (HDD) belirgin yavaşlatır; SSD'de parçalanma hızı etkilemez ve birleştirme gereksiz yazma yapar. Linux'un ext4 ve btrfs dosya sistemleri parçalanmayı zaten düşük tutar.",
            "Vallevan birleştirmeyi yalnızca siz isterseniz çalıştırır. btrfs'te anlık görüntüler varsa birleştirme paylaşılan blokları ayırıp disk kullanımını artırabilir. Windows'ta haftalık \"Sürücüleri İyileştir\" görevinin açık kalması yeterlidir."),
        E("updates:apt-lists",
            "APT'nin hangi paketlerin yeni sürümü olduğunu bildiği liste (apt update ile yenilenir).",
            "Liste eskiyse Vallevan da apt da bekleyen güncellemeleri göremez; güvenlik yamaları gözden kaçabilir.",
            "Liste 7 günden eskiyse Vallevan \"apt-get update\" ile yeniler; bu yalnızca listeyi indirir, hiçbir şey kurmaz."),
        E(["updates:apt:*", "updates:snap:*", "updates:flatpak:*", "updates:winget:*"],
            "Kurulu bir programın yeni sürümü var.",
            "Güncellemeler hata düzeltmeleri ve güvenlik yamaları getirir; güvenlik deposundan gelenler özellikle önemlidir. Çok nadiren yeni bir sürüm sorun çıkarabilir.",
            "Vallevan paket yöneticisiyle (apt, snap, flatpak, winget) günceller ve hiçbir paketi kaldırmaz. Bir programın belli bir sürümde kalması gerekiyorsa satırdaki bekletme / sabitleme seçeneğini kullanın."),
        E(["updates:flatpak-eol:*", "updates:flatpak-eol-app:*"],
            "Geliştiricisinin artık güncellemediği (desteği biten) bir Flatpak uygulaması ya da çalışma zamanı.",
            "Desteği bitenler güvenlik yaması almaz. Çoğu zaman uygulamanın yeni sürümü yeni bir çalışma zamanına geçmiştir; güncellemek yeter.",
            "Vallevan bunu kendisi değiştirmez. Önce uygulamayı güncelleyin; güncelleme gelmiyorsa başka bir kaynaktan kurmayı ya da kaldırmayı düşünün. Yapacak bir şey yoksa \"Güncelleme yok\" ile 30 gün bırakabilirsiniz."),
        E("updates:needrestart",
            "Güncellenmiş kitaplıkların eski kopyalarını hâlâ bellekte kullanan servisler.",
            "Güncelleme diske yazıldı ama bu servisler yeniden başlayana kadar eski (yamasız) kodu çalıştırmaya devam eder.",
            "Vallevan yalnızca güvenle yeniden başlatılabilen servisleri, sorarak yeniden başlatır; oturum, ağ ve uzak masaüstü servislerine dokunmaz. Geri kalanı için bilgisayarı uygun bir zamanda yeniden başlatın."),
        E(["updates:reboot", "security:reboot"],
            "Kurulan bir güncelleme (çoğunlukla çekirdek ya da bir sistem bileşeni) tamamlanmak için yeniden başlatma bekliyor.",
            "Yeniden başlatılana kadar yeni sürüm, güvenlik yamaları da dahil, devreye girmez. Acil değildir ama birkaç günden fazla ertelememek iyi olur.",
            "Vallevan bilgisayarı kendisi yeniden başlatmaz. İşlerinizi kaydedip uygun bir zamanda yeniden başlatın; hemen yapamıyorsanız bir günlüğüne bırakabilirsiniz."),
        E(["updates:snap-hold", "updates:snap-held:*", "updates:pin:*"],
            "Bir programın otomatik güncellenmesini bekletme ya da onu belli bir sürümde sabitleme (Snap'te bekletme, winget'te \"Bu sürümde kalsın\").",
            "Yeni sürüm sorun çıkarıyorsa ya da işinizin ortasında güncelleme istemiyorsanız işe yarar. Uzun süre bekletmek güvenlik yamalarını da bekletir.",
            "Vallevan bekletmeyi yalnızca siz seçince koyar ve Değişiklikler'den geri alınabilir. Sorun geçince bekletmeyi ya da sabitlemeyi kaldırıp güncellemeleri yeniden açın."),
        E("updates:windows-update",
            "Windows Update'in en son ne zaman başarıyla güncelleme kurduğu.",
            "30 günden uzun süredir güncelleme kurulmadıysa güvenlik yamaları eksik kalmış olabilir. Bazen yalnızca bekleyen bir yeniden başlatma ya da takılmış bir indirme vardır.",
            "Vallevan Windows Update'i kendisi çalıştırmaz: Ayarlar › Windows Update › Güncellemeleri denetle'ye basın. Takılıyorsa Onarım › \"Windows Update bileşenlerini sıfırla\" yardımcı olur."),
        E("security:firewall",
            "Güvenlik duvarı, dışarıdan bilgisayarınıza gelen bağlantıları süzer; siz izin vermedikçe ağdaki başka cihazlar çalışan servislerinize ulaşamaz.",
            "Özellikle kafe, okul, otel gibi ortak ağlarda önemlidir. Evde modemin arkasında olsanız bile ek bir korumadır; açık olması günlük kullanımı etkilemez.",
            "Kapalıysa Vallevan açar. Açmadan önce dinleyen servisleriniz (uzak masaüstü, dosya paylaşımı gibi) için yalnızca yerel ağa izin veren kurallar ekler, ekleyemezse açmaz; böylece kendi ağınızdan erişiminiz kesilmez. Değişiklikler'den geri alınabilir."),
        E("security:ssh-root",
            "SSH, bilgisayarınıza ağ üzerinden komut satırıyla bağlanmayı sağlar. Bu ayar doğrudan \"root\" (en yetkili hesap) olarak girişe izin verir.",
            "Root her sistemde aynı adla bulunduğu için otomatik parola deneme saldırılarının ilk hedefidir. Kapatınca kendi hesabınızla girip sudo kullanırsınız.",
            "Vallevan sorarak PermitRootLogin'i kapatan küçük bir ayar dosyası yazar ve SSH'yi yeniden yükler; Değişiklikler'den geri alınabilir. Root ile giren bir otomasyonunuz varsa önce onu düzenleyin."),
        E(["security:ssh-password", "security:ssh"],
            "SSH sunucusunun çalışıp çalışmadığı ve parola ile girişi kabul edip etmediği.",
            "Parola ile giriş açıkken ağdan gelen otomatik denemeler parolanızı tahmin etmeye çalışabilir; anahtarla giriş çok daha güvenlidir. SSH sunucusu hiç çalışmıyorsa bu risk yoktur.",
            "Vallevan bunu kendisi kapatmaz, çünkü anahtarınız çalışmıyorsa kendinizi dışarıda bırakabilirsiniz. Önce anahtarla girebildiğinizi deneyin, sonra sshd ayarında PasswordAuthentication no yapın."),
        E("security:unattended",
            "unattended-upgrades, güvenlik yamalarını siz uğraşmadan arka planda kuran Ubuntu/Debian aracıdır.",
            "Yamaların çoğu bilinen açıkları kapatır; kendiliğinden kurulmaları, güncellemeyi unutsanız da korunmanızı sağlar.",
            "Kapalıysa Vallevan aracı kurar ve açar; bu sormadan uygulanabilen güvenli bir onarımdır ve Değişiklikler'den geri alınabilir."),
        E("security:sec-updates",
            "Kurulmayı bekleyen güvenlik güncellemeleri.",
            "Bu paketler bilinen güvenlik açıklarını kapatır; ne kadar erken kurulursa o kadar iyi. Sayı 10'u geçerse önem yükselir.",
            "Vallevan yalnızca bu paketleri yükseltir, hiçbir paketi kaldırmaz; yönetici parolası sorulur. Kurulan güncellemeler geri alınmaz."),
        E(["security:release", "security:windows-version"],
            "İşletim sisteminizin bu sürümünün güvenlik güncellemesi alıp almadığı ve desteğin ne zaman biteceği.",
            "Desteği biten bir sürüm yeni açıklar için yama almaz; her geçen ay risk artar. Tarih yaklaşıyorsa yükseltmeyi planlamanın zamanıdır. Windows 10'da Genişletilmiş Güvenlik Güncellemeleri (ESU) desteği bir süre uzatabilir.",
            "Vallevan sürüm yükseltmesi yapmaz; satırda dağıtımınıza ya da Windows sürümünüze uygun yükseltme yolu yazar. Hemen yapamıyorsanız 30 gün bırakabilirsiniz."),
        E(["security:screenlock", "security:idle"],
            "Ekran kilidi, bilgisayarın başından kalktığınızda oturumunuzu parolayla korur; boşta bekleme süresi dolunca ekran kendiliğinden kilitlenir.",
            "Kilit yoksa başkası açık oturumunuzdan e-postalarınıza ve dosyalarınıza ulaşabilir. Evde yalnız olsanız bile dizüstünü dışarı götürdüğünüz gün önemlidir.",
            "Vallevan kilidi açar ve bekleme süresi hiç yoksa 5 dakikaya ayarlar; ikisi de Değişiklikler'den geri alınabilir. Süreyi masaüstünün Gizlilik / Ekran Kilidi ayarlarından değiştirebilirsiniz."),
        E(["security:autologin", "security:autologon"],
            "Otomatik oturum açma: bilgisayar açılınca parola sorulmadan hesabınıza girilmesi.",
            "Rahattır ama bilgisayarı açan herkes dosyalarınıza ve tarayıcıdaki oturumlarınıza ulaşır; dizüstü çalınırsa risk büyür.",
            "Linux'ta Ayarlar › Kullanıcılar'dan kapatabilirsiniz (satırdaki düğme orayı açar). Windows'ta Vallevan sorarak kapatır; Değişiklikler'den geri alınabilir."),
        E("security:autologon-password",
            "Windows'un otomatik oturum açma için kayıt defterinde düz metin olarak sakladığı parola (DefaultPassword).",
            "Bu değeri okuyabilen herhangi bir program parolanızı görür. Otomatik oturum açmayı kullanmıyorsanız hiç gerekmez.",
            "Vallevan sorarak bu değeri siler; silinen parola geri getirilmez."),
        E("security:home-perms",
            "Ev klasörünüzün aynı bilgisayardaki diğer kullanıcı hesaplarına açık olup olmadığı.",
            "Bilgisayarı başkasıyla paylaşıyorsanız diğer hesaplar belgelerinizi okuyabilir. Tek kullanıcıysanız risk düşüktür ama kapatmanın bir zararı yoktur.",
            "Vallevan izni 750'ye çeker (diğer kullanıcılar giremez); Değişiklikler'den geri alınabilir."),
        E("security:ssh-perms",
            "SSH anahtarlarınızın (~/.ssh) dosya izinleri.",
            "Özel anahtarınızı başkası okuyabiliyorsa sunuculara sizin yerinize girebilir; ssh de bu yüzden izinleri gevşek anahtarı kullanmayı reddeder.",
            "Vallevan klasörü 700, özel anahtarları 600 yapar; Değişiklikler'den geri alınabilir."),
        E(["security:luks", "security:bitlocker"],
            "Disk şifreleme (Linux'ta LUKS, Windows'ta BitLocker ya da Cihaz şifrelemesi): diskteki veriler ancak parolayla ya da bilgisayarın güvenlik yongasıyla okunabilir.",
            "Bilgisayar çalınır ya da disk sökülürse şifresiz diskteki her dosya okunabilir. Masaüstü bir bilgisayarda risk daha düşük, dizüstünde yüksektir.",
            "Vallevan şifrelemeyi kendisi açmaz. Linux'ta genellikle kurulum sırasında seçilir; Windows'ta Ayarlar › Gizlilik ve güvenlik › Cihaz şifreleme ya da BitLocker'dan açılır. Açmadan önce kurtarma anahtarını güvenli bir yere kaydedin."),
        E("security:bitlocker-recovery*",
            "BitLocker kurtarma anahtarı: şifreli diski, Windows parolanızı ya da donanımı tanımadığında açmanın tek yolu olan 48 haneli sayı.",
            "Anahtar yoksa ya da nerede olduğunu bilmiyorsanız bir BIOS güncellemesi ya da anakart değişikliğinden sonra bütün verilerinize erişemeyebilirsiniz.",
            "Anahtar hiç yoksa Vallevan sorarak ekler. \"Anahtarı dosyaya kaydet…\" onu yalnızca sizin seçtiğiniz dosyaya yazar; Microsoft hesabınızda da kayıtlı olabilir. Yedeklediyseniz \"Yedekledim\" deyin."),
        E("security:secureboot",
            "Güvenli Önyükleme (Secure Boot), bilgisayar açılırken yalnızca imzalı önyükleyici ve çekirdeğin çalışmasına izin veren bir UEFI özelliğidir.",
            "Açılıştan önce yerleşen kötü amaçlı yazılımlara karşı korur. Bazı kurulumlarda imzasız sürücüler için bilerek kapatılır; kapalı olması tek başına bir saldırı işareti değildir.",
            "Vallevan bu ayarı değiştiremez; BIOS/UEFI ayarlarından açılır. Açmadan önce imzasız bir sürücü (ör. elle kurulmuş bir ekran kartı sürücüsü) kullanıp kullanmadığınıza bakın; donanım desteklemiyorsa bırakabilirsiniz."),
        E("security:secureboot-certs",
            "Microsoft'un Güvenli Önyükleme'de kullandığı 2011 tarihli sertifikaların yerini alan 2023 sertifikaları.",
            "Eski sertifikaların süresi 2026'da doluyor; yenileri yoksa bilgisayar ileride önyükleme güvenlik güncellemelerini alamayabilir. Bilgisayar açılmaya devam eder.",
            "Vallevan bunu kendisi kuramaz. Bütün Windows güncellemelerini kurun, sonra üreticinin UEFI/BIOS güncellemesine bakın; güncelleme yoksa 30 gün bırakabilirsiniz."),
        E("security:hsi",
            "Donanım güvenlik düzeyi (HSI): fwupd'nin bilgisayarın donanım ve aygıt yazılımı korumalarını 0'dan 5'e puanlaması.",
            "Ölçütlerin çoğu donanıma bağlıdır; düşük bir düzey tek başına tehlike değildir, yalnızca hangi korumaların eksik olduğunu gösterir. Sağlık puanını etkilemez.",
            "Karşılanmayan ölçütler satırda listelenir; bazıları BIOS ayarı ya da üretici güncellemesiyle düzelir. Sanal makinede ölçülemez."),
        E("security:apparmor",
            "AppArmor, programların yalnızca izin verilen dosya ve kaynaklara erişmesini sağlayan bir güvenlik katmanıdır; Ubuntu'da varsayılan olarak açıktır.",
            "Kapalıysa bir programdaki açık, sistemin geri kalanına daha kolay yayılabilir.",
            "Vallevan bunu kendisi açmaz; satırdaki adımı izleyin (servisi etkinleştirip çekirdek satırından apparmor=0'ı kaldırmak)."),
        E("security:sources",
            "Sisteme eklenmiş üçüncü taraf paket kaynakları (PPA'lar ve dış depolar).",
            "Bu kaynaklardan gelen paketler yönetici yetkisiyle kurulur; kaynağın sahibi sisteminize her şeyi kurabilir. Tanıdığınız, güvendiğiniz kaynaklarda sorun yoktur.",
            "Vallevan bu listeyi değiştirmez, yalnızca gösterir. Artık kullanmadığınız ya da tanımadığınız bir kaynağı Yazılım ve Güncellemeler › Diğer Yazılımlar'dan kaldırabilirsiniz."),
        E("security:defender",
            "Microsoft Defender, Windows'un yerleşik virüs korumasıdır; dosyaları açılırken tarar ve imzalarını düzenli günceller.",
            "Gerçek zamanlı koruma kapalıysa (ve başka bir antivirüs yoksa) zararlı dosyalar fark edilmeden çalışabilir; eski imzalar yeni tehditleri tanımaz. Başka bir antivirüs kuruluysa Defender'ın pasif olması normaldir.",
            "İmzalar eskiyse Vallevan günceller. Koruma kapalıysa Windows Güvenliği › Virüs ve tehdit koruması'ndan açın."),
        E(["security:pua", "security:tamper", "security:controlled-folders"],
            "Defender'ın ek korumaları: istenmeyebilecek uygulamaları engelleme (PUA), Kurcalama Koruması ve fidye yazılımına karşı Denetimli klasör erişimi.",
            "PUA reklam yazılımı gibi istenmeyen programları durdurur; Kurcalama Koruması zararlı yazılımın Defender'ı kapatmasını engeller. Denetimli klasör erişimi güçlüdür ama bazı programların belgelerinize yazmasını da engelleyebilir.",
            "PUA'yı Vallevan açabilir; Denetimli klasör erişimini yalnızca siz işaretlerseniz açar. Kurcalama Koruması yalnızca Windows Güvenliği'nden açılabilir."),
        E("security:uac",
            "Kullanıcı Hesabı Denetimi (UAC), bir program yönetici yetkisi istediğinde onayınızı soran penceredir.",
            "Kapalıysa ya da sormadan yetki veriyorsa zararlı bir program sizden habersiz sistemi değiştirebilir.",
            "Vallevan UAC'yi varsayılan düzeyine döndürür (sormadan uygulanan güvenli bir onarım); etkisi için yeniden başlatma gerekir. Değişiklikler'den geri alınabilir."),
        E("security:smartscreen",
            "SmartScreen, internetten indirilen tanınmayan programları çalıştırmadan önce uyaran Windows özelliğidir.",
            "Kapalıysa sahte ya da zararlı bir kurulum dosyası uyarısız açılır. Açık olması yalnızca tanınmayan dosyalarda bir onay penceresi ekler.",
            "Vallevan SmartScreen'i \"Uyar\" düzeyine getirir; Değişiklikler'den geri alınabilir."),
        E("security:smb1",
            "SMBv1, Windows'un eski dosya paylaşım protokolüdür; çok eski NAS'lar ve yazıcılar dışında kullanılmaz.",
            "WannaCry gibi büyük salgınların kullandığı açıkları taşır. Güncel cihazlar SMBv2/v3 kullanır.",
            "Vallevan sorarak kapatır; etkisi için yeniden başlatma gerekir. Çok eski bir ağ cihazına erişim kesilirse Değişiklikler'den geri alabilirsiniz."),
        E("security:rdp",
            "Uzak Masaüstü, bu bilgisayara ağ üzerinden bağlanıp onu kullanmayı sağlar.",
            "Kullanıyorsanız sorun yoktur. Kullanmıyorsanız kapalı tutmak, internete açık kaldığında sık hedef olan bir kapıyı kapatır.",
            "Vallevan bunu değiştirmez; satırdaki düğme Windows'un Uzak ayarlarını açar."),
        E("security:wuauserv",
            "Windows Update servisi, güncellemeleri indirip kuran arka plan hizmetidir.",
            "Devre dışıysa güvenlik yamaları hiç gelmez. Bazı \"hızlandırma\" araçları bu servisi kapatır.",
            "Vallevan servisi varsayılan başlatma türüne (elle) döndürür; Windows gerektiğinde kendisi başlatır. Değişiklikler'den geri alınabilir."),
        E(["security:memory-integrity", "security:lsa-protection", "security:driver-blocklist", "security:smart-app-control"],
            "Windows'un çekirdeği ve parolaları koruyan ek katmanları: Bellek bütünlüğü (çekirdek yalıtımı), LSA koruması, savunmasız sürücü engelleme listesi ve Akıllı Uygulama Denetimi.",
            "Zararlı sürücülerin ve parola çalan araçların işini zorlaştırırlar. Bazı eski sürücüler ya da oyun hile önleyicileri bunlarla uyumsuz olabileceği için bilgi olarak gösterilirler; puanı düşürmezler.",
            "Açılabilenleri Vallevan yalnızca siz işaretlerseniz açar; çoğu yeniden başlatma ister. Açtıktan sonra bir aygıt çalışmazsa Windows Güvenliği › Cihaz güvenliği'nden kapatabilirsiniz."),
        E("antitracking:tracking:*",
            "İşletim sisteminin sizin hakkınızda veri toplayan ya da reklam ve öneri gösteren bir ayarı.",
            "Kapatmak güvenliği etkilemez ve bilgisayarı bozmaz; yalnızca paylaşılan veriyi ve dikkat dağıtan önerileri azaltır. Açık kalması da bir tehlike değildir.",
            "Vallevan seçtiğiniz ayarları kapatır ve önceki hâllerini saklar; \"Geri al\" tek tıkla eski hâline döndürür."),
        E(["antitracking:tracking:apport", "antitracking:tracking:whoopsie"],
            "Ubuntu'nun çökme raporlayıcıları: bir program çöktüğünde rapor hazırlar ve izin verirseniz Canonical'a gönderir.",
            "Raporlar hataların düzeltilmesine yardım eder ama çöken programın bellek içeriğinden parçalar taşıyabilir. Kapatmak sistemin çalışmasını etkilemez.",
            "Vallevan servisleri durdurup ayar dosyasında kapatır; yönetici parolası sorulur. \"Geri al\" eski hâline döndürür."),
        E("antitracking:tracking:popcon",
            "Popularity-contest: kurulu paketlerinizin listesini düzenli olarak Debian/Ubuntu'ya gönderen isteğe bağlı anket.",
            "Anonimdir ve dağıtımın hangi paketlere öncelik vereceğine yardım eder; katılmamak hiçbir şeyi bozmaz.",
            "Vallevan katılımı kapatır; yönetici parolası sorulur. \"Geri al\" ile yeniden açılır."),
        E(["antitracking:tracking:motd-news", "antitracking:tracking:apt-news"],
            "Ubuntu'nun terminal girişinde ve apt çıktısında gösterdiği haberler ve Ubuntu Pro tanıtımları.",
            "Bunlar için sunucuya düzenli istek gider ve içerik çoğunlukla tanıtımdır. Kapatmak güncellemeleri etkilemez.",
            "Vallevan bu haberleri kapatır; \"Geri al\" ile yeniden açılır."),
        E(["antitracking:tracking:ubuntu-report", "antitracking:tracking:ubuntu-insights"],
            "Ubuntu'nun kurulumda sorduğu sistem raporu ve veri paylaşımı (donanım, dil, kurulum bilgileri).",
            "İsteğe bağlıdır; paylaşmamak hiçbir özelliği etkilemez.",
            "Vallevan paylaşmama tercihini kaydeder; \"Geri al\" ile değiştirilebilir."),
        E(["antitracking:tracking:adid", "antitracking:tracking:telemetry", "antitracking:tracking:activity", "antitracking:tracking:tailored"],
            "Windows'un tanılama verisi, reklam kimliği, etkinlik geçmişi ve bu verilerle kişiselleştirilen öneriler.",
            "Reklam kimliği uygulamaların sizi tanıyıp reklam göstermesine yarar; tanılama verisi Microsoft'a gider. En düşük düzeyde de Windows güvenlik güncellemelerini almaya devam eder.",
            "Vallevan seçtiğiniz ayarları en düşük düzeye çeker ve önceki hâllerini saklar; \"Geri al\" ile döner."),
        E(["antitracking:tracking:start-suggestions", "antitracking:tracking:start-recommendations", "antitracking:tracking:lockscreen-tips", "antitracking:tracking:settings-suggestions", "antitracking:tracking:tips", "antitracking:tracking:explorer-sync-ads", "antitracking:tracking:web-search"],
            "Windows'un Başlat menüsünde, kilit ekranında, Ayarlar'da ve Gezgin'de gösterdiği öneriler, ipuçları ve tanıtımlar; Başlat aramasındaki Bing sonuçları.",
            "Çoğu Microsoft ya da iş ortaklarının ürünlerinin tanıtımıdır; kapatmak Windows'un çalışmasını etkilemez. Web sonuçları kapanınca Başlat araması yalnızca bilgisayarınızda arar.",
            "Vallevan seçtiğiniz ayarları kapatır; \"Geri al\" ile açılır. Büyük Windows güncellemeleri bunları bazen geri açar; o zaman Pano söyler."),
        E(["antitracking:tracking:copilot", "antitracking:tracking:edge-sidebar", "antitracking:tracking:recall", "antitracking:tracking:click-to-do"],
            "Windows'un yapay zekâ özellikleri: Copilot ve Edge kenar çubukları, Recall (ekranın düzenli anlık görüntüleri) ve Click to Do.",
            "Kullanıyorsanız açık kalabilirler. Recall ekranınızda görünen her şeyin aranabilir kaydını tutar; kullanmıyorsanız kapatmak gizliliği artırır.",
            "Bunlar işaretsiz gelir; Vallevan yalnızca siz seçerseniz ilkeyle kapatır ve \"Geri al\" ile döner."),
        E("flatpak-permissions:flatpak-perm:*",
            "Bir Flatpak uygulamasının korumalı alanın (sandbox) dışında neye erişebildiği: bütün ev klasörü, sistem dosyaları, bütün aygıtlar ya da oturum veri yolu gibi.",
            "Geniş izin, uygulamadaki bir açığın dosyalarınıza ulaşmasını kolaylaştırır. Ama çoğu zaman uygulamanın işi için gereklidir (ör. bir dosya yöneticisi ya da düzenleyici).",
            "\"Erişimi daralt\" izinleri yalnızca sizin kullanıcı ayarınızda kısar ve önceki hâlini kaydeder; uygulama bir şeyi açamazsa \"Geri al\" ile döner. Ekran kartı hızlandırması korunur."),
        E(["health:failed:*", "health:failed"],
            "Başlarken ya da çalışırken hata verip duran bir sistem servisi.",
            "Bazen önemsizdir (takılı olmayan bir aygıtın servisi), bazen bir özelliğin çalışmadığını gösterir. Aynı servis her açılışta düşüyorsa bakmaya değer.",
            "Vallevan servisin \"başarısız\" işaretini temizleyebilir ya da yeniden başlatmayı deneyebilir. Nedeni için satırdaki adımla günlüğüne bakın; gerekmeyen bir servisse kapatın."),
        E(["health:boot", "health:boot-culprits"],
            "Bilgisayarın açılış süresi ve açılışı en çok bekleten servisler.",
            "Bir servisin uzun sürmesi açılışı her zaman yavaşlatmaz; birçoğu paralel ya da arka planda başlar. \"Açılışı geciktirenler\" gerçekten bekleten zinciri ayrı gösterir.",
            "Vallevan bu satırlarda bilgi verir. Bekleten zincirde tanıdığınız, gerekmeyen bir servis varsa Servisler'den açılıştan kaldırabilirsiniz."),
        E("health:wait-online:*",
            "Açılışta ağ bağlantısının tamamen kurulmasını bekleyen servis (NetworkManager-wait-online ya da systemd-networkd-wait-online).",
            "Yalnızca açılışta ağ klasörü bağlanan (NFS, SMB gibi) ya da ağa ihtiyaç duyan sunucu servisleri için gereklidir. Masaüstünde çoğu zaman açılışa boşuna saniyeler ekler.",
            "Vallevan bunu yalnızca ağ klasörü bulunmuyorsa önerir ve sorarak açılıştan kaldırır; Değişiklikler'den geri alınabilir."),
        E("health:indexer:*",
            "Masaüstü arama dizinleyicisi (GNOME LocalSearch/Tracker ya da KDE Baloo): dosyalarınızı hızlı bulabilmek için içeriklerini dizine ekler.",
            "Arama için yararlıdır; ama çok dosyanız varsa ilk dizinleme sırasında işlemciyi ve diski yorabilir, dizin de yer kaplar.",
            "Sorun yaşıyorsanız \"Dizini sıfırla\" dizini baştan kurar (dosyalarınıza dokunmaz). Hiç kullanmıyorsanız \"Dizinlemeyi kapat\"; ikisi de sorar, kapatma Değişiklikler'den geri alınır."),
        E(["health:journal-errors", "health:events"],
            "Bu açılıştan beri (Windows'ta son 24 saatte) sistem günlüğüne düşen hata kayıtlarının sayısı.",
            "Her sistemde bir miktar hata kaydı olur ve çoğu zararsızdır. Anlamlı olan, sayının birden artması ya da aynı hatanın sürekli tekrarlanmasıdır.",
            "Vallevan bu kayıtları değiştirmez. Bir sorun yaşıyorsanız örnek satırlar ve günlük görüntüleyici neyin hata verdiğini bulmanıza yardım eder."),
        E(["health:oom", "health:pressure"],
            "Bellek baskısı ve bellek tükenmesi (OOM) olayları: bellek yetmediğinde sistemin programları beklettiği ya da kapattığı anlar.",
            "Arada bir olabilir. Sık yaşanıyorsa bilgisayar takılır ve programlar kendiliğinden kapanır; bu da belleğin yetmediğini gösterir.",
            "Vallevan burada bir şey değiştirmez. Aynı anda açık program ve sekme sayısını azaltın; takas alanı yoksa eklemek yardım eder."),
        E("health:swap",
            "Takas alanı (swap), bellek dolduğunda az kullanılan verilerin geçici olarak diske alındığı yerdir. Bu bilgisayarda hiç yok.",
            "8 GB'tan az bellekli bir bilgisayarda takas yoksa bellek dolunca programlar aniden kapanabilir.",
            "Vallevan takas oluşturmaz. zram-tools paketini kurmak (bellekte sıkıştırılmış takas) ya da bir takas dosyası eklemek en kolay çözümdür."),
        E(["health:full:*", "health:inode:*", "disk:volume:*"],
            "Bir disk bölümünün doluluk oranı.",
            "Disk %90'ın üzerine çıkınca güncellemeler başarısız olabilir, programlar dosya kaydedemez ve sistem yavaşlar. Linux'ta inode tablosu dolarsa boş yer olsa bile yeni dosya oluşturulamaz.",
            "Gereksiz Dosyalar, Büyük Dosyalar ve Disk Analizi (disk haritası) ile yer açabilirsiniz. Vallevan kullanıcı dosyalarını kendiliğinden silmez."),
        E(["health:smart:*", "health:disk*"],
            "Diskin kendi sağlık ölçümleri (SMART): yeniden atanmış ya da okunamayan sektörler, ortam hataları, ömür kullanımı.",
            "Bu sayaçlar sıfırdan artmaya başladıysa disk yıpranıyor olabilir; diskler çoğu zaman önceden uyarmadan bozulur. Aşınmanın yüksek olması tek başına arıza demek değildir.",
            "Vallevan diski onaramaz. Uyarı varsa önce önemli dosyalarınızı yedekleyin, sonra diski değiştirmeyi planlayın. Vallevan değerleri her gün kaydeder ve artışları söyler."),
        E("health:forecast:*",
            "Diskinizin son haftalardaki doluluk hızına göre ne zaman dolabileceğine dair bir tahmin.",
            "Bir tahmindir, kesin değildir; ölçüm sayısı ve güven düzeyi satırda yazar. Bu hızla 60 günden önce dolacaksa önceden yer açmak sürprizleri önler.",
            "\"Disk haritasını aç\" yeri neyin kapladığını gösterir. Gereksiz Dosyalar ve Büyük Dosyalar ile yer açabilirsiniz."),
        E("health:ntp",
            "Saatin internetteki zaman sunucularıyla otomatik eşitlenip eşitlenmediği.",
            "Saat birkaç dakika kayarsa güvenli web siteleri sertifika hatası verebilir, oturum açma ve iki adımlı doğrulama kodları çalışmayabilir.",
            "Kapalıysa Vallevan otomatik eşitlemeyi açar; bu sormadan uygulanabilen güvenli bir onarımdır."),
        E("health:battery:*",
            "Pilin şu an tam dolduğunda tutabildiği enerjinin, yeniyken tuttuğuna oranı.",
            "Piller zamanla yıpranır; bu oran düştükçe tek şarjla kullanım süresi kısalır. %50'nin altında pili değiştirmeyi düşünebilirsiniz.",
            "Vallevan pili onaramaz. Dizüstü çoğunlukla prize takılı duruyorsa şarj sınırı (ör. %80) yıpranmayı yavaşlatır."),
        E("health:charge-limit*",
            "Şarj sınırı, pilin %100 yerine örneğin %80'de durmasını sağlar.",
            "Sürekli prize takılı kalan dizüstülerde pilin yıpranmasını belirgin yavaşlatır; karşılığında tek şarjla kullanım süresi kısalır.",
            "Linux'ta Vallevan desteklenen dizüstülerde sınırı sorarak koyar ve Değişiklikler'den geri alınır. Windows'ta genel bir yol yoktur; Vallevan üreticinin aracını bulup açar."),
        E("health:power-managers",
            "Aynı anda birden fazla güç yönetimi aracı çalışıyor (TLP, power-profiles-daemon, auto-cpufreq).",
            "Bu araçlar aynı ayarları farklı yönlere çekip pil ömrünü ve performansı öngörülemez yapabilir.",
            "Vallevan birini kendisi kapatmaz; hangisinin kalacağı sizin tercihinizdir. Satırdaki adım, bulunan birleşime göre ne yapılacağını söyler."),
        E("health:uptime",
            "Bilgisayarın en son ne zaman yeniden başlatıldığı.",
            "Uzun süre yeniden başlatmamak güncellemelerin devreye girmesini geciktirir. Windows'ta \"Kapat\", hızlı başlatma yüzünden tam bir yeniden başlatma sayılmaz.",
            "Uygun bir zamanda \"Yeniden başlat\"ı seçin; hemen yapamıyorsanız 7 gün bırakabilirsiniz."),
        E("health:dpkg-audit",
            "Paket veritabanının (dpkg) tutarlılığı: yarım kalmış bir kurulum ya da kaldırma var mı?",
            "Bir kurulum kesilirse sonraki güncellemeler ve kurulumlar hata verir; sorun çözülmeden sistem güncellenemez.",
            "Vallevan sorarak \"apt-get -f install\" ile yarım kalan işi tamamlamayı dener; yönetici parolası sorulur."),
        E(["health:fwupd", "drivers:fwupd:*"],
            "Aygıt yazılımı (firmware) güncellemeleri: BIOS/UEFI, SSD, dokunmatik yüzey gibi donanımların kendi yazılımı; Linux'ta fwupd ile gelir.",
            "Hata ve güvenlik düzeltmeleri içerirler. Güncelleme sırasında elektrik kesilmesi aygıta zarar verebileceği için dikkatle yapılır.",
            "Dizüstünüz prize takılıyken güncelleyin. Sürücüler bölümünden ya da satırdaki adımla kurabilirsiniz; bazı güncellemeler yeniden başlatma ister."),
        E(["health:desktop:*", "shortcuts:lnk:*"],
            "Bozuk bir kısayol ya da menü girdisi: açmaya çalıştığı program artık yok.",
            "Zararı yoktur ama tıklayınca hata verir ve menüyü kalabalıklaştırır; genellikle kaldırılmış bir programdan kalır. Hedefi takılı olmayan ya da çıkarılabilir bir diskte olanlar bozuk sayılmaz.",
            "Windows'ta kısayol Geri Dönüşüm Kutusu'na taşınır ve taşımadan hemen önce yeniden bakılır; Linux'ta menü dosyası sorarak silinir."),
        E("health:winsxs",
            "Bileşen deposu (WinSxS): Windows'un güncellemeleri kaldırabilmek ve bileşenleri onarabilmek için sakladığı dosyalar.",
            "Gezgin'de olduğundan büyük görünür, çünkü dosyaların çoğu sistemle paylaşılır. DISM temizlik öneriyorsa, yerini yenisine bırakmış eski bileşenler silinebilir.",
            "Vallevan sorarak \"DISM /StartComponentCleanup\" çalıştırır; uzun sürebilir. Sonrasında bazı eski güncellemeler kaldırılamaz."),
        E("health:hiberfil",
            "Hazırda bekletme dosyası (hiberfil.sys): bellek içeriğinin hazırda bekletme ve hızlı başlatma için diske yazıldığı dosya.",
            "Bellek boyutunun önemli bir kısmı kadar yer tutar. Kapatmak yer açar ama hazırda bekletme ve hızlı başlatma da kapanır.",
            "Satır işaretsiz gelir; Vallevan yalnızca siz seçerseniz \"powercfg /h off\" çalıştırır."),
        E("health:fast-startup",
            "Hızlı başlatma, Windows'u kapatırken çekirdeği diske yazıp sonraki açılışı hızlandıran özelliktir.",
            "Açılışı kısaltır; ama \"Kapat\" tam bir yeniden başlatma olmaz, bu yüzden bazı güncellemeler ve sürücü sorunları için \"Yeniden başlat\" gerekir.",
            "Vallevan bu ayarı değiştirmez. Sorun yaşıyorsanız Denetim Masası › Güç Seçenekleri'nden kapatabilirsiniz."),
        E("health:storage-sense",
            "Depolama Algısı, Windows'un geçici dosyaları ve Geri Dönüşüm Kutusu'nu belli aralıklarla kendisi temizlemesidir.",
            "Açık olması diskin kendiliğinden dolmasını geciktirir; Vallevan'ın temizliğiyle çakışmaz.",
            "Vallevan bunu değiştirmez; Ayarlar › Sistem › Depolama'dan açıp kapatabilirsiniz."),
        E("health:bluescreens",
            "Son 30 günde yaşanan mavi ekranlar (Windows'un ciddi bir hata yüzünden aniden yeniden başlaması).",
            "Tek bir mavi ekran bir kereliğine olabilir. Birkaç kez tekrarlanıyorsa çoğunlukla bir sürücü, bellek ya da disk sorununa işaret eder.",
            "Ayrıntılar Çökme ve Açılış Geçmişi'ndedir. Sürücüleri güncelleyin, Windows Bellek Tanılama'yı çalıştırın ve son kurduğunuz bir program ya da sürücü varsa kaldırmayı deneyin."),
        E(["health:sfc", "repair:system-files"],
            "Sistem dosyası denetimi (sfc) ve DISM, Windows'un bozulmuş sistem dosyalarını bulup özgün kopyalarıyla değiştirir.",
            "Açıklanamayan çökmeler ya da bozuk Windows bileşenleri varsa işe yarar; sorun yoksa gerekmez. Uzun sürebilir.",
            "Satırdaki düğmelerle \"sfc /scannow\" ya da \"DISM /RestoreHealth\" çalıştırılır; DISM onarım dosyalarını Windows Update'ten indirebilir."),
        E(["health:memory", "repair:memory-diagnostic"],
            "Windows Bellek Tanılama, belleği (RAM) hatalara karşı sınayan araçtır; bilgisayar yeniden başlayınca çalışır.",
            "Açıklanamayan çökmeler ve mavi ekranlar bazen bozuk bellekten kaynaklanır; bu sınama bunu ayırt etmeye yardım eder.",
            "Satırdaki düğme aracı açar. Önce açık işlerinizi kaydedin; sınama birkaç dakika sürer."),
        E(["backup:backup-none", "backup:backup-stale"],
            "Bilgisayarınızda çalışan bir yedekleme olup olmadığı ve en son ne zaman yedek alındığı.",
            "Disk bozulması, hırsızlık, fidye yazılımı ya da yanlışlıkla silme durumunda dosyalarınızı geri getirmenin tek yolu yedektir. En az bir kopyanın bilgisayarın dışında (harici disk ya da bulut) olması iyi olur.",
            "Vallevan yedek almaz. Linux'ta Déjà Dup (Yedekler) belgeleriniz, Timeshift sistem için kolay başlangıçlardır; Windows'ta Dosya Geçmişi ya da OneDrive klasör yedeklemesi."),
        E("backup:system-protection-off",
            "Sistem koruması, Windows'un güncelleme ya da sürücü kurulumundan önce geri yükleme noktası oluşturmasını sağlar.",
            "Kapalıysa bir değişiklik sistemi bozduğunda dönülecek bir nokta olmaz. Açmak biraz disk alanı ayırır.",
            "Vallevan sorarak açar. Açıkken Vallevan da toplu değişikliklerden önce bir geri yükleme noktası oluşturabilir."),
        E(["backup:backup-source:*", "backup:file-history", "backup:onedrive", "backup:system-protection"],
            "Bilgisayarda bulunan bir yedekleme aracı ya da ayarı.",
            "Bulunması iyidir; önemli olan düzenli çalışmasıdır.",
            "Vallevan yalnızca varlığını ve okuyabildiyse son yedek tarihini gösterir. Arada bir, bir dosyayı geri yükleyerek yedeğin gerçekten çalıştığını deneyin."),
        E(["drivers:ubuntu-driver:*", "drivers:gpu:*"],
            "Ekran kartı ve diğer aygıtlar için sürücü durumu; Ubuntu'da ek (tescilli) sürücü önerileri.",
            "Uygun sürücü yoksa ekran kartı yavaş çalışır ya da bazı aygıtlar hiç çalışmaz. Önerilen sürücü genellikle üreticinin (ör. NVIDIA) resmi sürücüsüdür.",
            "Vallevan önerilen sürücüyü yalnızca siz seçerseniz \"ubuntu-drivers\" ile kurar; ardından yeniden başlatmak gerekir. Secure Boot açıksa kurulum sırasında bir anahtar kaydı istenebilir."),
        E("drivers:dkms:*",
            "DKMS ile derlenen çekirdek modülleri (ör. VirtualBox, bazı Wi-Fi ve ekran kartı sürücüleri).",
            "Her çekirdek güncellemesinde yeniden derlenmeleri gerekir; derlenemezse ilgili aygıt yeni çekirdekte çalışmaz.",
            "Vallevan bunu kendisi düzeltmez. Satırdaki adımla (\"sudo dkms autoinstall\") modülleri yeniden derleyebilirsiniz."),
        E(["drivers:device:*", "drivers:devices", "drivers:devices-more"],
            "Windows'un hata bildirdiği bir aygıt (Aygıt Yöneticisi'nde ünlem işaretli olanlar).",
            "Aygıt çalışmıyor ya da eksik çalışıyor olabilir; çoğunlukla sürücüsü yoktur ya da bozuktur.",
            "Windows Update'te bu aygıtın sürücüsü varsa \"Sürücü güncellemeleri\" grubunda görünür ve Vallevan onu kurabilir. Yoksa Aygıt Yöneticisi'nden \"Sürücüyü güncelleştir\"i deneyin ya da üreticinin sitesinden sürücü kurun."),
        E(["drivers:unsigned-drivers", "drivers:old-drivers"],
            "İmzasız ya da 3 yıldan eski üçüncü taraf sürücüler.",
            "İmzasız bir sürücünün kaynağı doğrulanamaz; eski sürücüler yeni Windows sürümleriyle sorun çıkarabilir. Yine de çoğu zaman sorunsuz çalışırlar.",
            "Vallevan bunları yalnızca Windows Update daha yenisini önerirse günceller (\"Sürücü güncellemeleri\" grubu). Aygıt düzgün çalışıyorsa acele etmeyin; üreticinin imzalı, güncel sürücüsü varsa onu kurun."),
        E(["drivers:wu:*", "drivers:driver-updates", "drivers:driver-reboot"],
            "Windows Update'in bu bilgisayar için önerdiği bir sürücü: Microsoft'un kataloğu, üreticilerin Microsoft'a verdiği sürücüleri de içerir.",
            "Yeni sürücü hataları düzeltebilir ve uyumluluğu artırabilir; nadiren sorun da çıkarabilir. \"İsteğe bağlı\" olanları Windows da yalnızca bir sorun varsa önerir.",
            "Vallevan önce geri yükleme noktası oluşturur ve şu anki sürücüyü yedekler; biri olmazsa sormadan kurmaz. Her sürücü Değişiklikler sayfasından geri alınabilir. Vallevan'ın kendi sürücü veritabanı yoktur."),
        E("drivers:runtime:*",
            "Oyunların ve programların istediği Microsoft bileşenleri: Visual C++ çalışma zamanı ve eski DirectX dosyaları.",
            "Eksikse program açılırken \"VCRUNTIME140.dll\" ya da \"d3dx9_43.dll bulunamadı\" hatası verir. Yalnızca dosya ekler, bir şeyi kapatmaz.",
            "Vallevan eksik ya da eski olanı winget ile Microsoft'un kendi paketinden kurar. Birçok program paylaştığı için kaldırmaz."),
        E("driverstore:*",
            "Sürücü deposunda (DriverStore) kalan, artık kullanılmayan eski sürücü sürümleri.",
            "Her sürücü güncellemesi eskisini de saklar; özellikle ekran kartı sürücüleri GB'larca yer tutabilir. Kullanımdaki ya da açılış için gerekli olanlara dokunulmaz.",
            "Vallevan sorarak \"pnputil /delete-driver\" ile kaldırır. Kaldırılan eski sürüme geri dönülemez; son sürüm sorun çıkarıyorsa önce onu çözün."),
        E(["uninstall:app:*", "uninstall:HK*", "uninstall:appx:*"],
            "Bilgisayarınızda kurulu bir program.",
            "Kullanmadığınız programlar yer kaplar; bazıları arka planda çalışır ya da güncelleme ister. Bir programı kaldırmak onunla oluşturduğunuz belgeleri genellikle silmez.",
            "Vallevan programı kendi kaldırıcısıyla ya da paket yöneticisiyle, sorarak kaldırır. Tanımadığınız bir programı kaldırmadan önce ne işe yaradığını araştırın; sürücü ve sistem bileşenleri de burada görünebilir."),
        E(["uninstall:leftover:*", "leftovers:*"],
            "Kaldırılmış bir programdan geride kalmış olabilecek bir ayar ya da veri klasörü (Windows'ta kayıt defteri anahtarı da).",
            "Bunlar olası kalıntılardır: Vallevan adından ve uzun süredir değişmediğinden tahmin eder, kesin bilemez. Bir oyunun kayıtları ya da bir programın ayarları olabilir.",
            "Satırlar işaretsiz gelir. Klasörler çöp kutusuna taşınır (geri getirilebilir), kayıt defteri anahtarları silinmeden önce yedeklenir. Emin değilseniz dokunmayın."),
        E("uninstall:ext:*",
            "Tarayıcınıza kurulu bir eklenti.",
            "Eklentiler ziyaret ettiğiniz sayfaları okuyabilir; tanımadığınız ya da artık kullanmadığınız bir eklenti gizlilik riski olabilir. Bazıları başka bir programla birlikte, siz fark etmeden kurulur.",
            "Vallevan eklentileri kendiliğinden kaldırmaz. Satırdaki düğmelerle inceleyebilir ya da silebilirsiniz; en temizi tarayıcının kendi eklenti sayfasından kaldırmaktır."),
        E(["preinstalled:appx:*", "preinstalled:removed:*"],
            "Windows'la ya da bilgisayar üreticisiyle önceden gelen bir Microsoft Store uygulaması (oyunlar, haber ve sosyal medya uygulamaları gibi).",
            "Çoğu kullanılmadan yer kaplar; bazıları bildirim ya da reklam gösterir. Kaldırmak Windows'u bozmaz ve yalnızca bu kullanıcı için yapılır.",
            "Vallevan sorarak kaldırır; \"Vallevan'ın kaldırdıkları\" grubundan Microsoft Store'da yeniden yüklenebilir. Xbox ve Yardım Al gibi bazıları işaretsiz gelir."),
        E("registry:*",
            "Kayıt defterinde, artık var olmayan bir dosyayı ya da programı gösteren bir girdi (kaldırma kaydı, uygulama yolu, paylaşılan DLL sayacı, yazı tipi, başlangıç girdisi).",
            "Bu girdiler bilgisayarı yavaşlatmaz; \"kayıt defteri temizliği hızlandırır\" bir efsanedir. Temizlemek yalnızca listeleri (ör. yüklü programlar) derler toplar.",
            "Vallevan yalnızca hedefi gerçekten kaybolmuş girdileri önerir ve her silmeden önce .reg yedeği alır; Değişiklikler'den geri alınabilir."),
        E("contextmenu:*",
            "Dosya ya da klasöre sağ tıkladığınızda görünen menüye bir programın eklediği girdi.",
            "Çok sayıda girdi menüyü kalabalıklaştırır ve yavaş açılmasına yol açabilir; hedefi kaybolmuş (bozuk) girdiler tıklanınca hata verir.",
            "Vallevan bir girdiyi devre dışı bırakabilir (yeniden açılabilir); bozuk olanları yedekleyerek silebilir."),
        E("hijack:hosts*",
            "hosts dosyası, alan adlarını belirli adreslere yönlendiren yerel bir listedir; DNS'ten önce okunur.",
            "Zararlı yazılımlar bunu güvenlik sitelerini ya da Windows Update'i engellemek veya popüler bir siteyi sahtesine yönlendirmek için kullanabilir. Reklam engelleme listeleri de burayı kullanır; onlar zararsızdır.",
            "Vallevan şüpheli satırı sorarak kaldırır ve önce dosyanın tam yedeğini alır; Değişiklikler'den geri alınabilir. Satırı kendiniz eklediyseniz dokunmayın."),
        E(["hijack:proxy*", "hijack:firefox-proxy:*"],
            "Vekil sunucu (proxy): internet trafiğinizin başka bir sunucu üzerinden geçmesini sağlayan ayar.",
            "İş yeri ya da okul ağlarında normaldir. Sizin kurmadığınız, bilgisayarın ve yerel ağın dışındaki bir adrese giden vekil sunucu ise trafiğinizi izlemek için kurulmuş olabilir.",
            "Vallevan bu kullanıcının vekil ayarını ya da sistemin WinHTTP vekilini sorarak kapatır; Değişiklikler'den geri alınabilir. İlkeyle kurulanlara ve Firefox'un kendi ayarına dokunmaz."),
        E("hijack:polic*",
            "Tarayıcı ilkeleri: kurumların tarayıcıyı yönetmek için kullandığı, kullanıcının değiştiremediği ayarlar (zorla kurulan eklenti, kilitli açılış sayfası ya da arama motoru).",
            "Kurum bilgisayarında normaldir. Ev bilgisayarında bilmediğiniz bir ilke, istenmeyen bir yazılımın tarayıcıyı ele geçirdiğini gösterebilir.",
            "Vallevan tek bir ilke değerini sorarak siler; Değişiklikler'den geri alınabilir. Bilgisayarınızı bir kurum yönetiyorsa dokunmayın."),
        E(["hijack:search:*", "hijack:startup-pages:*", "hijack:prefs"],
            "Tarayıcınızın arama motoru ve açılış sayfası.",
            "Bazı istenmeyen programlar bunları kendi reklamlı arama sayfalarına çevirir. Kendiniz seçtiyseniz sorun yoktur.",
            "Vallevan tarayıcı ayar dosyalarına dokunmaz; tarayıcının Ayarlar › Arama motoru bölümünden değiştirin. Siz seçtiyseniz \"Bunu ben seçtim\" deyin."),
        E("hijack:cert*",
            "Kök sertifikalar, bilgisayarın hangi sitelere ve programlara güveneceğini belirler. Burada gösterilenler Microsoft'un listesinde olmayan, sonradan eklenmiş olanlardır.",
            "Antivirüsler, kurum ağları ve geliştirme araçları meşru olarak kök sertifika ekler. Tanımadığınız, yakın zamanda eklenmiş bir kök ise şifreli trafiğinizin okunmasına izin verebilir.",
            "Vallevan sertifikalara dokunmaz. Tanımıyorsanız certlm.msc ya da certmgr.msc'den silebilirsiniz; tanıyorsanız \"Tanıyorum\" deyin."),
        E("repair:*",
            "Belirli bir sorun için tek tıklık onarım aracı: bir hizmeti yeniden başlatmak, bir önbelleği yenilemek ya da bir sistem aracını çalıştırmak.",
            "Bir sorun yaşamıyorsanız çalıştırmanız gerekmez; bunlar düzenli bakım değil, sorun gidermedir. Bazıları ilgili hizmeti birkaç saniyeliğine keser (ör. ağ bağlantısı).",
            "Vallevan bir aracı yalnızca siz \"Çalıştır\" deyince, gerekirse sorarak çalıştırır."),
        E(["repair:dns", "repair:flush-dns"],
            "DNS önbelleği, ziyaret ettiğiniz sitelerin adres karşılıklarını kısa süre saklar.",
            "Bir site taşındığında ya da ağ değiştiğinde eski kayıt yüzünden site açılmayabilir; önbelleği temizlemek bu durumda işe yarar. Zararı yoktur.",
            "Vallevan önbelleği boşaltır; sitelerin ilk açılışı bir an yavaş olabilir."),
        E("repair:windows-update-reset",
            "Windows Update'in bileşenlerini (servisler, indirme klasörü, imza kataloğu) sıfırlayan onarım.",
            "Güncellemeler sürekli hata veriyor ya da takılıyorsa en etkili ilk adımdır. Sorun yoksa gerekmez.",
            "Vallevan servisleri durdurur, SoftwareDistribution ve catroot2 klasörlerini yeniden adlandırır (silmez) ve servisleri yeniden başlatır; yönetici izni gerekir."),
        E("largefiles:*",
            "Ayarlardaki eşikten (varsayılan 100 MB) büyük bir dosya.",
            "Yer darlığında en çok yer açan dosyalar bunlardır: eski videolar, disk görüntüleri, yedekler. Listede olmaları silinmeleri gerektiği anlamına gelmez.",
            "Vallevan hiçbirini kendiliğinden seçmez. Seçtikleriniz çöp kutusuna taşınır; geri getirilebilir ve çöp kutusu boşaltılana kadar yer açılmaz."),
        E("duplicates:*",
            "İçeriği bayt bayt aynı olan birden fazla dosya (aynı fotoğrafın iki kopyası gibi); adlarının ve yerlerinin aynı olması gerekmez.",
            "Gereksiz kopyalar yer kaplar. Ama bazı programlar kopyaya bilerek ihtiyaç duyar (ör. bir projenin içindeki dosyalar).",
            "Hiçbiri başta seçili gelmez. Uygulanırsa her kümede en eski kopya kalır, diğerleri çöp kutusuna taşınır."),
        E("downloads:*",
            "İndirilenler klasöründe unutulmuş olabilecek bir dosya: kurulum dosyası, arşiv ya da uzun süredir dokunulmamış bir dosya.",
            "Kurulum dosyaları program kurulduktan sonra genellikle gereksizdir; eski indirmeler zamanla GB'larca yer tutabilir.",
            "Hiçbiri başta seçili gelmez. Seçtikleriniz çöp kutusuna taşınır ve gerekirse geri getirilebilir."),
        E("emptyfolders:*",
            "İçinde hiç dosya olmayan bir klasör (ya da yalnızca boş klasörler içeren bir klasör ağacı).",
            "Yer kaplamazlar, yalnızca düzeni bozarlar. Bazı programlar boş bir klasörü bilerek bekler (ör. ayar ya da proje iskeleti).",
            "Hiçbiri başta seçili gelmez. Vallevan silmeden hemen önce klasörün hâlâ boş olduğuna bakar."),
        E("disk:folder:*",
            "Disk analizinde bir klasörün kapladığı toplam alan.",
            "Yeri neyin kapladığını görmek, neyi temizleyeceğinize karar vermenin en kolay yoludur.",
            "Vallevan burada bir şey silmez. Disk haritasında klasörlere girip büyük dosyaları görebilir, istediğinizi sorarak çöp kutusuna taşıyabilirsiniz."),
        E("dns:*",
            "DNS, site adlarını (ör. ornek.com) bilgisayarın bağlanacağı adrese çeviren hizmettir; her site açılışında önce ona sorulur.",
            "Yavaş bir DNS sayfaların ilk açılışını geciktirir. Fark çoğu zaman birkaç milisaniyedir; Vallevan yalnızca belirgin bir fark varsa öneride bulunur.",
            "Vallevan DNS'i yalnızca siz \"Bunu kullan\" deyince değiştirir ve önceki ayarı saklar; \"Geri al\" ile döner."),
    ];

    private static readonly ExplanationEntry[] AllEntriesEnglish =
    [
        E(["junk:*thumbnails", "junk:thumbcache"],
            "Small previews of pictures and videos that the file manager creates. They are kept so they don't have to be made again every time you open a folder.",
            "Over time they can grow to hundreds of MB, including previews of files you deleted long ago. Deleting them is harmless; the only effect is that previews take a moment longer the first time you open a folder.",
            "Vallevan empties the cache; previews are recreated automatically as needed."),
        E("junk:@Uygulama önbellekleri",
            "Temporary files that programs keep on disk to start faster: downloaded images, compiled scripts, drawing caches. Caches of Electron, Flatpak and Snap apps are in this group too.",
            "Caches don't shrink on their own; those of programs you no longer use keep taking up space. Deleting them is safe: the program starts a little slower the first time, then rebuilds its cache.",
            "Vallevan only empties the inside of the cache folder; it doesn't touch the program or its settings. Caches that take a long time to rebuild (such as shader or model caches) come unchecked. For best results, close the program first."),
        E("junk:@Geliştirici önbellekleri",
            "Packages, build caches and logs downloaded by software development tools (npm, pip, NuGet, Gradle, Cargo, Maven…).",
            "They can reach several GB, but they are useful if you write software: if deleted, packages are downloaded again on the next build, and offline builds don't work in the meantime. If you don't write software, they can be deleted safely.",
            "Those that are expensive to download again come unchecked. If you never want to see this group, turn off \"Include developer caches\" in Settings."),
        E(["junk:@Çöp kutusu", "junk:recycle-bin"],
            "Files you deleted that haven't been removed for good yet. The trash (the Recycle Bin on Windows) is a safety net: you can bring back something you deleted by mistake.",
            "Until it is emptied, it keeps taking up the same space on disk. Emptying it, however, cannot be undone.",
            "Vallevan empties the trash; this cannot be undone from the Changes page. If there is something in it you might need, restore it first or uncheck the item."),
        E(["junk:temp", "junk:user-temp", "junk:windows-temp"],
            "Temporary files that programs leave behind while they run (/tmp and /var/tmp on Linux, %TEMP% and Windows\\Temp on Windows). Most are leftovers that a finished program forgot to delete.",
            "Only files older than the \"Temporary file age\" in Settings are listed, so the chance of hitting a file that a running program still needs is low. Deleting them is safe and frees up space.",
            "Vallevan deletes only files older than that age; on Linux, only the ones that belong to you. If an installation is half finished, it's better to finish it first."),
        E("junk:apt-cache",
            "The .deb package files that APT downloads during installs and updates (/var/cache/apt/archives).",
            "Once the packages are installed, these copies are no longer needed; they are only useful for reinstalling the same version without internet. Deleting them is safe.",
            "Vallevan runs \"apt-get clean\"; this asks for the administrator password once. Packages are downloaded again if needed."),
        E("junk:journal",
            "The systemd system log (journal): records kept by services, the kernel and apps.",
            "It helps with troubleshooting, but old records can take up GBs over time. Deleting records older than the number of days in Settings (14 by default) doesn't touch the last few days.",
            "Vallevan deletes only old records, with \"journalctl --vacuum-time\"; you are asked for the administrator password. To keep the log from growing again, also look at the suggested permanent limit."),
        E("junk:journald-limit",
            "A small settings file that puts a permanent size limit on the system log (/etc/systemd/journald.conf.d/90-vallevan.conf, SystemMaxUse=500M).",
            "Without a limit, the log grows again even after it is cleaned. For most people 500 MB means weeks of records, which is enough for troubleshooting.",
            "If applied, the file is written and journald is restarted; you are asked for the administrator password. The item comes unchecked and can be undone from the Changes page."),
        E("junk:snap:*",
            "Old versions that Snap keeps for apps. Snap keeps them so it can go back to the previous version if an update causes problems.",
            "Each old version can take as much space as the whole app. Deleting it only removes the option to go back to an earlier version of that app; the version you use is not affected.",
            "Vallevan removes only disabled (unused) versions, with \"snap remove --revision\"; you are asked for the administrator password."),
        E(["junk:crash-own", "junk:crash-sys", "junk:*/systemd/coredump", "junk:crash-user", "junk:crash-system", "junk:wer-user", "junk:wer-system"],
            "Reports and memory dumps left behind when a program crashes (apport reports and coredumps on Linux, crash dumps and Windows Error Reporting on Windows).",
            "They help developers find the bug; if you are not going to report the problem, they are of no use to you. A single memory dump can be hundreds of MB.",
            "Vallevan deletes them; for those in system folders, administrator permission is requested. On Windows, system dumps from the last 7 days are kept so the cause of a recent blue screen can still be found."),
        E(["junk:rotated-logs", "junk:update-logs", "junk:cbs-logs"],
            "Old log files: /var/log archives that logrotate has compressed and set aside on Linux, and Windows Update, DISM and CBS logs on Windows.",
            "They are only needed when looking into a past problem. Deleting them is safe; current log files are not touched.",
            "Vallevan deletes these files; administrator rights are needed."),
        E(["junk:xsession", "junk:*.xsession-errors.old"],
            "The desktop session's error log (~/.xsession-errors) and its old copy. Some apps write to it all the time.",
            "The file sometimes reaches hundreds of MB. Because it is in use while you are signed in, it is not deleted, only emptied; its old copy (.old) is deleted.",
            "Vallevan empties the file; your session is not affected. If it grows back quickly, an app may be reporting errors all the time."),
        E(["junk:wu-download", "junk:do-cache"],
            "Update files downloaded by Windows Update, and the cache of Delivery Optimization (sharing updates with computers on your local network).",
            "Once updates are installed, these files are usually no longer needed. If an update is downloading or installing right now, it's best to wait.",
            "Vallevan deletes the contents of the folders; administrator rights are needed. The Delivery Optimization cache comes unchecked; Windows also manages it on its own."),
        E("junk:windows-old",
            "The Windows.old folder, where the old installation is kept when you upgrade Windows to a major new version.",
            "It can be several GB and is only needed to go back to the previous Windows version; Windows also deletes it on its own after a while. If you are happy with the new version, it can be deleted.",
            "Vallevan doesn't delete this folder itself; it only shows its size. The button on the item opens the Windows Disk Cleanup tool; select \"Previous Windows installation(s)\" there."),
        E(["junk:shader-cache", "junk:steam-shadercache:*"],
            "Compiled shaders of the graphics driver and of games (DirectX, NVIDIA, AMD and Steam caches).",
            "If deleted, games and some apps may stutter on first launch until the shaders are compiled again. That's why they come unchecked; leave them alone unless you are short on space.",
            "Vallevan deletes them only if you check them. If a game shows graphical glitches, deleting the cache sometimes helps."),
        E("junk:iconcache",
            "The icon cache that File Explorer keeps so it can show icons quickly.",
            "When it gets corrupted, icons may look wrong or blank. Deleting it is safe; Windows rebuilds the cache.",
            "Vallevan deletes the files; files that can't be deleted (in use) stay where they are. Icons refresh the next time you sign in or when File Explorer restarts."),
        E("junk:inetcache",
            "A web cache (INetCache) left over from Internet Explorer and still used by Office and some Windows components.",
            "It is kept so pages and images don't have to be downloaded again; deleting it is safe, only first loads get a little slower.",
            "Vallevan deletes the contents of the folder; files that can't be deleted (in use) stay where they are."),
        E("junk:installer-patchcache",
            "Copies that Windows Installer keeps ($PatchCache$) so it can apply patches to installed programs again.",
            "If deleted, some programs may ask for the installation media during a repair or uninstall. That's why it comes unchecked.",
            "If you are not short on space, leave it. If you want to delete it, check it; administrator rights are needed."),
        E("junk:disk-cleanup",
            "A shortcut to the Windows Disk Cleanup tool (cleanmgr); it is especially good at cleaning old Windows Update files.",
            "Windows itself is what can remove these files safely; Vallevan doesn't touch their contents.",
            "The button on the item opens Disk Cleanup; choose \"Clean up system files\" and check what you want."),
        E("packages:autoremove",
            "Dependencies that were once installed for another package and that no package needs anymore.",
            "They take up space and are downloaded for nothing during updates. Since apt only picks packages that were installed automatically and that nothing asks for, removing them is usually safe.",
            "Vallevan runs \"apt-get autoremove\"; you are asked for the administrator password. If you see a program you use directly in the details list, don't apply the item."),
        E("packages:residual-config",
            "Settings files that removed packages left on the system (the ones in the \"rc\" state in dpkg).",
            "They take very little space; their only use is to bring back the old settings if the package is installed again. Cleaning them doesn't speed up the system, it only tidies the list.",
            "Vallevan deletes them with \"apt-get purge\"; you are asked for the administrator password. Your personal settings in your home folder are not affected."),
        E("packages:kernel:*",
            "An old Linux kernel that has piled up through updates. The kernel running now and the newest one are not in this list.",
            "Each kernel takes a few hundred MB and can fill up the /boot partition. On the other hand, an old kernel is a fallback: if a new version causes problems, you can go back to it from the boot menu.",
            "The items come unchecked; keeping at least one old kernel is a good habit. If you want to remove one, check it; you are asked for the administrator password."),
        E("packages:flatpak-unused",
            "Runtimes and extensions that no installed Flatpak app uses.",
            "They are left behind as apps are updated or removed and can take up GBs. Removing them doesn't affect installed apps.",
            "Vallevan runs \"flatpak uninstall --unused\". The item comes unchecked; if an app needs them later, they are downloaded again."),
        E("packages:docker:*",
            "Docker's unused images, stopped containers, build cache and orphaned volumes.",
            "They pile up quickly during development. Deleting the build cache is safe; stopped containers and especially volumes take the data inside them with them.",
            "Anything that can cause data loss comes unchecked. Before deleting volumes, make sure they hold nothing you will need, such as a database."),
        E(["privacy:*cache", "privacy:*cache2"],
            "Images, scripts and files that your browser (or email or messaging app) keeps from the pages you visit.",
            "They are kept so sites open faster; even without personal data, they carry traces of where you browse. Deleting them is safe: sites open a little slower once, and no data is lost.",
            "Vallevan deletes the cache; it doesn't touch it while the browser is open, and the item says so. Closing the browser first is enough."),
        E("privacy:*history",
            "The browser's history of visited pages, and the address bar suggestions based on it.",
            "If you share the computer, it shows where you have browsed. Deleting it doesn't affect your sign-ins or open tabs, but address bar suggestions are reset. In Firefox, history is in the same file as bookmarks (places.sqlite): deleting it deletes your bookmarks too.",
            "The item comes unchecked; Vallevan deletes it only while the browser is closed. In Firefox, export your bookmarks or make sure sync is on before deleting."),
        E(["privacy:*cookies", "privacy:*cookies.sqlite", "privacy:cookies:*"],
            "Cookies are small records that sites leave in your browser: whether you are signed in, language and cart preferences, but also tracking IDs.",
            "Deleting them makes it harder for sites to track you; the price is being signed out of every site. That's why they come unchecked.",
            "Cookies of sites you add in Settings › Cookie exceptions are kept (the \"except exceptions\" item) and the rest are deleted. Cookies are not touched while the browser is open."),
        E("privacy:*:logins",
            "The browser's saved sign-in data: the user names and passwords you stored (Login Data).",
            "If deleted, these passwords are gone from the browser; without sync or another backup, they don't come back. Deleting them makes sense on a shared computer or one you are going to sell.",
            "The item comes unchecked, and Vallevan deletes it only if you choose it, while the browser is closed. First make sure your passwords are in a password manager or synced to your account."),
        E(["privacy:*:forms", "privacy:*formhistory.sqlite"],
            "Autofill suggestions that Firefox keeps from what you typed into forms (name, address, search words).",
            "If someone else uses the same computer, they can see what you typed. Deleting it only resets the suggestions; saved passwords are not touched.",
            "The item comes unchecked; Vallevan deletes it only while Firefox is closed."),
        E("privacy:*sessionstore-backups",
            "Backups that Firefox keeps so it can bring back closed tabs and the previous session.",
            "They show which pages were open. If you delete them, Firefox may not be able to restore the previous session after a crash.",
            "The item comes unchecked; Vallevan deletes it only while Firefox is closed."),
        E("privacy:recent",
            "The list of files you opened recently (the desktop's \"Recent\" list on Linux, Recent items on Windows).",
            "It lets you get back to files quickly, but others can see what you opened. Clearing it doesn't touch the files themselves, it only empties the list.",
            "Vallevan resets the list. If you want GNOME to stop keeping the list at all, you can use Repair Tools › \"Turn off recent file tracking\"."),
        E(["privacy:*_history", "privacy:*.lesshst", "privacy:*.wget-hsts", "privacy:*.viminfo", "privacy:*.shada"],
            "The history of commands you typed in the terminal and in editors (bash, zsh, python, vim, mysql, psql…).",
            "It lets you go back to earlier commands with the up arrow. If you ever typed a password or secret key in a command, it sits here as plain text.",
            "The item comes unchecked. An open terminal may write its history again when it closes; it's best to clean up after closing your terminals."),
        E("privacy:*zeitgeist",
            "Zeitgeist is the desktop's activity log that records which files and apps you used, and when.",
            "Some search and \"recent activity\" features use it; from a privacy point of view, it keeps a detailed trail.",
            "The item comes unchecked; if you delete it, the log starts again, empty."),
        E("privacy:@Windows izleri",
            "Lists in which Windows remembers what you used recently: jump lists, Run (Win+R) and File Explorer address and search history, activity history, notification history.",
            "They give quick access, but others can see what you opened and searched for. Clearing them doesn't touch your files.",
            "Vallevan deletes the lists you choose; some come unchecked. The lists fill up again as you keep using the computer."),
        E("privacy:@Microsoft Office",
            "The list of recently opened documents and locations in Microsoft Office apps (Word, Excel, PowerPoint…).",
            "It lets you get back to documents quickly; others can see which files you work with. Deleting it doesn't touch the documents.",
            "The item comes unchecked; Vallevan only clears the list."),
        E(["startup:autostart:*", "startup:reg:*", "startup:file:*"],
            "A program that starts automatically when you sign in.",
            "Each one makes startup a little longer and uses memory in the background. Not all of them are unnecessary: cloud sync, a password manager or driver helpers may be useful to you.",
            "Vallevan doesn't turn these off on its own. You can stop it from starting at sign-in with the button on the item; this can be undone from the Changes page. Before disabling an entry you don't recognize, it's a good idea to search for its name."),
        E("startup:user-unit:*",
            "A user service that starts with your session (systemd --user).",
            "Most are part of the desktop (sound, indexing, sync); some come from programs you installed.",
            "No button is offered for services that keep the desktop running. You can stop the others and remove them from startup with the button on the item; this can be undone from Changes."),
        E("startup:task:*",
            "A scheduled task that runs when you sign in. Some programs start themselves from Task Scheduler instead of the Startup list.",
            "Updaters and helper tools are usually here and can slow down startup. Microsoft's own tasks are not listed.",
            "Vallevan only shows information for these items. If you want to turn one off, use the program's own \"start at sign-in\" option or Task Scheduler."),
        E("processes:pid:*",
            "A program or background process running right now, with its memory and processor use.",
            "A process using a lot of memory or processor time can slow the computer down, but high use alone is not a problem (a browser, a build, a game). System processes that keep the desktop running are protected.",
            "Vallevan doesn't close processes on its own. You can end a frozen program with the button on the item; unsaved work is lost."),
        E(["processes:drop-caches", "processes:empty-working-sets"],
            "\"Memory cleaning\": it empties the kernel's file cache on Linux (drop_caches) and the working sets of programs on Windows (EmptyWorkingSet).",
            "Free memory is wasted memory; the operating system uses it to speed things up. Emptying it doesn't speed up the computer and often slows it down for a short while; it only makes sense for measuring or troubleshooting.",
            "The item comes unchecked and Vallevan doesn't recommend it; you can still check and apply it if you want."),
        E("processes:swap",
            "Swap space: where rarely used data is moved to disk for a while when memory is full.",
            "Some swap use is normal. If it stays high and the computer stutters, there may not be enough memory.",
            "Vallevan doesn't change anything here. If things are slow, close programs and tabs you aren't using; if it happens often, more memory may be worth considering."),
        E(["services:unit:*", "services:svc:*"],
            "A service of the operating system that runs in the background (systemd on Linux, Services on Windows).",
            "Most services are needed for the system to work; some are only for a specific piece of hardware or feature. Turning off an unneeded service gains little, while turning off the wrong one can cost a lot.",
            "Vallevan never turns off a service on its own; no button is offered for protected services. You can stop a service you are sure about or remove it from startup; this can be undone from Changes."),
        E(["diskopt:fstrim-timer", "diskopt:fstrim-now", "health:trim"],
            "TRIM tells an SSD which blocks are no longer in use, which helps it keep its write speed and lifespan. On Linux the weekly fstrim timer does this; on Windows, the system's own setting does.",
            "If TRIM is off, the SSD may slow down over time. Turning it on is safe and is already the default on current systems.",
            "If it's off, Vallevan turns it on; this is a safe fix that can be applied without asking. \"Run TRIM now\" runs it once without waiting; it isn't required."),
        E(["diskopt:btrfs-defrag", "diskopt:ext4-frag-analyze", "diskopt:fs", "health:defrag*"],
            "Fragmentation means a file is stored on the disk in scattered pieces; defragmenting puts the pieces next to each other.",
            "It only slows down spinning disks (HDD) noticeably; on an SSD, fragmentation doesn't affect speed and defragmenting causes needless writes. The ext4 and btrfs file systems on Linux already keep fragmentation low.",
            "Vallevan runs defragmentation only if you ask. On btrfs, if there are snapshots, defragmenting can split shared blocks and increase disk usage. On Windows, keeping the weekly \"Optimize Drives\" task turned on is enough."),
        E("updates:apt-lists",
            "The list that tells APT which packages have new versions (refreshed with apt update).",
            "If the list is old, neither Vallevan nor apt can see pending updates; security patches may be missed.",
            "If the list is older than 7 days, Vallevan refreshes it with \"apt-get update\"; this only downloads the list and installs nothing."),
        E(["updates:apt:*", "updates:snap:*", "updates:flatpak:*", "updates:winget:*"],
            "An installed program has a new version.",
            "Updates bring bug fixes and security patches; those from the security repository are especially important. Very rarely, a new version can cause problems.",
            "Vallevan updates with the package manager (apt, snap, flatpak, winget) and never removes a package. If a program has to stay at a certain version, use the hold or pin option on the item."),
        E(["updates:flatpak-eol:*", "updates:flatpak-eol-app:*"],
            "A Flatpak app or runtime that its developer no longer updates (end of life).",
            "Software that has reached its end of life gets no security patches. Often the app's new version has moved to a new runtime, and updating is enough.",
            "Vallevan doesn't change this itself. Update the app first; if no update comes, consider installing it from another source or removing it. If there is nothing to do, you can set it aside for 30 days with \"No update available\"."),
        E("updates:needrestart",
            "Services that still use old copies of updated libraries in memory.",
            "The update was written to disk, but these services keep running the old (unpatched) code until they restart.",
            "Vallevan restarts only services that can be restarted safely, and asks first; it doesn't touch session, network and remote desktop services. For the rest, restart the computer at a convenient time."),
        E(["updates:reboot", "security:reboot"],
            "An installed update (usually the kernel or a system component) is waiting for a restart to finish.",
            "Until you restart, the new version, including its security patches, doesn't take effect. It isn't urgent, but it's better not to put it off for more than a few days.",
            "Vallevan doesn't restart the computer itself. Save your work and restart at a convenient time; if you can't do it now, you can set it aside for a day."),
        E(["updates:snap-hold", "updates:snap-held:*", "updates:pin:*"],
            "Holding a program's automatic updates, or pinning it to a certain version (a hold in Snap, \"Stay on this version\" in winget).",
            "It helps if a new version causes problems or you don't want updates in the middle of your work. Holding for a long time also holds back security patches.",
            "Vallevan sets a hold only when you choose it, and it can be undone from Changes. Once the problem is gone, remove the hold or pin and turn updates back on."),
        E("updates:windows-update",
            "When Windows Update last installed updates successfully.",
            "If no updates have been installed for more than 30 days, security patches may be missing. Sometimes it is only a pending restart or a stuck download.",
            "Vallevan doesn't run Windows Update itself: go to Settings › Windows Update › Check for updates. If it gets stuck, Repair Tools › \"Reset Windows Update components\" helps."),
        E("security:firewall",
            "A firewall filters connections coming into your computer from outside; unless you allow it, other devices on the network can't reach the services running on it.",
            "It matters especially on shared networks such as cafes, schools and hotels. Even at home behind your router, it is extra protection; having it on doesn't affect everyday use.",
            "If it's off, Vallevan turns it on. Before that, it adds rules that allow only your local network for your listening services (such as remote desktop or file sharing), and if it can't add them, it doesn't turn it on; this way you don't lose access from your own network. This can be undone from Changes."),
        E("security:ssh-root",
            "SSH lets you connect to your computer over the network with a command line. This setting allows signing in directly as \"root\" (the most powerful account).",
            "Because root exists with the same name on every system, it is the first target of automated password-guessing attacks. With this off, you sign in with your own account and use sudo.",
            "After asking, Vallevan writes a small settings file that turns off PermitRootLogin and reloads SSH; this can be undone from Changes. If you have an automated task that signs in as root, adjust it first."),
        E(["security:ssh-password", "security:ssh"],
            "Whether the SSH server is running, and whether it accepts sign-in with a password.",
            "While password sign-in is on, automated attempts from the network can try to guess your password; signing in with a key is much safer. If the SSH server isn't running at all, this risk doesn't exist.",
            "Vallevan doesn't turn this off itself, because if your key doesn't work you could lock yourself out. First check that you can sign in with your key, then set PasswordAuthentication no in the sshd settings."),
        E("security:unattended",
            "unattended-upgrades is the Ubuntu/Debian tool that installs security patches in the background without any effort from you.",
            "Most patches close known security holes; installing them automatically keeps you protected even if you forget to update.",
            "If it's off, Vallevan installs and turns on the tool; this is a safe fix that can be applied without asking, and it can be undone from Changes."),
        E("security:sec-updates",
            "Security updates waiting to be installed.",
            "These packages close known security holes; the sooner they are installed, the better. If there are more than 10, the severity goes up.",
            "Vallevan upgrades only these packages and never removes a package; you are asked for the administrator password. Installed updates are not undone."),
        E(["security:release", "security:windows-version"],
            "Whether this version of your operating system gets security updates, and when its support ends.",
            "A version whose support has ended gets no patches for new security holes; the risk grows every month. If the date is close, it's time to plan an upgrade. On Windows 10, Extended Security Updates (ESU) can extend support for a while.",
            "Vallevan doesn't upgrade the version; the item describes the upgrade path for your distribution or Windows version. If you can't do it now, you can set it aside for 30 days."),
        E(["security:screenlock", "security:idle"],
            "The screen lock protects your session with a password when you step away from the computer; when the idle time runs out, the screen locks by itself.",
            "Without a lock, someone else can reach your email and files through your open session. Even if you are alone at home, it matters the day you take your laptop out.",
            "Vallevan turns on the lock and, if there is no idle delay at all, sets it to 5 minutes; both can be undone from Changes. You can change the delay in your desktop's Privacy / Screen Lock settings."),
        E(["security:autologin", "security:autologon"],
            "Automatic sign-in: your account opens without asking for a password when the computer starts.",
            "It's convenient, but anyone who turns on the computer can reach your files and your signed-in browser sessions; the risk grows if the laptop is stolen.",
            "On Linux you can turn it off in Settings › Users (the button on the item opens it). On Windows, Vallevan turns it off after asking; this can be undone from Changes."),
        E("security:autologon-password",
            "The password that Windows stores as plain text in the registry for automatic sign-in (DefaultPassword).",
            "Any program that can read this value sees your password. If you don't use automatic sign-in, it isn't needed at all.",
            "After asking, Vallevan deletes this value; the deleted password is not brought back."),
        E("security:home-perms",
            "Whether your home folder is open to other user accounts on the same computer.",
            "If you share the computer, other accounts can read your documents. If you are the only user, the risk is low, but closing it does no harm.",
            "Vallevan sets the permission to 750 (other users can't get in); this can be undone from Changes."),
        E("security:ssh-perms",
            "The file permissions of your SSH keys (~/.ssh).",
            "If someone else can read your private key, they can sign in to servers as you; that's also why ssh refuses to use a key whose permissions are too loose.",
            "Vallevan sets the folder to 700 and private keys to 600; this can be undone from Changes."),
        E(["security:luks", "security:bitlocker"],
            "Disk encryption (LUKS on Linux, BitLocker or Device encryption on Windows): the data on the disk can only be read with the password or the computer's security chip.",
            "If the computer is stolen or the disk is taken out, every file on an unencrypted disk can be read. The risk is lower for a desktop computer and higher for a laptop.",
            "Vallevan doesn't turn on encryption itself. On Linux it is usually chosen during installation; on Windows it is turned on in Settings › Privacy & security › Device encryption, or with BitLocker. Before turning it on, save the recovery key in a safe place."),
        E("security:bitlocker-recovery*",
            "The BitLocker recovery key: a 48-digit number that is the only way to unlock the encrypted disk when it doesn't recognize your Windows password or the hardware.",
            "If there is no key, or you don't know where it is, you may lose access to all your data after a BIOS update or a motherboard change.",
            "If there is no key at all, Vallevan adds one after asking. \"Save key to file…\" writes it only to a file you choose; it may also be stored in your Microsoft account. If you have backed it up, choose \"I've backed it up\"."),
        E("security:secureboot",
            "Secure Boot is a UEFI feature that allows only a signed boot loader and kernel to run while the computer starts.",
            "It protects against malware that settles in before the system starts. Some setups turn it off on purpose for unsigned drivers; it being off is not a sign of an attack by itself.",
            "Vallevan can't change this setting; it is turned on in the BIOS/UEFI settings. Before turning it on, check whether you use an unsigned driver (such as a graphics driver you installed by hand); if the hardware doesn't support it, you can leave it."),
        E("security:secureboot-certs",
            "The 2023 certificates that replace the 2011 certificates Microsoft uses for Secure Boot.",
            "The old certificates expire in 2026; without the new ones, the computer may not get boot security updates in the future. The computer keeps starting as usual.",
            "Vallevan can't install this itself. Install all Windows updates, then look for a UEFI/BIOS update from the manufacturer; if there is no update, you can set it aside for 30 days."),
        E("security:hsi",
            "Hardware security level (HSI): the rating from 0 to 5 that fwupd gives the computer's hardware and firmware protections.",
            "Most criteria depend on the hardware; a low level is not a danger by itself, it only shows which protections are missing. It doesn't affect the health score.",
            "Unmet criteria are listed on the item; some can be fixed with a BIOS setting or a manufacturer update. It can't be measured in a virtual machine."),
        E("security:apparmor",
            "AppArmor is a security layer that lets programs reach only the files and resources they are allowed to; it is on by default in Ubuntu.",
            "If it's off, a security hole in one program can spread to the rest of the system more easily.",
            "Vallevan doesn't turn it on itself; follow the step on the item (enable the service and remove apparmor=0 from the kernel command line)."),
        E("security:sources",
            "Third-party package sources added to the system (PPAs and external repositories).",
            "Packages from these sources are installed with administrator rights; the owner of a source can install anything on your system. Sources you know and trust are fine.",
            "Vallevan doesn't change this list, it only shows it. You can remove a source you no longer use or don't recognize in Software & Updates › Other Software."),
        E("security:defender",
            "Microsoft Defender is the built-in virus protection of Windows; it scans files as they are opened and updates its signatures regularly.",
            "If real-time protection is off (and there is no other antivirus), harmful files can run unnoticed; old signatures don't recognize new threats. If another antivirus is installed, it's normal for Defender to be passive.",
            "If the signatures are old, Vallevan updates them. If protection is off, turn it on in Windows Security › Virus & threat protection."),
        E(["security:pua", "security:tamper", "security:controlled-folders"],
            "Extra protections in Defender: blocking potentially unwanted apps (PUA), Tamper Protection, and Controlled folder access against ransomware.",
            "PUA blocking stops unwanted programs such as adware; Tamper Protection keeps malware from turning Defender off. Controlled folder access is strong, but it can also keep some programs from writing to your documents.",
            "Vallevan can turn on PUA blocking; it turns on Controlled folder access only if you check it. Tamper Protection can only be turned on in Windows Security."),
        E("security:uac",
            "User Account Control (UAC) is the window that asks for your approval when a program wants administrator rights.",
            "If it's off, or grants rights without asking, a harmful program can change the system without you knowing.",
            "Vallevan returns UAC to its default level (a safe fix applied without asking); it takes effect after a restart. This can be undone from Changes."),
        E("security:smartscreen",
            "SmartScreen is the Windows feature that warns you before you run an unrecognized program downloaded from the internet.",
            "If it's off, a fake or harmful installer opens without a warning. Having it on only adds a confirmation window for unrecognized files.",
            "Vallevan sets SmartScreen to the \"Warn\" level; this can be undone from Changes."),
        E("security:smb1",
            "SMBv1 is the old file sharing protocol of Windows; apart from very old NAS devices and printers, nothing uses it.",
            "It has security holes that large outbreaks such as WannaCry used. Current devices use SMBv2/v3.",
            "Vallevan turns it off after asking; it takes effect after a restart. If you lose access to a very old network device, you can undo it from Changes."),
        E("security:rdp",
            "Remote Desktop lets you connect to this computer over the network and use it.",
            "If you use it, that's fine. If you don't, keeping it off closes a door that is a frequent target when it is left open to the internet.",
            "Vallevan doesn't change this; the button on the item opens the Remote settings of Windows."),
        E("security:wuauserv",
            "The Windows Update service is the background service that downloads and installs updates.",
            "If it's disabled, security patches never arrive. Some \"speed-up\" tools turn this service off.",
            "Vallevan returns the service to its default startup type (manual); Windows starts it when needed. This can be undone from Changes."),
        E(["security:memory-integrity", "security:lsa-protection", "security:driver-blocklist", "security:smart-app-control"],
            "Extra layers that protect the Windows kernel and passwords: Memory integrity (Core isolation), LSA protection, the vulnerable driver blocklist and Smart App Control.",
            "They make things harder for harmful drivers and password-stealing tools. Because some old drivers or game anti-cheat tools may not work with them, they are shown as information; they don't lower the score.",
            "Vallevan turns on the ones that can be turned on only if you check them; most need a restart. If a device stops working after you turn one on, you can turn it off in Windows Security › Device security."),
        E("antitracking:tracking:*",
            "An operating system setting that collects data about you or shows ads and suggestions.",
            "Turning it off doesn't affect security and doesn't break the computer; it only reduces the data shared and the distracting suggestions. Leaving it on is not a danger either.",
            "Vallevan turns off the settings you choose and saves how they were before; \"Undo\" restores them with one click."),
        E(["antitracking:tracking:apport", "antitracking:tracking:whoopsie"],
            "Ubuntu's crash reporters: when a program crashes, they prepare a report and, if you allow it, send it to Canonical.",
            "Reports help get bugs fixed, but they can carry pieces of the crashed program's memory. Turning them off doesn't affect how the system works.",
            "Vallevan stops the services and turns them off in the settings file; you are asked for the administrator password. \"Undo\" restores the previous state."),
        E("antitracking:tracking:popcon",
            "Popularity-contest: an optional survey that regularly sends the list of your installed packages to Debian/Ubuntu.",
            "It is anonymous and helps the distribution decide which packages to focus on; not taking part breaks nothing.",
            "Vallevan turns off participation; you are asked for the administrator password. It can be turned back on with \"Undo\"."),
        E(["antitracking:tracking:motd-news", "antitracking:tracking:apt-news"],
            "The news and Ubuntu Pro promotions that Ubuntu shows when you log in to a terminal and in apt output.",
            "They mean regular requests to a server, and the content is mostly promotional. Turning them off doesn't affect updates.",
            "Vallevan turns off these news items; they can be turned back on with \"Undo\"."),
        E(["antitracking:tracking:ubuntu-report", "antitracking:tracking:ubuntu-insights"],
            "The system report and data sharing that Ubuntu asks about during installation (hardware, language, installation details).",
            "It is optional; not sharing doesn't affect any feature.",
            "Vallevan saves your choice not to share; it can be changed with \"Undo\"."),
        E(["antitracking:tracking:adid", "antitracking:tracking:telemetry", "antitracking:tracking:activity", "antitracking:tracking:tailored"],
            "Diagnostic data, the advertising ID and activity history in Windows, and the suggestions personalized with this data.",
            "The advertising ID lets apps recognize you and show ads; diagnostic data goes to Microsoft. At the lowest level, Windows keeps getting security updates.",
            "Vallevan sets the settings you choose to the lowest level and saves how they were before; \"Undo\" brings them back."),
        E(["antitracking:tracking:start-suggestions", "antitracking:tracking:start-recommendations", "antitracking:tracking:lockscreen-tips", "antitracking:tracking:settings-suggestions", "antitracking:tracking:tips", "antitracking:tracking:explorer-sync-ads", "antitracking:tracking:web-search"],
            "Suggestions, tips and promotions that Windows shows in the Start menu, on the lock screen, in Settings and in File Explorer, and Bing results in Start search.",
            "Most promote products of Microsoft or its partners; turning them off doesn't affect how Windows works. With web results off, Start search looks only on your computer.",
            "Vallevan turns off the settings you choose; \"Undo\" turns them back on. Major Windows updates sometimes turn these back on; the Dashboard tells you when that happens."),
        E(["antitracking:tracking:copilot", "antitracking:tracking:edge-sidebar", "antitracking:tracking:recall", "antitracking:tracking:click-to-do"],
            "The AI features of Windows: the Copilot and Edge sidebars, Recall (regular snapshots of the screen) and Click to Do.",
            "If you use them, they can stay on. Recall keeps a searchable record of everything that appears on your screen; if you don't use it, turning it off improves privacy.",
            "These come unchecked; Vallevan turns them off with a policy only if you choose them, and \"Undo\" brings them back."),
        E("flatpak-permissions:flatpak-perm:*",
            "What a Flatpak app can reach outside its sandbox: such as your whole home folder, system files, all devices or the session bus.",
            "Broad permissions make it easier for a security hole in the app to reach your files. But they are often needed for the app to do its job (for example a file manager or an editor).",
            "\"Restrict access\" narrows the permissions only in your own user settings and saves how they were before; if the app can't open something, \"Undo\" brings them back. Graphics acceleration is kept."),
        E(["health:failed:*", "health:failed"],
            "A system service that keeps failing when it starts or while it runs.",
            "Sometimes it doesn't matter (a service for a device that isn't plugged in), sometimes it shows that a feature isn't working. If the same service fails at every startup, it's worth a look.",
            "Vallevan can clear the service's \"failed\" mark or try to restart it. To find the cause, check its log with the step on the item; if the service isn't needed, disable it."),
        E(["health:boot", "health:boot-culprits"],
            "How long the computer takes to start, and the services that hold up startup the most.",
            "A service that takes long doesn't always slow down startup; many start in parallel or in the background. \"Delaying startup\" shows separately the chain that really makes you wait.",
            "Vallevan only shows information for these items. If the waiting chain has a service you recognize and don't need, you can remove it from startup in Services."),
        E("health:wait-online:*",
            "The service that waits at startup until the network connection is fully up (NetworkManager-wait-online or systemd-networkd-wait-online).",
            "It is only needed if a network folder (such as NFS or SMB) is connected at startup, or for server services that need the network. On a desktop computer it often adds seconds to startup for nothing.",
            "Vallevan suggests this only if there is no network folder, and removes it from startup after asking; this can be undone from Changes."),
        E("health:indexer:*",
            "The desktop search indexer (GNOME LocalSearch/Tracker or KDE Baloo): it adds the contents of your files to an index so you can find them quickly.",
            "It is useful for search; but if you have many files, the first indexing run can keep the processor and disk busy, and the index takes up space.",
            "If you have problems, \"Reset index\" builds the index again from scratch (it doesn't touch your files). If you never use it, choose \"Turn off indexing\"; both ask first, and turning it off can be undone from Changes."),
        E(["health:journal-errors", "health:events"],
            "The number of error records written to the system log since this startup (in the last 24 hours on Windows).",
            "Every system has some error records, and most are harmless. What matters is a sudden rise in the number, or the same error repeating all the time.",
            "Vallevan doesn't change these records. If you have a problem, the sample lines and the log viewer help you find what is failing."),
        E(["health:oom", "health:pressure"],
            "Memory pressure and out-of-memory (OOM) events: moments when memory runs short and the system makes programs wait or closes them.",
            "It can happen now and then. If it happens often, the computer stutters and programs close on their own; that shows there isn't enough memory.",
            "Vallevan doesn't change anything here. Keep fewer programs and tabs open at the same time; if there is no swap space, adding some helps."),
        E("health:swap",
            "Swap space is where rarely used data is moved to disk for a while when memory is full. This computer has none.",
            "On a computer with less than 8 GB of memory and no swap, programs can close suddenly when memory fills up.",
            "Vallevan doesn't create swap. Installing the zram-tools package (compressed swap in memory) or adding a swap file is the easiest solution."),
        E(["health:full:*", "health:inode:*", "disk:volume:*"],
            "How full a disk partition is.",
            "Above 90%, updates may fail, programs can't save files and the system slows down. On Linux, if the inode table fills up, new files can't be created even when there is free space.",
            "You can free up space with Junk Files, Large Files and Disk Analysis (the disk map). Vallevan doesn't delete user files on its own."),
        E(["health:smart:*", "health:disk*"],
            "The disk's own health measurements (SMART): reallocated or unreadable sectors, media errors, wear.",
            "If these counters have started to rise from zero, the disk may be wearing out; disks often fail without warning. High wear alone doesn't mean the disk is failing.",
            "Vallevan can't repair the disk. If there is a warning, first back up your important files, then plan to replace the disk. Vallevan records the values every day and tells you when they go up."),
        E("health:forecast:*",
            "An estimate of when your disk may fill up, based on how fast it has been filling in recent weeks.",
            "It is an estimate, not a certainty; the number of measurements and the confidence level are shown on the item. If the disk will fill up in less than 60 days at this rate, freeing up space early avoids surprises.",
            "\"Open disk map\" shows what is taking up the space. You can free up space with Junk Files and Large Files."),
        E("health:ntp",
            "Whether the clock is synced automatically with time servers on the internet.",
            "If the clock drifts by a few minutes, secure websites may show certificate errors, and sign-in and two-step verification codes may not work.",
            "If it's off, Vallevan turns on automatic sync; this is a safe fix that can be applied without asking."),
        E("health:battery:*",
            "How much energy the battery can hold now when fully charged, compared with when it was new.",
            "Batteries wear out over time; as this ratio falls, you get less time from one charge. Below 50%, you may want to consider replacing the battery.",
            "Vallevan can't repair the battery. If the laptop is plugged in most of the time, a charge limit (such as 80%) slows down wear."),
        E("health:charge-limit*",
            "A charge limit makes the battery stop at, for example, 80% instead of 100%.",
            "On laptops that stay plugged in, it clearly slows down battery wear; in return, you get less time from one charge.",
            "On Linux, Vallevan sets the limit on supported laptops after asking, and it can be undone from Changes. On Windows there is no general way; Vallevan finds and opens the manufacturer's tool."),
        E("health:power-managers",
            "More than one power management tool is running at the same time (TLP, power-profiles-daemon, auto-cpufreq).",
            "These tools can pull the same settings in different directions and make battery life and performance unpredictable.",
            "Vallevan doesn't turn one off itself; which one stays is your choice. The step on the item says what to do for the combination it found."),
        E("health:uptime",
            "When the computer was last restarted.",
            "Not restarting for a long time delays updates from taking effect. On Windows, because of fast startup, \"Shut down\" doesn't count as a full restart.",
            "Choose \"Restart\" at a convenient time; if you can't do it now, you can set it aside for 7 days."),
        E("health:dpkg-audit",
            "The consistency of the package database (dpkg): is there an install or removal that was left half done?",
            "If an installation is interrupted, later updates and installs fail; the system can't be updated until the problem is solved.",
            "After asking, Vallevan tries to finish the interrupted work with \"apt-get -f install\"; you are asked for the administrator password."),
        E(["health:fwupd", "drivers:fwupd:*"],
            "Firmware updates: the built-in software of hardware such as the BIOS/UEFI, SSD or touchpad; on Linux they come through fwupd.",
            "They contain bug and security fixes. They are done with care, because a power cut during an update can damage the device.",
            "Update while your laptop is plugged in. You can install them from the Drivers section or with the step on the item; some updates need a restart."),
        E(["health:desktop:*", "shortcuts:lnk:*"],
            "A broken shortcut or menu entry: the program it tries to open is no longer there.",
            "It does no harm, but it shows an error when clicked and clutters the menu; it is usually left over from an uninstalled program. Shortcuts whose target is on a disk that isn't connected, or on a removable disk, are not counted as broken.",
            "On Windows the shortcut is moved to the Recycle Bin, and it is checked again right before it is moved; on Linux the menu file is deleted after asking."),
        E("health:winsxs",
            "The component store (WinSxS): files Windows keeps so it can uninstall updates and repair components.",
            "It looks bigger in File Explorer than it really is, because most of its files are shared with the system. If DISM suggests a cleanup, old components that newer ones have replaced can be deleted.",
            "After asking, Vallevan runs \"DISM /StartComponentCleanup\"; it can take a long time. Afterwards, some old updates can no longer be uninstalled."),
        E("health:hiberfil",
            "The hibernation file (hiberfil.sys): the file where the contents of memory are written to disk for hibernation and fast startup.",
            "It takes up space equal to a large part of your memory. Turning it off frees up space, but hibernation and fast startup are turned off too.",
            "The item comes unchecked; Vallevan runs \"powercfg /h off\" only if you choose it."),
        E("health:fast-startup",
            "Fast startup is the feature that writes the kernel to disk when Windows shuts down, to make the next start faster.",
            "It shortens startup; but \"Shut down\" is then not a full restart, so some updates and driver problems need \"Restart\".",
            "Vallevan doesn't change this setting. If you have problems, you can turn it off in Control Panel › Power Options."),
        E("health:storage-sense",
            "Storage Sense is Windows cleaning temporary files and the Recycle Bin by itself at regular intervals.",
            "Having it on keeps the disk from filling up on its own for longer; it doesn't clash with Vallevan's cleaning.",
            "Vallevan doesn't change this; you can turn it on or off in Settings › System › Storage."),
        E("health:bluescreens",
            "Blue screens in the last 30 days (Windows suddenly restarting because of a serious error).",
            "A single blue screen can be a one-off. If it happens several times, it usually points to a driver, memory or disk problem.",
            "The details are in Crash & Boot History. Update your drivers, run Windows Memory Diagnostic, and if you recently installed a program or driver, try removing it."),
        E(["health:sfc", "repair:system-files"],
            "System File Checker (sfc) and DISM find damaged Windows system files and replace them with their original copies.",
            "They help if there are unexplained crashes or broken Windows components; if there is no problem, they aren't needed. They can take a long time.",
            "The buttons on the item run \"sfc /scannow\" or \"DISM /RestoreHealth\"; DISM may download repair files from Windows Update."),
        E(["health:memory", "repair:memory-diagnostic"],
            "Windows Memory Diagnostic is the tool that tests memory (RAM) for errors; it runs when the computer restarts.",
            "Unexplained crashes and blue screens sometimes come from faulty memory; this test helps you tell whether that is the case.",
            "The button on the item opens the tool. Save your open work first; the test takes a few minutes."),
        E(["backup:backup-none", "backup:backup-stale"],
            "Whether a backup is running on your computer, and when the last backup was made.",
            "If the disk fails, the computer is stolen, ransomware strikes or you delete something by mistake, a backup is the only way to get your files back. It's good to keep at least one copy outside the computer (an external disk or the cloud).",
            "Vallevan doesn't make backups. On Linux, Déjà Dup (Backups) for your documents and Timeshift for the system are easy ways to start; on Windows, File History or OneDrive folder backup."),
        E("backup:system-protection-off",
            "System Protection lets Windows create a restore point before an update or a driver installation.",
            "If it's off, there is no point to go back to when a change breaks the system. Turning it on sets aside some disk space.",
            "Vallevan turns it on after asking. While it's on, Vallevan can also create a restore point before bulk changes."),
        E(["backup:backup-source:*", "backup:file-history", "backup:onedrive", "backup:system-protection"],
            "A backup tool or setting found on the computer.",
            "It's good that it's there; what matters is that it runs regularly.",
            "Vallevan only shows that it exists and, if it could read it, the date of the last backup. Now and then, restore a file to check that the backup really works."),
        E(["drivers:ubuntu-driver:*", "drivers:gpu:*"],
            "The driver status of the graphics card and other devices; on Ubuntu, suggestions for additional (proprietary) drivers.",
            "Without a suitable driver, the graphics card runs slowly or some devices don't work at all. The recommended driver is usually the official one from the manufacturer (for example NVIDIA).",
            "Vallevan installs the recommended driver with \"ubuntu-drivers\" only if you choose it; a restart is needed afterwards. If Secure Boot is on, you may be asked to enroll a key during installation."),
        E("drivers:dkms:*",
            "Kernel modules built with DKMS (such as VirtualBox and some Wi-Fi and graphics drivers).",
            "They have to be built again after every kernel update; if the build fails, the device doesn't work with the new kernel.",
            "Vallevan doesn't fix this itself. You can build the modules again with the step on the item (\"sudo dkms autoinstall\")."),
        E(["drivers:device:*", "drivers:devices", "drivers:devices-more"],
            "A device that Windows reports an error for (the ones with an exclamation mark in Device Manager).",
            "The device may not work, or may work only partly; usually its driver is missing or broken.",
            "If Windows Update has a driver for this device, it appears under \"Driver updates\" and Vallevan can install it. Otherwise, try \"Update driver\" in Device Manager, or install a driver from the manufacturer's website."),
        E(["drivers:unsigned-drivers", "drivers:old-drivers"],
            "Third-party drivers that are unsigned or older than 3 years.",
            "The source of an unsigned driver can't be verified; old drivers can cause problems with new Windows versions. Still, they usually work fine.",
            "Vallevan updates them only when Windows Update offers a newer one (the \"Driver updates\" group). If the device works properly, there is no rush; if the manufacturer has a signed, current driver, install that."),
        E(["drivers:wu:*", "drivers:driver-updates", "drivers:driver-reboot"],
            "A driver Windows Update offers for this computer: Microsoft's catalog, which also carries the drivers manufacturers give to Microsoft.",
            "A new driver can fix bugs and improve compatibility; rarely, it can also cause problems. Windows itself recommends \"optional\" ones only when you have a problem.",
            "Vallevan first creates a restore point and backs up the current driver; if either fails, it doesn't install without asking. Each driver can be undone from the Changes page. Vallevan has no driver database of its own."),
        E("drivers:runtime:*",
            "Microsoft components that games and programs need: the Visual C++ runtime and older DirectX files.",
            "If they're missing, a program reports \"VCRUNTIME140.dll\" or \"d3dx9_43.dll was not found\" when it starts. Installing them only adds files and turns nothing off.",
            "Vallevan installs a missing or old one from Microsoft's own package with winget. Because many programs share them, it doesn't uninstall them."),
        E("driverstore:*",
            "Old driver versions that are no longer used but are still in the driver store (DriverStore).",
            "Every driver update keeps the old one too; graphics drivers in particular can take up GBs. Drivers in use or needed for startup are not touched.",
            "After asking, Vallevan removes them with \"pnputil /delete-driver\". You can't go back to an old version once it is removed; if the latest version causes problems, solve that first."),
        E(["uninstall:app:*", "uninstall:HK*", "uninstall:appx:*"],
            "A program installed on your computer.",
            "Programs you don't use take up space; some run in the background or ask for updates. Uninstalling a program usually doesn't delete the documents you made with it.",
            "Vallevan uninstalls the program with its own uninstaller or the package manager, after asking. Before uninstalling a program you don't recognize, find out what it does; drivers and system components can also show up here."),
        E(["uninstall:leftover:*", "leftovers:*"],
            "A settings or data folder that an uninstalled program may have left behind (on Windows, also a registry key).",
            "These are possible leftovers: Vallevan guesses from the name and from how long it hasn't changed, and can't know for sure. It could be a game's saves or a program's settings.",
            "The items come unchecked. Folders are moved to the trash (they can be restored), and registry keys are backed up before they are deleted. If you are not sure, leave them alone."),
        E("uninstall:ext:*",
            "An extension installed in your browser.",
            "Extensions can read the pages you visit; an extension you don't recognize or no longer use can be a privacy risk. Some are installed along with another program without you noticing.",
            "Vallevan doesn't remove extensions on its own. You can review or delete them with the buttons on the item; the cleanest way is to remove them from the browser's own extensions page."),
        E(["preinstalled:appx:*", "preinstalled:removed:*"],
            "A Microsoft Store app that came preinstalled with Windows or from the computer manufacturer (such as games, news and social media apps).",
            "Most take up space without being used; some show notifications or ads. Removing them doesn't break Windows and is done only for this user.",
            "Vallevan removes it after asking; apps in the \"Removed by Vallevan\" group can be installed again from the Microsoft Store. Some, such as Xbox and Get Help, come unchecked."),
        E("registry:*",
            "A registry entry that points to a file or program that no longer exists (an uninstall entry, app path, shared DLL counter, font or startup entry).",
            "These entries don't slow down the computer; the idea that registry cleaning speeds things up is a myth. Cleaning only tidies up lists (such as installed programs).",
            "Vallevan only suggests entries whose target is really gone and makes a .reg backup before each deletion; this can be undone from Changes."),
        E("contextmenu:*",
            "An entry that a program added to the menu you see when you right-click a file or folder.",
            "Many entries clutter the menu and can make it open slowly; entries whose target is gone (broken) show an error when clicked.",
            "Vallevan can disable an entry (it can be enabled again); it can delete broken ones after backing them up."),
        E("hijack:hosts*",
            "The hosts file is a local list that points domain names to specific addresses; it is read before DNS.",
            "Malware can use it to block security sites or Windows Update, or to send a popular site to a fake copy. Ad-blocking lists also use it; those are harmless.",
            "After asking, Vallevan removes the suspicious line, and it makes a full backup of the file first; this can be undone from Changes. If you added the line yourself, leave it alone."),
        E(["hijack:proxy*", "hijack:firefox-proxy:*"],
            "Proxy server: a setting that sends your internet traffic through another server.",
            "It is normal on work or school networks. A proxy you didn't set up that goes to an address outside the computer and your local network, however, may have been set up to watch your traffic.",
            "After asking, Vallevan turns off this user's proxy setting or the system's WinHTTP proxy; this can be undone from Changes. It doesn't touch proxies set by policy or Firefox's own setting."),
        E("hijack:polic*",
            "Browser policies: settings that organizations use to manage the browser and that the user can't change (a force-installed extension, a locked home page or search engine).",
            "They are normal on a computer managed by an organization. On a home computer, a policy you don't know about can be a sign that unwanted software has taken over the browser.",
            "After asking, Vallevan deletes a single policy value; this can be undone from Changes. If an organization manages your computer, leave them alone."),
        E(["hijack:search:*", "hijack:startup-pages:*", "hijack:prefs"],
            "Your browser's search engine and start page.",
            "Some unwanted programs change them to their own search pages full of ads. If you chose them yourself, that's fine.",
            "Vallevan doesn't touch browser settings files; change them in the browser's Settings › Search engine section. If you chose them yourself, choose \"I chose this\"."),
        E("hijack:cert*",
            "Root certificates decide which sites and programs the computer trusts. The ones shown here are not on Microsoft's list and were added later.",
            "Antivirus programs, company networks and development tools add root certificates for legitimate reasons. A root you don't recognize that was added recently, however, can let someone read your encrypted traffic.",
            "Vallevan doesn't touch certificates. If you don't recognize one, you can delete it in certlm.msc or certmgr.msc; if you do recognize it, choose \"I recognize it\"."),
        E("repair:*",
            "A one-click repair tool for a specific problem: restarting a service, refreshing a cache or running a system tool.",
            "If you don't have a problem, you don't need to run it; these are for troubleshooting, not regular care. Some interrupt the related service for a few seconds (such as the network connection).",
            "Vallevan runs a tool only when you choose \"Run\", and asks first if needed."),
        E(["repair:dns", "repair:flush-dns"],
            "The DNS cache keeps the addresses of sites you visit for a short time.",
            "When a site moves or the network changes, the site may not open because of an old record; clearing the cache helps in that case. It does no harm.",
            "Vallevan empties the cache; sites may take a moment longer to open the first time."),
        E("repair:windows-update-reset",
            "A repair that resets the components of Windows Update (services, download folder, signature catalog).",
            "If updates keep failing or getting stuck, it is the most effective first step. If there is no problem, it isn't needed.",
            "Vallevan stops the services, renames (doesn't delete) the SoftwareDistribution and catroot2 folders and starts the services again; administrator rights are needed."),
        E("largefiles:*",
            "A file larger than the threshold in Settings (100 MB by default).",
            "When space is tight, these are the files that free up the most: old videos, disk images, backups. Being on the list doesn't mean they should be deleted.",
            "Vallevan doesn't select any of them on its own. The ones you select are moved to the trash; they can be restored, and no space is freed until the trash is emptied."),
        E("duplicates:*",
            "More than one file with exactly the same content, byte for byte (like two copies of the same photo); their names and locations don't have to match.",
            "Unneeded copies take up space. But some programs need a copy on purpose (such as files inside a project).",
            "None are selected at first. If applied, the oldest copy in each set is kept and the others are moved to the trash."),
        E("downloads:*",
            "A file that may have been forgotten in the Downloads folder: an installer, an archive or a file nobody has touched for a long time.",
            "Installers are usually unnecessary once the program is installed; old downloads can take up GBs over time.",
            "None are selected at first. The ones you select are moved to the trash and can be restored if needed."),
        E("emptyfolders:*",
            "A folder with no files in it (or a folder tree that contains only empty folders).",
            "They take up no space, they only add clutter. Some programs expect an empty folder on purpose (such as a settings or project skeleton).",
            "None are selected at first. Right before deleting, Vallevan checks that the folder is still empty."),
        E("disk:folder:*",
            "The total space a folder takes up, in the disk analysis.",
            "Seeing what takes up the space is the easiest way to decide what to clean.",
            "Vallevan doesn't delete anything here. In the disk map you can open folders, see large files and move what you want to the trash, after confirming."),
        E("dns:*",
            "DNS is the service that turns site names (such as example.com) into the address the computer connects to; it is asked first every time a site opens.",
            "A slow DNS delays the first load of pages. The difference is usually a few milliseconds; Vallevan only makes a suggestion when there is a clear difference.",
            "Vallevan changes DNS only when you choose \"Use this\", and saves the previous setting; \"Undo\" brings it back."),
    ];
}
