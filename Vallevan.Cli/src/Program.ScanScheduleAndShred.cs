/*
 * Three command handlers turn parsed CLI arguments into engine or platform calls and return a
 * process exit code, where 0 means success. ScanAndPrint resolves modules from the arguments and
 * scans them, showing live progress on stderr. It then either serializes the whole report as JSON
 * or prints a grouped terminal listing. Zamanla maps a Turkish or English verb onto the platform
 * scheduler, installs or removes the task, and then prints the current status. ShredPaths plans
 * the shred and prints the targets and refusals. It only destroys files when the parsed options
 * ask for it, and it records the outcome in the engine's journal as irreversible.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Vallevan.Core.Engine;
using Vallevan.Core.Journal;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Modules.Common;
using Vallevan.Core.Platform;
using Vallevan.Core.Util;
using Vallevan.Hosting;
using Vallevan.Core.Diagnostics;
using Vallevan.Core.Shredding;

namespace Vallevan.Cli;

internal static partial class Program
{
    private static async Task<int> ScanAndPrint(CareEngine engine, List<string> args, CancellationToken ct)
    {
        // List.Remove returns true when the flag was present and also drops it, so ResolveModules
        // never sees "--json".
        var asJson = args.Remove("--json");
        var modules = ResolveModules(engine, args, true);
        // An empty module list ends the command with exit code 2 before any scan starts.
        if (modules.Count == 0) return 2;

        // İlerleme stderr'de tek satırda güncellenir — hangi modül olduğu görünür.
        // JSON çıktısı bozulmasın diye stderr.
        var progress = asJson ? null : new Progress<EngineProgress>(p =>
        {
            // Messages matched by IsDoneMessage are skipped, so the previous progress text stays
            // on the line.
            if (IsDoneMessage(p.Progress.Message)) return;
            // The carriage return and the ESC[K erase-to-end sequence make each update overwrite
            // the same terminal line instead of scrolling.
            Console.Error.Write($"\r\x1B[K[{p.ModulesDone}/{p.ModulesTotal}] {p.ModuleId}: {PathUtil.Ellipsize(p.Progress.Message, 70)}");
        });
        // In JSON mode progress is null, so stderr stays silent and stdout carries only the
        // serialized report.
        var report = await engine.ScanAsync(modules, progress, ct, 3);
        // This clears the last progress line so the listing below starts on an empty line.
        if (!asJson) Console.Error.Write("\r\x1B[K");

        if (asJson)
        {
            // The anonymous projection fixes which fields appear in the JSON. Severity is
            // converted to its name because JsonSerializer writes enums as numbers by default.
            var payload = new
            {
                report.StartedAt,
                DurationSeconds = report.Duration.TotalSeconds,
                Results = report.Results.Select(r => new
                {
                    r.ModuleId,
                    r.Error,
                    r.Warnings,
                    r.TotalBytes,
                    Findings = r.Findings.Select(f => new
                    {
                        f.Group, f.Title, f.Detail, f.Path, f.SizeBytes, f.ItemCount,
                        Severity = f.Severity.ToString(),
                        f.SelectedByDefault, f.RequiresElevation, f.CanFix,
                    }),
                }),
            };
            Console.WriteLine(JsonSerializer.Serialize(payload, new JsonSerializerOptions
            {
                WriteIndented = true,
                // Varsayılan kaçırma Türkçe harfleri \u kod noktalarına çevirirdi.
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            }));
            return 0;
        }

        foreach (var result in report.Results)
        {
            var module = engine.FindModule(result.ModuleId);
            Console.WriteLine();
            Console.WriteLine(L.T($"== {module.Name} ({result.ModuleId}) — {result.Findings.Count} bulgu, {SizeFormatter.Format(result.TotalBytes)}, {TimeFormatter.Duration(result.Duration)}"));
            if (result.Failed) Console.WriteLine(L.T($"   HATA: {result.Error}"));
            foreach (var warning in result.Warnings) Console.WriteLine($"   ! {warning}");

            // Terminalde grup başına en çok 40 bulgu gösterilir, geri kalanı
            // özetlenir (JSON çıktısı hepsini verir).
            const int perGroupLimit = 40;
            foreach (var group in result.Findings.GroupBy(f => f.Group))
            {
                Console.WriteLine($"   {group.Key} ({SizeFormatter.Format(group.Sum(f => f.SizeBytes))})");
                foreach (var finding in group.Take(perGroupLimit))
                {
                    // A finding gets "x" only when it is both fixable and selected by default; an
                    // unfixable finding is always blank, whatever its default selection.
                    var mark = finding.CanFix ? (finding.SelectedByDefault ? "x" : " ") : " ";
                    var severity = finding.Severity == Severity.Info ? "" : $" [{finding.Severity}]";
                    var elevation = finding.RequiresElevation ? L.T(" (yetki)") : "";
                    // The title is padded left-aligned to 48 characters and the size right-aligned
                    // in 10, which keeps the columns lined up.
                    Console.WriteLine($"     [{mark}] {finding.Title,-48} {SizeFormatter.Format(finding.SizeBytes),10}{severity}{elevation}");
                    // Details are shown only for Low severity and above; lower severities would
                    // add noise to the terminal listing.
                    if (!string.IsNullOrEmpty(finding.Detail) && finding.Severity >= Severity.Low)
                        Console.WriteLine($"         {finding.Detail}");
                }
                // For example, a group of 55 findings prints 40 rows and then "… ve 15 bulgu
                // daha". Groups of 40 or fewer print no summary line.
                if (group.Count() > perGroupLimit)
                    Console.WriteLine(L.T($"     … ve {group.Count() - perGroupLimit} bulgu daha"));
            }
        }

        Console.WriteLine();
        Console.WriteLine(L.T($"Toplam: {report.TotalFindings} bulgu · {SizeFormatter.Format(report.TotalBytes)} · başta işaretli {SizeFormatter.Format(report.DefaultSelectedBytes)} · {TimeFormatter.Duration(report.Duration)}"));
        return 0;
    }

    private static async Task<int> Zamanla(IPlatform platform, string verb, CancellationToken ct)
    {
        var scheduler = platform.Scheduler;
        if (!scheduler.IsSupported)
        {
            Console.Error.WriteLine(L.T("Bu platformda zamanlayıcı desteklenmiyor."));
            return 1;
        }

        switch (verb)
        {
            // Status changes nothing; it breaks out so the shared status report below runs.
            case "status" or "durum":
                break;

            // Both the dotted and dotless spellings are accepted so ASCII-only input works.
            case "remove" or "kaldir" or "kaldır":
            {
                var result = await scheduler.RemoveAsync(ct);
                Console.WriteLine(result.Success ? L.T("Otomatik bakım kaldırıldı.") : L.T($"Kaldırılamadı: {result.ErrorSummary}"));
                // A failed removal returns 1 right away, and no status is printed.
                if (!result.Success) return 1;
                break;
            }

            case "daily" or "gunluk" or "günlük" or "weekly" or "haftalik" or "haftalık":
            {
                // Every verb in this case that is not a daily alias selects Weekly.
                var interval = verb is "daily" or "gunluk" or "günlük"
                    ? ScheduleInterval.Daily : ScheduleInterval.Weekly;
                var result = await scheduler.InstallAsync(interval, ct);
                var words = interval == ScheduleInterval.Weekly ? L.T("her hafta") : L.T("her gün");
                Console.WriteLine(result.Success ? L.T($"Otomatik bakım kuruldu ({words}).") : L.T($"Kurulamadı: {result.ErrorSummary}"));
                if (!result.Success) return 1;
                break;
            }

            default:
                Console.Error.WriteLine(L.T("Kullanım: vallevan-cli zamanla [durum|haftalik|gunluk|kaldir]"));
                return 2;
        }

        // Each successful branch reaches this point, so the user sees the scheduler state that
        // results after an install or removal.
        var status = await scheduler.GetStatusAsync(ct);
        // Any interval other than Daily is described as weekly.
        var cadence = status.Interval == ScheduleInterval.Daily ? L.T("her gün") : L.T("her hafta");
        // The property pattern binds NextRun's value only when it is non-null; otherwise the
        // suffix is empty.
        var nextRun = status.NextRun is { } when ? L.T($" · sıradaki {FormatDateTime(when)}") : "";
        Console.WriteLine(status.Installed
            ? L.T($"Kurulu: {cadence}{nextRun} · {status.Detail}")
            : L.T($"Kurulu değil. {status.Detail}"));
        return 0;
    }

    private static async Task<int> ShredPaths(CareEngine engine, List<string> args, CancellationToken ct)
    {
        (ShredText.Options? Options, string? Error) parsed = ShredText.Parse(args);
        // Parse signals failure with null Options, and its Error text goes to stderr with usage
        // exit code 2.
        if (parsed.Options is null)
        {
            Console.Error.WriteLine(parsed.Error);
            return 2;
        }

        // Parçalayıcı modülünün planlayıcısı kullanılır; güvenlik için reddedilen
        // yollar planda ayrıca listelenir.
        var module = engine.FindModule("shredder") as FileShredderModule;
        // The as-cast gives null when no module has the id "shredder" or the module is not a
        // FileShredderModule. Both cases print the Windows-only message.
        if (module is null)
        {
            Console.Error.WriteLine(L.T("Bu komut yalnızca Windows'ta çalışır."));
            return 2;
        }

        // Planning only measures and filters the paths. Paths the planner refuses land in
        // plan.Refused rather than in Targets.
        var plan = module.Shredder.Plan(parsed.Options.Paths);
        foreach (var target in plan.Targets)
        {
            Console.WriteLine(target.IsDirectory
                ? L.T($"  {target.Path} (klasör, {target.Files} dosya, {SizeFormatter.Format(target.Bytes)})")
                : L.T($"  {target.Path} ({SizeFormatter.Format(target.Bytes)})"));
        }
        if (plan.Refused.Count > 0)
        {
            Console.WriteLine(L.T("Güvenlik için dokunulmayanlar:"));
            foreach (var refusal in plan.Refused) Console.WriteLine($"    {refusal.Path} — {refusal.Reason}");
        }

        Console.WriteLine();
        Console.WriteLine(ShredText.HonestNote);
        // An empty plan still prints the note first, then exits with 1.
        if (plan.IsEmpty) { Console.Error.WriteLine(L.T("Parçalanacak bir şey kalmadı.")); return 1; }

        var options = new ShredOptions(parsed.Options.Passes);
        // Without the apply flag this is a dry run: it shows the confirmation text and exits 0
        // with nothing deleted.
        if (!parsed.Options.Apply)
        {
            Console.WriteLine();
            Console.WriteLine(ShredText.Confirmation(plan, options));
            Console.WriteLine(L.T("Deneme: hiçbir şey silinmedi. Parçalamak için --evet ekleyin."));
            return 0;
        }

        // Parçalama geri alınamaz; yine de günlüğe geri alınamaz olarak yazılır.
        var shred = await module.Shredder.ShredAsync(plan, options, null, ct);
        // The journal entry is written even when nothing was shredded; the boolean is then false.
        // The detail lists every planned target path, one per line, not only the paths that
        // succeeded.
        engine.RecordChange(module, ShredText.JournalTitle(shred),
            shred.ShreddedFiles + shred.ShreddedFolders > 0,
            string.Join(Environment.NewLine, plan.Targets.Select(target => target.Path)),
            UndoInfo.NotReversible(ShredText.IrreversibleNote, ShredText.JournalTitle(shred), ChangeKind.Destroyed));

        Console.WriteLine();
        Console.WriteLine(ShredText.Summary(shred));
        // Per-path problems go to stderr while general warnings go to stdout.
        foreach (var problem in shred.Problems)
            Console.Error.WriteLine($"  ! {problem.Path}: {problem.Reason}");
        foreach (var warning in shred.Warnings)
            Console.WriteLine($"  {warning}");
        // Partial failure that ShredAsync reports through Success yields exit code 1, even after
        // some files were destroyed.
        return shred.Success ? 0 : 1;
    }
}
