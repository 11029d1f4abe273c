/*
 * Lists systemd units from two systemctl queries and turns each one that starts at boot or is
 * running into a finding, grouped by whether it is enabled. For units that do not match a
 * protected name prefix, it offers start or stop and enable or disable actions, and runs them
 * through privileged systemctl. Before an action runs, CaptureBeforeAsync records the unit's
 * enabled and active state as JSON. DescribeUndo and UndoAsync read that record back to describe
 * the change and to replay the systemctl commands it yields.
 */
using System.Text.Json;
using Vallevan.Core.Journal;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Platform;
using Vallevan.Linux.Native;

namespace Vallevan.Linux.Modules;

/// <summary>
/// Systemd servislerini durdurmayı ya da açılıştan kaldırmayı sunan modül.
///
/// <para>Temel bileşenler (NetworkManager, dbus, gdm, cron, snapd, ufw,
/// systemd-* …) <b>hiçbir koşulda</b> durdurulamaz ya da değiştirilemez.</para>
/// </summary>
public sealed class ServicesModule : CareModuleBase, IReversibleModule
{
    /// <summary>
    /// Its Commands runner is used for read-only state queries; its Privileged runner is used for
    /// every call that changes a unit.
    /// </summary>
    private readonly PlatformServices _s;
    private readonly Systemctl _systemctl;

    /// <summary>Hiçbir koşulda değiştirilmeyecek birimlerin ad önekleri.</summary>
    private static readonly string[] ProtectedPrefixes =
    [
        "systemd-", "dbus", "NetworkManager", "networkd-dispatcher",
        "gdm", "gdm3", "sddm", "lightdm", "polkit", "udisks2",
        "accounts-daemon", "cron", "rsyslog", "apparmor", "ufw", "firewalld",
        "upower", "power-profiles-daemon", "thermald", "wpa_supplicant", "snapd",
        "packagekit", "unattended-upgrades", "apt-daily", "dpkg-db-backup",
        "e2scrub", "fstrim", "fwupd", "irqbalance", "kerneloops", "kmod",
        "plymouth", "rtkit-daemon", "switcheroo-control", "colord",
        "gnome-remote-desktop", "user@", "user-runtime-dir@", "getty@",
        "serial-getty@", "console-setup", "keyboard-setup", "setvtrgb",
        "ubuntu-advantage", "ua-", "secureboot-db", "ssh", "sshd", "cups",
        "bluetooth", "ModemManager", "avahi-daemon", "openvpn", "tailscaled",
        "docker", "containerd", "libvirtd",
    ];

    public ServicesModule(PlatformServices services)
    {
        _s = services;
        // Unit listings go through unprivileged commands, because scanning changes nothing.
        _systemctl = new Systemctl(services.Commands);
    }

    /// <summary>
    /// This is also stamped as ModuleId on every finding, and it ties the findings back to this
    /// module.
    /// </summary>
    public override string Id => "services";
    public override string Name => L.T("Servisler");
    public override string Description => L.T(
        "Sistem servisleri. Temel bileşenler korunur; diğerlerini "
        + "durdurabilir ya da açılıştan kaldırabilirsiniz.");

    public override ModuleCategory Category => ModuleCategory.Speedup;
    public override bool IncludedInQuickCare => false;
    /// <summary>
    /// No automatic fix exists; every change goes through an explicit action from GetActions.
    /// </summary>
    public override bool SupportsFix => false;

