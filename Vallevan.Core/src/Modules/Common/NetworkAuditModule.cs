/*
 * Audits the local network and router read-only: it reads the LAN environment and, if the gateway
 * is an allowed target, probes the router's web page while an SSDP search runs, then follows an
 * internet-gateway response to its device description and port mappings. Each stage adds to an
 * immutable report through `with` and returns early when it yields nothing, leaving later fields
 * at their defaults. A scan hands the report to NetworkAuditRules and forwards LAN notes as
 * warnings. The single action opens the router admin link only after checking it is an allowed LAN
 * address.
 */
using System.Net;
using System.Net.Http;
using Vallevan.Core.Localization;
using Vallevan.Core.Network;
using Vallevan.Core.Platform;
using Vallevan.Core.Security;
using Vallevan.Core.Update;

namespace Vallevan.Core.Modules.Common;

/// <summary>
/// Yerel ağ ve yönlendirici denetimi: modemin Wi-Fi güvenliği, yönetim
/// sayfası, UPnP port yönlendirmeleri ve bu bilgisayarda ağdan
/// erişilebilen servisler. Bilgi verir; yönlendiriciyi değiştirmez.
/// </summary>
public sealed class NetworkAuditModule : CareModuleBase
{
    public const string ModuleId = "network";

    private readonly ILanEnvironment _environment;
    private readonly LanProbeOptions _options;
    private readonly Func<HttpClient> _httpFactory;
    private readonly IPAddress? _localTarget;

    public static string PrivacyNote => L.T(
        "Yalnızca yerel ağda kalır: modeme birer HTTP / HTTPS isteği (parola, çerez gönderilmez), tek " +
        "bir UPnP araması ve UPnP açıksa salt okunur port listesi. İnternete ya da başka cihazlara bir " +
        "şey gönderilmez; modem ayarları değiştirilmez.");

    public NetworkAuditModule(
        ILanEnvironment environment,
        LanProbeOptions? options = null,
        Func<HttpClient>? httpFactory = null)
    {
        _environment = environment;
        _options = options ?? new LanProbeOptions();
        // With VALLEVAN_YEREL_HEDEF set, the gateway and the SSDP search are this machine.
        _localTarget = LoopbackTargets.Read() is { } local ? local.FirstOrDefault()?.Address ?? IPAddress.Loopback : null;
        // Loopback must be allowed once a local target is in use; otherwise IsAllowedTarget would
        // reject the redirected gateway and the audit would stop right after reading the LAN. The
        // SSDP endpoint keeps its configured port and only changes address.
        if (_localTarget is not null)
            _options = _options with { AllowLoopback = true, SsdpTarget = new IPEndPoint(_localTarget, _options.SsdpTarget.Port) };
        // The default factory reads _options when it runs, so its clients see the loopback
        // override applied above; AuditAsync disposes each client it gets.
        _httpFactory = httpFactory ?? (() => LanHttp.CreateClient(_options));
    }

    public override string Id => ModuleId;
    public override string Name => L.T("Ağ ve Modem Denetimi");

    public override string Description => L.T(
        "Wi-Fi şifrelemesini, modemin yönetim sayfasını, modemde UPnP'nin açık olup olmadığını ve bu " +
        "bilgisayarda ağdan erişilebilen servisleri denetler. Yalnızca yerel ağa bakar; modem ayarlarını " +
        "değiştirmez.");

    public override ModuleCategory Category => ModuleCategory.Protection;

    public override bool SupportsFix => false;

    protected override async Task<IReadOnlyList<Finding>> ScanCoreAsync(
        IProgress<ScanProgress>? progress,
        List<string> warnings,
        CancellationToken ct)
    {
        var report = await AuditAsync(progress, ct).ConfigureAwait(false);

        // Findings come only from the rules evaluating the report, including a report cut short at
        // an early return.
        warnings.AddRange(report.Lan.Notes);
        return NetworkAuditRules.Evaluate(report, Id);
    }

