/*
 * Lists running processes by resident memory, with a CPU share measured from two /proc samples
 * taken 0.6 s apart, and adds findings for the page cache and for swap use. ScanCoreAsync puts a
 * payload on each finding, and that payload decides what can be done with it: ProcPayload for
 * killable processes, DropCachesPayload for the cache entry, and null for protected ones.
 * FixOneAsync and RunActionAsync act only according to the payload type. The user's own processes
 * get signals sent directly, while other users' processes and cache dropping go through the
 * privileged runner in _s.
 */
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Platform;
using Vallevan.Core.Util;
using Vallevan.Linux.Native;

namespace Vallevan.Linux.Modules;

/// <summary>
/// Süreç denetimi + Turbo Ekranı. Linux'ta bellek yönetimi zaten ayarsız gayet iyi olduğu için
/// asıl iş: <b>/proc ile gerçek CPU hesabı</b>, <b>kapatılabilir gereksiz süreçlerin
/// sonlandırılması</b> (kullanıcının KENDİ süreçleri; gdm/dbus/pipewire gibi masaüstü
/// bileşenleri ASLA sonlandırılmaz) ve gerektiğinde sayfa önbelleğini boşaltma.
/// </summary>
public sealed class ProcessesModule : CareModuleBase
{
    /// <summary>
    /// Rows are cut to this many after sorting by RSS, so lighter processes drop out and a warning
    /// reports how many existed.
    /// </summary>
    private const int MaxRows = 150;
    private readonly PlatformServices _s;
    public ProcessesModule(PlatformServices services) => _s = services;

    public override string Id => "processes";
    public override string Name => L.T("Süreçler ve Turbo");
    public override string Description => L.T("En çok bellek ve işlemci kullanan süreçler. Seçtiklerinizi sonlandırır; masaüstü bileşenleri korunur.");
    public override ModuleCategory Category => ModuleCategory.Speedup;
    public override bool IncludedInQuickCare => false;
    public override string FixVerb => L.T("Seçilenleri sonlandır");

    /// <summary>Masaüstü ve sistem süreçleri — sonlandırılamaz.</summary>
    private static readonly string[] ProtectedNames =
    [
        "systemd", "init", "gnome-shell", "Xwayland", "Xorg", "gdm", "gdm3", "gdm-session-wor",
        "gdm-wayland-ses", "gdm-x-session", "gnome-session-b", "gnome-session-c", "dbus-daemon",
        "dbus-broker", "dbus-broker-lau", "pipewire", "pipewire-pulse", "wireplumber", "gnome-keyring-d",
        "xdg-desktop-por", "ibus-daemon", "mutter", "kwin_wayland", "plasmashell", "ksmserver",
    ];

