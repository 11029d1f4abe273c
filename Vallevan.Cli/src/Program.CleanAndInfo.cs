/*
 * Implements two command-line handlers. The optimize handler scans the chosen modules, keeps the
 * findings it will apply, prints that plan, and asks for confirmation only in some cases. It then
 * runs the fixes, reports what was freed, and can send desktop notifications. The status handler
 * prints system, disk and maintenance-history details. It ends with a live performance line taken
 * from a second sample, one second after the first.
 */
using Vallevan.Core.Engine;
using Vallevan.Core.Localization;
using Vallevan.Core.Journal;
using Vallevan.Core.Modules;
using Vallevan.Core.Platform;
using Vallevan.Core.Settings;
using Vallevan.Core.Util;

namespace Vallevan.Cli;

internal static partial class Program
{
    private static async Task<int> RunOptimizeAsync(CareEngine engine, List<string> args, CancellationToken ct)
    {
        // Remove both tests for each flag and strips it from args, so only the remaining arguments
        // reach ResolveModules.
        bool apply = args.Remove("--evet");
        bool unprivileged = args.Remove("--yetkisiz");
        bool notify = args.Remove("--bildir");
        bool automatic = args.Remove("--otomatik");

        // With --otomatik, defaultQuick is passed as true to ResolveModules.
        var modules = ResolveModules(engine, args, defaultQuick: automatic);
        if (modules.Count == 0)
        {
            Console.Error.WriteLine(L.T("Temizlenecek modül belirtin: vallevan-cli temizle junk privacy --evet"));
            // Exit code 2 marks a usage error, separate from 1, which means declined or failed.
            return 2;
        }

        // "\r\x1b[K" returns to the start of the line and erases it, so each progress report
        // overwrites one stderr line; messages are cut to 70 characters.
        var progress = new Progress<EngineProgress>(p => Console.Error.Write($"\r\x1b[K{p.ModuleId}: {PathUtil.Ellipsize(p.Progress.Message, 70)}"));
        CareReport report = await engine.ScanAsync(modules, progress, ct, maxParallel: 3);
        // Clears the last progress line before the plan is written to stdout.
        Console.Error.Write("\r\x1b[K");

        var planned = new List<(ICareModule Module, IReadOnlyList<Finding> Findings)>();
        foreach (ScanResult result in report.Results)
        {
            // Findings of zero or negative size are dropped, so modules that would free nothing
            // never reach FixAsync. Only the findings ticked at the start are applied (as the usage
            // says); --yetkisiz leaves out those that need elevation.
            var findings = result.Findings.Where(f => f.SizeBytes > 0 && f.SelectedByDefault && !(unprivileged && f.RequiresElevation)).ToList();
            // A module left with no findings is not added to the plan and prints nothing.
            if (findings.Count == 0)
            {
                continue;
            }

            ICareModule module = engine.FindModule(result.ModuleId);
            planned.Add((module, findings));
            // The module line is marked when at least one kept finding needs elevation.
            string elevation = findings.Any(f => f.RequiresElevation) ? L.T(" (bazıları yetki ister)") : "";
            Console.WriteLine(L.T($"{module.Name}: {findings.Count} bulgu, {SizeFormatter.Format(findings.Sum(f => f.SizeBytes))}{elevation}"));
            foreach (Finding finding in findings)
            {
                Console.WriteLine($"   - {finding.Title} ({SizeFormatter.Format(finding.SizeBytes)})");
            }
        }

        bool hasPlan = planned.Count != 0;
        // With nothing to apply, the command exits 0 without fixing, but --bildir still triggers
        // the startup-entry notice.
        if (!hasPlan)
        {
            Console.WriteLine(L.T("Uygulanacak bir şey yok."));
            if (notify)
            {
                await NotifyNewStartupEntriesAsync(engine.Platform, ct);
            }
            return 0;
        }

        bool lowConfidence = planned.Any(p => p.Findings.Any(f => !f.SafeToAutoApply));
        // The prompt appears only without --evet and only when some finding is not
        // SafeToAutoApply; if every finding is safe, fixes run without asking.
        if (!apply && lowConfidence)
        {
            Console.WriteLine(L.T("Kapatılacak ya da silinecekler:"));
            // Only the first 15 such findings are listed, however many there are.
            foreach (Finding finding in planned.SelectMany(p => p.Findings).Where(f => !f.SafeToAutoApply).Take(15))
            {
                Console.WriteLine($"   ! {finding.Title}");
            }
            if (!Confirm(L.T("Devam edilsin mi? [e/H] ")))
            {
                // Declining returns 1 before any fix runs.
                return 1;
            }
        }

        var fixProgress = new Progress<(string Module, FixProgress Progress)>(p =>
            Console.Error.Write($"\r\x1b[K{p.Module}: {p.Progress.Message} ({p.Progress.Done}/{p.Progress.Total})"));
        IReadOnlyList<FixResult> results = await engine.FixAsync(planned, fixProgress, ct);
        Console.Error.Write("\r\x1b[K");

        var snapshot = engine.LastSnapshot;
        // Matches only a non-null snapshot whose Message is non-empty.
        if (snapshot is { Message.Length: > 0 })
        {
            Console.WriteLine(L.T($"Geri yükleme noktası: {snapshot.Message}"));
        }

        foreach (FixResult result in results)
        {
            Console.WriteLine(L.T($"{result.ModuleId}: {result.Succeeded} başarılı, {result.Failed} başarısız, {SizeFormatter.Format(result.BytesFreed)} kazanıldı"));
            foreach (string error in result.Errors)
            {
                Console.WriteLine($"   ! {error}");
            }
        }
        long totalFreed = results.Sum(r => r.BytesFreed);
        Console.WriteLine(L.T($"Toplam kazanılan: {SizeFormatter.Format(totalFreed)}"));

        // The summary notification needs both --bildir and the NotifyAfterMaintenance setting.
        if (notify && engine.Platform.Services.Settings.Current.NotifyAfterMaintenance)
        {
            int failed = results.Sum(r => r.Failed);
            // When FindModule returns null, the raw module id is used as the fallback name.
            string modulesCleaned = string.Join(", ", results.Select(r => engine.FindModule(r.ModuleId)?.Name ?? r.ModuleId));
            string message = L.T($"{SizeFormatter.Format(totalFreed)} temizlendi ({modulesCleaned})");
            if (failed > 0)
            {
                message += L.T($" · {failed} öğe başarısız");
            }
            await DesktopNotifier.NotifyAsync(L.T("Vallevan bakım tamamlandı"), message, ct);
        }
        // Unlike the summary, the startup-entry notice depends only on --bildir.
        if (notify)
        {
            await NotifyNewStartupEntriesAsync(engine.Platform, ct);
        }

        // The exit code is 1 if any module reported a failed item, even when others freed space.
        return results.Any(r => r.Failed > 0) ? 1 : 0;
    }

