/*
 * Turns one network audit report into a flat list of findings, none of them fixable by the
 * program. Evaluate runs four lazy generators in a fixed order: Wi-Fi and VPN, gateway and router
 * web page plus UPnP, UPnP port mappings, and LAN-reachable listeners. Each generator reads only
 * report values, so any call order between them is fine. Most informational rows come from the
 * shared Info helper. Every user-facing string goes through the localizer, and group titles are
 * looked up again on each access.
 */
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;

namespace Vallevan.Core.Network;

/// <summary>
/// Ağ denetiminin bulgularını rapor değerlerinden üreten saf kurallar: Wi-Fi ve VPN,
/// modem, UPnP ile açılmış portlar ve yerel ağdan erişilebilen dinleyiciler.
/// <para>Bu bulguların hiçbiri düzeltilebilir değildir: Vallevan modem ayarını
/// değiştirmez, yalnızca ne yapılacağını anlatır.</para>
/// </summary>
public static class NetworkAuditRules
{
    /// <summary>
    /// Group titles are recomputed through the localizer on every read; findings are grouped by
    /// this text, and MappingsGroup is also quoted inside the UPnP detail so the two stay
    /// consistent.
    /// </summary>
    public static string WifiGroup => L.T("Wi-Fi ve VPN");
    public static string RouterGroup => L.T("Modem");
    public static string MappingsGroup => L.T("UPnP ile açılmış portlar");
    public static string ListenersGroup => L.T("Bu bilgisayarda ağdan erişilebilir servisler");

    // ---- Modem ----

    public static string UpnpTitle => L.T("Modeminizde UPnP açık: programlar izin almadan dışarıya port açabilir");
    public static string HttpOnlyTitle => L.T("Modemin yönetim sayfası şifresiz bağlantıyla (HTTP) açılıyor");
    /// <summary>
    /// A new action object is built on each read; the "open-admin" identifier stays fixed while
    /// only the label is localized.
    /// </summary>
    public static FindingAction OpenAdminAction => new(
        "open-admin", L.T("Yönetim sayfasını aç"), RequiresElevation: false, IsDestructive: false);

    /// <summary>Rapordaki bütün ölçümlerden denetim bulgularını üretir.</summary>
    /// <remarks>Sıra: <c>WifiFindings</c>, <c>RouterFindings</c>,
    /// <c>MappingFindings</c>, <c>ListenerFindings</c>.</remarks>
    public static IReadOnlyList<Finding> Evaluate(NetworkAuditReport report, string moduleId)
    {
        // Each generator is lazy, so AddRange is what actually runs the rules; the returned list
        // is a finished snapshot whose order follows these four calls.
        var f = new List<Finding>();
        f.AddRange(WifiFindings(report.Lan, moduleId));
        f.AddRange(RouterFindings(report, moduleId));
        f.AddRange(MappingFindings(report, moduleId));
        f.AddRange(ListenerFindings(report.Lan, moduleId));
        return f;
    }

    /// <summary>Yerel ağ ölçümlerinden: Wi-Fi güvenliği ve VPN durumu.</summary>
    public static IEnumerable<Finding> WifiFindings(LanSnapshot lan, string moduleId)
    {
        // The VPN state is read once and passed to WifiFinding so the open-network wording can say
        // whether the tunnel protects the traffic.
        VpnStatus vpn = lan.Vpn;
        // Exactly one Wi-Fi row always comes out: the link finding when a link exists, otherwise
        // "wifi:none", whose detail is the unreadable-reason text when the OS read failed.
        if (lan.Wifi is { } wifi) yield return WifiFinding(wifi, vpn, moduleId);
        else yield return Info(moduleId, WifiGroup, "wifi:none",
            lan.WifiUnreadable != null
                ? L.T("Wi-Fi güvenliği okunamadı")
                : L.T("Wi-Fi kullanılmıyor"),
            lan.WifiUnreadable ?? L.T("Bu bilgisayar şu an Wi-Fi'ye bağlı değil (kablolu bağlantı ya da ağ yok); Wi-Fi güvenliği denetlenmedi."));

        // A VPN whose interface is down produces no row at all; only an up interface is reported.
        if (!vpn.InterfaceUp) yield break;
        string title = vpn.Name is { } vpnName ? L.T($"VPN açık ({vpnName})") : L.T("VPN açık");
        // CarriesInternet is a three-state value: true means the default route goes through the
        // tunnel, false means it does not, and null means it was not measured.
        string detail = vpn.CarriesInternet switch
        {
            true => L.T("İnternete giden trafik VPN tünelinden geçiyor; bağlı olduğunuz ağdaki biri içeriğini göremez."),
            false => L.T("VPN arabirimi açık ama internete giden trafik onun üzerinden gitmiyor (ör. yalnızca kendi ağı için kurulmuş bir VPN); bağlı olduğunuz ağda trafiğinizi korumaz."),
            null => L.T("İnternete giden trafiğin VPN'den geçip geçmediği ölçülemedi."),
        };
        yield return Info(moduleId, WifiGroup, "vpn", title, detail);
    }

