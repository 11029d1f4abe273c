using Vallevan.Core.Localization;

using Vallevan.Windows.InstallMonitor;
using Vallevan.Windows.Removal;
using Vallevan.Windows.Scanning;

namespace Vallevan.Windows.Rules;

/// <summary>
/// Başka bir programın kurulumuyla, aynı dönemde ve farklı bir yayıncıdan gelen paket
/// parçalarını (araç çubuğu, arama değiştirici, "hızlandırıcı", kurulum teklifi) bulur.
/// </summary>
/// <remarks>
/// İki kanıt, sırayla denenir:
/// <list type="number">
/// <item><description>
/// Kurulum günlükleri: ana programla birlikte kaydedilen diğer programlar.
/// </description></item>
/// <item><description>
/// Günlükte bulunmayan programlar için farklı yayıncı + kurulma zamanı yakınlığı.
/// </description></item>
/// </list>
/// </remarks>
public static class BundlewareRules
{
    /// <summary>Aynı dönem sayılan en çok uzaklık.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Matches on compacted display name and publisher, so spacing and punctuation differences
    /// don't hide a known entry; the first hit in Known order wins.
    /// </summary>
    public static BundleKind? KindOf(InstalledProgram p)
    {
        var name = Compact(p.DisplayName);
        var pub = Compact(p.Publisher);
        // Plain substring test: a needle found anywhere in a longer name still counts, so
        // "toolbar" flags any program whose name contains it.
        foreach (var (needle, kind) in Known)
        {
            if (name.Contains(needle, StringComparison.Ordinal) ||
                pub.Contains(needle, StringComparison.Ordinal))
                return kind;
        }

        return null;
    }

    /// <summary>
    /// A null kind falls to the default text, which only says the program came with another
    /// install.
    /// </summary>
    public static string KindName(BundleKind? kind) => kind switch
    {
        BundleKind.Toolbar => L.T("tarayıcı araç çubuğu"),
        BundleKind.BrowserHijacker => L.T("arama / ana sayfa değiştirici"),
        BundleKind.Optimizer => L.T("\"bilgisayar hızlandırıcı\" türü"),
        BundleKind.Offer => L.T("kurulum teklifi"),
        _ => L.T("başka bir programın kurulumuyla"),
    };

    /// <summary>
    /// Programları, birlikte geldikleri ana programın adıyla eşler. Önce kurulum günlükleri,
    /// sonra günlükte olmayan bilinen paket parçaları için zaman yakınlığı denenir.
    /// </summary>
    public static IReadOnlyDictionary<string, BundleHint> Detect(
        IReadOnlyList<InstalledProgram> programs,
        IReadOnlyDictionary<string, DateTimeOffset> keyTimes,
        IReadOnlyList<InstallLog> logs)
    {
        // Keys ignore case, matching the lookup by id built from the same programs.
        var found = new Dictionary<string, BundleHint>(StringComparer.OrdinalIgnoreCase);

        // Kendi günlüklerimiz -kaynak doğrudan izlenmiş, zaman çıkarımı değil.
        var byId = programs.ToDictionary(p => p.Id, StringComparer.OrdinalIgnoreCase);
        foreach (var log in logs)
        {
            // A log needs a primary program and at least one other entry; the first entry is taken
            // as the primary itself and skipped below.
            if (log.Primary is not { } parent || log.Programs.Count < 2) continue;

            foreach (var child in log.Programs.Skip(1))
            {
                // Logged programs that are no longer installed are ignored.
                if (!byId.TryGetValue(child.Id, out var program)) continue;

                // Aynı yayıncının kendi parçaları paket sayılmaz.
                if (SamePublisher(parent.Publisher, program.Publisher)) continue;

                // TryAdd keeps the first log's parent when a program appears in several logs; log
                // evidence is also never replaced by the timing pass.
                found.TryAdd(program.Id, new BundleHint(
                    program.Id, parent.DisplayName, KindOf(program), Proven: true));
            }
        }

        foreach (var program in programs)
        {
            // Programs already linked through a log keep that result.
            if (found.ContainsKey(program.Id)) continue;

            var kind = KindOf(program);
            // Timing alone is used only for programs on the known list; an unknown program with a
            // close install time is never flagged.
            if (kind is not { } k) continue;

            // Candidate parents come from other publishers only. Unrecognised programs rank first,
            // since a known bundle piece is an unlikely host; ties go to the smallest gap.
            var parent = programs
                .Where(q => !q.Id.Equals(program.Id, StringComparison.OrdinalIgnoreCase) &&
                            !SamePublisher(program.Publisher, q.Publisher))
                .Select(q => (q, Gap: Gap(program, q, keyTimes)))
                .Where(x => x.Gap is not null)
                .OrderBy(x => KindOf(x.q) is null ? 0 : 1)
                .ThenBy(x => x.Gap)
                .Select(x => x.q)
                .FirstOrDefault();

            // With no candidate in range the program stays unflagged.
            if (parent is not null)
                found[program.Id] = new BundleHint(program.Id, parent.DisplayName, k, Proven: false);
        }

        return found;
    }

