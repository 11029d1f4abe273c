using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Windows.Platform;
using Vallevan.Windows.Security;

namespace Vallevan.Windows.Rules;

// Browser policies and browser preferences: reported with steps, never changed by Vallevan.
public static partial class HijackRules
{
    /// <summary>
    /// Lists every browser policy except those classified Other and Vallevan's own. Suspicious ones
    /// get removal steps and an acknowledge label; the rest are reported as Info with neither.
    /// </summary>
    private static IEnumerable<HijackItem> Policies(HijackProbe p)
    {
        var shown = 0;
        foreach (var v in p.Policies)
        {
            var kind = Classify(v);
            // Skipped policies are not counted, so a machine holding only these still gets the "no
            // policy" item.
            if (kind == PolicyKind.Other || IsVallevanPolicy(v)) continue;
            shown++;
            var (suspicious, detail) = PolicyVerdict(v, kind, p.IsManaged);
            yield return new HijackItem(
                $"policy:{RegistryRootNames.Short(v.Root)}\\{v.Key}::{v.Name}", GroupPolicies,
                L.T($"{v.Browser}: {v.RelativeName}"), detail,
                suspicious ? Severity.Medium : Severity.Info, HijackFix.None, v,
                suspicious ? L.T($"Tanımıyorsanız Kayıt Defteri Düzenleyicisi'nde {v.Display} değerini silin ve tarayıcıyı yeniden başlatın.") : null,
                suspicious ? L.T("Tanıyorum") : null,
                [v.Display], false, false);
        }
        // Runs only after the loop is fully enumerated, and only when nothing was yielded above.
        if (shown == 0)
            yield return new HijackItem("policies", GroupOk, L.T("Tarayıcı ilkeleri"),
                L.T("Eklenti kuran, açılış sayfasını, aramayı ya da vekil sunucuyu kilitleyen ilke yok."), Severity.Info);
    }

    /// <summary>
    /// Each profile can yield up to three items: search, home and proxy. Their ids share the
    /// prefs:browser:profile prefix.
    /// </summary>
    private static IEnumerable<HijackItem> Prefs(HijackProbe p)
    {
        var shown = 0;
        foreach (var b in p.BrowserPrefs)
        {
            var id = $"prefs:{b.Browser}:{b.Profile}";
            var where = $"{b.Browser} ({b.Profile})";
            var steps = L.T($"{b.Browser} ayarlarından arama motorunu ve açılış sayfasını kendi seçtiğinize döndürün; " +
                $"tanımadığınız eklentileri kaldırın.");
            // Checked only when a URL or a name is present. A missing URL reaches IsStandardSearch
            // as an empty string, never null.
            if ((b.SearchUrl is not null || b.SearchName is not null) && !IsStandardSearch(b.SearchUrl ?? "", b.SearchName))
            {
                shown++;
                yield return new HijackItem(id + ":search", GroupPrefs, L.T($"{where}: varsayılan arama"),
                    L.T($"Varsayılan arama {b.SearchName ?? UrlHost(b.SearchUrl) ?? b.SearchUrl} — bilinen bir arama motoru değil. " +
                        $"Siz seçmediyseniz bir program değiştirmiş olabilir."),
                    Severity.Medium, HijackFix.None, b, steps, L.T("Ben seçtim"), [b.SearchUrl ?? b.SearchName!]);
            }
            // OfType drops a null homepage, and blank entries are removed before Distinct.
            // Homepage "a" with startup ["a", " "] gives ["a"].
            var pages = new[] { b.Homepage }.Concat(b.StartupUrls).OfType<string>()
                .Where(u => u.Trim().Length > 0 && !IsStandardHomepage(u)).Distinct().ToList();
            if (pages.Count > 0)
            {
                shown++;
                yield return new HijackItem(id + ":home", GroupPrefs, L.T($"{where}: açılış sayfası"),
                    L.T($"Tarayıcı açılışta {Shorten(string.Join(", ", pages))} açıyor. Siz ayarlamadıysanız bir program değiştirmiş olabilir."),
                    Severity.Low, HijackFix.None, b, steps, L.T("Ben seçtim"), pages);
            }
            // Firefox's own proxy (network.proxy.type 1 = manual, 2 = PAC).
            if (b.ProxyType is 1 or 2 && b.ProxyTarget is { } target)
            {
                shown++;
                var kind = ClassifyProxyTarget(target);
                // On a managed machine a public proxy stays Info.
                var suspicious = kind == ProxyTargetKind.Public && !p.IsManaged;
                yield return new HijackItem(id + ":proxy", GroupPrefs, L.T($"{where}: vekil sunucu"),
                    L.T($"Tarayıcının kendi vekil ayarı: {target}.") + KindNote(kind),
                    suspicious ? Severity.Medium : Severity.Info, HijackFix.None, b,
                    L.T($"{b.Browser} › Ayarlar › Ağ ayarları'ndan 'Vekil sunucu yok' ya da 'Sistem ayarlarını kullan'ı seçin."),
                    null, [target], false, false);
            }
        }
        // Also shown when no browser profile was read at all.
        if (shown == 0)
            yield return new HijackItem("prefs", GroupOk, L.T("Arama motoru ve açılış sayfası"),
                L.T("Okunan tarayıcılarda arama motoru ve açılış sayfası bilinen adresler."), Severity.Info);
    }
}