    /// <summary>Wi-Fi şifrelemesinin tek bulgusu. VPN durumu, şifresiz bir ağda
    /// trafiğin tünelle korunup korunmadığını anlatmak için verilir.</summary>
    public static Finding WifiFinding(WifiLink wifi, VpnStatus vpn, string moduleId)
    {
        // The item list always has two lines: the network name (or a hidden-network marker) and
        // the raw OS-reported security string, so the exact source value is visible even when it
        // is not recognised.
        var items = new List<string>();
        if (!string.IsNullOrEmpty(wifi.Ssid)) items.Add(L.T($"Ağ adı: {wifi.Ssid}"));
        else items.Add(L.T("Ağ adı: (gizli ağ)"));
        items.Add(L.T($"İşletim sisteminin bildirdiği: {wifi.Reported}"));

        // This shared advice is appended for open, WEP and WPA1 networks; the TKIP-only case
        // supplies its own instruction instead.
        string manual = L.T("Ağ sizinse modemin Wi-Fi ayarından güvenliği WPA2-Kişisel (AES) ya da WPA3 yapın; modem desteklemiyorsa değiştirmeyi düşünün.");
        // Case order matters: the TKIP-only case must stay above the general WPA2/WPA3/Enterprise
        // case, or TKIP-only networks would fall through to "wifi:ok".
        switch (wifi.Security)
        {
            case WifiSecurity.Open:
                // Protects is what decides wording and severity; InterfaceUp alone only triggers
                // the warning note below.
                bool protectedByVpn = vpn.Protects;
                // With a VPN named "Work" this gives " (Work)", which is spliced right after the
                // word VPN; an unnamed VPN adds nothing.
                string vpnName = vpn.Name is null ? "" : $" ({vpn.Name})";
                // The note is added only when the interface is up but the tunnel does not carry
                // internet traffic, the case where a user could wrongly feel protected.
                string vpnNote = vpn.InterfaceUp && !protectedByVpn
                    ? L.T($" VPN arabirimi{vpnName} açık ama internete giden trafik onun üzerinden gitmiyor; bu ağda sizi korumaz.")
                    : "";
                // An open network is Medium severity without VPN protection and Low with it, and
                // can be acknowledged for only one day, unlike the 30 days used by Weak.
                return new Finding
                {
                    Id = "wifi:open",
                    ModuleId = moduleId,
                    Group = WifiGroup,
                    Title = protectedByVpn ? L.T("Şifresiz Wi-Fi'ye bağlısınız (VPN açık)") : L.T("Şifresiz Wi-Fi'ye bağlısınız"),
                    Detail = protectedByVpn
                        ? L.T($"Bu ağda trafik havada şifrelenmeden gider. VPN{vpnName} açık olduğu için internete giden trafik yine de şifreli tünelde; yerel ağdaki cihazlara (yazıcı, paylaşılan klasör) giden trafik ise korunmaz.")
                        : L.T("Bu ağda trafik havada şifrelenmeden gider: aynı ağdaki biri hangi sitelere bağlandığınızı, şifresiz bağlantıları ve bu bilgisayarın paylaştıklarını görebilir. HTTPS siteler yine şifrelidir.") + vpnNote,
                    Severity = protectedByVpn ? Severity.Low : Severity.Medium,
                    CanFix = false,
                    SelectedByDefault = false,
                    Items = items,
                    ManualSteps = protectedByVpn
                        ? L.T("Mümkünse şifreli (WPA2 / WPA3) bir ağa geçin; bu ağda kaldıkça VPN'i kapatmayın.")
                        : L.T("Bu ağda bankacılık gibi hassas işler yapmayın ya da trafiği tünelleyen bir VPN açın.") + " " + manual,
                    AcknowledgeForDays = 1,
                };
            // WEP and WPA1 share the Weak builder and differ only in identifier, title and detail.
            case WifiSecurity.Wep:
                return Weak(wifi, moduleId, "wifi:wep", L.T("Wi-Fi şifrelemesi WEP: dakikalar içinde kırılır"),
                    L.T("WEP 2004'ten beri güvenli sayılmıyor; ağa yakın biri parolayı kısa sürede bulup ağa katılabilir ve trafiği okuyabilir."), manual, items);
            case WifiSecurity.Wpa1:
                return Weak(wifi, moduleId, "wifi:wpa1", L.T("Wi-Fi şifrelemesi eski WPA (TKIP)"),
                    L.T("İlk WPA sürümü ve TKIP şifrelemesi eskimiş sayılır; bilinen saldırılarla trafiğin bir kısmı çözülebilir."), manual, items);
            // The when guard covers the whole or-pattern, so any of these three types with
            // TkipOnly set lands here; OWE is not part of this case.
            case WifiSecurity.Wpa2 or WifiSecurity.Wpa3 or WifiSecurity.Enterprise when wifi.TkipOnly:
                return Weak(wifi, moduleId, "wifi:tkip", L.T("Wi-Fi şifrelemesi yalnızca TKIP"),
                    L.T($"Ağ {Name(wifi.Security)} kullanıyor ama şifreleme olarak yalnızca eskimiş TKIP sunuyor (AES / CCMP yok)."),
                    L.T("Modemin Wi-Fi ayarından şifrelemeyi AES (CCMP) yapın; \"TKIP + AES\" yerine yalnızca AES seçin."), items);
            // Reached only when TkipOnly is false; OWE gets its own detail sentence, and
            // mixed-mode acceptance of old WPA is appended as advice without raising severity.
            case WifiSecurity.Wpa2 or WifiSecurity.Wpa3 or WifiSecurity.Enterprise or WifiSecurity.Owe:
                {
                    string mixed = wifi.AlsoAcceptsWpa1
                        ? L.T(" Modem eski WPA'yı da kabul ediyor (karışık kip); bütün cihazlarınız WPA2 destekliyorsa modem ayarından yalnızca WPA2 / WPA3'ü seçebilirsiniz.")
                        : "";
                    return Info(moduleId, WifiGroup, "wifi:ok", L.T($"Wi-Fi şifreli: {Name(wifi.Security)}"),
                        (wifi.Security == WifiSecurity.Owe
                            ? L.T("Parolasız ama şifreli (Enhanced Open) bir ağ: trafik havada şifreli gider.")
                            : L.T("Bağlı olduğunuz ağ güncel bir yöntemle şifreli; yapılacak bir şey yok.")) + mixed,
                        items);
                }
            // Any security value not matched above, including an unrecognised one, becomes an info
            // row quoting the OS string instead of guessing.
            default:
                return Info(moduleId, WifiGroup, "wifi:unknown",
                    L.T("Wi-Fi güvenlik türü tanınmadı"),
                    L.T($"İşletim sistemi \"{wifi.Reported}\" bildirdi; Vallevan bunu tanımıyor, tahmin de etmiyor."),
                    items);
        }
    }

