/*
 * Builds a fixed catalogue of repair tools, keeping only those whose every step can run here, and
 * exposes each as a scan finding. Each finding carries its Tool as the payload. That payload is
 * what GetActions and RunActionAsync read back to offer and execute a single "run" action.
 * Execution walks the tool's steps in order and routes each one to a privileged file write, a
 * privileged command or a plain user command. The first failure ends the run. The PlatformServices
 * passed to the constructor supplies paths, the command runner and the privileged helper.
 */
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Platform;

namespace Vallevan.Linux.Modules;

/// <summary>
/// Distro-neutral one-click repairs for the problems users actually hit, as a single tidy list.
/// Each tool is fixed, auditable steps (no shell strings); a tool is offered only when its
/// commands actually exist.
/// </summary>
public sealed class RepairModule : CareModuleBase
{
    /// <summary>One fixed operation a repair performs. Exactly one of <see cref="Args"/> or
    /// <see cref="WriteFile"/> is used.</summary>
    public sealed record Step(
        string File,                //!< executable to run — a hard-coded constant, never user input
        string[] Args,              //!< its fixed argv
        bool Privileged = false,    //!< run via the privileged helper with root
        string? Stdin = null,       //!< text piped to the process's standard input
        string? WriteFile = null);  //!< write <see cref="Stdin"/> to this root-owned file via the helper instead

    /// <summary>
    /// Id, Group, Title and Detail are copied straight onto the finding. Destructive becomes
    /// IsDestructive on the run action.
    /// </summary>
    public sealed record Tool(
        string Id, string Group, string Title, string Detail,
        IReadOnlyList<Step> Steps,              //!< the fixed operations this repair performs, in order
        bool Destructive = false,
        string? SuccessMessage = null);

    private readonly PlatformServices _s;
    public RepairModule(PlatformServices services) => _s = services;

    public override string Id => "repair";
    public override string Name => L.T("Onarım Araçları");
    public override string Description => L.T("Sık karşılaşılan sorunlar için tek tıkla onarımlar: ağ ve DNS, ses, Bluetooth, yazıcı, önbellekler, paket veritabanı, GRUB, günlük boyutu, GNOME otomatik temizlik.");
    public override ModuleCategory Category => ModuleCategory.Tools;
    public override bool IncludedInQuickCare => false;
    public override bool SupportsFix => false;

    /// <summary>The repair set. Each tool's steps are fixed and audited; a tool is added only
    /// when all of its steps can actually run.</summary>
    public IReadOnlyList<Tool> Tools()
    {
        // dataHome follows XDG_DATA_HOME only when that variable is set and non-empty. Otherwise
        // it falls back to home/.local/share; for example, home /home/a gives
        // /home/a/.local/share.
        var home = _s.Paths.Home;
        string dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } x
            ? x : Path.Combine(home, ".local", "share");

        var tools = new List<Tool>();
        // Offer a tool only when its steps can actually run on this system.
        void Group(string id, string group, string title, string detail, bool destructive,
                   Step[] steps)
        {
            // A step passes when it writes a file, because no executable is needed for that, or
            // when its File is found by CommandRunner.IsAvailable or exists under /usr/sbin. A
            // tool is kept only if every one of its steps passes; otherwise the whole tool is
            // silently left out of the list.
            if (steps.All(st => st.WriteFile != null || CommandRunner.IsAvailable(st.File)
                                || File.Exists("/usr/sbin/" + st.File)))
                tools.Add(new Tool(id, group, title, detail, steps, destructive));
        }

        // ── Network ──
        Group("dns", L.T("Ağ"), L.T("DNS önbelleğini temizle"),
            L.T("Adres çözümleme takılmalarında (site açılmıyor, VPN sonrası) systemd-resolved önbelleğini boşaltır."), false,
            [new Step("resolvectl", ["flush-caches"], Privileged: true)]);
        // This is the only tool marked destructive. Its steps run strictly in order, off and then
        // on.
        Group("network", L.T("Ağ"), L.T("Ağ bağlantısını yeniden başlat"),
            L.T("NetworkManager'ı kapatıp açar; bağlantı birkaç saniye kesilir, Wi-Fi ve VPN yeniden bağlanır."), true,
            [new Step("nmcli", ["networking", "off"], Privileged: true),
             new Step("nmcli", ["networking", "on"],  Privileged: true)]);

