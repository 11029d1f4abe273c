/*
 * Lists Windows services and lets the user stop, start, set to manual start or disable those not
 * marked protected, keeping enough of the earlier state to reverse each change. The scan runs on a
 * thread-pool task: ReadServices reads each ServiceController, fills gaps from the service's key
 * under SYSTEM\CurrentControlSet\Services, and ToFinding turns each entry into an informational
 * finding whose Payload is the ServiceEntry. GetActions and RunActionAsync both work from that
 * payload, and each change runs as an sc.exe command through the privileged runner. DescribeUndo
 * turns the scan-time state into sc argument lists stored as a ServiceUndo, which UndoAsync
 * replays in order.
 */
using System.ComponentModel;
using System.Runtime.Versioning;
using System.ServiceProcess;
using Vallevan.Core.Journal;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Platform;
using Vallevan.Windows.Interop;
using Vallevan.Windows.Parsing;
using Vallevan.Windows.Platform;
using Vallevan.Windows.Rules;

namespace Vallevan.Windows.Modules;

/// <summary>Windows servisleri: durumlarını ve başlatma türlerini listeler; korunmayanları durdurma, başlatma, elle başlatmaya alma ya da devre dışı bırakma sağlar. Geri alınır.</summary>
[SupportedOSPlatform("windows")]
public sealed class ServicesModule : CareModuleBase, IReversibleModule
{
    /// <summary>
    /// Used as the ModuleId of every finding built in ToFinding.
    /// </summary>
    public override string Id => "services";
    public override string Name => L.T("Servisler");
    public override string Description => L.T("Windows servislerini durumları ve başlatma türleriyle listeler; gereksiz olanları durdurmanızı ya da elle başlatmaya almanızı sağlar.");
    public override ModuleCategory Category => ModuleCategory.Speedup;
    public override bool IncludedInQuickCare => false;
    /// <summary>
    /// Nothing here goes through the bulk fix path; every change is made through a per-finding
    /// action instead.
    /// </summary>
    public override bool SupportsFix => false;

    /// <summary>
    /// GetActions, RunActionAsync and DescribeUndo all compare against these ids, so a new or
    /// renamed action has to be handled in all three.
    /// </summary>
    private const string ActionDetails = "details";
    private const string ActionStop    = "stop";
    private const string ActionStart   = "start";
    private const string ActionManual  = "manual";
    private const string ActionDisable = "disable";

    private readonly PlatformServices _services;
    private readonly IRegistry _registry;

    public ServicesModule(PlatformServices services, IRegistry registry)
    {
        _services = services;
        _registry = registry;
    }