    /// <summary>
    /// Builds the weak-encryption finding: always Medium severity, not fixable, acknowledgeable for
    /// 30 days, with no payload.
    /// </summary>
    private static Finding Weak(WifiLink wifi, string moduleId, string id, string title, string detail, string manual, List<string> items) =>
        new()
        {
            Id = id,
            ModuleId = moduleId,
            Group = WifiGroup,
            Title = title,
            Detail = detail,
            Severity = Severity.Medium,
            CanFix = false,
            SelectedByDefault = false,
            Items = items,
            ManualSteps = manual,
            AcknowledgeForDays = 30,
        };

    /// <summary>
    /// Protocol acronyms are returned as-is, while descriptive names go through the localizer; the
    /// result is embedded in Wi-Fi titles and details.
    /// </summary>
    public static string Name(WifiSecurity s) => s switch
    {
        WifiSecurity.Open => L.T("şifresiz"),
        WifiSecurity.Owe => "Enhanced Open (OWE)",
        WifiSecurity.Wep => "WEP",
        WifiSecurity.Wpa1 => "WPA",
        WifiSecurity.Wpa2 => "WPA2",
        WifiSecurity.Wpa3 => "WPA3",
        WifiSecurity.Enterprise => L.T("kurumsal (802.1X)"),
        _ => L.T("bilinmiyor"),
    };

