/*
 * Implements two command-line subcommands over a CareEngine. ProgramsAsync exports the
 * installed-program list, printing it or writing it to a file. With an import file it instead
 * plans that list against this machine, asks for confirmation and installs the missing entries.
 * ReportAsync scans the resolved modules, gathers optional system, hardware and trend data, and
 * writes an HTML report. Both overwrite a progress line on stderr and clear it after each stage,
 * so stdout holds only results.
 */
using Vallevan.Core.Engine;
using Vallevan.Core.Hardware;
using Vallevan.Core.Localization;
using Vallevan.Core.Migration;
using Vallevan.Core.Modules;
using Vallevan.Core.Modules.Common;
using Vallevan.Core.Platform;
using Vallevan.Core.Trends;
using Vallevan.Core.Util;

namespace Vallevan.Cli;

internal static partial class Program
{
    private static async Task<int> ProgramsAsync(CareEngine engine, List<string> args, CancellationToken ct)
    {
        ProgramMigrationModule? module = engine.Platform.Modules.OfType<ProgramMigrationModule>().FirstOrDefault();
        if (module == null)
        {
            Console.Error.WriteLine(L.T("Bu platformda program taşıma yok."));
            return 1;
        }

        // Remove both reports whether the flag was present and drops it from args.
        bool yes = args.Remove("--evet");
        string? cikti = TakeOption(args, "--disa-aktar") ?? TakeOption(args, "--dışa-aktar");
        string? giris = TakeOption(args, "--ice-aktar") ?? TakeOption(args, "--içe-aktar");
        // If an export or import flag is still in args after the TakeOption calls, it is treated
        // as given without a path, and the command exits with code 2.
        if (args.Contains("--disa-aktar") || args.Contains("--ice-aktar"))
        {
            Console.Error.WriteLine(L.T("Dosya yolu eksik: vallevan-cli programlar --disa-aktar <dosya> | --ice-aktar <dosya>"));
            return 2;
        }

        // "\r" returns the cursor to the line start and "\x1b[K" erases to the end of the line, so
        // each progress message replaces the previous one in place.
        var progress = new ConsoleProgress<string>(m => Console.Error.Write($"\r\x1b[K{m}…"));
        // Without an import path the command runs in export mode; with neither option it only
        // prints the list.
        if (giris == null)
        {
            ProgramList list = await module.ExportAsync(progress, ct);
            Console.Error.Write("\r\x1b[K");

            if (cikti == null)
            {
                // Entries are grouped by Source, for example three entries from one source give
                // one heading with "(3)" and three indented lines. Version, origin and channel are
                // appended only when non-null.
                foreach (var group in list.Programs.GroupBy(p => p.Source))
                {
                    Console.WriteLine($"{ProgramSources.DisplayName(group.Key)} ({group.Count()}):");
                    foreach (var p in group)
                    {
                        var klasik = p.Classic ? L.T(" · klasik") : "";
                        Console.WriteLine($"   {p.Label}{(p.Version == null ? "" : " " + p.Version)}{(p.Origin == null ? "" : " · " + p.Origin)}{(p.Channel == null ? "" : " · " + p.Channel)}{klasik}");
                    }
                }
                if (list.Manual.Count > 0)
                {
                    Console.WriteLine(L.T($"Elle kurulmalı ({list.Manual.Count}):"));
                    foreach (var m in list.Manual) Console.WriteLine("   " + m.Name);
                }
            }

            // Notes and the summary are printed in both export cases; the full listing is printed
            // only when no output file was requested.
            foreach (string note in list.Notes) Console.WriteLine("! " + note);
            Console.WriteLine(ProgramMigrationModule.Summary(list));
            if (cikti != null)
            {
                await ProgramListFile.WriteAsync(list, Path.GetFullPath(cikti), ct);
                Console.WriteLine(L.T($"Yazıldı: {Path.GetFullPath(cikti)}"));
                Console.WriteLine(ProgramMigrationModule.PrivacyNote);
            }
            return 0;
        }

        // A failed read returns a null List plus an Error, which is printed before exiting with 1.
        var read = ProgramListFile.Read(Path.GetFullPath(giris));
        if (read.List == null)
        {
            Console.Error.WriteLine(read.Error);
            return 1;
        }
        foreach (string warning in read.Warnings) Console.WriteLine("! " + warning);

        var incoming = read.List;
        Console.WriteLine(L.T($"Liste: {incoming.OsName ?? incoming.Os} · {FormatDateTime(incoming.CreatedAt.ToLocalTime())} · {ProgramMigrationModule.Summary(incoming)}"));
        progress.Report(L.T("Bu bilgisayardaki programlar okunuyor"));
        ImportPlan plan = await module.PlanAsync(incoming, ct);
        Console.Error.Write("\r\x1b[K");
        foreach (string note in plan.Notes) Console.WriteLine("! " + note);

        // Items are grouped by Status, and each heading takes its text from the group's first
        // item.
        foreach (var group in plan.Items.GroupBy(i => i.Status))
        {
            Console.WriteLine($"{group.First().StatusText} ({group.Count()}):");
            foreach (var item in group)
                Console.WriteLine($"   {item.Entry.Label} ({item.Entry.Source}){(item.Note == null ? "" : " — " + item.Note)}");
        }
        if (plan.Manual.Count > 0)
        {
            Console.WriteLine(L.T($"Elle kurulmalı ({plan.Manual.Count}):"));
            foreach (var m in plan.Manual) Console.WriteLine("   " + m.Name + (m.Note == null ? "" : " — " + m.Note));
        }

        // Missing is materialised once so the count check, the preview and the install all use the
        // same items.
        var missing = plan.Missing.ToList();
        if (missing.Count == 0)
        {
            Console.WriteLine(L.T("Kurulacak eksik program yok."));
            return 0;
        }

        // Without --evet the user sees up to 20 labels, with a trailing ellipsis when there are
        // more, plus elevation and winget notices. Declining returns 1 before anything is
        // installed.
        if (!yes)
        {
            Console.WriteLine(L.T($"{missing.Count} program kurulacak: {string.Join(", ", missing.Take(20).Select(i => i.Entry.Label))}{(missing.Count > 20 ? "…" : "")}"));
            if (missing.Any(i => module.Migrator.NeedsElevation(i.Entry)))
                Console.WriteLine(L.T("APT ve snap kurulumu yönetici parolası ister."));
            if (missing.Any(i => i.Entry.Source == "winget"))
                Console.WriteLine(L.T("winget, paketlerin lisans sözleşmelerini sizin adınıza kabul eder (--accept-package-agreements)."));
            if (!Confirm(L.T("Kurulsun mu? [e/H] "))) return 1;
        }

        IReadOnlyList<(ImportItem, InstallResult)> results = await module.InstallAsync(missing, engine, new ConsoleProgress<MigrationProgress>(p => Console.Error.Write($"\r\x1b[K[{p.Done}/{p.Total}] {p.Current.Entry.Label}")), ct);
        Console.Error.Write("\r\x1b[K");
        foreach ((var item, InstallResult result) in results)
        {
            var writer = result.Success ? Console.Out : Console.Error;
            writer.WriteLine($"{(result.Success ? "✓" : "✗")} {item.Entry.Label} ({item.Entry.Source}){(result.Success ? "" : ": " + result.Message)}");
        }
        int kuruldu = results.Count(r => r.Item2.Success);
        Console.WriteLine(L.T($"{kuruldu} kuruldu, {results.Count - kuruldu} kurulamadı. Kaldırmak için Program Kaldırıcı'yı kullanın."));
        // The exit code is 0 only when every install succeeded; five results with four successes
        // give 1.
        return kuruldu == results.Count ? 0 : 1;
    }

