/*
 * Checks APT, snap and Flatpak for pending updates and reports Flatpak runtimes past end of
 * support, services still using replaced libraries (read from needrestart), and a pending reboot.
 * Each result becomes a Finding whose Payload record (RefreshLists, Pkg, RestartServices or
 * SnapHoldPayload) later decides what FixAsync, GetActions and RunActionAsync do with it. FixAsync
 * works in a fixed order: refresh the package lists, then upgrade packages grouped by source, then
 * restart services. Snap hold and unhold actions are the only journaled changes.
 * CaptureBeforeAsync records the prior hold state, DescribeUndo turns it into an undo entry, and
 * UndoAsync restores it. The only shared state is the services object passed to the constructor.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Vallevan.Core.Journal;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Platform;
using Vallevan.Core.Platform.Elevation;
using Vallevan.Core.Util;
using static Vallevan.Core.Localization.L;

namespace Vallevan.Linux.Modules;

/// <summary>
/// Yazılım güncelleyici: APT, snap ve flatpak'teki bekleyen sürümlere bakar, güvenlik
/// güncellemelerini öne çıkarır; desteği biten Flatpak çalışma zamanlarını ve yeniden
/// başlatma bekleyenleri bildirir. Paket kaldırmaz (apt'te --no-remove ile). Yalnızca
/// snap bekletme eylemleri günlüğe yazılır ve geri alınabilir.
/// </summary>
public sealed class UpdatesModule : CareModuleBase, IReversibleModule
{
    /// <summary>Modül kimliği.</summary>
    public const string ModuleKey = "updates";

    /// <summary>
    /// Yeniden başlatma bulgusu onaylanınca bu kadar gün gizlenir; yeniden başlatılmadıysa
    /// sonra yine gösterilir.
    /// </summary>
    public const int RebootAcknowledgeDays = 1;

    /// <summary>Paket listesi bu süreden eskiyse yenilenmesi öneriliyor.</summary>
    public static readonly TimeSpan ListsMaxAge = TimeSpan.FromDays(7);

    /// <summary>
    /// Supplies the two command runners used here. Commands runs tools without elevation;
    /// Privileged runs them elevated, restarts services, and reports whether the process is already
    /// elevated. The field is set once in the constructor.
    /// </summary>
    private readonly PlatformServices _s;

    /// <summary>Snap bekletme eylemlerinin kimlik öneki; ardından süre kimliği gelir.</summary>
    public const string SnapHoldActionPrefix = "snap-hold:";

    /// <summary>Snap bekletmesini kaldırma eyleminin kimliği.</summary>
    public const string SnapUnholdAction = "snap-unhold";

    /// <summary>Kaynak ve paket adı.</summary>
    private sealed record Pkg(string Source, string Name);

    /// <summary>Paket listesi yenileme bulgusunda işleme.</summary>
    private sealed record RefreshLists;

    /// <summary>Yeniden başlatılacak servisler (needrestart'ın bildirdiği, korunmayanlar).</summary>
    public sealed record RestartServices(IReadOnlyList<string> Units);

    /// <summary>
    /// needrestart'ın yolu: önce bilinen sbin/bin yolları (PATH genelde /usr/sbin'i
    /// içermez), sonra PATH.
    /// </summary>
    private static string? NeedrestartPath()
    {
        // The fixed locations are checked in order and the first existing file wins. If none
        // exists, the bare name is returned only when it can be found on PATH. Otherwise the
        // result is null, and ScanCoreAsync then skips the needrestart check entirely.
        var path = new[] { "/usr/sbin/needrestart", "/usr/bin/needrestart", "/sbin/needrestart" }
            .FirstOrDefault(File.Exists);
        if (path is null && CommandRunner.IsAvailable("needrestart")) path = "needrestart";
        return path;
    }

    /// <summary>
    /// The module holds no other state, so every scan and fix goes through these services.
    /// </summary>
    public UpdatesModule(PlatformServices services) => _s = services;

    /// <summary>
    /// Id returns ModuleKey, so it matches the ModuleId stamped on every finding built below.
    /// </summary>
    public override string Id => ModuleKey;
    public override string Name => T("Yazılım Güncelleyici");
    public override string Description => T("APT, snap ve flatpak için bekleyen güncellemeler, desteği biten Flatpak çalışma zamanları ve yeniden başlatma bekleyenler. Güvenlik güncellemeleri öne çıkarılır.");
    public override ModuleCategory Category => ModuleCategory.Protection;
    public override string FixVerb => T("Güncelle");

    /// <summary>
    /// Each source is probed only when its command is available, so a system without snap or
    /// Flatpak simply yields no findings for it. Findings are appended in this order: APT list age,
    /// APT packages, snap packages, snap hold, Flatpak updates, Flatpak end-of-support, outdated
    /// services, reboot. An empty result means nothing is pending or no supported tool was found.
    /// </summary>
    protected override async Task<IReadOnlyList<Finding>> ScanCoreAsync(
        IProgress<ScanProgress>? progress, List<string> warnings, CancellationToken ct)
    {
        // Collects every finding; it is returned as is at the end.
        var findings = new List<Finding>();

        if (CommandRunner.IsAvailable("apt"))
        {
            progress?.Report(new ScanProgress(T("APT paketleri"), null));
            // Listeler eskiyken bekleyen yama görünmüyordu; aksiyonlu ve öne çıkan.
            findings.Add(AptListsFinding(ListsAge(), DateTimeOffset.Now));
            // The output goes straight to ParseAptUpgradable, which drops the "Listing" header and
            // any line without a slash. Empty output therefore adds no package findings.
            var r = await _s.Commands.RunAsync("apt", new[] { "list", "--upgradable" }, ct,
                timeout: TimeSpan.FromMinutes(2)).ConfigureAwait(false);
            foreach (var (name, suite, newVer, oldVer) in ParseAptUpgradable(r.StdOut))
                findings.Add(AptPackageFinding(name, suite, newVer, oldVer));
        }

        if (CommandRunner.IsAvailable("snap"))
        {
            progress?.Report(new ScanProgress(T("Snap paketleri"), null));
            // ParseSnapRefreshList drops the first line as a header, so only the table rows become
            // findings.
            var r = await _s.Commands.RunAsync("snap", new[] { "refresh", "--list" }, ct,
                timeout: TimeSpan.FromMinutes(2)).ConfigureAwait(false);
            foreach (var (name, version, revision) in ParseSnapRefreshList(r.StdOut))
                findings.Add(SnapFinding(name, version, revision));
            // Hold findings are added after the package findings. They come back empty when snap
            // cannot report its refresh time.
            findings.AddRange(await SnapHoldFindingsAsync(ct).ConfigureAwait(false));
        }

        if (CommandRunner.IsAvailable("flatpak"))
        {
            progress?.Report(new ScanProgress("Flatpak", null));
            // With --columns the tool prints the application and version separated by a tab. Each
            // non-empty line becomes one finding.
            var r = await _s.Commands.RunAsync("flatpak",
                new[] { "remote-ls", "--updates", "--columns=application,version" }, ct,
                timeout: TimeSpan.FromMinutes(2)).ConfigureAwait(false);
            foreach (var line in r.StdOutLines)
            {
                // RemoveEmptyEntries means a row with an empty version column leaves only one
                // part. That row becomes a finding with a null version, shown as "güncelleme var".
                var parts = line.Split('\t', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0) continue;
                findings.Add(FlatpakFinding(parts[0], parts.Length > 1 ? parts[1] : null));
            }

            // Güncellemeden ayrı: desteği biten çalışma zamanları ve onları kullanan uygulamalar.
            var rt = await _s.Commands.RunAsync("flatpak",
                FlatpakAudit.RuntimeListArgs, ct, timeout: TimeSpan.FromSeconds(30)).ConfigureAwait(false);
            // The end-of-support check needs both the runtime list and the app list. If either
            // command fails, the whole check is skipped rather than reported on partial data.
            var apps = await _s.Commands.RunAsync("flatpak",
                FlatpakAudit.AppListArgs, ct, timeout: TimeSpan.FromSeconds(30)).ConfigureAwait(false);
            if (rt.Success && apps.Success)
                findings.AddRange(FlatpakAudit.EolFindings(
                    FlatpakAudit.ParseRuntimes(rt.StdOut), FlatpakAudit.ParseApps(apps.StdOut), ModuleKey));
        }

        // Eski kitaplıkları kullanan servisler needrestart'ın liste çıktısından okunuyor.
        // Parola penceresi açılmasın diye yalnızca zaten yetkiliyken bakılıyor.
        NeedrestartReport? outdated = null;
        // The pattern binds the path only when NeedrestartPath returned a non-null value. Without
        // elevation or without the tool, outdated stays null.
        if (_s.Privileged.IsAlreadyElevated && NeedrestartPath() is { } needrestart)
        {
            progress?.Report(new ScanProgress(T("Yeniden başlatılması gereken servisler"), null));
            var r = await _s.Commands.RunAsync(needrestart, OutdatedServices.ListArgs,
                ct, timeout: TimeSpan.FromMinutes(2)).ConfigureAwait(false);
            // outdated is set only when the command succeeds. It is also kept for the reboot
            // fallback below, where its RebootPending flag is used.
            if (r.Success) outdated = OutdatedServices.Parse(r.StdOut);
            if (outdated is not null && OutdatedServicesFinding(outdated) is { } f)
                findings.Add(f);
        }

        // Yeniden başlatma bekleyenler.
        var rebootFlag = new[] { "/run/reboot-required", "/var/run/reboot-required" }.FirstOrDefault(File.Exists);
        // The flag file alone is enough to report a pending reboot. The package list beside it is
        // optional.
        if (rebootFlag is not null)
        {
            // Reads the sibling file with the ".pkgs" suffix. Blank lines are dropped and
            // duplicates removed, so lines "a", "", "a", "b" give the items "a, b".
            var pkgsFile = rebootFlag + ".pkgs";
            var pkgs = File.Exists(pkgsFile)
                ? File.ReadAllLines(pkgsFile).Where(l => l.Length > 0).Distinct().ToList()
                : new List<string>();
            // With an empty list, RebootFinding uses its generic "restart to apply" text instead
            // of naming packages.
            findings.Add(RebootFinding(pkgs));
        }
        else if (outdated is not null && outdated.RebootPending)
        {
            // Bayrak dosyası yoksa needrestart'ın bildirdiği çekirdek ya da mikrokod
            // bekleyişi gösteriliyor.
            findings.Add(RebootFinding(outdated.KernelExpected switch
            {
                { } expected => new[] { T($"çekirdek {expected}") },
                null when outdated.MicrocodeStatus == 2 => new[] { T("işlemci mikrokodu") },
                _ => Array.Empty<string>()
            }));
        }

        // The list may be empty when no tool is present and no reboot is pending.
        return findings;
    }

    /// <summary>APT paket listelerindeki en yeni dosya zamanı.</summary>
    private static DateTimeOffset? ListsAge()
    {
        // Any I/O or permission error returns null. AptListsFinding treats null as "never
        // downloaded", which makes the finding stale and fixable.
        try
        {
            const string dir = "/var/lib/apt/lists";
            if (!Directory.Exists(dir)) return null;
            // DefaultIfEmpty(MinValue) lets Max work on an empty directory. That sentinel is then
            // turned into null on the next line.
            var max = Directory.EnumerateFiles(dir).Select(f => File.GetLastWriteTime(f)).DefaultIfEmpty(DateTime.MinValue).Max();
            // The newest file's write time stands for the last list refresh. Constructing the
            // DateTimeOffset from the DateTime attaches the local offset to it.
            return max == DateTime.MinValue ? (DateTimeOffset?)null : new DateTimeOffset(max);
        }
        catch { return null; }
    }

    /// <summary>Bir paket güvenlik güncellemesi mi? Depo takma adı "noble-security" gibi geliyor.</summary>
    public static bool IsSecuritySuite(string suite) => suite.Contains("security", StringComparison.OrdinalIgnoreCase);

    /// <summary>"apt list --upgradable" çıktısından güvenlik deposundan gelen paket adları.</summary>
    public static IReadOnlyList<string> SecurityPackages(string aptListOutput)
        => ParseAptUpgradable(aptListOutput).Where(u => IsSecuritySuite(u.Suite)).Select(u => u.Name).Distinct().ToList();

    /// <summary>
    /// The list is meant to be run through "env", so the DEBIAN_FRONTEND assignment reaches
    /// apt-get. --only-upgrade leaves packages that are not installed alone. --no-remove makes apt
    /// fail instead of removing packages; DescribeAptFailure recognises that failure. The two Dpkg
    /// options keep existing config files unless a default applies. Package names go last, so
    /// ["a","b"] ends in ..."--force-confold","a","b".
    /// </summary>
    public static IReadOnlyList<string> AptUpgradeArgs(IEnumerable<string> names) =>
        new List<string> { "DEBIAN_FRONTEND=noninteractive", "apt-get", "install", "--only-upgrade", "--no-remove", "-y", "-o", "Dpkg::Options::=--force-confdef", "-o", "Dpkg::Options::=--force-confold" }
            .Concat(names).ToArray();

    /// <summary>apt-get'in başarısızlık çıktısını kullanıcıya olduğu gibi göstermek yerine çeviriyor.</summary>
    public static string DescribeAptFailure(CommandResult r)
    {
        // Stderr and stdout are joined so a message is matched whichever stream carried it.
        var text = r.StdErr + "\n" + r.StdOut;
        // The checks run in this order: removal refused, then a package lock held elsewhere. Any
        // other failure falls through to the runner's generic summary.
        if (text.Contains("remove is disabled", StringComparison.OrdinalIgnoreCase))
            return T("Bu güncelleme başka paketlerin kaldırılmasını gerektiriyor; Vallevan sormadan paket kaldırmaz. Neyin kaldırılacağını görmek için terminalde 'sudo apt full-upgrade' çalıştırın.");
        if (text.Contains("Could not get lock", StringComparison.OrdinalIgnoreCase)
            || text.Contains("dpkg frontend lock", StringComparison.OrdinalIgnoreCase))
            return T("Başka bir paket işlemi sürüyor (ör. otomatik güncelleme); biraz sonra yeniden deneyin.");
        // Used for every failure text that matches neither known case.
        return r.ErrorSummary;
    }

    /// <summary>"snap refresh ad" hatasının sebebini kullanıcıya anlaşılır biçimde anlatır.</summary>
    public static string DescribeSnapFailure(string name, CommandResult r)
    {
        // All runs of whitespace are collapsed to one space, so a message wrapped across lines
        // still matches. For example "has running\n   apps (x)" becomes "has running apps (x)".
        var text = Regex.Replace(r.StdErr + "\n" + r.StdOut, @"\s+", " ");
        // Captures whatever sits inside the parentheses. "has running apps (one, two)" yields
        // "one, two", which is then trimmed and shown to the user.
        var busy = Regex.Match(text, @"has running apps\s*\(([^)]*)\)", RegexOptions.IgnoreCase);
        if (busy.Success)
            return T($"{name} açık olduğu için güncellenemedi (çalışan: {busy.Groups[1].Value.Trim()}). Uygulamayı kapatıp yeniden deneyin; kapalıyken snap kendisi de günceller.");
        // Checked only when no running-apps message was found.
        if (text.Contains("change in progress", StringComparison.OrdinalIgnoreCase))
            return T($"{name} için snapd zaten bir güncelleme yapıyor; biraz sonra yeniden deneyin.");
        // Falls back to the runner's summary when neither snap message is present.
        return r.ErrorSummary;
    }

    /// <summary>Ayrıştırılan snap çıktısı dile göre değişmesin diye C yerel ayarı.</summary>
    private static readonly IReadOnlyDictionary<string, string> CLocale =
        new Dictionary<string, string> { ["LC_ALL"] = "C" };

    /// <summary>"apt list --upgradable" satırları: "ad/depo yeni mimari [upgradable from: eski]" — (ad, depo, yeni, eski).</summary>
    public static IReadOnlyList<(string Name, string Suite, string NewVersion, string OldVersion)> ParseAptUpgradable(string output)
    {
        // Tuples are filled positionally as (name, suite, second field, old version).
        var list = new List<(string, string, string, string)>();
        foreach (var line in output.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            // Skips the "Listing" header and any line lacking the name/suite separator.
            if (line.StartsWith("Listing", StringComparison.Ordinal) || !line.Contains('/')) continue;
            // Splits on spaces. The first field holds name and suite, and the second field is
            // stored in the NewVersion slot.
            var head = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var slash = head[0].IndexOf('/');
            // slash <= 0 rejects an empty name before the slash. A line with a single field is
            // also dropped.
            if (slash <= 0 || head.Length < 2) continue;
            // Worked example: "foo/x-updates,x-security 1.2 amd64 [upgradable from: 1.1]" gives
            // ("foo", "x-updates,x-security", "1.2", "1.1"). IsSecuritySuite matches this suite
            // because it tests with Contains.
            var name = head[0][..slash];
            var suite = head[0][(slash + 1)..];
            var arch = head[1];
            // "[upgradable from: eski]" kısmından eski sürümü al.
            var idx = line.IndexOf("upgradable from:", StringComparison.Ordinal);
            // Takes the text after the marker and trims spaces and the closing bracket. When the
            // marker is absent the old version is "".
            var old = idx >= 0 ? line[(idx + "upgradable from:".Length)..].Trim(' ', ']') : "";
            list.Add((name, suite, arch, old));
        }
        // Empty or header-only output gives an empty list.
        return list;
    }

    /// <summary>
    /// Staleness is checked against ListsMaxAge. If the last refresh was 9 days before now, that
    /// exceeds 7 days. The finding is then Medium, fixable, preselected and auto-applicable. A
    /// refresh 2 days ago gives an Info finding that cannot be fixed. A null time is always stale.
    /// </summary>
    public static Finding AptListsFinding(DateTimeOffset? lastRefresh, DateTimeOffset now)
    {
        // The comparison is strict, so lists exactly seven days old are not yet stale.
        var stale = lastRefresh is null || lastRefresh.Value < now - ListsMaxAge;
        var summary = lastRefresh is null
            ? T("Paket listesi hiç indirilmemiş.")
            : T($"En son {TimeFormatter.Relative(lastRefresh.Value, now)} yenilendi.");
        // The Id is fixed, so a scan produces at most one list finding. Its RefreshLists payload
        // makes FixAsync run apt-get update before any upgrade.
        return new Finding
        {
            Id = "apt-lists",
            ModuleId = ModuleKey,
            Group = T("Durum"),
            Title = T("APT paket listesi"),
            Detail = stale ? $"{summary} {T("Liste eskiyken yeni güvenlik güncellemeleri görünmez; Güncelle listeyi yeniler (apt-get update).")}" : summary,
            Timestamp = lastRefresh,
            RequiresElevation = true,
            CanFix = stale,
            SelectedByDefault = stale,
            SafeToAutoApply = stale,
            Severity = stale ? Severity.Medium : Severity.Info,
            Payload = new RefreshLists()
        };
    }

    /// <summary>Listelendiğinde (ad, depo, yeni, eski).</summary>
    public static Finding AptPackageFinding(string name, string suite, string newVersion, string oldVersion)
    {
        // A security suite raises severity to Medium and moves the package into its own group. The
        // Id depends only on the name.
        var security = IsSecuritySuite(suite);
        // The Pkg source "apt" groups this finding with the other APT packages, so FixAsync
        // upgrades them all in a single apt-get run.
        return new Finding
        {
            Id = "apt:" + name,
            ModuleId = ModuleKey,
            Group = security ? T("Güvenlik güncellemeleri (APT)") : T("APT paketleri"),
            Title = name,
            Detail = $"{oldVersion} → {newVersion} · {suite}",
            Severity = security ? Severity.Medium : Severity.Info,
            Payload = new Pkg("apt", name),
            RequiresElevation = true,
            SafeToAutoApply = true
        };
    }

    /// <summary>snap çıktısı: "Name  Version  Rev  Size  Publisher  Notes" — (ad, sürüm, rev).</summary>
    public static IReadOnlyList<(string Name, string Version, string Rev)> ParseSnapRefreshList(string output)
    {
        // Skip(1) drops the first line as a header. The "Name" check also drops a header line
        // appearing later. Rows with fewer than three columns are ignored. For example "foo 2.0
        // 123 10MB pub -" becomes ("foo", "2.0", "123").
        return output.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Skip(1)
            .Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Where(p => p.Length >= 3 && p[0] != "Name")
            .Select(p => (p[0], p[1], p[2]))
            .ToList();
    }

    /// <summary>
    /// Each snap finding is refreshed on its own in FixAsync. GetActions also offers hold actions
    /// for it through its Pkg payload.
    /// </summary>
    public static Finding SnapFinding(string name, string version, string revision)
    {
        return new Finding
        {
            Id = "snap:" + name,
            ModuleId = ModuleKey,
            Group = T("Snap paketleri"),
            Title = name,
            Detail = T($"yeni sürüm {version} (rev {revision})"),
            Payload = new Pkg("snap", name),
            RequiresElevation = true,
            SafeToAutoApply = true
        };
    }

    /// <summary>
    /// RequiresElevation is not set, and FixAsync runs the Flatpak update through the unprivileged
    /// runner. A null version gives a generic detail text.
    /// </summary>
    public static Finding FlatpakFinding(string application, string? version)
    {
        return new Finding
        {
            Id = "flatpak:" + application,
            ModuleId = ModuleKey,
            Group = T("Flatpak uygulamaları"),
            Title = application,
            Detail = version is null ? T("güncelleme var") : T($"yeni sürüm {version}"),
            Payload = new Pkg("flatpak", application),
            SafeToAutoApply = true
        };
    }

    /// <summary>
    /// Not fixable from here. It can be acknowledged, which hides it for RebootAcknowledgeDays, and
    /// it reappears while the reboot is still pending.
    /// </summary>
    public static Finding RebootFinding(IReadOnlyList<string> packages) => new()
    {
        Id = "reboot",
        ModuleId = ModuleKey,
        Group = T("Durum"),
        Title = T("Yeniden başlatma bekleniyor"),
        Detail = packages.Count > 0
            ? T($"Güncellenen paketler: {string.Join(", ", packages)}")
            : T("Son güncellemelerin etkin olması için yeniden başlatın."),
        Severity = Severity.Medium,
        CanFix = false,
        Items = packages,
        ManualSteps = T("Bilgisayarı yeniden başlatın."),
        // Ertelenebilir; onaylandıktan sonra ertesi gün yeniden gösterilir.
        AcknowledgeForDays = RebootAcknowledgeDays
    };

    /// <summary>
    /// needrestart raporundan bulgu. Oturumu, ağı ya da uzak erişimi taşıyan korunan
    /// servisler yeniden başlatılmaz, yalnızca listelenir; yeniden başlatılabilecek
    /// servis yoksa bulgu yalnızca bilgi verir.
    /// </summary>
    public static Finding? OutdatedServicesFinding(NeedrestartReport report)
    {
        // Splits the reported services by OutdatedServices.IsProtected. Only unprotected ones may
        // ever be restarted from here.
        var safe = report.Services.Where(s => !OutdatedServices.IsProtected(s)).ToList();
        var protectedUnits = report.Services.Where(OutdatedServices.IsProtected).ToList();
        // With no services and no sessions there is nothing to show, so the scan adds no finding.
        if (safe.Count == 0 && protectedUnits.Count == 0 && report.Sessions.Count == 0) return null;
        var notes = new List<string>();
        if (protectedUnits.Count > 0)
            notes.Add(T($"Oturumu, ağı ya da uzak erişimi taşıyan servislere ({string.Join(", ", protectedUnits)}) dokunulmaz; bilgisayarı yeniden başlatınca yenilenirler."));
        if (report.Sessions.Count > 0)
            notes.Add(T("Açık oturumlardaki bazı uygulamalar da eski kitaplıkları kullanıyor; oturumu kapatıp açınca yenilenir."));
        // Items list unprotected services first, then protected ones marked as refreshed at
        // reboot, then sessions.
        var items = safe.Concat(protectedUnits.Select(k => T($"{k} (yeniden başlatınca)")))
                        .Concat(report.Sessions.Select(s => T($"oturum: {s}"))).ToList();
        // When only protected services or sessions are affected, the finding is informational and
        // carries no payload, so no restart action or fix exists for it.
        if (safe.Count == 0) return new Finding
        {
            Id = "needrestart",
            ModuleId = ModuleKey,
            Group = T("Durum"),
            Title = T("Bazı bileşenler eski kitaplıkları kullanıyor"),
            Detail = string.Join(" ", notes),
            Severity = Severity.Info,
            CanFix = false,
            Items = items,
            ManualSteps = T("Bilgisayarı yeniden başlatın.")
        };
        // Fixable but neither preselected nor auto-applied. The payload holds only the unprotected
        // units, so a fix never touches protected services.
        return new Finding
        {
            Id = "needrestart",
            ModuleId = ModuleKey,
            Group = T("Durum"),
            Title = T($"{safe.Count} servis eski kitaplıkları kullanıyor"),
            Detail = string.Concat(
                T("Güncellenen kitaplıkların eski sürümleri bu servislerin belleğinde; kapatılan açıklar servis yeniden başlayana kadar açık kalır."),
                " ",
                T("\"Servisleri yeniden başlat\" yalnızca needrestart'ın bildirdiği servisleri yeniden başlatır; kısa bir kesinti olabileceği için önce sorulur."),
                notes.Count > 0 ? " " + string.Join(" ", notes) : ""),
            Severity = Severity.Medium,
            CanFix = true,
            SelectedByDefault = false,
            SafeToAutoApply = false,
            RequiresElevation = true,
            Items = items,
            Payload = new RestartServices(safe)
        };
    }

    /// <summary>
    /// Steps run as list refresh, then package groups, then service restarts, each bounded by its
    /// own timeout. Progress reports a running count against a total. For example, 1 refresh, 3
    /// APT, 2 snap and 1 restart finding give a total of 7. Each handled finding gets one
    /// FixOutcome.
    /// </summary>
    public override async Task<FixResult> FixAsync(IReadOnlyList<Finding> findings, IProgress<FixProgress>? progress, CancellationToken ct)
    {
        var outcomes = new List<FixOutcome>();

        // Paket listesi yenileme: yükseltmeden önce, her kaynaktan önce.
        var refreshes = findings.Where(f => f.CanFix && f.Payload is RefreshLists).ToList();
        // Kaynağa göre grupla: apt ve flatpak tek seferde, snap paket paket.
        var groups = findings.Where(f => f.Payload is Pkg).GroupBy(f => ((Pkg)f.Payload!).Source).ToList();
        var restarts = findings.Where(f => f.CanFix && f.Payload is RestartServices).ToList();
        var total = refreshes.Count + groups.Sum(g => g.Count()) + restarts.Count;
        var done = 0;
        if (refreshes.Count > 0)
        {
            // Cancellation is checked before each step, so a step already running completes before
            // the request takes effect.
            ct.ThrowIfCancellationRequested();
            progress?.Report(new FixProgress(T("APT paket listesi yenileniyor"), done, total));
            var r = await _s.Privileged.RunAsync("apt-get", new[] { "update" }, ct,
                timeout: TimeSpan.FromMinutes(10)).ConfigureAwait(false);
            // One apt-get update serves every refresh finding, and they all share its result.
            foreach (var f in refreshes) outcomes.Add(new FixOutcome(f, r.Success, 0, r.Success ? null : DescribeAptFailure(r)));
            done += refreshes.Count;
        }
        foreach (var group in groups)
        {
            ct.ThrowIfCancellationRequested();
            // Snap updates run one command per package. The other sources run a single command for
            // the whole group.
            if (group.Key == "snap")
            {
                // Her snap ayrı güncelleniyor; biri açık olduğu için başarısız olsa da
                // diğerleri sürüyor ve her birinin sonucu ayrı bildiriliyor.
                foreach (var f in group)
                {
                    ct.ThrowIfCancellationRequested();
                    var name = ((Pkg)f.Payload!).Name;
                    progress?.Report(new FixProgress(T($"snap: {name} güncelleniyor"), done, total));
                    var r = await _s.Privileged.RunAsync("snap", new[] { "refresh", name }, ct,
                        timeout: TimeSpan.FromMinutes(30)).ConfigureAwait(false);
                    outcomes.Add(new FixOutcome(f, r.Success, 0, r.Success ? null : DescribeSnapFailure(name, r)));
                    done++;
                }
            }
            else
            {
                // The names are passed together so each source runs one command for all of them.
                var names = group.Select(f => ((Pkg)f.Payload!).Name).ToList();
                progress?.Report(new FixProgress(T($"{group.Key}: {names.Count} paket güncelleniyor"), done, total));
                // APT goes through "env" with AptUpgradeArgs under elevation. Flatpak uses the
                // unprivileged runner. An unknown source produces a synthetic failed result with
                // exit code 1 instead of throwing.
                var r = group.Key switch
                {
                    "apt" => await _s.Privileged.RunAsync("env", AptUpgradeArgs(names), ct,
                        timeout: TimeSpan.FromMinutes(45)).ConfigureAwait(false),
                    "flatpak" => await _s.Commands.RunAsync("flatpak", new[] { "update", "-y", "--noninteractive" }.Concat(names).ToArray(), ct,
                        timeout: TimeSpan.FromMinutes(30)).ConfigureAwait(false),
                    _ => new CommandResult(1, "", T("Bilinmeyen kaynak."), false)
                };
                // Only APT failures are translated by DescribeAptFailure. Other sources report the
                // runner's summary.
                var error = r.Success ? null : (group.Key == "apt" ? DescribeAptFailure(r) : r.ErrorSummary);
                // A single command result is copied to every finding in the group, so they all
                // succeed or fail together.
                foreach (var f in group) outcomes.Add(new FixOutcome(f, r.Success, 0, error));
                done += group.Count();
            }
        }

        foreach (var f in restarts)
        {
            ct.ThrowIfCancellationRequested();
            progress?.Report(new FixProgress(T("Servisler yeniden başlatılıyor"), done, total));
            // Restarts only the units stored in the payload, which never include protected
            // services.
            var r = await _s.Privileged.RestartServicesAsync(((RestartServices)f.Payload!).Units, ct).ConfigureAwait(false);
            outcomes.Add(new FixOutcome(f, r.Success, 0, r.Success ? null : r.ErrorSummary));
            done++;
        }

        // Reports completion even when some outcomes failed. Failures are carried in the result,
        // not thrown.
        progress?.Report(new FixProgress(T("Bitti"), total, total));
        return new FixResult { ModuleId = Id, Outcomes = outcomes };
    }

    /// <summary>
    /// Actions are chosen by payload type. A snap hold payload is matched before a snap Pkg. Plain
    /// snap packages get two hold actions whose ids must appear in SnapHold.Durations, because
    /// ParseSnapHoldAction rejects ids it cannot find there. Payloads not listed get no actions.
    /// </summary>
    public override IReadOnlyList<FindingAction> GetActions(Finding finding) => finding.Payload switch
    {
        RefreshLists => new[]
        {
            new FindingAction("refresh", T("Listeyi yenile"), RequiresElevation: true)
        },
        SnapHoldPayload hold => SnapHoldActions(hold),
        Pkg p when p.Source == "snap" => new[]
        {
            new FindingAction(SnapHoldActionPrefix + "1w", T("Bu snap'i 1 hafta beklet"), RequiresElevation: true),
            new FindingAction(SnapHoldActionPrefix + "forever", T("Bu snap'i süresiz beklet"), RequiresElevation: true)
        },
        RestartServices => new[]
        {
            new FindingAction("restart-services", T("Servisleri yeniden başlat"), IsDestructive: true, RequiresElevation: true)
        },
        _ => Array.Empty<FindingAction>()
    };

    /// <summary>
    /// Hold and unhold ids are caught first by prefix and routed to the snap hold path. Every other
    /// id must match exactly.
    /// </summary>
    public override async Task<ActionResult> RunActionAsync(Finding finding, FindingAction action, CancellationToken ct)
    {
        if (action.Id.StartsWith(SnapHoldActionPrefix, StringComparison.Ordinal) || action.Id == SnapUnholdAction)
            return await RunSnapHoldActionAsync(finding, action, ct).ConfigureAwait(false);
        switch (action.Id)
        {
            case "refresh":
            {
                // Runs the same elevated list refresh as FixAsync, with the same ten-minute limit.
                var r = await _s.Privileged.RunAsync("apt-get", new[] { "update" }, ct,
                    timeout: TimeSpan.FromMinutes(10)).ConfigureAwait(false);
                return r.Success ? ActionResult.Ok(T("Paket listesi yenilendi."), true) : ActionResult.Fail(DescribeAptFailure(r));
            }
            case "restart-services":
            {
                // Rejects a restart request on a finding that does not carry a RestartServices
                // payload.
                if (finding.Payload is not RestartServices units)
                    return ActionResult.Fail(T("Bilinmeyen eylem."));
                var r = await _s.Privileged.RestartServicesAsync(units.Units, ct).ConfigureAwait(false);
                if (!r.Success) return ActionResult.Fail(r.ErrorSummary);
                // Each stdout line of the restart call is taken as one restarted unit. No lines
                // means nothing needed restarting.
                var done = r.StdOutLines.ToList();
                return ActionResult.Ok(done.Count == 0
                    ? T("Yeniden başlatılması gereken servis kalmamış.")
                    : T($"Yeniden başlatıldı: {string.Join(", ", done)}"), true);
            }
            default:
                return ActionResult.Fail(T("Bilinmeyen eylem."));
        }
    }

    /// <summary>Snap'in otomatik yenileme zamanı ve bekletilen snap'ler.</summary>
    private async Task<IReadOnlyList<Finding>> SnapHoldFindingsAsync(CancellationToken ct)
    {
        // Both commands run under the C locale so the parsers always see untranslated output.
        var time = await _s.Commands.RunAsync("snap", new[] { "refresh", "--time", "--abs-time" }, ct,
            TimeSpan.FromSeconds(30), null, CLocale).ConfigureAwait(false);
        var list = await _s.Commands.RunAsync("snap", new[] { "list", "--unicode=never" }, ct,
            TimeSpan.FromSeconds(30), null, CLocale).ConfigureAwait(false);
        // A failed refresh-time query yields no hold findings at all. A failed list only loses the
        // per-snap findings.
        if (!time.Success) return Array.Empty<Finding>();
        // The current time is passed in, so the parser can anchor the refresh-time output to a
        // moment.
        var info = SnapHold.ParseRefreshTime(time.StdOut, DateTimeOffset.Now);
        var held = list.Success
            ? SnapHold.ParseList(list.StdOut).Where(e => e.IsHeld).Select(e => e.Name).ToList()
            : new List<string>();
        // Combines the global hold information with the names of snaps currently held.
        return SnapHoldFindings(info, held);
    }

    /// <summary>Genel snap bekletme bulgusu ve bekletilen her snap için ayrı bulgu.</summary>
    public static IReadOnlyList<Finding> SnapHoldFindings(SnapRefreshInfo info, IReadOnlyList<string> heldSnaps)
    {
        // Every finding returned shares this group title.
        var group = T("Snap güncellemesini beklet");
        // The next refresh, when known, is shown in local time as day.month.year hour:minute,
        // followed by a space. Otherwise the prefix is empty.
        var next = info.Next is { } nextRefresh
            ? T($"Sıradaki otomatik yenileme: {nextRefresh.ToLocalTime():dd.MM.yyyy HH:mm}.") + " "
            : "";
        var findings = new List<Finding>
        {
            new Finding
            {
                // A null snap in the payload marks this as the global hold finding.
                // ParseSnapHoldAction and the hold commands then act on all snaps.
                Id = "snap-hold",
                ModuleId = ModuleKey,
                Group = group,
                Title = info.Hold.Held
                    ? T($"Snap otomatik güncellemeleri {SnapHold.Describe(info.Hold)}")
                    : T("Snap otomatik güncellemeleri açık"),
                Detail = next + T("Bekletmek yalnızca otomatik yenilemeleri erteler; buradan \"Güncelle\" ile kurmak yine çalışır. Güvenlik düzeltmelerini de geciktirdiği için uzun süre bekletmeyin."),
                Severity = Severity.Info,
                CanFix = false,
                SelectedByDefault = false,
                RequiresElevation = true,
                Payload = new SnapHoldPayload(null, info.Hold, info)
            }
        };
        // Names failing SnapHold.IsValidName get no finding, so they never reach a command line
        // through an action.
        foreach (var snap in heldSnaps.Where(SnapHold.IsValidName))
        {
            // Per-snap findings record their state as Forever, because the list output gives no
            // end time for a held snap.
            findings.Add(new Finding
            {
                Id = "snap-held:" + snap,
                ModuleId = ModuleKey,
                Group = group,
                Title = T($"{snap} güncellemesi bekletiliyor"),
                Detail = T("Bu snap otomatik ya da toplu yenilemede güncellenmez; \"Beklemeyi kaldır\" normale döndürür."),
                Severity = Severity.Info,
                CanFix = false,
                SelectedByDefault = false,
                RequiresElevation = true,
                Payload = new SnapHoldPayload(snap, SnapHoldState.Forever, null)
            });
        }
        // The global finding is always first, followed by one finding per valid held snap.
        return findings;
    }

    /// <summary>
    /// The global finding gets every duration from SnapHold.Durations. Any hold payload whose state
    /// reports Held also gets the unhold action.
    /// </summary>
    private static IReadOnlyList<FindingAction> SnapHoldActions(SnapHoldPayload hold)
    {
        var actions = new List<FindingAction>();
        if (hold.Snap is null)
            actions.AddRange(SnapHold.Durations.Select(d =>
                new FindingAction(SnapHoldActionPrefix + d.Item1, T(d.Item2), RequiresElevation: true)));
        if (hold.Hold.Held)
            actions.Add(new FindingAction(SnapUnholdAction, T("Beklemeyi kaldır"), RequiresElevation: true));
        return actions;
    }

    /// <summary>
    /// Bekletme eylemini çözer: (snap adı ya da genel için null, bekletme mi, süre,
    /// süre etiketi). Tanınmayan eylem ya da geçersiz snap adında null.
    /// </summary>
    private static (string? Snap, bool Hold, TimeSpan? Duration, string Label)? ParseSnapHoldAction(Finding finding, FindingAction action)
    {
        // Yields the snap name, or null for the global hold payload and for non-snap payloads.
        var snap = finding.Payload switch
        {
            SnapHoldPayload p => p.Snap,
            Pkg p when p.Source == "snap" => p.Name,
            _ => null
        };
        // Computed separately from the name, because a null name is valid for the global payload
        // but not for other kinds.
        var isSnap = finding.Payload is SnapHoldPayload || (finding.Payload is Pkg pkg && pkg.Source == "snap");
        if (!isSnap) return null;
        // The name is validated here because it is later passed as an argument to snap.
        if (snap is not null && !SnapHold.IsValidName(snap)) return null;
        // Unhold carries no duration and an empty label.
        if (action.Id == SnapUnholdAction) return (snap, false, null, "");
        if (!action.Id.StartsWith(SnapHoldActionPrefix, StringComparison.Ordinal)) return null;
        var id = action.Id[SnapHoldActionPrefix.Length..];
        // When the id is absent, FirstOrDefault returns a default tuple whose first item is null.
        // That case is rejected on the next line.
        var duration = SnapHold.Durations.FirstOrDefault(x => x.Item1 == id);
        if (duration.Item1 is null) return null;
        // Returns the fourth tuple item as the duration and the third as the label. A null
        // duration is reported as an indefinite hold.
        return (snap, true, duration.Item4, duration.Item3);
    }

    /// <summary>
    /// Builds the subject of the hold messages: the named snap, or snap auto-updates as a whole.
    /// </summary>
    private static string HoldTarget(string? snap) =>
        snap is not null ? T($"{snap} güncellemesi") : T("Snap otomatik güncellemeleri");

    /// <summary>
    /// Parses the action, builds hold or unhold arguments, and runs snap elevated with a two-minute
    /// limit. The message depends on hold versus unhold and on whether a duration was given.
    /// </summary>
    private async Task<ActionResult> RunSnapHoldActionAsync(Finding finding, FindingAction action, CancellationToken ct)
    {
        if (ParseSnapHoldAction(finding, action) is not { } parsed)
            return ActionResult.Fail(T("Bilinmeyen eylem."));
        var args = parsed.Hold ? SnapHold.HoldArgs(parsed.Duration, parsed.Snap) : SnapHold.UnholdArgs(parsed.Snap);
        var r = await _s.Privileged.RunAsync("snap", args, ct, TimeSpan.FromMinutes(2)).ConfigureAwait(false);
        if (!r.Success) return ActionResult.Fail(r.ErrorSummary);
        var target = HoldTarget(parsed.Snap);
        var label = T(parsed.Label);
        string message;
        if (parsed.Hold)
            message = parsed.Duration is not null
                ? T($"{target} {label} bekletilecek.")
                : T($"{target} süresiz bekletilecek.");
        else
            message = T($"{target} artık bekletilmiyor.");
        return ActionResult.Ok(message, true);
    }

    /// <summary>Bekletme eyleminden önceki durumu geri alma için kaydeder.</summary>
    public async Task<JsonElement?> CaptureBeforeAsync(Finding finding, FindingAction? action, CancellationToken ct)
    {
        // Only snap hold actions capture anything. Any other action, or an unparsable one, returns
        // null, so nothing is stored for undo.
        if (action is null || ParseSnapHoldAction(finding, action) is not { } parsed) return null;
        SnapHoldState before;
        if (parsed.Snap is null)
        {
            // For the global hold, the previous state is read from the refresh-time output, which
            // includes any end time.
            var r = await _s.Commands.RunAsync("snap", new[] { "refresh", "--time", "--abs-time" }, ct,
                TimeSpan.FromSeconds(30), null, CLocale).ConfigureAwait(false);
            if (!r.Success) return null;
            before = SnapHold.ParseRefreshTime(r.StdOut, DateTimeOffset.Now).Hold;
        }
        else
        {
            var snap = parsed.Snap;
            // For one snap, the list output only says whether it is held. A held snap is therefore
            // recorded as Forever and an unheld one as None.
            var r = await _s.Commands.RunAsync("snap", new[] { "list", "--unicode=never", snap }, ct,
                TimeSpan.FromSeconds(30), null, CLocale).ConfigureAwait(false);
            if (!r.Success) return null;
            before = SnapHold.ParseList(r.StdOut).Any(e => e.Name == snap && e.IsHeld)
                ? SnapHoldState.Forever
                : SnapHoldState.None;
        }
        // Stores the snap name, the kind of action, and whether and until when it was held, for
        // UndoAsync to restore.
        return JournalJson.ToElement(new SnapHoldUndo(parsed.Snap, parsed.Hold ? "snap-hold" : SnapUnholdAction, before.Held, before.Until));
    }

    public UndoInfo? DescribeUndo(AppliedChange change)
    {
        // Only successful, parsable snap hold actions are described as changes. Everything else
        // returns null.
        if (!change.Success || change.Action is null
            || ParseSnapHoldAction(change.Finding, change.Action) is not { } parsed)
            return null;
        var target = HoldTarget(parsed.Snap);
        var label = T(parsed.Label);
        string summary;
        if (parsed.Hold)
            summary = parsed.Duration is not null
                ? T($"{target} {label} bekletildi")
                : T($"{target} süresiz bekletildi");
        else
            summary = T($"{target} için bekletme kaldırıldı");
        var before = JournalJson.FromElement<SnapHoldUndo>(change.Before);
        // Without the captured prior state the change is shown but marked as not reversible.
        if (before is null)
            return UndoInfo.NotReversible(T("Önceki bekletme durumu okunamadığı için Vallevan bunu geri alamaz."), summary, ChangeKind.Setting);
        // Restoring a snap that was held without a known end time will hold it indefinitely, and
        // this note tells the user so.
        var note = before.Snap is not null && before.WasHeld && before.WasUntil is null
            ? T("Snap yeniden bekletilir; önceki bitiş tarihi okunamadığı için süresiz.")
            : null;
        return UndoInfo.Undoable(before, summary, ChangeKind.Setting, false, note);
    }

    public async Task<UndoResult> UndoAsync(JournalEntry entry, CancellationToken ct)
    {
        // The record comes from the journal, so the snap name is validated again before it reaches
        // the command line.
        var undo = entry.UndoAs<SnapHoldUndo>();
        if (undo is null || string.IsNullOrEmpty(undo.Action)
            || (undo.Snap is not null && !SnapHold.IsValidName(undo.Snap)))
            return UndoResult.Fail(T("Geri alma kaydı okunamadı."));
        // RestoreArgs receives the current time along with the record, then the elevated snap
        // command reapplies the prior hold state.
        var r = await _s.Privileged.RunAsync("snap", SnapHold.RestoreArgs(undo, DateTimeOffset.Now), ct,
            TimeSpan.FromMinutes(2)).ConfigureAwait(false);
        return r.Success
            ? UndoResult.Ok(T("Snap bekletmesi önceki hâline döndü."))
            : UndoResult.Fail(r.ErrorSummary);
    }
}