    // ---- Modem / UPnP -----------------------------------------------------

    /// <summary>Ağ geçidi, modemin yönetim sayfası ve UPnP bulguları.</summary>
    public static IEnumerable<Finding> RouterFindings(NetworkAuditReport r, string moduleId)
    {
        // Without a default gateway only "gateway:none" is produced; returning here also skips the
        // router web checks and UPnP.
        if (r.Lan.Gateway is not { } gw)
        {
            yield return Info(moduleId, RouterGroup, "gateway:none",
                L.T("Varsayılan ağ geçidi yok"),
                L.T("Bu bilgisayar şu an bir ağa bağlı görünmüyor; modem denetlenmedi."));
            yield break;
        }

        // A non-LAN gateway also ends the router branch before the web page and UPnP checks.
        if (!r.GatewayIsLan)
        {
            // Ağ geçidi yerel ağ adresi değilse oradaki bir cihaz yoklanmaz.
            yield return Info(moduleId, RouterGroup, "gateway:not-lan",
                L.T($"Ağ geçidi ({gw.Address}) yerel ağ adresi değil"),
                L.T("Vallevan yalnızca yerel ağdaki (192.168.x.x, 10.x.x.x gibi) bir modemi yoklar; internetteki ya da operatörün adresine bağlanmaz. Modem ve UPnP denetimi yapılmadı."));
            yield break;
        }

        // Interface, local address and UPnP model are joined with " · "; when none is known the
        // detail is null.
        var nic = new List<string>();
        if (gw.InterfaceName is not null) nic.Add(L.T($"Arabirim: {gw.InterfaceName}"));
        if (gw.LocalAddress is not null) nic.Add(L.T($"bu bilgisayar: {gw.LocalAddress}"));
        string? model = r.UpnpDevice?.DisplayName;
        if (model is not null) nic.Add(L.T($"model: {model} (UPnP tanımından)"));
        yield return Info(moduleId, RouterGroup, "gateway",
            L.T($"Ağ geçidi (modem): {gw.Address}"),
            nic.Count > 0 ? string.Join(" · ", nic) : null);

        // When no router web probe result exists, no "router-web" row is produced, but UPnP
        // findings below still run.
        if (r.Router is { } web)
        {
            string host = LanAddresses.HostText(gw.Address);
            // The admin link payload is built once and captured by WebFinding, so each web finding
            // except "router-web:none" carries it.
            RouterAdminLink? payload = r.AdminPage is { } page ? new RouterAdminLink(page) : null;

            Finding WebFinding(string id, string title, string detail) =>
                new()
                {
                    Id = id,
                    ModuleId = moduleId,
                    Group = RouterGroup,
                    Title = title,
                    Detail = detail,
                    CanFix = false,
                    SelectedByDefault = false,
                    Payload = payload,
                };

            // The checks run as a priority chain: HTTP-only first, then redirect to HTTPS, then
            // both answering, then HTTPS only. For example, HTTP and HTTPS both answering without
            // a redirect gives "router-web:both"; if neither answered, an Info row without payload
            // is used.
            if (web.HttpOnly)
                yield return WebFinding("router-web:http", HttpOnlyTitle,
                    L.T($"http://{host} yanıt veriyor, https:// vermiyor. Yönetim sayfasına girerken modem parolası ağda şifresiz gider; aynı ağdaki biri (ör. misafir Wi-Fi'deki bir cihaz) görebilir. Modem HTTPS ile yönetimi destekliyorsa ayarlardan açın; desteklemiyorsa yönetim sayfasına kablolu bağlantıyla ya da yalnızca güvendiğiniz ağdan girin ve modem parolasını başka yerde kullanmayın."));
            else if (web.RedirectsToHttps)
                yield return WebFinding("router-web:redirect", L.T("Modemin yönetim sayfası HTTPS'e yönlendiriyor"),
                    L.T($"http://{host} şifreli adrese ({web.HttpLocation}) yönlendiriyor; girişte bağlantı şifreli."));
            else if (web.HttpsAnswered && web.HttpAnswered)
                yield return WebFinding("router-web:both", L.T("Modemin yönetim sayfası HTTPS ile de açılıyor"),
                    L.T($"http:// adresi de yanıt veriyor; girerken https://{host} kullanın. Tarayıcı modemin kendi imzaladığı sertifika için uyarabilir; yerel ağda olağandır."));
            else if (web.HttpsAnswered)
                yield return WebFinding("router-web:https", L.T("Modemin yönetim sayfası yalnızca HTTPS ile açılıyor"), L.T("Girişte bağlantı şifreli."));
            else yield return Info(moduleId, RouterGroup, "router-web:none",
                L.T("Modemin yönetim sayfası 80 / 443 portlarında yanıt vermedi"),
                L.T("Modem web arayüzünü başka bir portta sunuyor, yerel ağdan yönetime kapalı ya da ağ geçidi bir modem değil."));
        }

        // UPnP findings always come after the gateway and web rows, and only once the gateway has
        // passed both early exits above.
        foreach (Finding f in UpnpFindings(r, moduleId))
            yield return f;
    }