    protected override async Task<IReadOnlyList<Finding>> ScanCoreAsync(
        IProgress<ScanProgress>? progress, List<string> warnings, CancellationToken ct)
    {
        // Without systemctl, the scan returns an empty list with a warning instead of throwing.
        if (!Systemctl.IsAvailable)
        {
            warnings.Add(L.T("systemctl bulunamadı."));
            return [];
        }

        progress?.Report(new ScanProgress(L.T("Servisler listeleniyor"), null));

        // Unit files carry the enablement state, and the live unit list carries the active state
        // and description; both lists are needed per unit.
        var unitFiles = await _systemctl.ListUnitFilesAsync(ct: ct).ConfigureAwait(false);
        var units = await _systemctl.ListUnitsAsync(ct: ct).ConfigureAwait(false);
        // Names are assumed unique in the live list, since ToDictionary throws on a duplicate key.
        var liveByName = units.ToDictionary(u => u.Name, StringComparer.Ordinal);

        var findings = new List<Finding>();
        foreach (var file in unitFiles.OrderBy(f => f.Name))
        {
            // Şablon servisler (örnek: NetworkManager-wait-online@.service)
            // çalışan bir örneği olmadığı sürece gösterilmez.
            if (file.Name.Contains('@') && !liveByName.ContainsKey(file.Name)) continue;

            // Any other file state, such as static or disabled, counts as not enabled.
            var enabled = file.State is "enabled" or "enabled-runtime";
            liveByName.TryGetValue(file.Name, out var live);
            var active = live?.Active == "active";

            // A unit that is neither enabled nor running is not shown at all.
            if (!enabled && !active) continue;

            var protectedUnit = IsProtected(file.Name);
            // For example, cups.service gives the title cups, while a name with another suffix
            // such as foo.socket is kept whole.
            var baseName = file.Name.EndsWith(".service", StringComparison.Ordinal)
                ? file.Name[..^".service".Length]
                : file.Name;
            var state = active ? L.T("çalışıyor") : L.T("durmuş");

            // A scan-time snapshot of the unit, enabled and active, travels in Payload; GetActions
            // and CaptureBeforeAsync read it later.
            findings.Add(new Finding
            {
                Id = "unit:" + file.Name,
                ModuleId = Id,
                Group = enabled ? L.T("Açılışta başlayan servisler")
                                : L.T("Çalışan diğer servisler (statik / tetiklemeli)"),
                Title = baseName,
                Detail = (live?.Description ?? "") + " · " + state + " · " + file.State
                         + (protectedUnit ? " · " + L.T("temel bileşen") : ""),
                Path = file.Name,
                CanFix = false,
                RequiresElevation = !protectedUnit,
                Payload = new UnitPayload(file.Name, enabled, active),
            });
        }
        // Findings come out ordered by unit file name because of the OrderBy above.
        return findings;
    }

