/*
 * Turns one HijackProbe snapshot into a flat list of HijackItem findings about the hosts file,
 * proxy settings, browser policies, search and home page preferences, and trusted root
 * certificates. Evaluate calls five producers in a fixed order and concatenates what they return.
 * The hosts, proxy and certificate producers are lazy iterators that read only the probe, the
 * clock value it carries and the read-only static tables below. Hosts lines are sorted into
 * categories by domain lists, proxy targets into loopback, private or public places, and
 * certificates into built-in, policy, known-product, public-CA or unknown. The public helpers
 * (CategorizeHost, ClassifyProxyTarget, Classify, IsStandardSearch, UrlHost, ClassifyCertificate)
 * hold no state of their own, so they can also be called on their own.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using Vallevan.Core;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Windows.Parsing;
using Vallevan.Windows.Platform;

namespace Vallevan.Windows.Rules;

/// <summary>
/// Karar: hosts / proxy / tarayıcı ilkesi / varsayılan arama / ana sayfa / kök sertifika →
/// <see cref="HijackItem"/>. Dosya/COM yok; Evaluate saf (girdi <see cref="HijackProbe"/>).
/// </summary>
public static partial class HijackRules
{
    /// <summary>hosts'ta bundan çok “diğer” satır varsa tek tek yerine tek özet madde.</summary>
    public const int HostsInfoLineLimit = 20;

    /// <summary>Bu günden yenisi ve tanınmayan = raporda kontrol isteyen bulgu.</summary>
    public const int RecentCertificateDays = 90;

    /// <summary>
    /// Resmî mağaza güncelleme adresleri; zorla kurulan eklentinin kaynağını ayırt etmek için
    /// alt dize olarak aranır.
    /// </summary>
    public const string OfficialChromeStore = "clients2.google.com/service/update2/crx";
    /// <summary>
    /// Both store addresses are searched as case-insensitive substrings of the update-URL part of a
    /// forced-extension policy value in PolicyVerdict, so any URL that contains them counts as an
    /// official store.
    /// </summary>
    public const string OfficialEdgeStore   = "edge.microsoft.com/extensionwebstorebase/v1/crx";

    /// <summary>
    /// These group labels are properties, not constants, so each access calls L.T again and the
    /// text follows whatever L.T returns when the finding is built.
    /// </summary>
    public static string GroupHosts => L.T("hosts dosyası");
    public static string GroupProxy => L.T("Vekil sunucu (proxy)");
    public static string GroupPolicies => L.T("Tarayıcı ilkeleri");
    public static string GroupPrefs => L.T("Arama motoru ve açılış sayfası");
    public static string GroupCertificates => L.T("Kök sertifikalar");
    /// <summary>
    /// GroupOk collects the "nothing found" and "could not be read" items from every producer, so
    /// it can hold items from several sections at once.
    /// </summary>
    public static string GroupOk => L.T("Sorun görünmeyenler");

    /// <summary>Tüm bulguları üretir: hosts + proxy + ilkeler + arama/ana sayfa + sertifikalar.</summary>
    public static IReadOnlyList<HijackItem> Evaluate(HijackProbe p)
    {
        // The AddRange order fixes the section order of the result: hosts, proxy, policies, prefs,
        // certificates. Each AddRange fully enumerates its producer here, so the returned list is
        // already materialised.
        var items = new List<HijackItem>();
        items.AddRange(Hosts(p));
        items.AddRange(Proxy(p));
        items.AddRange(Policies(p));
        items.AddRange(Prefs(p));
        items.AddRange(Certificates(p));
        return items;
    }

    // ---- hosts --------------------------------------------------------------------

    /// <summary>Varsayılan yerel adlar — yalnız bunları loopback'e bağlayan satırlar varsayılan sayılır ve listelenmez.</summary>
    private static readonly string[] LocalNames =
        ["localhost", "localhost.localdomain", "local", "broadcasthost", "ip6-localhost", "ip6-loopback"];

    /// <summary>Güvenlik (AV) ürünü etki alanları — saldırganların en çok engellediği şey.</summary>
    public static readonly string[] SecurityDomains =
    [
        "wdcp.microsoft.com", "wdcpalt.microsoft.com", "definitionupdates.microsoft.com",
        "smartscreen.microsoft.com", "smartscreen-prod.microsoft.com", "security.microsoft.com",
        "defender.microsoft.com", "wd.microsoft.com", "malwareprotection.microsoft.com",

        "kaspersky.com", "kaspersky-labs.com", "kaspersky.com.tr", "eset.com", "eset.com.tr",
        "avast.com", "avg.com", "bitdefender.com", "bitdefender.net", "norton.com", "symantec.com",
        "symantecliveupdate.com", "mcafee.com", "malwarebytes.com", "mbamupdates.com", "sophos.com",
        "trendmicro.com", "f-secure.com", "withsecure.com", "avira.com", "pandasecurity.com",
        "drweb.com", "virustotal.com", "comodo.com", "webroot.com", "gdata.de", "zonealarm.com",
        "emsisoft.com", "hitmanpro.com", "clamav.net", "adwcleaner.com", "surfright.nl",
    ];

    /// <summary>Windows Update / dağıtım etki alanları.</summary>
    public static readonly string[] WindowsUpdateDomains =
    [
        "windowsupdate.com", "windowsupdate.microsoft.com", "update.microsoft.com",
        "delivery.mp.microsoft.com", "wustat.windows.com", "ntservicepack.microsoft.com",
        "download.microsoft.com", "dl.delivery.mp.microsoft.com", "sls.update.microsoft.com",
    ];

    /// <summary>Yönlendirildiğinde sahte-site (kimlik avı) olarak okunanlar.</summary>
    public static readonly string[] PopularDomains =
    [
        "google.com", "google.com.tr", "gmail.com", "youtube.com", "facebook.com", "instagram.com",
        "twitter.com", "x.com", "whatsapp.com", "whatsapp.net", "microsoft.com", "live.com",
        "outlook.com", "office.com", "microsoftonline.com", "bing.com", "apple.com", "icloud.com",
        "amazon.com", "amazon.com.tr", "paypal.com", "yahoo.com", "linkedin.com", "netflix.com",
        "github.com", "wikipedia.org", "steamcommunity.com", "steampowered.com", "discord.com",
        "telegram.org", "reddit.com", "dropbox.com", "turkiye.gov.tr", "garantibbva.com.tr",
        "isbank.com.tr", "akbank.com", "yapikredi.com.tr", "ziraatbank.com.tr", "halkbank.com.tr",
        "vakifbank.com.tr", "qnb.com.tr", "denizbank.com", "enpara.com", "papara.com", "ininal.com",
        "trendyol.com", "hepsiburada.com", "sahibinden.com", "n11.com", "epicgames.com", "roblox.com",
    ];

    /// <summary>
    /// Yields exactly one GroupOk item when the text is unreadable or holds only default local
    /// lines. Otherwise it yields every non-Info line first, then either each Info line or one
    /// summary, depending on how many Info lines there are.
    /// </summary>
    private static IEnumerable<HijackItem> Hosts(HijackProbe p)
    {
        // The folder for the "open folder" action is cut at the last slash or backslash, e.g.
        // C:\Windows\System32\drivers\etc\hosts gives C:\Windows\System32\drivers\etc. With no
        // separator, or one only at index 0, the whole path is kept.
        var slash = p.HostsPath.LastIndexOfAny(['\\', '/']);
        var folder = slash > 0 ? p.HostsPath[..slash] : p.HostsPath;
        IReadOnlyList<HealthAction> actions = [new HealthAction("open-hosts", L.T("Klasörü aç"), folder, false)];

        // A null text means the file could not be read; an empty string is not treated the same
        // way and goes on to the parser.
        if (p.HostsText is null)
        {
            yield return new HijackItem("hosts", GroupOk, L.T("hosts dosyası"),
                L.T("Okunamadı (izin ya da bir güvenlik programı engelliyor olabilir)."),
                Severity.Info, HijackFix.None, null, null, null, null, false, false, p.HostsPath, actions, null);
            yield break;
        }

        var entries = HostsFileParser.Parse(p.HostsText).Where(e => !IsDefaultLocalEntry(e)).ToList();
        if (entries.Count == 0)
        {
            yield return new HijackItem("hosts", GroupOk, L.T("hosts dosyası"),
                L.T("Varsayılanın dışında etkin satır yok."),
                Severity.Info, HijackFix.None, null, null, null, null, false, false, p.HostsPath, actions, null);
            yield break;
        }

        // Uyarı gerektirenler hemen; bilgi düzeyindekiler sayısına göre tek tek ya da özet olarak.
        var others = new List<(HostsEntry Entry, string Detail)>();
        // Warning lines are yielded as the loop meets them, while Info lines are held back. So
        // every Medium item comes before every Info item, whatever their order in the file.
        foreach (var e in entries)
        {
            var (severity, detail) = HostsVerdict(e);
            if (severity == Severity.Info)
            {
                others.Add((e, detail));
                continue;
            }
            yield return new HijackItem($"hosts:{e.LineIndex}:{e.Raw}", GroupHosts,
                "hosts: " + string.Join(", ", e.Hosts.Take(3)) + " → " + e.Address, detail, severity,
                HijackFix.RemoveHostsLine, new HostsLineRef(e.LineIndex, e.Raw), null, null, [e.Raw],
                true, true, p.HostsPath, actions, null);
        }

        // The limit is inclusive: 20 Info lines give 20 separate items, while 21 collapse into the
        // single "hosts:others" summary below.
        if (others.Count <= HostsInfoLineLimit)
        {
            // These Info items carry the same removal fix and line reference as warnings. They
            // differ only in severity and in the first boolean flag, which is false here.
            foreach (var (e, detail) in others)
                yield return new HijackItem($"hosts:{e.LineIndex}:{e.Raw}", GroupHosts,
                    "hosts: " + string.Join(", ", e.Hosts.Take(3)) + " → " + e.Address, detail, Severity.Info,
                    HijackFix.RemoveHostsLine, new HostsLineRef(e.LineIndex, e.Raw), null, null, [e.Raw],
                    false, true, p.HostsPath, actions, null);
            yield break;
        }

        var blocked = others.Count(x => IsBlockAddress(x.Entry.Address));
        // The summary offers no fix and carries at most the first 200 raw lines as evidence, so
        // very long ad-block lists stay bounded.
        yield return new HijackItem("hosts:others", GroupHosts,
            L.T($"hosts dosyasında {others.Count} ek satır"),
            L.T($"{blocked} satır bir adresi engelliyor (0.0.0.0 / 127.0.0.1), {others.Count - blocked} satır başka bir adrese yönlendiriyor. Bu kadar çok satır genellikle bir reklam / izleme engelleme listesidir; güvenlik programlarına, Windows Update'e ya da popüler sitelere dokunan satır yok. Siz eklemediyseniz hosts dosyasını inceleyin."),
            Severity.Info, HijackFix.None, null, null, null,
            others.Take(200).Select(x => x.Entry.Raw).ToList(), false, false, p.HostsPath, actions, null);
    }

    private static bool IsDefaultLocalEntry(HostsEntry e) =>
        IsLoopback(e.Address) && e.Hosts.All(h => LocalNames.Contains(h, StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Checks run in a fixed order and the first match wins. So "update.microsoft.com" is
    /// WindowsUpdate, not Popular, even though microsoft.com is in PopularDomains.
    /// </summary>
    public static HostCategory CategorizeHost(string host)
    {
        // Normalisation makes "WDCP.Microsoft.com. " and "wdcp.microsoft.com" the same. The lists
        // and Matches below rely on this lower-casing, because they compare ordinally.
        var h = host.Trim().TrimEnd('.').ToLowerInvariant();
        if (LocalNames.Contains(h)) return HostCategory.Local;
        // Docker names are tested before the domain lists, so any *.docker.internal host is
        // reported as Docker.
        if (h.EndsWith(".docker.internal", StringComparison.Ordinal)) return HostCategory.Docker;
        if (SecurityDomains.Any(d => Matches(h, d))) return HostCategory.Security;
        if (WindowsUpdateDomains.Any(d => Matches(h, d))) return HostCategory.WindowsUpdate;
        if (PopularDomains.Any(d => Matches(h, d))) return HostCategory.Popular;
        return HostCategory.Other;
    }

    /// <summary>
    /// The dot in the suffix test stops partial-label matches: "a.kaspersky.com" matches
    /// kaspersky.com, "notkaspersky.com" does not. The comparison is ordinal and case-sensitive, so
    /// callers pass lower-case hosts.
    /// </summary>
    private static bool Matches(string host, string domain) =>
        host == domain || host.EndsWith("." + domain, StringComparison.Ordinal);

    /// <summary>Engelleme adresi mi (0.0.0.0, ::, loopback).</summary>
    public static bool IsBlockAddress(string address)
    {
        // A string that is not an IP literal, such as a host name, is never a block address.
        if (!IPAddress.TryParse(address, out var ip)) return false;
        return IPAddress.IsLoopback(ip) || ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any);
    }

    private static bool IsLoopback(string address) =>
        IPAddress.TryParse(address, out var ip) && IPAddress.IsLoopback(ip);

    /// <summary>Satır başına karar: (önem, gerekçe). En ağır kategorideki konak belirler.</summary>
    public static (Severity Severity, string Detail) HostsVerdict(HostsEntry e)
    {
        var block = IsBlockAddress(e.Address);
        var (host, category) = e.Hosts.Select(h => (h, CategorizeHost(h))).OrderByDescending(x => x.Item2 switch
        {
            HostCategory.Security => 5,
            HostCategory.WindowsUpdate => 4,
            HostCategory.Popular => 3,
            HostCategory.Other => 2,
            HostCategory.Docker => 1,
            _ => 0,
        }).First();
        // The hint is appended to every verdict text, because every listed line can be removed
        // with a backup and an undo.
        var revertHint = " " + L.T("Kaldırmak satırı siler; önce hosts dosyasının yedeği alınır ve 'Geri al' satırı yerine koyar.");
        var what = block ? L.T("engellenmiş") : L.T($"{e.Address} adresine yönlendirilmiş");
        // Security and Windows Update hosts are Medium whether blocked or redirected. Popular
        // hosts are Medium only when redirected, and blocking a popular site is Info. Other,
        // Docker and Local hosts are always Info; Local reaches the default arm.
        return category switch
        {
            HostCategory.Security => (Severity.Medium, L.T($"{host} {what}: bu bir güvenlik programının ya da Windows Defender'ın " +
                $"güncelleme / bulut adresi. Zararlı yazılımlar korumayı güncellenemez kılmak için bunu yapar.{revertHint}")),
            HostCategory.WindowsUpdate => (Severity.Medium, L.T($"{host} {what}: bu bir Windows Update adresi; güncellemeler " +
                $"(güvenlik yamaları dâhil) alınamayabilir. Bir 'Windows güncellemelerini durdurma' aracı eklemiş olabilir.{revertHint}")),
            HostCategory.Popular => !block
                ? (Severity.Medium, L.T($"{host} {what}: tarayıcı gerçek site yerine bu adrese gider. Siz ya da bir geliştirme aracı " +
                    $"eklemediyseniz sahte bir siteye (kimlik avı) yönlendirme olabilir.{revertHint}"))
                : (Severity.Info, L.T($"{host} engellenmiş (siz ya da bir engelleme aracı eklemiş olabilir).{revertHint}")),
            // Docker Desktop hosts dosyasına kendi satırlarını yazar.
            HostCategory.Docker => (Severity.Info, L.T($"Docker Desktop'ın eklediği satır ({host}); Docker kullanıyorsanız kalsın.{revertHint}")),
            _ => (Severity.Info, block
                ? L.T($"{host} engellenmiş (reklam / izleme engelleme listelerinde olağandır).{revertHint}")
                : L.T($"{host} {what} (yerel geliştirme ya da ağ ayarında olağandır; siz eklemediyseniz inceleyin).{revertHint}")),
        };
    }

    // ---- proxy --------------------------------------------------------------------

    private static IEnumerable<HijackItem> Proxy(HijackProbe p)
    {
        // The action opens the Windows proxy settings page; anyProxy records whether either source
        // had an active proxy.
        IReadOnlyList<HealthAction> actions = [new HealthAction("proxy-settings", L.T("Ayarları aç"), "ms-settings:network-proxy", false)];
        var anyProxy = false;

        // When the user settings are unreadable, the final "no proxy" OK item is also suppressed
        // by the condition further down.
        if (p.UserProxy is null)
        {
            yield return new HijackItem("proxy:user", GroupProxy, L.T("Vekil sunucu (bu kullanıcı)"),
                L.T("Okunamadı (Internet Settings)."),
                Severity.Info, HijackFix.None, null, null, null, null, false, false, null, actions, null);
        }
        else if (p.UserProxy.Active)
        {
            anyProxy = true;
            // The PAC URL and server are gathered and nulls dropped, so a PAC-only or server-only
            // setup is judged on what exists. Max picks the highest ProxyTargetKind among them,
            // which ClassifyProxyTarget's summary calls the widest.
            var targets = new[] { p.UserProxy.EffectivePac, p.UserProxy.EffectiveServer }.OfType<string>().ToList();
            var kind = targets.Select(ClassifyProxyTarget).Max();
            var pac = p.UserProxy.EffectivePac;
            string what;
            if (pac is null)
            {
                what = L.T($"Vekil sunucu: {p.UserProxy.EffectiveServer}");
            }
            else
            {
                var server = p.UserProxy.EffectiveServer;
                what = L.T($"Otomatik yapılandırma betiği (PAC): {pac}") +
                       (server is null ? "" : "; " + L.T($"vekil sunucu: {server}"));
            }
            // A policy-set proxy is never flagged, even on an unmanaged PC, because Vallevan offers
            // no fix for it and leaves its reading to the note.
            var suspicious = kind == ProxyTargetKind.Public && !p.IsManaged && !p.ProxyByPolicy;
            // The note is chosen by precedence: policy text, then the unmanaged-public warning,
            // then KindNote. KindNote's Public text says the PC is managed, and that holds here:
            // Public without suspicion and without policy means IsManaged.
            var note = p.ProxyByPolicy
                ? " " + L.T("Bu ayarı bir kurum ilkesi belirliyor; Vallevan ilkeyle belirlenen vekil sunucuyu değiştirmez.")
                : suspicious
                    ? " " + L.T("Adres bu bilgisayarın ya da yerel ağın dışında ve bilgisayar bir kurum tarafından yönetilmiyor: bütün web trafiği bu sunucudan geçer. Siz ya da bir VPN / güvenlik programı kurmadıysanız kapatın.")
                    : KindNote(kind);
            // A policy-set proxy gets no fix, while any other active proxy can be disabled. The
            // suspicious flag also raises severity to Medium.
            yield return new HijackItem("proxy:user", GroupProxy, L.T("Vekil sunucu (bu kullanıcı, WinINet)"),
                L.T($"{what}.{note} Kapatmak önceki ayarları saklar; 'Geri al' geri getirir. Açık tarayıcılar yeniden başlatılınca geçerli olur."),
                suspicious ? Severity.Medium : Severity.Info,
                p.ProxyByPolicy ? HijackFix.None : HijackFix.DisableProxy,
                null, null, null, targets, suspicious, false, null, actions, null);
        }

        // When WinHTTP settings were not read, a plain Info item is yielded without actions, since
        // the settings page action above covers only WinINet.
        if (!p.WinHttpRead)
        {
            yield return new HijackItem("proxy:winhttp", GroupProxy, L.T("Vekil sunucu (sistem, WinHTTP)"),
                L.T("Okunamadı (WinHttpSettings)."),
                Severity.Info, HijackFix.None, null, null, null, null, false, false, null, null, null);
        }
        else if (p.WinHttp is { UsesProxy: true } winHttp)
        {
            // The WinHTTP check looks only at IsManaged, not ProxyByPolicy. So a public WinHTTP
            // proxy is suspicious on any unmanaged PC, and KindNote's Public text again applies
            // only when managed.
            anyProxy = true;
            var kind = ClassifyProxyTarget(winHttp.Proxy);
            var suspicious = kind == ProxyTargetKind.Public && !p.IsManaged;
            // The bypass list is shown in brackets only when present, e.g. "(atlananlar:
            // <local>)".
            var bypass = winHttp.Bypass is null ? "" : " " + L.T($"(atlananlar: {winHttp.Bypass})");
            var note = suspicious
                ? " " + L.T("Adres yerel ağın dışında ve bilgisayar bir kurum tarafından yönetilmiyor; siz kurmadıysanız sıfırlayın.")
                : KindNote(kind);
            // The reset fix is always offered for WinHTTP, and the proxy string itself is the
            // evidence.
            yield return new HijackItem("proxy:winhttp", GroupProxy, L.T("Vekil sunucu (sistem, WinHTTP)"),
                L.T($"Sistem servisleri (Windows Update dâhil) {winHttp.Proxy} üzerinden bağlanıyor{bypass}.{note} Sıfırlamak 'netsh winhttp reset proxy' çalıştırır (yönetici); önceki ayar saklanır, 'Geri al' geri yazar."),
                suspicious ? Severity.Medium : Severity.Info, HijackFix.ResetWinHttpProxy,
                null, null, null, [winHttp.Proxy], suspicious, true, null, null, null);
        }

        // The OK item appears only when both sources were read and neither reported a proxy. It is
        // not shown when either read failed, so a partial read is not reported as clean.
        if (!anyProxy && p.UserProxy is not null && p.WinHttpRead)
        {
            yield return new HijackItem("proxy", GroupOk, L.T("Vekil sunucu"),
                L.T("Ayarlı değil: bağlantılar doğrudan (bu kullanıcı ve sistem servisleri)."),
                Severity.Info, HijackFix.None, null, null, null, null, false, false, null, actions, null);
        }
    }

    /// <summary>Vekil hedefinin türüne göre rapor notu (başında boşlukla).</summary>
    private static string KindNote(ProxyTargetKind kind) => " " + kind switch
    {
        ProxyTargetKind.Loopback => L.T("Adres bu bilgisayarda: çoğunlukla bir VPN, güvenlik programı ya da geliştirme aracıdır (Fiddler vb.); tanımıyorsanız kapatın."),
        ProxyTargetKind.Private => L.T("Adres yerel ağda (kurum ya da ev ağı); tanımıyorsanız kapatın."),
        ProxyTargetKind.Public => L.T("Bilgisayar bir kurum tarafından yönetiliyor; bu ayar büyük olasılıkla kurumunuzundur."),
        _ => L.T("Adres çözümlenemedi; tanımıyorsanız kapatın."),
    };

    /// <summary>
    /// Vekil dizesindeki her adresten en “geniş” sınıfı seçer; karışık dizede dışarıdaki adres
    /// gözden kaçmaz. <c>file:</c> ile başlayan (yerel PAC) dize bu bilgisayarda sayılır.
    /// </summary>
    public static ProxyTargetKind ClassifyProxyTarget(string target)
    {
        // Blank or whitespace input is Unknown without further parsing.
        if (string.IsNullOrWhiteSpace(target)) return ProxyTargetKind.Unknown;
        var raw = target.Trim();
        // A "file:" PAC points at a local script, so it counts as this computer whatever path
        // follows.
        if (raw.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) return ProxyTargetKind.Loopback;
        var kinds = raw.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                      .Select(part =>
                      {
                          var host = HostOf(part);
                          return host is null ? ProxyTargetKind.Unknown : ClassifyNetworkHost(host);
                      })
                      .ToList();
        // An input that splits into no parts, such as ";;", yields Unknown.
        return kinds.Count != 0 ? kinds.Max() : ProxyTargetKind.Unknown;
    }

    /// <summary>
    /// Proxy öğesinden ham konak: <c>proto=host:port</c>, URL, <c>[v6]:port</c> ve
    /// <c>host:port</c> biçimleri.
    /// </summary>
    private static string? HostOf(string part)
    {
        var s = part;
        var eq = s.IndexOf('=');
        // The "proto=" prefix is cut only when there is no "://". So "https=proxy:3128" becomes
        // "proxy:3128", while a URL whose query contains "=" is left intact.
        if (eq >= 0 && !s.Contains("://", StringComparison.Ordinal)) s = s[(eq + 1)..];
        if (s.Contains("://", StringComparison.Ordinal))
        {
            return Uri.TryCreate(s, UriKind.Absolute, out var u) ? u.Host.Trim('[', ']') : null;
        }
        if (s.StartsWith('['))
        {
            var close = s.IndexOf(']');
            // For "[fe80::1]:80" the text between the brackets is returned. "[]" has its closing
            // bracket at index 1 and yields null.
            return close > 1 ? s[1..close] : null;
        }
        var colon = s.LastIndexOf(':');
        // The port is cut only when there is exactly one colon, so "proxy:3128" becomes "proxy"
        // while a bare IPv6 literal like "::1" stays whole.
        if (colon > 0 && s.IndexOf(':') == colon) s = s[..colon];
        return s.Length != 0 ? s : null;
    }

    /// <summary>Tek bir ağ konağının (IP ya da ad) yeri.</summary>
    public static ProxyTargetKind ClassifyNetworkHost(string host)
    {
        // Trailing dots and case are normalised first, so "LOCALHOST." is recognised below.
        var name = host.Trim().TrimEnd('.').ToLowerInvariant();
        if (name.Length == 0) return ProxyTargetKind.Unknown;
        if (name == "localhost" || name.EndsWith(".localhost", StringComparison.Ordinal))
            return ProxyTargetKind.Loopback;
        if (IPAddress.TryParse(name, out var ip))
        {
            // IPAddress.IsLoopback covers the whole 127/8 range and ::1.
            if (IPAddress.IsLoopback(ip)) return ProxyTargetKind.Loopback;
            if (ip.AddressFamily == AddressFamily.InterNetwork)
            {
                var b = ip.GetAddressBytes();
                var isPrivate = b[0] == 10                                        // 10/8
                    || (b[0] == 172 && b[1] is >= 16 and <= 31)                   // 172.16/12
                    || (b[0] == 192 && b[1] == 168)                               // 192.168/16
                    || (b[0] == 169 && b[1] == 254)                               // link-local
                    || (b[0] == 100 && b[1] is >= 64 and <= 127);                 // CGNAT 100.64/10
                return isPrivate ? ProxyTargetKind.Private : ProxyTargetKind.Public;
            }
            // IPv6: link-local, site-local ve ULA (fc00::/7) yerel sayılır; geri kalan küresel.
            return ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || ip.IsIPv6UniqueLocal
                ? ProxyTargetKind.Private : ProxyTargetKind.Public;
        }
        // Noktasız tek etiket (NetBIOS adı) ve yerel alan sonekleri yerel ağdadır.
        if (!name.Contains('.')) return ProxyTargetKind.Private;
        // Local suffixes are matched as endings with a leading dot: "proxy.corp" is Private,
        // "proxy.example.com" is Public.
        var localTld = new[] { ".local", ".lan", ".internal", ".home", ".corp", ".intranet", ".localdomain", ".home.arpa" };
        return localTld.Any(s => name.EndsWith(s, StringComparison.Ordinal)) ? ProxyTargetKind.Private : ProxyTargetKind.Public;
    }

    // ---- tarayıcı ilkeleri ----------------------------------------------------------

    public enum PolicyKind { Other, ForcedExtension, Homepage, Search, Proxy }

    /// <summary>
    /// Bir tarayıcı ilkesi değerini türüne ayırır: zorla kurulan eklenti, ana sayfa, arama,
    /// vekil ya da diğer.
    /// </summary>
    public static PolicyKind Classify(BrowserPolicyValue v)
    {
        // Firefox and Chromium-family browsers use different policy names, so the relative name is
        // tested by separate rule sets.
        var n = v.RelativeName;
        bool Is(string name) => n.Equals(name, StringComparison.OrdinalIgnoreCase);
        // Under needs a backslash after the key, so it matches list entries such as
        // "ExtensionInstallForcelist\1" but not a value named exactly after the key.
        bool Under(string key) => n.StartsWith(key + "\\", StringComparison.OrdinalIgnoreCase);

        if (v.IsFirefox)
        {
            // ExtensionSettings is only scanned for the "force_installed" substring here; the JSON
            // is parsed later by PolicyVerdict to list the ids.
            if (Under("Extensions\\Install") || Under("Extensions\\Locked") ||
                (Is("ExtensionSettings") && v.Value.Contains("force_installed", StringComparison.OrdinalIgnoreCase)))
                return PolicyKind.ForcedExtension;
            // "Homepage\URL" is Homepage, but a name ending in "Locked", such as
            // "Homepage\Locked", stays Other.
            if (Under("Homepage") && !n.EndsWith("Locked", StringComparison.OrdinalIgnoreCase)) return PolicyKind.Homepage;
            if (Under("SearchEngines") && (n.EndsWith("Default", StringComparison.OrdinalIgnoreCase) ||
                n.EndsWith("URLTemplate", StringComparison.OrdinalIgnoreCase))) return PolicyKind.Search;
            if (Under("Proxy") && (n.EndsWith("HTTPProxy", StringComparison.OrdinalIgnoreCase) ||
                n.EndsWith("SSLProxy", StringComparison.OrdinalIgnoreCase) ||
                n.EndsWith("AutoConfigURL", StringComparison.OrdinalIgnoreCase))) return PolicyKind.Proxy;
            return PolicyKind.Other;
        }

        // From here on, names follow the Chromium layout; these are exact names or list keys,
        // compared case-insensitively.
        if (Under("ExtensionInstallForcelist") ||
            (Is("ExtensionSettings") && v.Value.Contains("force_installed", StringComparison.OrdinalIgnoreCase)))
            return PolicyKind.ForcedExtension;
        // RestoreOnStartupURLs is a list key, so each numbered entry under it is classified as
        // Homepage.
        if (Is("HomepageLocation") || Is("NewTabPageLocation") || Under("RestoreOnStartupURLs")) return PolicyKind.Homepage;
        if (Is("DefaultSearchProviderSearchURL") || Is("DefaultSearchProviderNewTabURL")) return PolicyKind.Search;
        if (Is("ProxyServer") || Is("ProxyPacUrl")) return PolicyKind.Proxy;
        return PolicyKind.Other;
    }

    /// <summary>Vallevan'ın kendi ayarladığı Edge ilkesi (HubsSidebarEnabled).</summary>
    private static bool IsVallevanPolicy(BrowserPolicyValue v) =>
        v.Browser == "Microsoft Edge" && v.RelativeName.Equals("HubsSidebarEnabled", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns whether the value is suspicious plus the report text. Every suspicious verdict needs
    /// an unmanaged PC; on a managed PC a note is added saying the setting is likely the
    /// organisation's.
    /// </summary>
    private static (bool Suspicious, string Detail) PolicyVerdict(BrowserPolicyValue v, PolicyKind kind, bool managed)
    {
        var edge = managed ? " " + L.T("Bilgisayar bir kurum tarafından yönetiliyor; bu büyük olasılıkla kurumunuzun ayarıdır.") : "";
        switch (kind)
        {
            case PolicyKind.ForcedExtension:
                // For ExtensionSettings the ids come from the JSON, with at most five shown. If
                // none parse, the "okunamadı" text is shown, but the verdict is still suspicious
                // on an unmanaged PC.
                if (v.RelativeName.Equals("ExtensionSettings", StringComparison.OrdinalIgnoreCase))
                {
                    var ids = ForcedExtensionSettings(v.Value);
                    var list = ids.Count > 0 ? string.Join(", ", ids.Take(5)) : L.T("okunamadı");
                    return (!managed, L.T($"ExtensionSettings ilkesi eklentileri zorla kuruyor ({list}); kullanıcı kaldıramaz. Yönetilmeyen bir bilgisayarda bu çoğunlukla istenmeyen bir programın işidir.{edge}"));
                }
                var parts = v.Value.Split(';', 2, StringSplitOptions.TrimEntries);
                var id = parts[0];
                var where = parts.Length > 1 && parts[1].Length > 0
                    ? (parts[1].Contains(OfficialChromeStore, StringComparison.OrdinalIgnoreCase)
                       || parts[1].Contains(OfficialEdgeStore, StringComparison.OrdinalIgnoreCase)
                        ? " " + L.T("(resmî mağazadan)") : " " + L.T($"(mağaza dışı bir adresten: {parts[1]})"))
                    : "";
                return (!managed, L.T($"Eklenti {id}{where} ilkeyle zorla kuruluyor; kullanıcı kaldıramaz ya da kapatamaz. Yönetilmeyen bir bilgisayarda bu çoğunlukla istenmeyen bir programın işidir.{edge}"));
            case PolicyKind.Homepage:
                return (!managed, L.T($"Açılış / ana sayfa ilkeyle {Shorten(v.Value)} olarak kilitlenmiş; kullanıcı ayarlardan değiştiremez.{edge}"));
            case PolicyKind.Search:
            {
                // The search URL is judged alone with a null name. So a non-blank URL without a
                // parsable http(s) host counts as not standard, while a blank value counts as
                // standard.
                var standard = IsStandardSearch(v.Value, null);
                return (!managed && !standard, standard
                    ? L.T($"Varsayılan arama ilkeyle {Shorten(v.Value)} olarak kilitlenmiş (bilinen bir arama motoru).{edge}")
                    : L.T($"Varsayılan arama ilkeyle {Shorten(v.Value)} olarak kilitlenmiş; bilinen bir arama motoru değil.{edge}"));
            }
            // The default arm handles every kind not matched above, Proxy included. It is
            // suspicious only when unmanaged and the value classifies as Public.
            default:
                var kind2 = ClassifyProxyTarget(v.Value);
                return (!managed && kind2 == ProxyTargetKind.Public,
                        L.T($"Tarayıcının vekil sunucusu ilkeyle {Shorten(v.Value)} olarak ayarlanmış.{edge}"));
        }
    }

    /// <summary>
    /// Values over 160 characters are cut to their first 157 characters plus an ellipsis, 158
    /// characters in total.
    /// </summary>
    private static string Shorten(string value) =>
        value.Length <= 160 ? value : value[..157] + "…";

    // ---- arama motoru / ana sayfa (Preferences) --------------------------------------

    /// <summary>Tanıdık arama motorlarının konak kalıpları.</summary>
    private static readonly Regex[] StandardSearchHosts =
        new[]
        {
            "google\\.[a-z]{2,3}(\\.[a-z]{2})?", "bing\\.com", "duckduckgo\\.com",
            "yahoo\\.[a-z]{2,3}(\\.[a-z]{2})?", "yandex\\.[a-z]{2,3}(\\.[a-z]{2})?",
            "ecosia\\.org", "startpage\\.com", "search\\.brave\\.com", "qwant\\.com",
            "baidu\\.com", "naver\\.com", "seznam\\.cz", "kagi\\.com", "you\\.com",
            "perplexity\\.ai", "mojeek\\.com", "swisscows\\.com", "metager\\.org", "aol\\.com",
            "so\\.com", "sogou\\.com", "daum\\.net", "wikipedia\\.org", "amazon\\.[a-z]{2,3}(\\.[a-z]{2})?",
            "ebay\\.[a-z]{2,3}(\\.[a-z]{2})?",
        }.Select(p => new Regex("(^|\\.)" + p + "$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)).ToArray();

    /// <summary>
    /// Names are used only when no URL is given. A name matches exactly, or as a prefix followed by
    /// a space or dot, so "yahoo! türkiye" matches "yahoo!" but "googlesearch" does not.
    /// </summary>
    private static readonly string[] StandardSearchNames =
    [
        "google", "bing", "duckduckgo", "yahoo", "yahoo!", "yandex", "ecosia", "startpage", "brave",
        "qwant", "baidu", "naver", "seznam", "kagi", "you.com", "perplexity", "wikipedia", "amazon",
        "ebay", "mojeek", "swisscows",
    ];

    private static readonly string[] StandardHomepageHosts = ["msn.com", "microsoft.com", "bing.com"];

    private static readonly string[] InternalSchemes = ["about:", "chrome:", "chrome-search:", "edge:", "brave:", "opera:", "vivaldi:", "chrome-extension:", "moz-extension:"];

    /// <summary>
    /// Arama motoru bilinen mi? Önce URL'nin konağına bakılır; URL hiç yoksa ada bakılır
    /// (ad da yoksa standart sayılır).
    /// </summary>
    public static bool IsStandardSearch(string url, string? name)
    {
        var host = UrlHost(url);
        if (host is not null) return StandardSearchHosts.Any(r => r.IsMatch(host));
        if (!string.IsNullOrWhiteSpace(url)) return false;
        // With neither URL nor name there is nothing to judge, and the engine is treated as
        // standard.
        if (string.IsNullOrWhiteSpace(name)) return true;
        var n = name.Trim().ToLowerInvariant();
        return StandardSearchNames.Any(s => n == s || n.StartsWith(s + " ", StringComparison.Ordinal) || n.StartsWith(s + ".", StringComparison.Ordinal));
    }

    /// <summary>Ana sayfa bilinen mi: tarayıcının iç sayfaları, arama motorları ya da MSN / Microsoft / Bing.</summary>
    public static bool IsStandardHomepage(string url)
    {
        var u = url.Trim();
        // Browser-internal pages are accepted before any host parsing, since they have no http(s)
        // host.
        if (InternalSchemes.Any(s => u.StartsWith(s, StringComparison.OrdinalIgnoreCase))) return true;
        var host = UrlHost(u);
        // A page is standard if its host is a known search engine or falls under msn.com,
        // microsoft.com or bing.com.
        return host is not null && (StandardSearchHosts.Any(r => r.IsMatch(host)) ||
                                    StandardHomepageHosts.Any(d => Matches(host, d)));
    }

    /// <summary>URL'nin konağı (küçük harf); <c>{google:baseURL}</c> gibi yer tutucular önce bir adrese çevrilir. http(s) değilse null.</summary>
    public static string? UrlHost(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        var u = url.Trim();
        // {x:baseURL} → https://www.x.com/; kalan yer tutucular tek harfe indirilir.
        u = Regex.Replace(u, @"^\{(?<e>[a-z]+):baseURL\}", m => "https://www." + m.Groups["e"].Value.ToLowerInvariant() + ".com/", RegexOptions.IgnoreCase);
        // Every other placeholder becomes "x", so the example above ends as ".../search?q=x" and
        // parses as a URI.
        u = Regex.Replace(u, @"\{[^}]*\}", "x");
        if (!u.Contains("://", StringComparison.Ordinal)) u = "https://" + u;
        // Non-web schemes such as ftp or file give null, so callers treat them as having no host.
        return Uri.TryCreate(u, UriKind.Absolute, out var uri) && uri.Host.Length > 0 && uri.Scheme is "http" or "https"
            ? uri.Host.ToLowerInvariant()
            : null;
    }

    // ---- kök sertifikalar -------------------------------------------------------------

    /// <summary>Bir kök sertifikanın neden güvenilen köklerde durduğuna dair karar.</summary>
    public enum CertificateVerdict { MicrosoftBuiltIn, Policy, KnownInterceptor, PublicCa, UnknownRecent, UnknownOld }

    /// <summary>Windows'la gelen Microsoft kökleri (kendinden imzalı olmaları gerekir).</summary>
    private static readonly string[] MicrosoftBuiltInRoots =
    [
        "Microsoft Root Authority", "Microsoft Root Certificate Authority",
        "Microsoft Authenticode(tm) Root Authority", "Copyright (c) 1997 Microsoft Corp.",
        "Microsoft ECC Product Root Certificate Authority",
        "Microsoft ECC TS Root Certificate Authority",
        "Microsoft Time Stamp Root Certificate Authority",
        "Microsoft Identity Verification Root Certificate Authority",
        "Microsoft RSA Root Certificate Authority",
        "Microsoft ECC Root Certificate Authority", "Microsoft TPM Root Certificate Authority",
        "Symantec Enterprise Mobile Root for Microsoft", "Thawte Timestamping CA",
    ];

    /// <summary>HTTPS trafiğini denetlemek için kendi kökünü ekleyen bilinen güvenlik ürünleri ve geliştirici araçları.</summary>
    private static readonly (string Pattern, string Name)[] KnownInterceptors =
    [
        ("avast", L.N("Avast (web kalkanı)")),
        ("\\bAVG\\b", L.N("AVG (web kalkanı)")),
        ("kaspersky", "Kaspersky"),
        ("\\bESET\\b", L.N("ESET (SSL süzgeci)")),
        ("bitdefender", "Bitdefender"),
        ("norton", "Norton"),
        ("mcafee", "McAfee"),
        ("sophos", "Sophos"),
        ("trend ?micro", "Trend Micro"),
        ("f-secure|withsecure", "F-Secure / WithSecure"),
        ("avira", "Avira"),
        ("malwarebytes", "Malwarebytes"),
        ("emsisoft", "Emsisoft"),
        ("dr\\.?web", "Dr.Web"),
        ("adguard", L.N("AdGuard (HTTPS süzgeci)")),
        ("forti(net|gate)", L.N("Fortinet (kurumsal ağ güvenliği)")),
        ("zscaler", L.N("Zscaler (kurumsal ağ güvenliği)")),
        ("netskope", L.N("Netskope (kurumsal ağ güvenliği)")),
        ("palo ?alto", L.N("Palo Alto Networks (kurumsal ağ güvenliği)")),
        ("cisco", L.N("Cisco (kurumsal ağ güvenliği)")),
        ("check ?point", L.N("Check Point (kurumsal ağ güvenliği)")),
        ("forcepoint|websense", L.N("Forcepoint (kurumsal ağ güvenliği)")),
        ("blue ?coat", L.N("Blue Coat (kurumsal ağ güvenliği)")),
        ("barracuda", L.N("Barracuda (kurumsal ağ güvenliği)")),
        ("cloudflare", "Cloudflare (WARP / Zero Trust)"),
        ("\\blocalhost\\b", L.N("Geliştirici sertifikası (localhost)")),
        ("IIS Express", L.N("IIS Express geliştirici sertifikası")),
        ("ASP\\.NET Core", L.N("ASP.NET Core geliştirici sertifikası")),
        ("fiddler", L.N("Fiddler (geliştirici aracı)")),
        ("mitmproxy", L.N("mitmproxy (geliştirici aracı)")),
        ("charles", L.N("Charles Proxy (geliştirici aracı)")),
        ("portswigger|\\bburp\\b", L.N("Burp Suite (geliştirici aracı)")),
        ("http ?toolkit", L.N("HTTP Toolkit (geliştirici aracı)")),
        ("\\bmkcert\\b", L.N("mkcert (geliştirici aracı)")),
    ];

    /// <summary>Tanınan genel sertifika yetkililerinin adları.</summary>
    private static readonly string[] PublicCaNames =
    [
        "DigiCert", "GlobalSign", "Sectigo", "COMODO", "USERTrust", "AAA Certificate Services",
        "ISRG Root", "Let's Encrypt", "Entrust", "GoDaddy", "Go Daddy", "Starfield",
        "Baltimore CyberTrust", "Amazon Root CA", "Certum", "QuoVadis", "SwissSign", "Buypass",
        "Actalis", "IdenTrust", "VeriSign", "thawte", "GeoTrust", "Symantec", "Network Solutions",
        "SecureTrust", "Trustwave", "T-TeleSec", "D-TRUST", "Certigna", "HARICA",
        "Hellenic Academic", "E-Tugra", "E-Tuğra", "TUBITAK", "TÜBİTAK", "Kamu SM", "TURKTRUST",
        "TÜRKTRUST", "Google Trust Services", "GTS Root", "Apple Root", "AffirmTrust", "SSL.com",
        "Telia", "SECOM", "Security Communication", "Cybertrust", "XRamp", "Certainly",
        "NetLock", "Microsec", "Microsoft",
    ];

    /// <summary>
    /// Kök sertifikayı sınıflandırır: Windows'la gelen, ilkeyle eklenen, bilinen bir ürünün,
    /// genel bir yetkilinin ya da tanınmayan (yakında ya da uzun süre önce eklenmiş).
    /// </summary>
    public static (CertificateVerdict Verdict, string? Note) ClassifyCertificate(RootCertificate c, DateTimeOffset now)
    {
        // Built-in status requires both a self-signed certificate and a Subject containing a
        // listed name. A non-self-signed certificate with a Microsoft name falls through and later
        // matches "Microsoft" in PublicCaNames.
        if (c.IsSelfSigned && MicrosoftBuiltInRoots.Any(m => c.Subject.Contains(m, StringComparison.OrdinalIgnoreCase)))
            return (CertificateVerdict.MicrosoftBuiltIn, null);
        // Policy-deployed roots are reported as policy before any name matching, so a policy root
        // named after a product is still Policy.
        if (c.FromPolicy) return (CertificateVerdict.Policy, L.T("kurum ilkesi"));
        var names = c.Subject + " " + c.Issuer;
        // Subject and Issuer are searched together, and the first pattern in table order wins.
        // Word-boundary patterns such as \bAVG\b avoid hits inside longer words.
        foreach (var (pattern, name) in KnownInterceptors)
            if (Regex.IsMatch(names, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                return (CertificateVerdict.KnownInterceptor, L.T(name));
        if (PublicCaNames.Any(n => names.Contains(n, StringComparison.OrdinalIgnoreCase)))
            return (CertificateVerdict.PublicCa, null);
        // A missing AddedAt always gives UnknownOld. An age of exactly 90 days, or a date after
        // now, counts as recent.
        return c.AddedAt is { } at && now - at <= TimeSpan.FromDays(RecentCertificateDays)
            ? (CertificateVerdict.UnknownRecent, null)
            : (CertificateVerdict.UnknownOld, null);
    }

    /// <summary>
    /// Lists every non-built-in root, newest first, and yields a single OK item when none remain.
    /// </summary>
    private static IEnumerable<HijackItem> Certificates(HijackProbe p)
    {
        // A null list means the stores could not be read; an empty list instead leads to the "none
        // found" OK item.
        if (p.RootCertificates is null)
        {
            yield return new HijackItem("certs", GroupOk, L.T("Kök sertifikalar"), L.T("Sertifika depoları okunamadı."),
                Severity.Info, HijackFix.None, null, null, null, null, false, false, null, null, null);
            yield break;
        }

        var shown = 0;
        // Sorting by AddedAt descending puts recent additions first. Certificates with no date
        // sort last, through the MinValue fallback.
        foreach (var c in p.RootCertificates.OrderByDescending(x => x.AddedAt ?? DateTimeOffset.MinValue))
        {
            var (verdict, note) = ClassifyCertificate(c, p.Now);
            // Built-in roots are skipped without being counted, so a machine with only those
            // yields the OK item at the end.
            if (verdict == CertificateVerdict.MicrosoftBuiltIn) continue;
            shown++;

            var store = c.MachineStore ? L.T("bilgisayar") : L.T("bu kullanıcı");
            var snapIn = c.MachineStore ? "certlm.msc" : "certmgr.msc";
            // Each item opens the snap-in matching its store: certlm.msc for the machine store,
            // certmgr.msc for the current user.
            IReadOnlyList<HealthAction> actions =
            [
                new HealthAction("open-certs",
                    c.MachineStore ? L.T("Sertifikaları aç (bilgisayar)") : L.T("Sertifikaları aç (kullanıcı)"),
                    snapIn, false),
            ];
            // Dates are shown in local time as day, full month name and year. A missing end date
            // adds no text, and a missing added date says it could not be read.
            var added = c.AddedAt is { } at
                ? L.T($"eklenme: {at.ToLocalTime():d MMMM yyyy}")
                : L.T("eklenme tarihi okunamadı");
            var expires = c.NotAfter is { } end
                ? ", " + L.T($"geçerlilik sonu {end.ToLocalTime():d MMMM yyyy}")
                : "";
            var facts = L.T($"Konu: {c.Subject} · Veren: {c.Issuer} · Parmak izi: {c.Thumbprint} · {added}{expires} · depo: {store}");

            // Only UnknownRecent is Medium; every other verdict, including Policy through the
            // default arm, is Info.
            var (severity, reason) = verdict switch
            {
                CertificateVerdict.KnownInterceptor => (Severity.Info, L.T($"{note}: bu yazılım HTTPS trafiğini denetlemek için kendi kökünü ekler. Yazılımı kullanıyorsanız olağandır; kaldırdıysanız sertifika artık gereksizdir.")),
                CertificateVerdict.PublicCa => (Severity.Info, L.T("Bilinen bir sertifika yetkilisinin adını taşıyor; bir program Windows'un kök listesine kopyalamış olabilir.")),
                CertificateVerdict.UnknownRecent => (Severity.Medium, L.T($"Son {RecentCertificateDays} gün içinde güvenilen köklere " +
                    $"eklenmiş ve tanınmıyor. Güvenilen bir kök sertifika, sahibinin her HTTPS bağlantısını (bankalar dâhil) açıp " +
                    $"okuyabilmesi demektir. Bir güvenlik programı, VPN ya da kurumunuz eklediyse sorun yok; eklemediyseniz kaldırın. " +
                    $"Vallevan sertifikalara dokunmaz.")),
                CertificateVerdict.UnknownOld => (Severity.Info, L.T("Microsoft'un kök programı dışında, uzun süredir güvenilen köklerde. Bir program eklemiş olabilir; tanımıyorsanız inceleyin.")),
                _ => (Severity.Info, L.T("Kurum ilkesiyle (Grup İlkesi / kuruluş deposu) eklenmiş.")),
            };

            // Warnings add manual removal steps and a "Tanıyorum" label, because no automatic
            // certificate fix is offered (HijackFix.None).
            var warn = severity > Severity.Info;
            // The id includes the store scope, physical store and thumbprint, so the same
            // certificate in the user and machine stores gives two distinct items.
            yield return new HijackItem(
                $"cert:{(c.MachineStore ? "lm" : "cu")}:{c.PhysicalStore}:{c.Thumbprint}",
                GroupCertificates,
                L.T($"Kök sertifika: {CommonName(c.Subject)}"),
                reason + " " + facts + ".",
                severity, HijackFix.None, null,
                warn ? L.T($"Sertifikayı tanımıyorsanız {snapIn} › Güvenilen Kök Sertifika Yetkilileri › Sertifikalar'da parmak izi {c.Thumbprint} olanı bulup silin; önce hangi programın eklediğini düşünün (antivirüs, VPN, kurum).") : null,
                warn ? L.T("Tanıyorum") : null,
                [facts], false, false, null, actions, c.AddedAt);
        }

        // "shown" counts every non-built-in root, whatever its severity.
        if (shown == 0)
        {
            yield return new HijackItem("certs", GroupOk, L.T("Kök sertifikalar"),
                L.T("Microsoft'un kök programı ve Windows'la gelenler dışında güvenilen kök sertifika yok."),
                Severity.Info, HijackFix.None, null, null, null, null, false, false, null, null, null);
        }
    }

    // ---- eşleştirme yardımcıları -------------------------------------------------------

    /// <summary>Bir sertifikanın “ortak adı” için gösterilen kısa ad.</summary>
    public static string CommonName(string subject)
    {
        // The first CN= part is returned with surrounding quotes removed, e.g. "CN=Example Root,
        // O=Example" gives "Example Root". A subject with no CN is returned unchanged.
        foreach (var part in subject.Split(',', StringSplitOptions.TrimEntries))
            if (part.StartsWith("CN=", StringComparison.OrdinalIgnoreCase)) return part[3..].Trim('"');
        return subject;
    }

    /// <summary>Bir ilke değerinin metin hali.</summary>
    public static string ValueText(object? value) => value switch
    {
        null => "",
        string s => s,
        string[] arr => string.Join("; ", arr),
        byte[] b => Convert.ToHexString(b),
        IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
        _ => value.ToString() ?? "",
    };

    /// <summary>
    /// ExtensionSettings JSON'unda <c>installation_mode</c>'u <c>force_installed</c> olan eklenti
    /// kimlikleri; bozuk JSON'da boş liste.
    /// </summary>
    public static IReadOnlyList<string> ForcedExtensionSettings(string json)
    {
        // Only JsonException is caught, so malformed JSON gives an empty list rather than failing
        // the whole evaluation.
        try
        {
            using var doc = JsonDocument.Parse(json);
            // A non-object root, such as an array or a string, gives an empty list.
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return Array.Empty<string>();
            // Keeps each top-level property whose value is an object with installation_mode equal
            // to "force_installed". E.g.
            // {"abc":{"installation_mode":"force_installed"},"*":{"installation_mode":"blocked"}}
            // gives ["abc"].
            return doc.RootElement.EnumerateObject()
                .Where(p => p.Value.ValueKind == JsonValueKind.Object &&
                            p.Value.TryGetProperty("installation_mode", out var mode) &&
                            mode.GetString() == "force_installed")
                .Select(p => p.Name)
                .ToList();
        }
        catch (JsonException) { return Array.Empty<string>(); }
    }
}