    private static IEnumerable<Finding> UpnpFindings(NetworkAuditReport r, string moduleId)
    {
        // A search error takes precedence over every other UPnP state and is shown verbatim as the
        // detail.
        if (r.UpnpSearchError is { } searchError)
        {
            yield return Info(moduleId, RouterGroup, "upnp:error", L.T("UPnP araması yapılamadı"), searchError);
            yield break;
        }
        if (!r.UpnpSearched) yield break; // gateway:not-lan zaten dedi.

        LanGateway? gw = r.Lan.Gateway;
        // With no IGD responses the report still says something, since silence could mean UPnP is
        // off or the device just did not answer.
        if (r.Igds.Count == 0)
        {
            yield return Info(moduleId, RouterGroup, "upnp:none",
                L.T("UPnP İnternet Ağ Geçidi yanıt vermedi"),
                L.T("SSDP aramasına 2 saniyede yanıt gelmedi: modemde UPnP kapalı olabilir ya da modem bu aramaya yanıt vermiyor. Kapalıysa programlar kendiliğinden port açamaz."));
            yield break;
        }

        // Prefers the response that came from the gateway address, otherwise the first one. gw is
        // non-null here because RouterFindings, the only caller, returns early when there is no
        // gateway.
        SsdpResponse first = r.Igds.FirstOrDefault(i => LanAddresses.SameAddress(i.From, gw!.Address)) ?? r.Igds[0];
        string hosted = LanAddresses.SameAddress(first.From, gw!.Address)
            ? L.T($"Modem ({first.From})")
            : L.T($"{first.From} (ağ geçidi değil)");
        // The Server header is shown in brackets only when it has non-blank text.
        string server = string.IsNullOrWhiteSpace(first.Server) ? "" : $" [{first.Server}]";

        string mappingsGroup = MappingsGroup;
        // Arms are tried in order: a non-empty list shows its count, with "+" when the limit was
        // hit (20 rows at the limit gives "20+"); then a complete empty list; then a read error;
        // otherwise a description error or nothing.
        string mappings = r.Mappings switch
        {
            { Mappings.Count: > 0 } m => L.T($" Şu an {m.Mappings.Count + (m.LimitReached ? "+" : "")} yönlendirme açık (\"{mappingsGroup}\" altında)."),
            { Complete: true } => L.T(" Şu an açık yönlendirme yok."),
            { Error: { } error } => L.T($" Açık yönlendirmeler okunamadı: {error}"),
            _ => r.UpnpDescriptionError is { } descriptionError
                ? L.T($" Aygıt tanımı okunamadı: {descriptionError}")
                : "",
        };
        string admin = r.AdminPage?.ToString().TrimEnd('/')
            ?? $"http://{LanAddresses.HostText(gw!.Address)}";

        // Exactly one "upnp" finding is produced, at Low severity, with its own acknowledge label
        // and the admin link payload when a page is known.
        yield return new Finding
        {
            Id = "upnp",
            ModuleId = moduleId,
            Group = RouterGroup,
            Title = UpnpTitle,
            Detail = L.T($"{hosted} UPnP İnternet Ağ Geçidi olarak yanıt verdi{server}. Bu ağdaki bir program ya da cihaz — zararlı bir yazılım dâhil — modemde port yönlendirmesi açıp kendini internete açabilir; size sorulmaz.{mappings} Vallevan modem ayarlarını değiştirmez."),
            Severity = Severity.Low, // Bilgisayarın değil modemin ayarı.
            CanFix = false,
            SelectedByDefault = false,
            ManualSteps = L.T($"Modemin yönetim sayfasına ({admin}) girip UPnP'yi kapatın (genellikle Ağ / NAT / Gelişmiş bölümünde). Oyun konsolu, P2P ya da görüntülü görüşme için port gerekirse yalnızca o portu elle yönlendirin."),
            AcknowledgeLabel = L.T("Bilerek açık bırakıyorum"),
            Payload = r.AdminPage is { } pageUri ? new RouterAdminLink(pageUri) : null,
        };
    }