        // ── Devices ──
        Group("audio", L.T("Aygıtlar"), L.T("Ses sistemini yeniden başlat"),
            L.T("PipeWire ve WirePlumber'ı yeniden başlatır; ses gelmiyorsa ya da aygıt görünmüyorsa çoğu zaman yeter."), false,
            [new Step("systemctl", ["--user", "restart", "pipewire", "pipewire-pulse", "wireplumber"])]);
        // Bluetooth and CUPS restart system units through the privileged helper. The audio tool
        // above instead restarts --user units as the current user, without elevation.
        Group("bluetooth", L.T("Aygıtlar"), L.T("Bluetooth'u yeniden başlat"),
            L.T("bluetooth servisini yeniden başlatır; eşleşme ve bağlantı sorunlarında."), false,
            [new Step("systemctl", ["restart", "bluetooth"], Privileged: true)]);
        Group("cups", L.T("Aygıtlar"), L.T("Yazıcı hizmetini yeniden başlat"),
            L.T("CUPS'ı yeniden başlatır; kuyrukta takılan işler için."), false,
            [new Step("systemctl", ["restart", "cups"], Privileged: true)]);

        // ── Appearance ──
        Group("fontcache", L.T("Görünüm"), L.T("Yazı tipi önbelleğini yenile"),
            L.T("fc-cache -f: yeni kurulan yazı tipleri görünmüyorsa."), false,
            [new Step("fc-cache", ["-f"])]);
        // With the default dataHome for /home/a, the path checked is
        // /home/a/.local/share/icons/hicolor.
        string iconCache = Path.Combine(dataHome, "icons", "hicolor");
        // When the hicolor directory is missing, the first step becomes update-desktop-database.
        // The tool then never needs gtk-update-icon-cache to pass the availability check, and the
        // desktop database update simply runs twice.
        Group("icons", L.T("Görünüm"), L.T("Simge ve menü önbelleğini yenile"),
            L.T("Kullanıcı simge temasını ve uygulama menüsü veritabanını günceller; eksik simge/menü girdisi için."), false,
            [Directory.Exists(iconCache)
                ? new Step("gtk-update-icon-cache", ["-f", "-t", iconCache])
                : new Step("update-desktop-database", [Path.Combine(dataHome, "applications")]),
             new Step("update-desktop-database", [Path.Combine(dataHome, "applications")])]);

        // ── Packages ──
        Group("dpkg", L.T("Paketler"), L.T("Paket veritabanını onar"),
            L.T("dpkg --configure -a ve apt-get -f install: yarım kalmış kurulumları tamamlar, kırık bağımlılıkları düzeltir."), false,
            [new Step("dpkg", ["--configure", "-a"], Privileged: true),
             new Step("env", ["DEBIAN_FRONTEND=noninteractive", "apt-get", "-f", "install", "-y"], Privileged: true)]);
        // The dpkg tool above launches apt-get through env to set DEBIAN_FRONTEND. Its
        // availability check therefore tests dpkg and env, not apt-get, while this tool and the
        // snap tools need apt-get or snap themselves.
        Group("aptupdate", L.T("Paketler"), L.T("Paket listesini yenile"),
            L.T("apt-get update: depo listelerini indirir."), false,
            [new Step("apt-get", ["update"], Privileged: true)]);
        Group("snaprefresh", L.T("Paketler"), L.T("Snap paketlerini yenile"),
            L.T("snap refresh: bekleyen snap güncellemelerini kurar."), false,
            [new Step("snap", ["refresh"], Privileged: true)]);

        // ── System ──
        Group("grub", L.T("Sistem"), L.T("GRUB açılış menüsünü yenile"),
            L.T("update-grub: çekirdek kaldırma/kurma sonrası menüyü günceller."), false,
            [new Step("update-grub", [], Privileged: true)]);
        // NTP is switched on first, and only then is timesyncd restarted.
        Group("timesync", L.T("Sistem"), L.T("Saati eşitle"),
            L.T("NTP eşitlemesini açar ve timesyncd'yi yeniden başlatır."), false,
            [new Step("timedatectl", ["set-ntp", "true"], Privileged: true),
             new Step("systemctl", ["restart", "systemd-timesyncd"], Privileged: true)]);
        // The first step's File is only a label. Because WriteFile is set, the availability check
        // accepts it, and RunActionAsync writes Stdin to that path through the helper; File then
        // appears only in a failure message. The restart that follows is what makes journald load
        // the drop-in.
        Group("journald-cap", L.T("Sistem"), L.T("Sistem günlüğü boyutunu 500 MB ile sınırla"),
            L.T("/etc/systemd/journald.conf.d/90-vallevan.conf yazar (SystemMaxUse=500M) ve journald'ı yeniden başlatır; günlükler bir daha gigabaytlarca büyümez."), false,
            [new Step("journald", [], Privileged: true,
                      WriteFile: "/etc/systemd/journald.conf.d/90-vallevan.conf",
                      Stdin: "[Journal]\nSystemMaxUse=500M\n"),
             new Step("systemctl", ["restart", "systemd-journald"], Privileged: true)]);
        Group("snap-retain", L.T("Sistem"), L.T("Snap eski sürüm sayısını 2'ye düşür"),
            L.T("snap set system refresh.retain=2: her snap için en fazla iki sürüm tutulur; eski sürümler disk yemez."), false,
            [new Step("snap", ["set", "system", "refresh.retain=2"], Privileged: true)]);