    /// <summary>
    /// Denetimin bütünü. Ölçüm burada, politika <see cref="NetworkAuditRules"/>
    /// içinde.
    /// </summary>
    public async Task<NetworkAuditReport> AuditAsync(
        IProgress<ScanProgress>? progress, CancellationToken ct)
    {
        progress?.Report(new ScanProgress(L.T("Wi-Fi, VPN ve ağ geçidi okunuyor"), 0.10));
        var lan = await _environment.ReadAsync(ct).ConfigureAwait(false);
        // The target is passed for both address arguments, and the interface name falls back to
        // "lo" when no gateway was read, so the gateway check below always passes a LanGateway.
        if (_localTarget is not null)
            lan = lan with { Gateway = new LanGateway(_localTarget, lan.Gateway?.InterfaceName ?? "lo", _localTarget) };

        var report = new NetworkAuditReport { Lan = lan };
        var gw = lan.Gateway;
        // No gateway, or an address IsAllowedTarget refuses (loopback is refused unless allowed):
        // the report carries only Lan, and GatewayIsLan keeps its default.
        if (gw is null || !LanAddresses.IsAllowedTarget(gw.Address, _options.AllowLoopback))
        {
            return report;
        }

        report = report with { GatewayIsLan = true };

        progress?.Report(new ScanProgress(
            L.T($"Modem yoklanıyor ({gw.Address}, yalnızca yerel ağ)"), 0.40));

        // One client serves the router probe, the description read and the mapping list; every use
        // is awaited before the method returns and disposes it.
        using var http = _httpFactory();

        // Modem yoklaması ile UPnP araması aynı anda yürür.
        var routerTask = RouterProbe.ProbeAsync(http, gw.Address, _options, ct);
        // Started before the router probe is awaited, so both run at once; SearchAsync turns
        // socket errors into a message and does not throw them.
        var searchTask = SearchAsync(gw.LocalAddress, ct);

        var routerWeb = await routerTask.ConfigureAwait(false);
        report = report with { Router = routerWeb };

        // UpnpSearched is true only when the search raised no socket error; responses that are not
        // internet gateways are dropped.
        var (responses, searchError) = await searchTask.ConfigureAwait(false);
        report = report with
        {
            Igds = responses.Where(r => r.IsInternetGateway).ToList(),
            UpnpSearched = searchError is null,
            UpnpSearchError = searchError
        };
        // Without an internet gateway there is no description to read, so the UPnP fields after
        // this stay empty.
        if (report.Igds.Count == 0)
        {
            return report;
        }

        // Ağ geçidinin kendi yanıtı yeğlenir; tanım dosyasının adresi yerel ağda
        // olmak ve yanıtı gönderen aygıtta kalmak zorunda.
        var igd = report.Igds.FirstOrDefault(i => LanAddresses.SameAddress(i.From, gw.Address))
                  ?? report.Igds[0];
        // A null URL means the location failed the safety check, and nothing is fetched from it.
        var startUrl = igd.SafeLocation(_options.AllowLoopback);
        if (startUrl is null)
        {
            return report with
            {
                UpnpDescriptionError = L.T(
                    "Aygıt tanımının adresi yerel ağda ya da yanıtı gönderen aygıtta değil; okunmadı.")
            };
        }

        progress?.Report(new ScanProgress(L.T("UPnP port yönlendirmeleri okunuyor (salt okunur)"), 0.70));

        var (upnpDevice, descriptionError) =
            await UpnpClient.ReadDescriptionAsync(http, startUrl, _options, ct).ConfigureAwait(false);
        report = report with { UpnpDevice = upnpDevice, UpnpDescriptionError = descriptionError };
        // When the description cannot be read, descriptionError is already stored above and
        // mappings are not requested.
        if (upnpDevice is null)
        {
            return report;
        }

        var mappings = await UpnpClient.ListPortMappingsAsync(http, upnpDevice, _options, ct).ConfigureAwait(false);
        return report with { Mappings = mappings };
    }

    /// <summary>
    /// SSDP araması. Soket hatası istisna yerine hata metni olarak döner.
    /// </summary>
    private async Task<(IReadOnlyList<SsdpResponse> Responses, string? Error)> SearchAsync(
        IPAddress local, CancellationToken ct)
    {
        try
        {
            var responses = await SsdpDiscovery.DiscoverAsync(local, _options, ct).ConfigureAwait(false);
            return (responses, null);
        }
        catch (System.Net.Sockets.SocketException e)
        {
            // Only SocketException is caught; cancellation and other exceptions still reach
            // AuditAsync. The empty list makes the IGD check above return early.
            return (Array.Empty<SsdpResponse>(), L.T($"Arama gönderilemedi: {e.Message}"));
        }
    }

    public override IReadOnlyList<FindingAction> GetActions(Finding finding)
    {
        // Only findings whose payload is a RouterAdminLink offer an action, and it is always the
        // admin-page action.
        if (finding.Payload is RouterAdminLink)
        {
            return new[] { NetworkAuditRules.OpenAdminAction };
        }
        return Array.Empty<FindingAction>();
    }

    public override Task<ActionResult> RunActionAsync(
        Finding finding, FindingAction action, CancellationToken ct)
    {
        // Both the action id and the payload type are checked again, since this can be called with
        // any finding and action pair.
        if (action.Id != NetworkAuditRules.OpenAdminAction.Id ||
            finding.Payload is not RouterAdminLink link)
        {
            return Task.FromResult(ActionResult.Fail(L.T("Bu modülde böyle bir eylem yok.")));
        }

        // Yalnızca yerel ağdaki bir adres tarayıcıda açılır.
        if (!LanAddresses.IsAllowedTarget(link.Uri, _options.AllowLoopback))
        {
            return Task.FromResult(ActionResult.Fail(L.T("Adres yerel ağda değil; açılmadı.")));
        }

        return Task.FromResult(ShellOpener.Open(link.Uri.ToString())
            ? ActionResult.Ok(L.T($"{link.Uri} tarayıcıda açıldı."), false)
            : ActionResult.Fail(L.T($"Tarayıcı açılamadı; adresi elle girin: {link.Uri}")));
    }
}