    /// <summary>UPnP ile modemde açılmış her port yönlendirmesi kendi bilgi satırıdır.</summary>
    public static IEnumerable<Finding> MappingFindings(NetworkAuditReport r, string moduleId)
    {
        // A null mapping result yields no rows; errors for it are already reported inside the UPnP
        // finding.
        if (r.Mappings is not { } list) yield break;

        // Own addresses are compared as strings because InternalClient is text; the gateway-side
        // local address is added too, so a mapping to this machine is marked.
        var own = new HashSet<string>(r.Lan.LanAddresses.Select(a => a.ToString()));
        if (r.Lan.Gateway?.LocalAddress is { } local)
            own.Add(local.ToString());

        foreach (PortMapping m in list.Mappings)
        {
            string self = own.Contains(m.InternalClient) ? L.T(" (bu bilgisayar)") : "";
            var parts = new List<string>();
            if (m.Description is { } description)
                parts.Add(L.T($"Açıklama: {description}"));
            // A lease of zero or less is shown as indefinite; otherwise FormatLease gives a
            // rounded-down remaining time.
            parts.Add(m.LeaseSeconds <= 0
                ? L.T("süresiz")
                : L.T($"kalan süre: {FormatLease(m.LeaseSeconds)}"));
            parts.Add(m.Enabled ? L.C("upnp", "etkin") : L.C("upnp", "kapalı"));
            // Without a RemoteHost the mapping is described as open to everyone on the internet.
            parts.Add(m.RemoteHost is { } remote
                ? L.T($"yalnızca {remote} adresinden")
                : L.T("internetteki herkese açık"));
            // The identifier uses protocol and external port, which is the key a mapping is
            // addressed by on the router.
            yield return Info(moduleId, MappingsGroup, $"upnp-map:{m.Protocol}:{m.ExternalPort}",
                $"{m.Protocol} {m.ExternalPort} → {m.InternalClient}:{m.InternalPort}{self}",
                string.Join(" · ", parts));
        }

        // When the router list was truncated, a closing row states how many were shown and points
        // to the admin page.
        if (list.LimitReached)
            yield return Info(moduleId, MappingsGroup, "upnp-map:limit",
                L.T($"İlk {list.Mappings.Count} yönlendirme gösteriliyor"),
                L.T("Modemde daha fazlası olabilir; tamamı modemin yönetim sayfasında görünür."));
    }