    private static async Task<int> ReportAsync(List<string> args, CareEngine engine, CancellationToken ct)
    {
        string? cikti = TakeOption(args, "--çıktı") ?? TakeOption(args, "--cikti");
        List<ICareModule> modules = ResolveModules(engine, args, true);
        // An empty module selection exits with code 2 without scanning.
        if (modules.Count == 0) return 2;

        // Each progress line shows the done/total module counts and the module's message shortened
        // to 70 characters.
        CareReport report = await engine.ScanAsync(
            modules,
            new Progress<EngineProgress>(p => Console.Error.Write($"\r\x1b[K[{p.ModulesDone}/{p.ModulesTotal}] {p.ModuleId}: {PathUtil.Ellipsize(p.Progress!.Message, 70)}")),
            ct,
            3);
        Console.Error.Write("\r\x1b[K");

        SystemInfo? info = null;
        // Any failure reading system info is swallowed, and the report is rendered with info left
        // null.
        try
        {
            info = await engine.Platform.SystemInfo.GetAsync(ct);
        }
        catch
        {
        }

        HardwareInventory? hardware = null;
        SystemInfoModule? sysinfo = engine.Platform.Modules.OfType<SystemInfoModule>().FirstOrDefault();
        // The hardware inventory is read directly only when the scan results contain no entry for
        // the system-info module. Cancellation still propagates from this read.
        if (sysinfo != null && report.Results.All(r => r.ModuleId != sysinfo.Id))
        {
            try
            {
                hardware = await sysinfo.ReadAsync(ct);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
            }
        }

        // Trends may be null, which leaves history null and skips trend printing.
        HealthTrends? trends = engine.Platform.Services.Trends;
        TrendHistory? history = trends?.History();
        string html = HtmlReport.Render(report, engine.Platform, info, null, hardware, history);
        if (cikti == null)
            cikti = Path.Combine(engine.Platform.Services.Paths.Home, L.T($"vallevan-raporu-{DateTime.Now:yyyyMMdd-HHmm}.html"));

        await File.WriteAllTextAsync(cikti, html, ct);
        Console.WriteLine(L.T($"Rapor yazıldı: {cikti} ({report.TotalFindings} bulgu, {SizeFormatter.Format(report.TotalBytes)})"));
        PrintHealth(engine.Platform, report.Results);
        // history is non-null only when trends was non-null, which is what the null-forgiving
        // access on trends relies on.
        if (history != null)
            PrintTrends(history, trends!.Today);
        return 0;
    }
}