    private static TimeSpan? Gap(
        InstalledProgram a,
        InstalledProgram b,
        IReadOnlyDictionary<string, DateTimeOffset> keyTimes)
    {
        // İkisinin de anahtar zamanı varsa aradaki uzaklık ölçülür.
        if (keyTimes.TryGetValue(a.Id, out var ta) && keyTimes.TryGetValue(b.Id, out var tb))
        {
            // Duration makes the gap symmetric: 10:00 against 10:07 gives 7 minutes either way.
            var distance = (ta - tb).Duration();

            // Gerçek yükleyici kurma tarihini yazıyor; günler ayrıysa aralıktan bağımsız ayrıdır.
            if (a.InstallDate is { } da && b.InstallDate is { } db && da.Date != db.Date) return null;
            // The limit is inclusive: a gap of exactly 10 minutes still counts.
            return distance <= Window ? distance : null;
        }

        // Anahtar zamanı yoksa yalnızca aynı kurulum günü sayılır.
        if (a.InstallDate is { } ia && b.InstallDate is { } ib && ia.Date == ib.Date) return TimeSpan.Zero;
        // With one key time missing and no shared install date there is no evidence, so the pair
        // is skipped.
        return null;
    }

    /// <summary>Aynı yayıncı mı; biri boş ise "bilinmiyor", aynı sayılmaz.</summary>
    public static bool SamePublisher(string? a, string? b)
    {
        // An unknown publisher never counts as a match, so a program without one can still be
        // paired with any parent.
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;

        // Compact also catches names that differ only in case, spacing or punctuation.
        return NameForms.PublisherForms(a).Overlaps(NameForms.PublisherForms(b)) ||
               Compact(a) == Compact(b);
    }

    /// <summary>
    /// Ad karşılaştırması için nokta dışındaki noktalama ve boşluk sayılmaz.
    /// </summary>
    private static string Compact(string? s) =>
        string.IsNullOrWhiteSpace(s)
            ? ""
            : new string(s.ToLowerInvariant().Where(c => char.IsLetterOrDigit(c) || c == '.').ToArray());

    /// <summary>Ad ya da yayıncıda geçen parça ve paket türü.</summary>
    private static readonly (string Needle, BundleKind Kind)[] Known =
    {
        ("toolbar", BundleKind.Toolbar),
        ("askpartnernetwork", BundleKind.Toolbar),
        ("ask.com", BundleKind.Toolbar),
        ("conduit", BundleKind.Toolbar),
        ("babylon", BundleKind.Toolbar),
        ("mindspark", BundleKind.Toolbar),
        ("mywebsearch", BundleKind.Toolbar),

        ("searchprotect", BundleKind.BrowserHijacker),
        ("deltasearch", BundleKind.BrowserHijacker),
        ("wajam", BundleKind.BrowserHijacker),
        ("linkury", BundleKind.BrowserHijacker),
        ("smartbar", BundleKind.BrowserHijacker),
        ("spigot", BundleKind.BrowserHijacker),
        ("crossrider", BundleKind.BrowserHijacker),
        ("superfish", BundleKind.BrowserHijacker),
        ("visualdiscovery", BundleKind.BrowserHijacker),
        ("iminent", BundleKind.BrowserHijacker),
        ("webcompanion", BundleKind.BrowserHijacker),
        ("browserassistant", BundleKind.BrowserHijacker),

        ("segurazo", BundleKind.Optimizer),
        ("santivirus", BundleKind.Optimizer),
        ("bytefence", BundleKind.Optimizer),
        ("pcoptimizerpro", BundleKind.Optimizer),
        ("speedupmypc", BundleKind.Optimizer),
        ("regcleanpro", BundleKind.Optimizer),
        ("advancedsystemprotector", BundleKind.Optimizer),
        ("mycleanpc", BundleKind.Optimizer),
        ("pcaccelerate", BundleKind.Optimizer),
        ("reimagerepair", BundleKind.Optimizer),
        ("restoro", BundleKind.Optimizer),
        ("driversupport", BundleKind.Optimizer),
        ("winzipdriverupdater", BundleKind.Optimizer),
        ("winzipsystemutilities", BundleKind.Optimizer),

        ("mcafeesecurityscan", BundleKind.Offer),
        ("mcafeewebadvisor", BundleKind.Offer),
        ("relevantknowledge", BundleKind.Offer),
    };
}