    /// <summary>
    /// Picks the largest whole unit, truncating: 90000 s (about 1.04 days) gives 1 day, 5400 s
    /// gives 1 hour, and 30 s gives 0 minutes, which is clamped to 1.
    /// </summary>
    private static string FormatLease(long seconds)
    {
        TimeSpan lease = TimeSpan.FromSeconds(seconds);
        if (lease.TotalDays >= 1) return L.T($"{(int)lease.TotalDays} gün");
        if (lease.TotalHours >= 1) return L.T($"{(int)lease.TotalHours} saat");
        return L.T($"{Math.Max(1, (int)lease.TotalMinutes)} dk");
    }

    // ---- Dinleyiciler ----

    /// <summary>Bir servis yerel ağdan erişilebilir mi</summary>
    /// <remarks><c>0.0.0.0</c> / <c>::</c> tüm arabirimlerdir — yerel ağ kartı da
    /// dâhildir — ve bu bilgisayarın yerel ağ adreslerinden birine bağlanan servis de
    /// erişilebilir demektir.</remarks>
    public static bool IsLanExposed(ListeningService s, IReadOnlyCollection<System.Net.IPAddress> lanAddresses)
        => !LanAddresses.IsLoopback(s.Address)
            && (LanAddresses.IsWildcard(s.Address) || lanAddresses.Any(a => LanAddresses.SameAddress(a, s.Address)));

    /// <summary>Yerel ağdan erişilebilen dinleyicilerin bulguları: bir özet, her TCP
    /// servisi için bir satır ve UDP yuvaları için tek bir liste. Yalnızca bilgidir.</summary>
    public static IEnumerable<Finding> ListenerFindings(LanSnapshot lan, string moduleId)
    {
        // If the listener table could not be read, only the error row is produced and no summary.
        if (lan.ListenersUnreadable is { } error)
        {
            yield return Info(moduleId, ListenersGroup, "listen:error",
                L.T("Dinleyen servisler okunamadı"), error);
            yield break;
        }

        // Only LAN-reachable sockets are kept, then split by the exact lowercase protocol strings
        // "tcp" and "udp"; any other protocol value is dropped.
        List<ListeningService> exposed = lan.Listeners.Where(s => IsLanExposed(s, lan.LanAddresses)).ToList();
        List<ServiceGroup> tcp = Group(exposed.Where(s => s.Protocol == "tcp")).ToList();
        List<ServiceGroup> udp = Group(exposed.Where(s => s.Protocol == "udp")).ToList();
        // An empty result after grouping still produces a row, so the group is never silently
        // absent.
        if (tcp.Count == 0 && udp.Count == 0)
        {
            yield return Info(moduleId, ListenersGroup, "listen:none",
                L.T("Yerel ağa açık dinleyen servis yok"),
                L.T("Bu bilgisayarda yalnızca kendisinden (loopback) erişilebilen servisler dinliyor."));
            yield break;
        }

        // Counts are of port-and-owner groups, not of raw sockets; the UDP clause is left out when
        // there are none.
        yield return Info(
            moduleId,
            ListenersGroup,
            "listen:summary",
            udp.Count > 0
                ? L.T($"{tcp.Count} TCP servisi ve {udp.Count} UDP yuvası yerel ağdan erişilebilecek biçimde dinliyor")
                : L.T($"{tcp.Count} TCP servisi yerel ağdan erişilebilecek biçimde dinliyor"),
            L.T("Aynı ağdaki cihazlar bu portlara bağlanmayı deneyebilir; güvenlik duvarı ayrıca engelliyor olabilir. Kullanmadığınız bir servisi kapatmak (ya da yalnızca bu bilgisayara bağlamak) saldırı yüzeyini küçültür. Liste yalnızca bilgidir; Vallevan bir şeyi kapatmaz."));

        // At most 60 TCP rows are emitted; the identifier combines port and the untranslated group
        // key, so it stays the same across languages.
        foreach (ServiceGroup g in tcp.Take(60))
            yield return Info(moduleId, ListenersGroup, $"listen:tcp:{g.Port}:{g.Key}",
                $"TCP {g.Port} · {g.Who}", g.Detail);

        // All UDP groups go into one finding: ItemCount carries the full group count while Items
        // lists at most 100 of them.
        if (udp.Count > 0)
            yield return new Finding
            {
                Id = "listen:udp",
                ModuleId = moduleId,
                Group = ListenersGroup,
                Title = L.T($"UDP: {udp.Count} yuva"),
                Detail = L.T("UDP'de \"dinleme\" durumu yoktur; bağlanmamış her yuva gelen paketi alabilir. Çoğu keşif (mDNS, SSDP) ve istemci yuvasıdır."),
                CanFix = false,
                SelectedByDefault = false,
                ItemCount = udp.Count,
                Items = udp.Take(100).Select(g => $"{g.Port} · {g.Who} · {g.Detail}").ToList(),
            };
    }