    protected override async Task<IReadOnlyList<Finding>> ScanCoreAsync(IProgress<ScanProgress>? progress,
        List<string> warnings, CancellationToken ct)
    {
        progress?.Report(new ScanProgress(L.T("Süreçler örnekleniyor"), null));
        // myUid decides whether a process is "mine", which controls CanFix and whether signals are
        // sent directly; myPid keeps this program from listing itself as killable.
        int myUid = ProcFs.CurrentUid();
        int myPid = Environment.ProcessId;

        // İlk örnek → 0,6 sn sonra ikinci örnekle CPU yüzdesi hesapla (Linux top'u gibi)
        var first = ProcFs.ListProcesses().ToDictionary(p => p.Pid);
        long sys1 = ProcFs.CpuTicks().Total;
        await Task.Delay(600, ct).ConfigureAwait(false);
        var second = ProcFs.ListProcesses().ToList();
        long sys2 = ProcFs.CpuTicks().Total;
        // Clamped to 1 so the division below cannot divide by zero when the system tick total did
        // not advance between samples.
        long sysDelta = Math.Max(1, sys2 - sys1);

        var rows = new List<(ProcessInfo info, double cpu)>();
        foreach (var p in second)
        {
            if (string.IsNullOrEmpty(p.CommandLine)) continue; // çekirdek iş parçacıkları
            // A PID that did not exist in the first sample uses its own current ticks as the
            // baseline, so it shows 0% CPU.
            long before = first.TryGetValue(p.Pid, out var f) ? f.CpuTicks : p.CpuTicks;
            // Example: 30 process ticks against a system delta of 240 ticks on 4 processors gives
            // 100 × 30 / 240 × 4 = 50%. A tick count that went down is clamped to 0.
            double cpu = 100.0 * Math.Max(0, p.CpuTicks - before) / sysDelta * Environment.ProcessorCount;
            rows.Add((p, cpu));
        }

        // The sort is by memory, not CPU, and the warning counts every row from before the cut.
        var sorted = rows.OrderByDescending(r => r.info.RssBytes).Take(MaxRows).ToList();
        if (rows.Count > MaxRows)
            warnings.Add(L.T($"{rows.Count} süreçten en çok bellek kullanan {MaxRows} tanesi gösteriliyor."));

        var list = new List<Finding>();
        foreach (var (info, cpu) in sorted)
        {
            bool mine = info.Uid == myUid;
            // A process is protected if it is PID 1, this process, or its Name matches a
            // ProtectedNames entry exactly, with case counting.
            bool protectedProc = info.Pid == myPid || info.Pid == 1
                                 || Array.Exists(ProtectedNames, n => string.Equals(n, info.Name, StringComparison.Ordinal));
            // Only the user's own unprotected processes can be fixed; other unprotected ones need
            // elevation. Protected ones get a null payload, which makes every fix and action
            // refuse them. A CPU share of 50% or more raises severity to Low.
            list.Add(new Finding
            {
                Id = $"pid:{info.Pid}",
                ModuleId = Id,
                Group = protectedProc ? L.T("Masaüstü ve sistem bileşenleri")
                      : mine ? L.T("Uygulamalarım")
                      : L.T("Diğer kullanıcılar ve sistem"),
                Title = info.DisplayName,
                Detail = L.T($"PID {info.Pid} · CPU %{cpu:0.#} · {PathUtil.Ellipsize(info.CommandLine!, 90)}"),
                Path = info.Exe,
                SizeBytes = info.RssBytes,
                Severity = cpu >= 50 ? Severity.Low : Severity.Info,
                CanFix = mine && !protectedProc,
                SelectedByDefault = false, // hiçbir şey önceden seçili gelmesin — Turbo'da seçim bilinçli olmalı
                RequiresElevation = !mine && !protectedProc,
                Payload = protectedProc ? null : new ProcPayload(info.Pid, mine),
            });
        }

        // Sistem bellek/takas özeti + önbellek boşaltma (Linux'un Turbo düğmesi)
        var meminfo = ProcFs.ReadKeyValues("/proc/meminfo");
        // /proc/meminfo gives values in kB, so they are converted to bytes.
        long cached = ProcFs.KbToBytes(meminfo.GetValueOrDefault("Cached"));
        list.Add(new Finding
        {
            Id = "drop-caches",
            ModuleId = Id,
            Group = L.T("Bellek"),
            Title = L.T("Sayfa önbelleğini boşalt (drop_caches)"),
            Detail = L.T($"Şu an {SizeFormatter.Format(cached)} disk önbelleği bellekte. Linux bu belleği gerektiğinde zaten boşaltır; boşaltmak hız kazandırmaz, yalnızca 'boş bellek' sayısını büyütür."),
            SizeBytes = cached,
            SelectedByDefault = false,
            RequiresElevation = true,
            Payload = new DropCachesPayload(),
        });
        // Used swap is SwapTotal minus SwapFree, and the finding is added only when that is
        // positive; it is info only and cannot be fixed.
        long swapUsed = ProcFs.KbToBytes(meminfo.GetValueOrDefault("SwapTotal")) - ProcFs.KbToBytes(meminfo.GetValueOrDefault("SwapFree"));
        if (swapUsed > 0)
        {
            list.Add(new Finding
            {
                Id = "swap",
                ModuleId = Id,
                Group = L.T("Bellek"),
                Title = L.T("Takas alanı kullanımı"),
                Detail = L.T($"{SizeFormatter.Format(swapUsed)} takas alanında. Bellek yetersizse takas normaldir; sürekli yüksekse RAM artırımı düşünün."),
                SizeBytes = swapUsed,
                CanFix = false, // takası kapatmak (swapoff) çökme riski — önerilmez
            });
        }
        return list;
    }

