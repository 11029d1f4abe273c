/*
 * Implements three console commands: self-update, the startup-entry watch, and updates for
 * installed programs. Each command removes its own flags from the argument list with List.Remove,
 * prints results to stdout and errors to stderr, and returns a process exit code. In the update
 * commands, 10 means updates exist but were not installed, 1 means failure and 0 means nothing is
 * left to do. The watch and updates commands return 2 for an unsupported platform or bad usage.
 * Progress is redrawn in place on stderr with a carriage return plus the ANSI erase-line sequence,
 * and that line is cleared before results are printed.
 */
using System.Text.Json;
using Vallevan.Core.Engine;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Platform;
using Vallevan.Core.Startup;
using Vallevan.Core.Update;
using Vallevan.Hosting;

namespace Vallevan.Cli;

internal static partial class Program
{
    // ----- self-update -------------------------------------------------------

    /// <summary>
    /// `guncelle [--denetle]`: Vallevan'ın yeni bir sürümü olup olmadığını denetler;
    /// --denetle verilmemişse yeni sürümü kurar. Çıkış kodu: 0 güncel ya da
    /// kuruldu, 1 başarısız, 10 yeni sürüm var ama kurulmadı.
    /// </summary>
    private static async Task<int> RunSelfUpdateAsync(List<string> args, IPlatform platform, CancellationToken ct)
    {
        // List.Remove returns true only if the flag was present, so this both reads the option and
        // strips it from the list.
        var checkOnly = args.Remove("--denetle");
        var updater = UpdateFactory.Create(platform, AppVersion.Of(typeof(Program).Assembly));
        Console.WriteLine(L.T($"Yüklü sürüm : {updater.InstalledVersion} · {updater.Target.Description}"));
        var result = await updater.CheckAsync(ct);
        // A failed check ends the command before any candidate is inspected, and the summary goes
        // to stderr.
        if (result.Status == UpdateCheckStatus.Failed)
        {
            Console.Error.WriteLine(result.Summary);
            return 1;
        }
        var candidate = result.Candidate;
        // With no candidate the installed version is current, so the summary is informational and
        // the exit code is 0.
        if (candidate is null)
        {
            Console.WriteLine(result.Summary);
            return 0;
        }
        var published = candidate.Release.PublishedAt;
        // The date suffix appears only when the release has a publish time, shown in local time;
        // otherwise the version line ends bare.
        var suffix = published is { } value ? $" ({FormatDate(value.ToLocalTime())})" : "";
        Console.WriteLine(L.T($"Yeni sürüm  : {candidate.VersionText}{suffix}"));
        foreach (var line in candidate.ChangelogLines(8))
        {
            Console.WriteLine($"   {line}");
        }
        if (!updater.CanInstall)
        {
            Console.WriteLine(L.T($"Bu kopya kendini güncelleyemiyor ({updater.Target.Reason}). İndirme sayfası: {"https://indir.example/"}"));
            // When the user only asked to check, 10 still reports that an update exists; when
            // installation was requested but this copy cannot install, the command fails with 1.
            return checkOnly ? 10 : 1;
        }
        if (checkOnly)
        {
            Console.WriteLine(L.T("Kurmak için: vallevan-cli guncelle"));
            return 10;
        }
        // The progress callback does nothing, so nothing is drawn while installing.
        var installed = await updater.InstallAsync(candidate, new ConsoleProgress<UpdateProgress>(_ => { }), ct);
        // Erases the current stderr line so that the result message starts on a clean line.
        await Console.Error.WriteAsync("\r\x1b[K");
        if (!installed.Success)
        {
            Console.Error.WriteLine(installed.Message);
            return 1;
        }
        Console.WriteLine(L.T($"{installed.Message} Açık Vallevan pencereleri kapatılıp yeniden açılınca yeni sürüme geçer."));
        return 0;
    }

    // ----- baslangic ---------------------------------------------------------

    /// <summary>
    /// `baslangic [--json]`: oturum açıldığında otomatik başlayan girdileri
    /// denetler ve ilk denetimden beri eklenenleri raporlar. Yalnızca Windows'ta
    /// desteklenir.
    /// </summary>
    private static async Task<int> RunWatchStartupAsync(List<string> args, IPlatform platform, CancellationToken ct)
    {
        var json = args.Remove("--json");
        // The first platform module that offers a startup inventory is used; without one the
        // command exits with 2.
        var inventory = platform.Modules.OfType<IStartupInventory>().FirstOrDefault();
        if (inventory is null)
        {
            Console.Error.WriteLine(L.T("Bu platformda başlangıç girdileri izlenmiyor (yalnızca Windows)."));
            return 2;
        }
        var store = new StartupWatchStore(platform.Services.Paths);
        // Read from the store before the watcher runs, so it reflects whether a baseline existed
        // before this invocation.
        var firstRun = !store.Load().Initialized;
        var result = await new StartupWatcher(inventory, store).CheckAsync(ct);
        if (json)
        {
            var options = new JsonSerializerOptions
            {
                WriteIndented = true,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            };
            Console.WriteLine(JsonSerializer.Serialize(new
            {
                newlyDetected = result.NewlyDetected,
                pending = result.Pending,
                error = result.Error,
            }, options));
            // JSON mode prints the error inside the object instead of on stderr, but still returns
            // 1 when an error is present.
            return result.Error is null ? 0 : 1;
        }
        if (result.Error is not null)
        {
            Console.Error.WriteLine(L.T($"Uyarı: {result.Error}"));
        }
        if (firstRun)
        {
            Console.WriteLine(L.T("İlk denetim: şu anki başlangıç girdileri taban olarak kaydedildi; bundan sonra eklenenler bildirilir."));
        }
        foreach (var item in result.Pending)
        {
            // Pending entries whose Key also appears among the newly detected ones get a "YENİ "
            // prefix; the rest get five spaces, which keeps the columns aligned.
            var marker = result.NewlyDetected.Any(n => n.Key == item.Key) ? L.T("YENİ ") : "     ";
            Console.WriteLine($"{marker}{StartupWatchRules.Describe(item)} · {item.Source} · {item.Command} · {FormatDateTime(item.DetectedAt.ToLocalTime())}");
        }
        // On the first run the baseline message already explains the empty result, so the "no new
        // entries" line is printed only on later runs.
        if (!firstRun && result.Pending.Count == 0)
        {
            Console.WriteLine(L.T("Yeni başlangıç girdisi yok."));
        }
        return result.Error is null ? 0 : 1;
    }

    // ----- program güncellemeleri -----

    private static async Task<int> RunProgramUpdatesAsync(List<string> args, CareEngine engine, CancellationToken ct)
    {
        var allPrograms = args.Remove("--hepsi");
        var assumeYes = args.Remove("--evet");
        // Both flags have already been removed, so any remaining argument is unknown and produces
        // the usage text with exit code 2.
        if (args.Count > 0)
        {
            Console.Error.WriteLine(L.T("Kullanım: vallevan-cli guncellemeler [--hepsi] [--evet]"));
            return 2;
        }
        if (engine.FindModule("updates") is not { } module)
        {
            Console.Error.WriteLine(L.T("Bu platformda yazılım güncelleyici yok."));
            return 1;
        }
        Console.Error.Write(L.T("Güncellemeler denetleniyor…"));
        // Progress messages that count as completion are skipped, so the in-place status line is
        // not overwritten by them.
        var report = await engine.ScanAsync([module], new ConsoleProgress<EngineProgress>(p =>
        {
            if (!IsDoneMessage(p.Progress.Message))
            {
                Console.Error.Write("\r\x1b[K" + p.Progress.Message);
            }
            return;
        }), ct, 3);
        Console.Error.Write("\r\x1b[K");
        // Only one module was scanned, so the first result is the whole scan; a missing result is
        // treated as a failure.
        var scan = report.Results.FirstOrDefault();
        if (scan is null || scan.Failed)
        {
            Console.Error.WriteLine(L.T($"Güncellemeler denetlenemedi: {scan?.Error}"));
            return 1;
        }
        foreach (var warning in scan.Warnings)
        {
            Console.WriteLine($"! {warning}");
        }
        // Only fixable findings count as updates, but the listing below groups and shows every
        // finding.
        var findings = scan.Findings.Where(f => f.CanFix).ToList();
        foreach (var group in scan.Findings.GroupBy(f => f.Group))
        {
            Console.WriteLine();
            Console.WriteLine($"{group.Key} ({group.Count()})");
            foreach (var finding in group)
            {
                // A finding is marked x only when it is fixable and selected by default; findings
                // that cannot be fixed always show an empty box.
                var marker = finding.CanFix ? (finding.SelectedByDefault ? "x" : " ") : " ";
                Console.WriteLine($"   [{marker}] {finding.Title}");
                if (!string.IsNullOrEmpty(finding.Detail))
                {
                    Console.WriteLine($"         {finding.Detail}");
                }
            }
        }
        var defaultSelected = findings.Where(f => f.SelectedByDefault).ToList();
        Console.WriteLine();
        Console.WriteLine(L.T($"{findings.Count} güncelleme · {defaultSelected.Count} tanesi başta işaretli ([x]); işaretsizler sabitlenmiş, atlanmış ya da sürümü bilinmeyenler."));
        if (!allPrograms)
        {
            if (defaultSelected.Count > 0)
            {
                Console.WriteLine(L.T("Hepsini kurmak için: vallevan-cli guncellemeler --hepsi"));
            }
            // Without --hepsi nothing is installed: the command returns 10 if something would be
            // installed and 0 otherwise.
            return defaultSelected.Count > 0 ? 10 : 0;
        }
        if (defaultSelected.Count == 0)
        {
            Console.WriteLine(L.T("Kurulacak güncelleme yok."));
            return 0;
        }
        // Programs not safe to apply automatically are listed and need confirmation unless --evet
        // was given.
        var risky = defaultSelected.Where(f => !f.SafeToAutoApply).ToList();
        if (risky.Count > 0 && !assumeYes)
        {
            Console.WriteLine(L.T("Şu an açık olduğu için güncellenirken kapanabilecek programlar:"));
            foreach (var finding in risky)
            {
                Console.WriteLine($"   ! {finding.Title}");
            }
            if (!Confirm(L.T("Bunlar da güncellensin mi? [e/H] ")))
            {
                // Declining drops only the risky programs; if no safe ones remain, the command
                // ends with 1 without installing anything.
                defaultSelected = defaultSelected.Where(f => f.SafeToAutoApply).ToList();
                if (defaultSelected.Count == 0)
                {
                    return 1;
                }
            }
        }
        var outcomes = await engine.FixAsync([(module, defaultSelected)], new ConsoleProgress<(string, FixProgress)>(p =>
        {
            if (IsDoneMessage(p.Item2.Message))
            {
                return;
            }
            // The counter shows the item in progress, counted from one and capped at the total:
            // Done 2 of 5 shows [3/5], and Done 5 of 5 stays [5/5].
            Console.Error.Write($"\r\x1b[K[{Math.Min(p.Item2.Done + 1, p.Item2.Total)}/{p.Item2.Total}] {p.Item2.Message}");
        }), ct);
        Console.Error.Write("\r\x1b[K");
        var outs = outcomes.SelectMany(r => r.Outcomes).ToList();
        foreach (var outcome in outs)
        {
            // A successful outcome can still carry an Error text, which is appended as a note
            // after the title.
            Console.WriteLine(outcome.Success
                ? $"   ✓ {outcome.Finding.Title}" + (string.IsNullOrEmpty(outcome.Error) ? "" : $" — {outcome.Error}")
                : $"   ✗ {outcome.Finding.Title} — {outcome.Error}");
        }
        var failed = outs.Count(o => !o.Success);
        Console.WriteLine(L.T($"{outs.Count - failed} güncellendi, {failed} güncellenemedi."));
        // Any single failed update makes the whole command exit with 1.
        return failed > 0 ? 1 : 0;
    }
}
