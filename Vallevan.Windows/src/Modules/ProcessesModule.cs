/*
 * Lists running processes as findings with CPU and memory figures, and adds one extra finding that
 * empties the working set of every process. A scan takes two TotalProcessorTime samples half a
 * second apart and builds a ProcessEntry for each process. It sorts the entries by CPU, then by
 * working set, and appends the working-set finding last. Each entry is carried as its finding's
 * payload, so FixOneAsync, GetActions and RunActionAsync dispatch on the payload type rather than
 * on the finding id. Killing always goes through Kill, which reopens the process by PID and checks
 * its name first, and protected entries are refused on every path.
 */
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Platform;
using Vallevan.Core.Util;
using Vallevan.Windows.Interop;
using Vallevan.Windows.Platform;
using Vallevan.Windows.Rules;
using System.Diagnostics;
using System.Runtime.Versioning;

namespace Vallevan.Windows.Modules;

/// <summary>Bir süreç bulgusunun payload'u: süreç anlık görüntüsü.</summary>
public sealed record ProcessEntry(
    int Pid, string Name, string? Path, long WorkingSetBytes, double CpuPercent, string? WindowTitle, bool Protected);

/// <summary>Çalışma kümelerini boşaltma bulgusunun payload'u (Turbo durumu).</summary>
public sealed record EmptyWorkingSetsPayload;