    /// <summary>Temel bir bileşen olup olmadığını söyler.</summary>
    public static bool IsProtected(string unit) =>
        ProtectedPrefixes.Any(p => unit.StartsWith(p, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Each unprotected unit gets exactly two actions, one from its active state and one from its
    /// enabled state. For example, a unit that is enabled and running gets stop and disable.
    /// </summary>
    public override IReadOnlyList<FindingAction> GetActions(Finding finding)
    {
        if (finding.Payload is not UnitPayload payload || IsProtected(payload.Unit))
            return [];

        var actions = new List<FindingAction>();
        if (payload.Active)
            actions.Add(new FindingAction("stop", L.T("Durdur"), IsDestructive: true, RequiresElevation: true));
        else
            actions.Add(new FindingAction("start", L.T("Başlat"), RequiresElevation: true));

        if (payload.Enabled)
            actions.Add(new FindingAction("disable", L.T("Açılıştan kaldır"), IsDestructive: true, RequiresElevation: true));
        else
            actions.Add(new FindingAction("enable", L.T("Açılışta başlat"), RequiresElevation: true));

        return actions;
    }

    public override async Task<ActionResult> RunActionAsync(
        Finding finding, FindingAction action, CancellationToken ct)
    {
        // Protection is checked again here, so an action on a protected unit is refused even when
        // a finding or action did not come from GetActions.
        if (finding.Payload is not UnitPayload payload || IsProtected(payload.Unit))
            return ActionResult.Fail(L.T("Bu servis korunuyor."));

        // With --now, disable also stops the unit and enable also starts it, so these two change
        // both boot and current state.
        string[] args = action.Id switch
        {
            "stop"    => ["stop", payload.Unit],
            "start"   => ["start", payload.Unit],
            "disable" => ["disable", "--now", payload.Unit],
            "enable"  => ["enable", "--now", payload.Unit],
            _         => [],
        };
        if (args.Length == 0) return ActionResult.Fail(L.T("Bilinmeyen eylem."));

        // A failed run passes the runner's error summary straight back to the caller.
        var result = await _s.Privileged.RunAsync("systemctl", args, ct).ConfigureAwait(false);
        return result.Success
            ? ActionResult.Ok(L.T($"{finding.Title}: {action.Label.ToLowerInvariant()} uygulandı."),
                              rescanSuggested: true)
            : ActionResult.Fail(result.ErrorSummary);
    }

    // ---- Geri alma --------------------------------------------------------
    private sealed record UnitPayload(string Unit, bool Enabled, bool Active);

    /// <summary>
    /// Returns null for a foreign payload or an unknown action id, so no undo record is made for
    /// them.
    /// </summary>
    public async Task<JsonElement?> CaptureBeforeAsync(
        Finding finding, FindingAction action, CancellationToken ct)
    {
        if (finding.Payload is not UnitPayload payload || action is null
            || action.Id is not ("stop" or "start" or "disable" or "enable"))
            return null;

        // The scan-time values act as fallbacks when systemctl is missing or prints nothing.
        var enabled = payload.Enabled;
        var active = payload.Active;

        if (Systemctl.IsAvailable)
        {
            // Both queries read state just before the change, with a 15 second limit each, so the
            // record reflects the unit as it is now rather than at scan time.
            var enabledState = await _s.Commands
                .RunAsync("systemctl", ["is-enabled", payload.Unit], ct, TimeSpan.FromSeconds(15))
                .ConfigureAwait(false);
            var activeState = await _s.Commands
                .RunAsync("systemctl", ["is-active", payload.Unit], ct, TimeSpan.FromSeconds(15))
                .ConfigureAwait(false);

            var reportedEnabled = enabledState.StdOut.Trim();
            // An output like disabled or static sets enabled to false; only empty output keeps the
            // fallback.
            if (reportedEnabled.Length > 0)
                enabled = reportedEnabled is "enabled" or "enabled-runtime";

            var reportedActive = activeState.StdOut.Trim();
            if (reportedActive.Length > 0)
                active = reportedActive == "active";
        }

        return JournalJson.ToElement(new UnitUndo(payload.Unit, action.Id, enabled, active));
    }

    public UndoInfo? DescribeUndo(AppliedChange change)
    {
        // Nothing is described for a failed change, a change with no action, or a record that
        // cannot be read back as UnitUndo.
        if (!change.Success || change.Action is null
            || JournalJson.FromElement<UnitUndo>(change.Before) is not { } undo)
            return null;

        var target = change.Finding.Title;
        // The default arm covers enable and any other stored action id.
        var title = undo.Action switch
        {
            "stop"    => string.Format(L.T("{0} servisi durduruldu"), target),
            "start"   => string.Format(L.T("{0} servisi başlatıldı"), target),
            "disable" => string.Format(L.T("{0} servisi açılıştan kaldırıldı"), target),
            _         => string.Format(L.T("{0} servisi açılışta başlayacak"), target),
        };

        // No undo commands means the recorded state already matched the result, so the change is
        // reported as not reversible rather than as a failure.
        return undo.Commands().Count == 0
            ? UndoInfo.NotReversible(
                L.T("Servis zaten bu durumdaydı; geri alınacak bir şey yok."),
                title, ChangeKind.Service)
            : new UndoInfo
            {
                Reversible = true,
                Payload = change.Before,
                Title = title,
                Kind = ChangeKind.Service,
            };
    }

    public async Task<UndoResult> UndoAsync(JournalEntry entry, CancellationToken ct)
    {
        var undo = entry.UndoAs<UnitUndo>();
        // A missing record or empty unit name fails before any command runs.
        if (undo is null || string.IsNullOrEmpty(undo.Unit))
            return UndoResult.Fail(L.T("Geri alma kaydı okunamadı."));
        // A unit that is protected now is refused even if its record was made earlier.
        if (IsProtected(undo.Unit))
            return UndoResult.Fail(L.T("Bu servis korunuyor."));

        // Commands run in the order the record gives them, and the loop stops at the first
        // failure, so later steps are skipped. The failing command line is included in the
        // message.
        foreach (var arguments in undo.Commands())
        {
            var result = await _s.Privileged.RunAsync("systemctl", arguments, ct)
                .ConfigureAwait(false);
            if (!result.Success)
                return UndoResult.Fail(
                    "systemctl " + string.Join(' ', arguments) + ": " + result.ErrorSummary);
        }

        return UndoResult.Ok(string.Format(L.T("{0} önceki durumuna döndü."), undo.Unit));
    }
}