    protected override Task<IReadOnlyList<Finding>> ScanCoreAsync(
        IProgress<ScanProgress>? progress,
        List<string> warnings,
        CancellationToken ct)
    {
        // Enumeration and registry reads are synchronous, so they run on the thread pool;
        // cancellation is also checked once per service inside ReadServices.
        return Task.Run<IReadOnlyList<Finding>>(() =>
        {
            progress?.Report(new ScanProgress(L.T("Servisler okunuyor"), 0.2));
            var entries = ReadServices(warnings, ct);
            progress?.Report(new ScanProgress(L.T("Bitti"), 1.0));

            // Running services come first, then the rest by display name, ignoring case; a running
            // "Zeta" sorts ahead of a stopped "Alpha".
            return entries
                .OrderBy(e => e.State == ServiceState.Running ? 0 : 1)
                .ThenBy(e => e.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .Select(ToFinding)
                .ToList();
        }, ct);
    }

    /// <summary>ServiceController listesini okur; başlatma türü okunamazsa kayıttan tamamlar, açıklama ve yol kayıttan okunur. Tek tek okunamayan servis taramayı düşürmez; sayısı bir uyarıya yazılır.</summary>
    private List<ServiceEntry> ReadServices(List<string> warnings, CancellationToken ct)
    {
        var entries = new List<ServiceEntry>();
        ServiceController[] controllers;
        try
        {
            // If the list itself cannot be read, the scan ends with an empty result and one
            // warning instead of an exception.
            controllers = ServiceController.GetServices();
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            warnings.Add(L.T($"Servis listesi alınamadı: {ex.Message}"));
            return entries;
        }

        int skipped = 0;
        foreach (var controller in controllers)
        {
            ct.ThrowIfCancellationRequested();
            using (controller)
            {
                string serviceName;
                string displayName;
                ServiceState state;
                try
                {
                    serviceName = controller.ServiceName;
                    // A blank display name falls back to the service name, so Title still has text
                    // whenever the name does.
                    displayName = string.IsNullOrWhiteSpace(controller.DisplayName) ? serviceName : controller.DisplayName;
                    state = Map(controller.Status);
                }
                catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
                {
                    // A service whose name, display name or status cannot be read is left out
                    // completely and only added to the count.
                    skipped++;
                    continue;
                }

                var key = @"SYSTEM\CurrentControlSet\Services\" + serviceName;
                ServiceStart start;
                try
                {
                    // Reading the start type can fail on its own even when the status could be
                    // read, so it has a separate fallback.
                    start = Map(controller.StartType);
                }
                catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
                {
                    // The fallback maps the raw Start value from the service's registry key
                    // through ServiceRules.StartFromRegistry.
                    start = ServiceRules.StartFromRegistry(_registry.GetInt32(RegistryRoot.LocalMachine, key, "Start"));
                }

                // Delayed start counts only when the value is exactly 1; any other result, or no
                // value, means not delayed.
                bool delayed = _registry.GetInt32(RegistryRoot.LocalMachine, key, "DelayedAutostart") == 1;
                var description = ResolveDescription(_registry.GetString(RegistryRoot.LocalMachine, key, "Description"));
                var imagePath = _registry.GetString(RegistryRoot.LocalMachine, key, "ImagePath");

                // The protected flag is worked out once here and travels in the payload;
                // GetActions, RunActionAsync and DescribeUndo rely on it, while UndoAsync checks
                // the name again because it only has the stored ServiceUndo.
                entries.Add(new ServiceEntry(serviceName, displayName, state, start, delayed,
                    ServiceRules.IsProtected(serviceName), description, imagePath));
            }
        }

        // All services skipped above are reported together in one warning, not one warning each.
        if (skipped > 0)
            warnings.Add(L.T($"{skipped} servis okunamadı (yetki)."));
        return entries;
    }

    /// <summary>Açıklama @dosya,-id biçiminde dolaylı olabilir; doğrudan dizgeyse kırpılır, dolaysa Win32'den yüklenir.</summary>
    private static string? ResolveDescription(string? raw)
    {
        // Blank text becomes null, so the subtitle and the details text leave the description out.
        if (string.IsNullOrWhiteSpace(raw)) return null;
        return IndirectString.IsIndirect(raw) ? Win32.LoadIndirectString(raw) : raw.Trim();
    }

    private Finding ToFinding(ServiceEntry e)
    {
        // Segments are joined with " · ": the name, then the start-type label, then the
        // description and the protected note if present.
        var subtitle = e.Name + " · " + L.T($"Başlatma: {ServiceRules.StartLabel(e.Start, e.DelayedStart)}");
        if (e.Description is not null) subtitle += " · " + e.Description;
        if (e.Protected) subtitle += " · " + L.T("Sistem servisi; Vallevan dokunmaz.");
        // The "svc:" prefix plus the service name gives one id per service. Path is the Target
        // part of RegistryPathResolver.SplitHead on ImagePath, cleaned by WinPath.Clean, or null
        // when there is no ImagePath. Only protected services skip elevation, because they offer
        // nothing but details.
        return new Finding
        {
            Id = "svc:" + e.Name,
            ModuleId = Id,
            Group = e.State switch
            {
                ServiceState.Running => L.T("Çalışıyor"),
                ServiceState.Stopped => L.T("Durduruldu"),
                _ => L.T("Diğer"),
            },
            Title = e.DisplayName,
            Detail = subtitle,
            Path = e.ImagePath is null ? null : WinPath.Clean(RegistryPathResolver.SplitHead(e.ImagePath).Target),
            Severity = Severity.Info,
            SelectedByDefault = false,
            CanFix = false,
            RequiresElevation = !e.Protected,
            Payload = e,
        };
    }

    public override IReadOnlyList<FindingAction> GetActions(Finding finding)
    {
        // A payload that is not a ServiceEntry gets no actions at all.
        if (finding.Payload is not ServiceEntry e) return Array.Empty<FindingAction>();
        var actions = new List<FindingAction>
        {
            new(ActionDetails, L.T("Ayrıntı"), IsDestructive: false, RequiresElevation: false),
        };
        // Protected services stop here with only the details action.
        if (e.Protected) return actions;

        // For example, a running automatic service gets Details, Stop, Manual and Disable. A
        // stopped disabled service gets Details and Manual. Paused or pending services are offered
        // neither stop nor start.
        if (e.State == ServiceState.Running) actions.Add(new FindingAction(ActionStop, L.T("Durdur"), IsDestructive: true, RequiresElevation: true));
        if (e.State == ServiceState.Stopped && e.Start != ServiceStart.Disabled)
            actions.Add(new FindingAction(ActionStart, L.T("Başlat"), IsDestructive: false, RequiresElevation: true));
        if (e.Start != ServiceStart.Manual)
            actions.Add(new FindingAction(ActionManual, L.T("Elle başlat"), IsDestructive: false, RequiresElevation: true));
        if (e.Start != ServiceStart.Disabled)
            actions.Add(new FindingAction(ActionDisable, L.T("Devre dışı bırak"), IsDestructive: true, RequiresElevation: true));
        return actions;
    }

    public override async Task<ActionResult> RunActionAsync(Finding finding, FindingAction action, CancellationToken ct)
    {
        if (finding.Payload is not ServiceEntry e)
            return ActionResult.Fail(L.T("Bu bulguda böyle bir eylem yok."));

        // Details is handled before the protected check, so protected services can still show it.
        if (action.Id == ActionDetails)
        {
            var lines = new List<string> { $"{e.DisplayName} ({e.Name})", L.T($"Durum: {ServiceRules.StateLabel(e.State)}"), L.T($"Başlatma: {ServiceRules.StartLabel(e.Start, e.DelayedStart)}") };
            if (e.ImagePath is not null) lines.Add(L.T($"Yol: {e.ImagePath}"));
            if (e.Description is not null) lines.Add(e.Description);
            if (e.Protected) lines.Add(L.T("Sistem servisi; Vallevan durdurmaz ya da devre dışı bırakmaz."));
            return ActionResult.Ok(string.Join("\n", lines), false);
        }
        // Checked again here even though GetActions leaves these actions out for protected
        // services.
        if (e.Protected) return ActionResult.Fail(L.T("Korunan sistem servisi; değiştirilmez."));

        // Each action maps to sc.exe arguments. "start=" and its value are passed as separate
        // arguments, and "demand" is sc's word for manual start. An unknown id gets empty
        // arguments, which the next line rejects.
        var (args, doing) = action.Id switch
        {
            ActionStop    => (new[] { "stop", e.Name },                             L.T($"{e.DisplayName} durduruluyor.")),
            ActionStart   => (new[] { "start", e.Name },                            L.T($"{e.DisplayName} başlatılıyor.")),
            ActionManual  => (new[] { "config", e.Name, "start=", "demand" },       L.T($"{e.DisplayName} artık elle başlatılacak.")),
            ActionDisable => (new[] { "config", e.Name, "start=", "disabled" },     L.T($"{e.DisplayName} devre dışı bırakıldı; çalışıyorsa bir sonraki yeniden başlatmada durur.")),
            _             => (Array.Empty<string>(), ""),
        };
        if (args.Length == 0) return ActionResult.Fail(L.T("Bu modülde böyle bir eylem yok."));

        // The one-minute limit applies to each call. ErrorCancelled is reported separately because
        // it means the elevation prompt was declined, not that sc failed.
        var result = await _services.Privileged.RunAsync("sc.exe", args, ct, timeout: TimeSpan.FromMinutes(1)).ConfigureAwait(false);
        return result.Success ? ActionResult.Ok(doing, true)
             : ActionResult.Fail(result.ExitCode == WindowsPrivilegedRunner.ErrorCancelled
                 ? L.T("Yetki yükseltme iptal edildi.")
                 : L.T($"sc başarısız: {result.ErrorSummary}"));
    }

    /// <summary>ServiceController sayılarını çerçevenin enumlarına çevirir.</summary>
    private static ServiceState Map(ServiceControllerStatus status) => status switch
    {
        ServiceControllerStatus.Running => ServiceState.Running,
        ServiceControllerStatus.Stopped => ServiceState.Stopped,
        ServiceControllerStatus.Paused => ServiceState.Paused,
        ServiceControllerStatus.StartPending or ServiceControllerStatus.StopPending
            or ServiceControllerStatus.PausePending or ServiceControllerStatus.ContinuePending => ServiceState.Pending,
        _ => ServiceState.Unknown,
    };

    private static ServiceStart Map(ServiceStartMode mode) => mode switch
    {
        ServiceStartMode.Boot => ServiceStart.Boot,
        ServiceStartMode.System => ServiceStart.System,
        ServiceStartMode.Automatic => ServiceStart.Automatic,
        ServiceStartMode.Manual => ServiceStart.Manual,
        ServiceStartMode.Disabled => ServiceStart.Disabled,
        _ => ServiceStart.Unknown,
    };


    /// <summary>
    /// Commands holds sc.exe argument arrays that UndoAsync runs in list order.
    /// </summary>
    public sealed record ServiceUndo(string Name, string DisplayName, List<string[]> Commands);

    /// <summary>Değişiklikten önceki durum ve başlatma türüne göre geri alma komutlarını hazırlar; korunan servislerde ve tanınmayan eylemlerde null döner.</summary>
    public UndoInfo? DescribeUndo(AppliedChange change)
    {
        // Only successful changes to a non-protected ServiceEntry are described. The entry's
        // fields come from the scan, so they hold the state from before the change.
        if (!change.Success || change.Action is null || change.Finding.Payload is not ServiceEntry entry || entry.Protected)
            return null;

        // Unsupported ids are filtered out first, so the default arm of the switch below can only
        // mean disable.
        bool supported = change.Action.Id is ActionStop or ActionStart or ActionManual or ActionDisable;
        if (!supported) return null;

        string what = change.Action.Id switch
        {
            ActionStop => L.T($"{entry.DisplayName} durduruldu"),
            ActionStart => L.T($"{entry.DisplayName} başlatıldı"),
            ActionManual => L.T($"{entry.DisplayName} elle başlatmaya alındı"),
            _ => L.T($"{entry.DisplayName} devre dışı bırakıldı"),
        };

        // The commands depend on the action and the earlier state, start type and delayed flag. An
        // empty list means there is nothing to restore, and that gives a NotReversible description
        // rather than null.
        var commands = UndoRules.ServiceCommands(entry.Name, change.Action.Id, entry.State, entry.Start, entry.DelayedStart);
        if (commands.Count == 0)
            return UndoInfo.NotReversible(L.T("Önceki durumu bilinmiyor ya da zaten buydu."), what, ChangeKind.Service);

        var undo = new ServiceUndo(entry.Name, entry.DisplayName, commands.ToList());
        return UndoInfo.Undoable(undo, what, ChangeKind.Service,
            note: L.T($"Önceki hâli: {ServiceRules.StateLabel(entry.State)}, başlatma {ServiceRules.StartLabel(entry.Start, entry.DelayedStart)}."));
    }

    public async Task<UndoResult> UndoAsync(JournalEntry entry, CancellationToken ct)
    {
        var undo = entry.UndoAs<ServiceUndo>();
        // Both a record that cannot be read and one with no commands end here.
        if (undo?.Commands is not { Count: > 0 }) return UndoResult.Fail(L.T("Geri alma kaydı okunamadı."));
        // The name is checked again because this path has only the stored record, not the
        // scan-time flag.
        if (ServiceRules.IsProtected(undo.Name)) return UndoResult.Fail(L.T("Korunan sistem servisi; değiştirilmez."));

        // Commands run one after another. The first failure stops the rest, and commands that
        // already succeeded stay applied.
        foreach (var command in undo.Commands)
        {
            var result = await _services.Privileged.RunAsync("sc.exe", command, ct, timeout: TimeSpan.FromMinutes(1)).ConfigureAwait(false);
            if (!result.Success)
                return UndoResult.Fail(result.ExitCode == WindowsPrivilegedRunner.ErrorCancelled
                    ? L.T("Yetki yükseltme iptal edildi.")
                    : $"sc {string.Join(' ', command)}: {result.ErrorSummary}");
        }

        // Reached only when every stored command succeeded.
        return UndoResult.Ok(L.T($"{undo.DisplayName} önceki durumuna döndü."));
    }
}