    /// <summary>
    /// Dispatches on the payload set during the scan; anything it does not match ends up in the
    /// default refusal.
    /// </summary>
    protected override async Task<FixOutcome> FixOneAsync(Finding finding, CancellationToken ct)
    {
        switch (finding.Payload)
        {
            // Only matches the user's own processes; a ProcPayload with Mine false falls through
            // to default.
            case ProcPayload { Mine: true } p:
            {
                // Önce yumuşak (SIGTERM), 1,5 sn sonra zorla — tarayıcı gibi düzgün kapanması için süre
                if (!ProcFs.SendSignal(p.Pid, ProcFs.SIGTERM))
                    return new FixOutcome(finding, false, 0, L.T("Sinyal gönderilemedi (süreç bitmiş olabilir)."));
                // If the token is cancelled here, the delay throws, so SIGKILL is never sent.
                await Task.Delay(1500, ct).ConfigureAwait(false);
                // If the process can still be read after the wait, it gets SIGKILL. That signal's
                // result is not checked, and the bytes reported are the RSS recorded at scan time.
                if (ProcFs.ReadProcess(p.Pid) is not null)
                    ProcFs.SendSignal(p.Pid, ProcFs.SIGKILL);
                return new FixOutcome(finding, true, finding.SizeBytes);
            }
            case DropCachesPayload:
            {
                // Cached is read before and after the sysctl, and the freed amount is the drop,
                // clamped so it is never negative.
                long before = ProcFs.KbToBytes(ProcFs.ReadKeyValues("/proc/meminfo").GetValueOrDefault("Cached"));
                // vm.drop_caches=3 asks the kernel to drop the page cache and the dentry and inode
                // caches; it runs through the privileged runner.
                var res = await _s.Privileged.RunAsync("sysctl", ["-w", "vm.drop_caches=3"], ct).ConfigureAwait(false);
                if (!res.Success) return new FixOutcome(finding, false, 0, res.ErrorSummary);
                long after = ProcFs.KbToBytes(ProcFs.ReadKeyValues("/proc/meminfo").GetValueOrDefault("Cached"));
                return new FixOutcome(finding, true, Math.Max(0, before - after));
            }
            default:
                return new FixOutcome(finding, false, 0, L.T("Bu süreç sonlandırılamaz."));
        }
    }

    /// <summary>
    /// Own processes get terminate, kill and reveal; other users' processes get only an elevated
    /// terminate; protected and non-process findings get no actions.
    /// </summary>
    public override IReadOnlyList<FindingAction> GetActions(Finding finding)
    {
        if (finding.Payload is not ProcPayload p) return [];
        return p.Mine
            ? [new("term", L.T("Sonlandır"), true), new("kill", L.T("Zorla sonlandır"), true), new("reveal", L.T("Konumu aç"), false)]
            : [new("term", L.T("Sonlandır"), true, RequiresElevation: true)];
    }

    public override async Task<ActionResult> RunActionAsync(Finding finding, FindingAction action, CancellationToken ct)
    {
        // A null payload marks a protected process, so every action on it is refused.
        if (finding.Payload is not ProcPayload p) return ActionResult.Fail(L.T("Bu süreç korunuyor."));
        switch (action.Id)
        {
            // Reveal does not check Mine and fails when the finding has no Path.
            case "reveal":
                return finding.Path is not null && ShellOpener.RevealInFolder(finding.Path)
                    ? ActionResult.Ok()
                    : ActionResult.Fail(L.T("Açılamadı."));
            // Sends SIGTERM directly and returns at once, without waiting to see whether the
            // process exits.
            case "term" when p.Mine:
                return ProcFs.SendSignal(p.Pid, ProcFs.SIGTERM)
                    ? ActionResult.Ok(L.T($"{finding.Title} sonlandırıldı."), true)
                    : ActionResult.Fail(L.T("Sinyal gönderilemedi."));
            case "kill" when p.Mine:
                return ProcFs.SendSignal(p.Pid, ProcFs.SIGKILL)
                    ? ActionResult.Ok(L.T($"{finding.Title} zorla sonlandırıldı."), true)
                    : ActionResult.Fail(L.T("Sinyal gönderilemedi."));
            // Reached only for other users' processes, so it goes through the privileged runner's
            // kill -TERM; a "kill" action on such a process falls to default.
            case "term":
            {
                // Başkasının süreci — kill (yetki istenecek)
                var res = await _s.Privileged.RunAsync("kill", ["-TERM", p.Pid.ToString()], ct).ConfigureAwait(false);
                return res.Success
                    ? ActionResult.Ok(L.T($"{finding.Title} sonlandırıldı."), true)
                    : ActionResult.Fail(res.ErrorSummary);
            }
            default: return ActionResult.Fail(L.T("Bilinmeyen eylem."));
        }
    }

    private sealed record ProcPayload(int Pid, bool Mine);
    private sealed record DropCachesPayload;
}