    private static async Task<int> RunStatusAsync(IPlatform platform, CareHistoryStore history, CancellationToken ct)
    {
        SystemInfo info = await platform.SystemInfo.GetAsync(ct);
        string admin = info.IsElevated ? L.T(" (yönetici)") : "";
        Console.WriteLine($"Platform     : {platform.Name}");
        Console.WriteLine(L.T($"Sistem       : {info.OsName} ({info.Kernel}, {info.Architecture})"));
        Console.WriteLine(L.T($"Makine       : {info.Hostname} · {info.UserName}{admin}"));
        Console.WriteLine(L.T($"İşlemci      : {info.CpuModel} · {info.CpuCores} çekirdek"));
        Console.WriteLine(L.T($"Bellek       : {SizeFormatter.Format(info.TotalMemoryBytes)}"));
        Console.WriteLine(L.T($"Açık kalma   : {TimeFormatter.Duration(info.Uptime)}"));
        foreach (VolumeInfo volume in info.Volumes)
        {
            // Name and mount point are left-aligned in 14 and 24 columns, and the used size is
            // right-aligned in 9, so the rows line up.
            Console.WriteLine($"Disk         : {volume.Name,-14} {volume.MountPoint,-24} {SizeFormatter.Format(volume.UsedBytes),9} / {SizeFormatter.Format(volume.TotalBytes),-9} ({SizeFormatter.Percent(volume.UsedFraction)}) {volume.FileSystem}");
        }
        // When no fix has been recorded, a fallback text is shown instead of a relative time.
        string last = history.LastFixAt is { } t ? TimeFormatter.Relative(t) : L.T("henüz yok");
        Console.WriteLine(L.T($"Son bakım    : {last} · toplam kazanılan {SizeFormatter.Format(history.TotalFreedBytes)}"));

        PerformanceSample first = await platform.Performance.SampleAsync(ct);
        // The delay honours ct, so a cancellation during the wait ends the command with an
        // exception.
        await Task.Delay(TimeSpan.FromSeconds(1), ct);
        // Only this second sample is printed; the first one fixes a starting point one second
        // earlier.
        PerformanceSample second = await platform.Performance.SampleAsync(ct);
        // Temperature is omitted when the platform reports none.
        string temperature = second.TemperatureC is { } c ? $" · {c:0}°C" : "";
        Console.WriteLine(L.T($"Şu an        : CPU %{second.CpuPercent:0} · bellek {SizeFormatter.Format(second.MemoryUsedBytes)} / {SizeFormatter.Format(second.MemoryTotalBytes)}{temperature}"));
        return 0;
    }
}