        // ── GNOME ──
        Group("gnome-autoclean", "GNOME", L.T("Çöp kutusu ve geçici dosyaları otomatik temizle (30 gün)"),
            L.T("GNOME gizlilik ayarı: 30 günden eski çöp ve geçici dosyalar kendiliğinden silinir."), false,
            [new Step("gsettings", ["set", "org.gnome.desktop.privacy", "remove-old-trash-files", "true"]),
             new Step("gsettings", ["set", "org.gnome.desktop.privacy", "remove-old-temp-files", "true"]),
             new Step("gsettings", ["set", "org.gnome.desktop.privacy", "old-files-age", "uint32 30"])]);
        // Both this tool and the next are offered whenever gsettings is available. They set the
        // same key to opposite values, and nothing here reads its current value.
        Group("gnome-recent-off", "GNOME", L.T("Son kullanılan dosyaları izlemeyi kapat"),
            L.T("GNOME 'Son' listesini tutmaz; gizlilik için."), false,
            [new Step("gsettings", ["set", "org.gnome.desktop.privacy", "remember-recent-files", "false"])]);
        Group("gnome-recent-on", "GNOME", L.T("Son kullanılan dosyaları izlemeyi aç"),
            L.T("Dosya seçicilerde 'Son' listesi yeniden tutulur."), false,
            [new Step("gsettings", ["set", "org.gnome.desktop.privacy", "remember-recent-files", "true"])]);

        // The list is rebuilt on every call, so availability and the icon-cache choice are
        // re-evaluated each time.
        return tools;
    }

    /// <summary>
    /// Each available tool becomes exactly one finding. CanFix stays false in line with
    /// SupportsFix. RequiresElevation is true as soon as any step is privileged. The result is
    /// already complete when returned, wrapped with Task.FromResult.
    /// </summary>
    protected override Task<IReadOnlyList<Finding>> ScanCoreAsync(
        IProgress<ScanProgress>? progress, List<string> warnings, CancellationToken ct)
    {
        // Repairs have no meaningful "scan" — each available tool is listed as a finding.
        IReadOnlyList<Finding> findings = Tools().Select(t => new Finding
        {
            Id = t.Id, ModuleId = Id, Group = t.Group, Title = t.Title, Detail = t.Detail,
            CanFix = false,
            RequiresElevation = t.Steps.Any(st => st.Privileged),
            Payload = t,
        }).ToList();
        return Task.FromResult(findings);
    }

    /// <summary>
    /// Findings whose payload is not a Tool get no actions at all. A Tool gets only "run", which is
    /// the id RunActionAsync checks for.
    /// </summary>
    public override IReadOnlyList<FindingAction> GetActions(Finding finding)
        => finding.Payload is Tool t
            ? [new FindingAction("run", L.T("Çalıştır"), IsDestructive: t.Destructive,
                                 RequiresElevation: t.Steps.Any(st => st.Privileged))]
            : [];

    public override async Task<ActionResult> RunActionAsync(Finding finding, FindingAction action, CancellationToken ct)
    {
        // This rejects both findings from elsewhere and any action id other than "run".
        if (finding.Payload is not Tool tool || action.Id != "run")
            return ActionResult.Fail(L.T("Bilinmeyen eylem."));

        foreach (Step step in tool.Steps)
        {
            // Cancellation is checked between steps, so a step that is already running is left to
            // the runner's own token handling.
            ct.ThrowIfCancellationRequested();
            CommandResult result;
            // WriteFile takes precedence over Privileged. A missing Stdin writes an empty file.
            // Privileged commands receive no stdin, and only the plain user runner is given
            // step.Stdin; both command paths use a 15-minute timeout.
            if (step.WriteFile != null)
            {
                result = await _s.Privileged.WriteFileAsync(step.WriteFile, step.Stdin ?? "", ct).ConfigureAwait(false);
            }
            else if (step.Privileged)
            {
                result = await _s.Privileged.RunAsync(step.File, step.Args, ct, TimeSpan.FromMinutes(15)).ConfigureAwait(false);
            }
            else
            {
                result = await _s.Commands.RunAsync(step.File, step.Args, ct, TimeSpan.FromMinutes(15), stdin: step.Stdin).ConfigureAwait(false);
            }
            // The first failed step returns immediately and skips the rest. For example, a failed
            // cups restart reports "systemctl restart cups: " followed by the error summary, and
            // the journald write step, with its empty Args, reports "journald : " followed by the
            // error.
            if (!result.Success)
                return ActionResult.Fail($"{step.File} {string.Join(' ', step.Args)}: {result.ErrorSummary}");
        }
        return ActionResult.Ok(L.T($"{tool.Title}: tamamlandı."), false);
    }
}