/// <summary>
/// Süreçler ve Turbo: çalışan süreçler + bellek. Korunan süreçler yalnız görüntülenir, sonlandırılamaz.
/// Çalışma kümelerini boşaltma yan etkilidir (Windows bunu kendisi yapar), o yüzden bilgi notuyla
/// varsayılan dışı verilir.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class ProcessesModule : CareModuleBase
{
    public const string EmptyWorkingSetsId = "empty-working-sets";
    private const string ActionKill = "kill";
    private const string ActionReveal = "reveal";

    public ProcessesModule(PlatformServices services) { }

    public override string Id => "processes";
    public override string Name => L.T("Süreçler ve Turbo");
    public override string Description =>
        L.T("Çalışan süreçleri CPU ve bellek kullanımıyla listeler; seçtiklerinizi sonlandırır.");
    public override ModuleCategory Category => ModuleCategory.Speedup;
    public override bool IncludedInQuickCare => false;   // anlık görüntü; Hızlı Bakım'a girmez

    public override string FixVerb => L.T("Sonlandır");

    protected override async Task<IReadOnlyList<Finding>> ScanCoreAsync(
        IProgress<ScanProgress>? progress, List<string> warnings, CancellationToken ct)
    {
        progress?.Report(new ScanProgress(L.T("Süreçler örnekleniyor"), 0.2));

        // The core count goes to the CPU calculation, and our own PID goes to the protection
        // check.
        var cores = Environment.ProcessorCount;
        var selfPid = Environment.ProcessId;
        // These Process objects belong to this method and are disposed in the finally block,
        // including when the scan is cancelled during the delay.
        var all = Process.GetProcesses();
        var entries = new List<ProcessEntry>(all.Length);

        try
        {
            // CPU: iki örnek arasındaki TotalProcessorTime farkı geçen süreye ve çekirdek sayısına bölünür
            // (bkz. ProcessRules.CpuPercent). Bellek ise o anın görüntüsüdür; canlı değil.
            var cpuBefore = new Dictionary<int, TimeSpan>(all.Length);
            // A process whose time cannot be read gets no first sample, so the later TryGetValue
            // misses and its CPU stays 0.
            foreach (var p in all)
            {
                try { cpuBefore[p.Id] = p.TotalProcessorTime; }
                catch (Exception) { /* erişilemeyen süreç: CPU 0 kalır */ }
            }
            // The real elapsed time is measured rather than assumed to be 500 ms, because the
            // delay can run longer.
            var sw = Stopwatch.StartNew();
            await Task.Delay(500, ct).ConfigureAwait(false);
            var elapsed = sw.Elapsed;

            foreach (var p in all)
            {
                ct.ThrowIfCancellationRequested();
                string name;
                // A process whose name cannot be read, for example one that has already exited, is
                // dropped entirely and produces no finding.
                try { name = p.ProcessName; }
                catch (Exception) { continue; }

                double cpu = 0;
                try
                {
                    // Refresh discards values the Process object has cached, so the readings below
                    // are current rather than from when GetProcesses ran.
                    p.Refresh();
                    if (cpuBefore.TryGetValue(p.Id, out var before))
                        cpu = ProcessRules.CpuPercent(before, p.TotalProcessorTime, elapsed, cores);
                }
                catch (Exception) { /* erişilemeyen süreç: CPU 0 kalır */ }

                long ws = 0;
                try { ws = p.WorkingSet64; } catch (Exception) { }

                string? title = null;
                try { title = p.MainWindowTitle; } catch (Exception) { }
                // Blank titles become null so that ToFinding puts processes with blank titles in
                // the background group, together with processes that have no window.
                if (string.IsNullOrWhiteSpace(title)) title = null;

                // Yol önce Win32 üzerinden; alınamazsa MainModule'den.
                var path = Win32.GetProcessImagePath(p.Id);
                if (path is null)
                {
                    try { path = p.MainModule?.FileName; } catch (Exception) { /* erişilemeyen */ }
                }

                entries.Add(new ProcessEntry(
                    p.Id, name, path, ws, cpu, title, ProcessRules.IsProtected(name, p.Id, selfPid)));
            }
        }
        finally
        {
            foreach (var p in all) p.Dispose();
        }

        // Sorting is by CPU descending, and ties go by working set descending. Two processes at 0%
        // CPU with 200 MB and 50 MB are listed in that order.
        var findings = entries
            .OrderByDescending(e => e.CpuPercent)
            .ThenByDescending(e => e.WorkingSetBytes)
            .Select(ToFinding)
            .ToList();

        // When no memory status is returned, the sentence about used memory is left out of the
        // detail.
        var mem = Win32.GetMemoryStatus();
        // This finding is added after the sort, so it always comes last, after every process
        // finding.
        findings.Add(new Finding
        {
            Id = EmptyWorkingSetsId,
            ModuleId = Id,
            Group = L.T("Bellek"),
            Title = L.T("Çalışma kümelerini boşalt (EmptyWorkingSet)"),
            Detail =
                L.T("Tüm süreçlerin çalışma kümelerini sayfa dosyasına iter. Windows bunu zaten gerektiğinde kendisi yapar; "
                    + "sonuç geçici bir RAM düşüşüdür, hız kazandırmaz — sayfalar geri yüklenirken kısa süreli yavaşlama bile olabilir. "
                    + "Merak edenler için var, gerekli değil.")
                + (mem is { } m ? " " + L.T($"Şu an kullanılan bellek: {SizeFormatter.Format(m.UsedPhysical)} / {SizeFormatter.Format(m.TotalPhysical)}.") : ""),
            Severity = Severity.Info,
            SelectedByDefault = false,
            CanFix = true,
            Payload = new EmptyWorkingSetsPayload(),
        });

        progress?.Report(new ScanProgress(L.T("Bitti"), 1.0));
        return findings;
    }

    private Finding ToFinding(ProcessEntry e)
    {
        // Protection takes precedence over having a window. A protected process with a title still
        // goes into the protected group.
        var group = e.Protected ? L.T("Korunan sistem süreçleri")
            : e.WindowTitle is not null ? L.T("Uygulamalar")
            : L.T("Arka plan süreçleri");
        // The "0.#" format keeps at most one decimal place: 12.34 shows as "12.3" and 5.0 shows as
        // "5".
        var detail = L.T($"PID {e.Pid} · bellek {SizeFormatter.Format(e.WorkingSetBytes)} · CPU %{e.CpuPercent:0.#}");
        if (e.WindowTitle is not null) detail += $" · {e.WindowTitle}";
        if (e.Protected) detail += " · " + L.T("Windows'un çalışması için gerekli; sonlandırılamaz.");

        return new Finding
        {
            Id = $"pid:{e.Pid}",
            ModuleId = Id,
            Group = group,
            Title = e.Name,
            Detail = detail,
            Path = e.Path,
            SizeBytes = e.WorkingSetBytes,
            Severity = Severity.Info,
            SelectedByDefault = false,
            CanFix = !e.Protected,
            Payload = e,
        };
    }

    protected override async Task<FixOutcome> FixOneAsync(Finding finding, CancellationToken ct)
    {
        if (finding.Payload is ProcessEntry e)
        {
            if (e.Protected)
                return new FixOutcome(finding, false, 0, L.T("Korunan sistem süreci; sonlandırılmaz."));
            // Kill runs on the thread pool because WaitForExit can block for up to three seconds.
            // The reported size is the working set from the scan snapshot, not a fresh
            // measurement.
            var (ok, err) = await Task.Run(() => Kill(e), ct).ConfigureAwait(false);
            return new FixOutcome(finding, ok, ok ? e.WorkingSetBytes : 0, ok ? null : err);
        }
        if (finding.Payload is EmptyWorkingSetsPayload)
        {
            // This path always reports success, even when freed is 0.
            var freed = await Task.Run(EmptyAllWorkingSets, ct).ConfigureAwait(false);
            return new FixOutcome(finding, true, freed, null);
        }
        return new FixOutcome(finding, false, 0, L.T("Bu bulgunun verisi tanınmadı."));
    }

    /// <summary>Yarışa dayanıklı sonlandırma: süreç yeniden açılır ve adı doğrulanır — PID başka bir sürece
    /// geçmişse öldürülmez; süreç yok olduysa kapanmış sayılır.</summary>
    private static (bool ok, string? error) Kill(ProcessEntry e)
    {
        Process p;
        // GetProcessById throws ArgumentException when no process has that PID. That case becomes
        // a failure result with the message that the process is already closed.
        try { p = Process.GetProcessById(e.Pid); }
        catch (ArgumentException) { return (false, L.T("Süreç zaten kapanmış.")); }

        using (p)
        {
            try
            {
                // A case-insensitive name check stops a PID that has been reused by another
                // program from being killed.
                if (!string.Equals(p.ProcessName, e.Name, StringComparison.OrdinalIgnoreCase))
                    return (false, L.T("PID başka bir sürece geçmiş; sonlandırılmadı."));
                // Only this process is terminated; its child processes are left running.
                p.Kill(entireProcessTree: false);
                // The wait lasts at most 3000 ms, and its result is not checked. True is returned
                // once Kill itself did not throw.
                p.WaitForExit(3000);
                return (true, null);
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
                or InvalidOperationException or NotSupportedException)
            {
                // Only Win32Exception, InvalidOperationException and NotSupportedException become
                // a failure result; any other exception propagates to the caller.
                return (false, L.T($"Sonlandırılamadı: {ex.Message}"));
            }
        }
    }

    /// <summary>Tüm süreçlerin çalışma kümesini boşalt; toplam WS düşüşü hesaplanır.</summary>
    private static long EmptyAllWorkingSets()
    {
        // Before and after come from two separate process snapshots, so processes that start or
        // grow in between can raise the total. Math.Max clamps that case to 0: 8 GB before and 8.2
        // GB after gives 0.
        var before = TotalWorkingSet();
        var all = Process.GetProcesses();
        try
        {
            foreach (var p in all)
            {
                // A process that cannot be opened or emptied is skipped, and the loop goes on with
                // the rest.
                try { Win32.EmptyWorkingSet(p.Id); }
                catch (Exception) { /* erişilemeyen süreç: atla */ }
            }
        }
        finally
        {
            foreach (var p in all) p.Dispose();
        }
        var after = TotalWorkingSet();
        return Math.Max(0, before - after);
    }

    private static long TotalWorkingSet()
    {
        long total = 0;
        var all = Process.GetProcesses();
        try
        {
            foreach (var p in all)
            {
                // Processes that exit or deny access while being read are simply left out of the
                // sum.
                try { total += p.WorkingSet64; }
                catch (Exception) { /* atla */ }
            }
        }
        finally
        {
            foreach (var p in all) p.Dispose();
        }
        return total;
    }

    public override IReadOnlyList<FindingAction> GetActions(Finding finding)
    {
        // Findings without a ProcessEntry payload, such as the working-set finding, get no
        // per-finding actions.
        if (finding.Payload is not ProcessEntry e) return [];
        var list = new List<FindingAction>();
        if (!e.Protected)
            list.Add(new FindingAction(ActionKill, L.T("Sonlandır"), IsDestructive: true, RequiresElevation: false));
        // Reveal is only offered when a path is known. RunActionAsync relies on this when it uses
        // e.Path with the null-forgiving operator.
        if (!string.IsNullOrEmpty(e.Path))
            list.Add(new FindingAction(ActionReveal, L.T("Konumu aç"), IsDestructive: false, RequiresElevation: false));
        return list;
    }

    public override async Task<ActionResult> RunActionAsync(Finding finding, FindingAction action, CancellationToken ct)
    {
        if (finding.Payload is not ProcessEntry e)
            return ActionResult.Fail(L.T("Bu bulguda böyle bir eylem yok."));
        switch (action.Id)
        {
            case ActionReveal:
                return ShellLauncher.RevealInExplorer(e.Path!);
            // This guarded case must stay before the unguarded kill case, so that protected
            // processes are refused before any kill is attempted.
            case ActionKill when e.Protected:
                return ActionResult.Fail(L.T("Korunan sistem süreci; sonlandırılmaz."));
            case ActionKill:
                var (ok, err) = await Task.Run(() => Kill(e), ct).ConfigureAwait(false);
                return ok
                    ? ActionResult.Ok(L.T($"{e.Name} sonlandırıldı."), true)
                    : ActionResult.Fail(err ?? L.T("Sonlandırılamadı."));
            default:
                return ActionResult.Fail(L.T("Bu modülde böyle bir eylem yok."));
        }
    }
}
