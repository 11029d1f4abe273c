/*
 * Provides helpers for the command-line commands: choosing modules from arguments, printing health
 * trends, health score and DNS state, printing driver scan results as text or JSON, and running a
 * program uninstall. The uninstall path goes through a removal session in a fixed order. It
 * resolves the target, prepares and prints a preview, and stops there unless applying. It then
 * checks elevation, creates a restore point, runs the uninstaller, scans leftovers and removes
 * them. Exit codes are 0 for success or dry run, 1 for a failed step, 2 for bad arguments or a
 * non-Windows system, and 3 when administrator rights are needed.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Vallevan;
using Vallevan.Core.Drivers;
using Vallevan.Core.Engine;
using Vallevan.Core.Journal;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Platform;
using Vallevan.Core.Network;
using Vallevan.Core.Trends;
using Vallevan.Core.Util;
using Vallevan.Core.Modules.Common;
using Vallevan.Hosting;
using Vallevan.Windows;
using Vallevan.Linux;
using Vallevan.Windows.Scanning;
using Vallevan.Windows.Removal;
using Vallevan.Windows.Rules;

namespace Vallevan.Cli;

internal static partial class Program
{
    /// <summary>
    /// <c>--tümü</c> tüm modüller; ad verilmezse <paramref name="defaultQuick"/> ile hızlı tarama
    /// listesi. Herhangi bir modül ada göre seçilebilir.
    /// ("tümü"/"tumu" yazılışları, Türkçe karakter sorunu olmasın diye aynen desteklenir.)
    /// </summary>
    private static List<ICareModule> ResolveModules(CareEngine engine, List<string> args, bool defaultQuick)
    {
        // The non-short-circuit | runs both Remove calls, so both spellings are taken out of the
        // caller's list; with || the second call would be skipped once the first matched. Each
        // call removes only the first occurrence.
        bool all = args.Remove("--tümü") | args.Remove("--tumu");
        // Every argument not starting with "--" counts as a module name; other flags are ignored
        // here.
        var names = args.Where(a => !a.StartsWith("--")).ToList();

        // The all flag wins even when names are also given; those names are then ignored.
        if (all)
        {
            return engine.Platform.Modules.ToList();
        }

        if (names.Count == 0)
        {
            // With no names, the caller gets either the quick-care list or an empty list,
            // depending on defaultQuick.
            return defaultQuick
                ? engine.QuickCareModules.ToList()
                : [];
        }

        var modules = new List<ICareModule>();
        // Unknown names are reported on stderr and skipped, so the result can be empty even when
        // names were given. A name repeated in the arguments adds its module twice.
        foreach (var name in names)
        {
            var module = engine.FindModule(name);
            if (module is null)
            {
                Console.Error.WriteLine(L.T($"Modül bulunamadı: {name} (vallevan-cli modüller)"));
            }
            else
            {
                modules.Add(module);
            }
        }

        return modules;
    }

    private static void PrintTrends(TrendHistory history, DateOnly today)
    {
        var lines = TrendReport.Lines(history, today);
        Console.WriteLine();
        // An empty report means no daily samples exist yet, so only an explanatory line is
        // printed.
        if (lines.Count == 0)
        {
            Console.WriteLine(L.T("Sağlık eğilimleri: henüz ölçüm yok (her taramada günde bir örnek kaydedilir)."));
            return;
        }

        Console.WriteLine(L.T("Sağlık eğilimleri (günde bir ölçüm; tahminler güveniyle):"));
        foreach (var line in lines)
        {
            Console.WriteLine("   - " + line.Title + ": " + line.Text);
        }
    }

    /// <summary>Modüllerin bulgularından toplanan sağlık puanı ve ayrıntısı (komutun başlığı).</summary>
    private static void PrintHealth(IPlatform platform, IReadOnlyList<ScanResult> results)
    {
        // Collects protection module ids in a case-insensitive set, so result ids match regardless
        // of casing.
        var protection = platform.Modules.Where(m => m.Category == ModuleCategory.Protection)
            .Select(m => m.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The score is printed only if at least one protection module produced a non-failed
        // result.
        if (!results.Any(r => !r.Failed && protection.Contains(r.ModuleId)))
        {
            return; // Koruma modülü taranmadıysa puan anlamsız.
        }

        // The same timestamp goes to all three scoring calls, so acknowledgement expiry is judged
        // identically for the score, the deductions and the blockers.
        var now = DateTimeOffset.Now;
        var acks = platform.Services.Settings.Current.HealthAcknowledgements;
        int score = HealthScoring.Score(platform.Modules, results, acks, now);
        var deductions = HealthScoring.Deductions(platform.Modules, results, acks, now);
        var blockers = HealthScoring.Blockers(platform.Modules, results, acks, now);

        Console.WriteLine();
        // For example, deductions of 10 and 5 points from modules A and B give " · A −10 · B −5";
        // with no deductions the suffix is empty.
        string detail = deductions.Count > 0
            ? " · " + string.Join(" · ", deductions.Select(d => $"{d.ModuleName} −{d.Points}"))
            : "";
        Console.WriteLine(L.T($"Sağlık puanı: {score}/100{detail}"));
        // Unacknowledged blockers come first, each with how it gets fixed. Acknowledged ones
        // follow, shown with their until text and marked as not counted.
        foreach (var blocker in blockers.Where(b => !b.IsAcknowledged))
        {
            string how = blocker.Kind switch
            {
                HealthFixKind.Automatic => L.T("otomatik düzeltilir"),
                HealthFixKind.NeedsConfirmation => L.T("onayla düzeltilir (kapatma / silme)"),
                _ => L.T($"elle yapılmalı: {blocker.Instructions}"),
            };
            Console.WriteLine($"   - {blocker.Finding.Title} ({blocker.Module.Name}) — {how}");
        }
        foreach (var blocker in blockers.Where(b => b.IsAcknowledged))
        {
            Console.WriteLine(L.T($"   · {blocker.Finding.Title} ({blocker.Module.Name}) — bilerek bırakıldı ({blocker.Acknowledgement!.UntilText}); puana girmez"));
        }
    }

    private static void PrintDnsState(DnsSystemState state)
    {
        // The local-cache suffix is added only when local resolvers were reported.
        string resolvers = state.LocalResolvers.Count > 0
            ? L.T($" (yerel önbellek {string.Join(", ", state.LocalResolvers)} üzerinden)")
            : "";
        Console.WriteLine(L.T($"Şu anki DNS : {state.ServersText}{resolvers}"));
        foreach (var row in state.Connections)
        {
            Console.WriteLine("   " + row.Label + ": " + row.Describe());
        }
    }

    private static async Task<int> UninstallProgramAsync(CareEngine engine, List<string> args, CancellationToken ct)
    {
        // Arguments are parsed before the platform check, so usage errors are reported on every
        // system with exit code 2.
        var (options, error) = RemovalCommandLine.Parse(args);
        if (options is null)
        {
            Console.Error.WriteLine(error);
            return 2;
        }

        if (!OperatingSystem.IsWindows())
        {
            Console.Error.WriteLine(L.T("Bu komut yalnızca Windows'ta çalışır."));
            return 2;
        }

        return await UninstallOnWindowsAsync(engine, options, ct);
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static async Task<int> UninstallOnWindowsAsync(CareEngine engine, RemovalCommandLine.Options options, CancellationToken ct)
    {
        // Uses the uninstall module's display name when it exists, otherwise a localized fallback
        // name.
        string moduleName = engine.FindModule("uninstall")?.Name ?? L.T("Program Kaldırıcı");
        var session = WindowsRemoval.CreateSession(
            engine.Platform.Services,
            engine.Journal,
            moduleName,
            (batch, token) => engine.TakeSnapshotAsync(batch, true, token));

        // A target that cannot be resolved ends the command with exit code 1 before anything is
        // prepared.
        var resolved = await session.ResolveAsync(options.Target, ct);
        if (!resolved.Success)
        {
            Console.Error.WriteLine(resolved.Message);
            return 1;
        }

        var target = resolved.Target!;
        var preview = await session.PrepareAsync(target, ct);
        foreach (string line in RemovalCommandLine.Describe(preview))
        {
            Console.WriteLine(line);
        }

        Console.WriteLine();
        // Without the apply option the command is a dry run: it prints the preview and returns 0
        // with nothing changed.
        if (!options.Apply)
        {
            Console.WriteLine(L.T("Deneme: hiçbir şey değiştirilmedi. Kaldırmak için --evet ekleyin."));
            return 0;
        }

        // Exit code 3 tells the user to rerun from an elevated prompt; nothing has been changed at
        // this point.
        if (preview.Elevation == ElevationDecision.Relaunch)
        {
            Console.Error.WriteLine(L.T("Bu program bilgisayarın tamamına kurulu ya da kalıntıları yönetici izni istiyor: komut satırını yönetici olarak açıp yeniden çalıştırın."));
            return 3;
        }

        var restorePoint = await session.CreateRestorePointAsync(ct);
        // A restore point result is optional; its message is printed only when one comes back.
        if (restorePoint is not null)
        {
            Console.WriteLine(restorePoint.Message);
        }

        // Sessiz kaldırma kurucunun kendi bayraklarıyla yapılır.
        if (options.Quiet && target.Program is not null)
        {
            // In quiet mode the selector's command replaces the preview invocation; if the
            // selector returns null, the prepared invocation is kept.
            preview = preview with
            {
                Invocation = UninstallCommandSelector.Choose(target.Program, FileProbe.Real()) ?? preview.Invocation,
            };
        }

        var progress = new Progress<string>(Console.WriteLine);
        var step = await session.UninstallAsync(preview, progress, ct);
        Console.WriteLine(step.Message);

        // Leftover removal continues only if the uninstaller completed or the program was already
        // absent. Any other status stops with exit code 1 unless forced, and only the uninstall
        // step is recorded.
        bool continues = step.Status is UninstallStatus.Completed or UninstallStatus.AlreadyAbsent;
        if (!continues && !options.Force)
        {
            session.RecordUninstallOnly(target, step);
            Console.Error.WriteLine(L.T("Kaldırıcı tamamlanmadı; kalıntılar silinmedi. Yine de silmek için --zorla ekleyin."));
            return 1;
        }

        // Leftovers are scanned after the uninstaller has run, so the plan lists what actually
        // remains.
        var scanned = await session.ScanAsync(target, ct);
        foreach (string line in RemovalCommandLine.Plan(scanned, L.T("Kalıntılar:")))
        {
            Console.WriteLine(line);
        }

        // Each failed item is written to stderr after the summary, and the exit code is 0 only if
        // the whole cleanup succeeded.
        var cleanup = await session.RemoveAsync(target, step, scanned.Items, progress: null, ct: ct);
        Console.WriteLine();
        Console.WriteLine(RemovalReport.Summary(cleanup));
        foreach (var failure in cleanup.Failed)
        {
            Console.Error.WriteLine($"  ! {failure.Item.Location}: {failure.Error}");
        }

        return cleanup.Success ? 0 : 1;
    }

    /// <summary>
    /// A null text keeps the fallback and succeeds. Otherwise the parsed number must be positive:
    /// "5" gives 5 and true, while "0" gives 0 and false. On a parse failure such as "abc", value
    /// becomes 0, not the fallback, and the method returns false.
    /// </summary>
    private static bool TryPositive(string? text, int fallback, out int value)
    {
        value = fallback;
        if (text is null)
        {
            return true;
        }

        return int.TryParse(text, out value) && value > 0;
    }

    // --- Sürücüler: indirme yok, Windows Update (çift imzalı, katalog SHA-256) ---

    private static void PrintDrivers(ICareModule module, ScanResult r)
    {
        Console.WriteLine(L.T($"== {module.Name} — {r.Findings.Count} bulgu, {TimeFormatter.Duration(r.Duration)}"));
        if (r.Failed)
        {
            Console.WriteLine(L.T($"   HATA: {r.Error}"));
        }

        foreach (string warning in r.Warnings)
        {
            Console.WriteLine("   ! " + warning);
        }

        // The ids of updates chosen by default decide the marks below: "x" for recommended, "+"
        // for other updates, and a blank for findings that are not updates.
        var selected = DriversCommandLine.Select(r.Findings, all: false)
            .Select(finding => finding.Id)
            .ToHashSet(StringComparer.Ordinal);
        foreach (IGrouping<string, Finding> group in r.Findings.GroupBy(f => f.Group))
        {
            Console.WriteLine();
            Console.WriteLine("   " + group.Key);
            foreach (var f in group)
            {
                bool isUpdate = DriversCommandLine.IsUpdate(f);
                string mark = !isUpdate ? " " : selected.Contains(f.Id) ? "x" : "+";
                // Info severity gets no tag; any other severity is shown in brackets.
                string sev = f.Severity == Severity.Info ? "" : $" [{f.Severity}]";
                Console.WriteLine($"     [{mark}] {f.Title}{sev}");
                // Detail is shown for updates, for findings of Medium severity or higher, and for
                // the driver-updates summary finding.
                if (!string.IsNullOrEmpty(f.Detail) && (isUpdate || f.Severity >= Severity.Medium || f.Id == "driver-updates"))
                {
                    Console.WriteLine("         " + f.Detail);
                }
            }
        }

        Console.WriteLine();
        // The hint counts optional updates as the difference between the two selections. For
        // example, 5 updates in total with 2 recommended shows 2 recommended and 3 optional.
        int optionalCount = DriversCommandLine.Select(r.Findings, all: true).Count;
        string hint = optionalCount == 0
            ? L.T("Kurulacak güncelleme yok.")
            : L.T($"[x] önerilen ({selected.Count}): vallevan-cli suruculer --guncelle · [+] isteğe bağlı ({optionalCount - selected.Count}): --guncelle --hepsi");
        Console.WriteLine(hint);
    }

    private static void WriteDriversJson(ScanResult r, IReadOnlyList<object> outcomes)
    {
        // The relaxed encoder keeps non-ASCII text such as Turkish letters readable instead of
        // escaping it. The given outcomes are written as-is under the "fix" key.
        Console.WriteLine(JsonSerializer.Serialize(new
        {
            module = r.ModuleId,
            error = r.Error,
            warnings = r.Warnings,
            findings = r.Findings.Select(f => new
            {
                id = f.Id,
                group = f.Group,
                title = f.Title,
                detail = f.Detail,
                items = f.Items,
                severity = f.Severity.ToString(),
                driverUpdate = DriversCommandLine.IsUpdate(f),
                selectedByDefault = f.SelectedByDefault,
                safeToAutoApply = f.SafeToAutoApply,
                requiresElevation = f.RequiresElevation,
                canFix = f.CanFix,
            }),
            fix = outcomes,
        }, new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
    }
}