    /// <summary>Aynı port ve aynı sahipteki dinleyicilerin tek satırı.</summary>
    private sealed record ServiceGroup(int Port, string Key, string Who, string Detail);

    /// <summary>
    /// Groups by port plus the process name, or the owner, or a placeholder when neither is known,
    /// and sorts groups by port ascending.
    /// </summary>
    private static IEnumerable<ServiceGroup> Group(IEnumerable<ListeningService> services) =>
        // Grup anahtarı bulgu kimliğinde kullanıldığı için çevrilmez.
        services.GroupBy(s => (s.Port, Key: s.ProcessName ?? (s.Owner is { } o ? "sahibi " + o : "süreç okunamadı"))).OrderBy(g => g.Key.Port)
            .Select(g =>
            {
                // The first socket in a group supplies the display name, which matches the
                // grouping key except that it is localized.
                ListeningService first = g.First();
                string who = first.ProcessName ?? (first.Owner is { } owner ? L.T($"sahibi {owner}") : L.T("süreç okunamadı"));
                var notes = new List<string>();
                bool anyV4 = g.Any(s => s.Address.Equals(System.Net.IPAddress.Any));
                bool anyV6 = g.Any(s => s.Address.Equals(System.Net.IPAddress.IPv6Any));
                // Specific LAN addresses are listed once each, even when several sockets bind the
                // same address.
                List<string> lanBound = g.Where(s => !LanAddresses.IsWildcard(s.Address)).Select(s => s.Address.ToString()).Distinct().ToList();
                if (anyV4 | anyV6)
                    notes.Add(L.T($"bütün arabirimlerde ({string.Join(", ", new[] { anyV4 ? "0.0.0.0" : null, anyV6 ? "::" : null }.OfType<string>())})"));
                if (lanBound.Count > 0)
                    notes.Add(L.T($"yerel ağ adresinde ({string.Join(", ", lanBound)})"));
                // A port with no known description adds no note.
                if (WellKnownPorts.Describe(g.Key.Port) is { } well)
                    notes.Add(L.T($"genellikle: {well}"));
                // The owner is added as a note only when the process name is already the title;
                // when the title is the owner, the note explains that the process name needs
                // administrator rights.
                if (first.ProcessName is not null && first.Owner is { } own)
                    notes.Add(L.T($"sahibi {own}"));
                else if (first.ProcessName is null && first.Owner is not null)
                    notes.Add(L.T("süreç adı yalnızca yönetici yetkisiyle okunur"));
                // The note parts are joined with " · "; if no part applies, the detail is empty.
                return new ServiceGroup(g.Key.Port, g.Key.Key, who, string.Join(" · ", notes));
            });

    /// <summary>
    /// The shared builder for informational rows: Info severity, not fixable, not preselected, and
    /// an empty item list when none is given.
    /// </summary>
    private static Finding Info(string moduleId, string group, string id, string title, string detail, IReadOnlyList<string>? items = null) =>
        new()
        {
            Id = id,
            ModuleId = moduleId,
            Group = group,
            Title = title,
            Detail = detail,
            Severity = Severity.Info,
            CanFix = false,
            SelectedByDefault = false,
            Items = items ?? Array.Empty<string>(),
        };
}
