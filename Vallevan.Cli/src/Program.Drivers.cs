/*
 * Implements the command-line drivers command: it scans one module, then reports the findings or
 * installs the selected updates. Arguments are parsed first, and bad input exits with code 2. The
 * "drivers" module is looked up in the engine, then scanned. Without the update option the scan is
 * printed or written as JSON and the method returns. With it, findings are chosen, checked for
 * elevation and confirmation, and applied through FixAsync. The change journal is then read back
 * so that each result can be matched to its change ID.
 */
using Vallevan.Core.Drivers;
using Vallevan.Core.Engine;
using Vallevan.Core.Journal;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Util;

namespace Vallevan.Cli;

internal static partial class Program
{
    /// <summary>
    /// Returns 0 on success, 1 when the module is missing, the scan fails, elevation is absent, the
    /// user declines or any fix fails, and 2 for usage errors.
    /// </summary>
    private static async Task<int> RunDriversAsync(CareEngine engine, List<string> args, ChangeJournal journal, CancellationToken ct)
    {
        (DriversCommandOptions? options, string? error) = DriversCommandLine.Parse(args);
        // A null options value means parsing failed, and error carries the message to show.
        if (options == null)
        {
            Console.Error.WriteLine(error);
            return 2;
        }

        ICareModule? module = engine.FindModule("drivers");
        if (module == null)
        {
            Console.Error.WriteLine(L.T("Bu platformda Sürücüler modülü yok."));
            return 1;
        }

        // JSON tüketicisi ilerleme ANSI'siyle bulaştırılamaz; sessiz ve temiz çalışır.
        IProgress<EngineProgress>? progress = options.Json
            ? null
            : new Progress<EngineProgress>(p => Console.Error.Write($"\r\x1b[K{p.Progress.Message}"));

        // Only this one module is scanned, so the report holds a single result; Single below
        // depends on that.
        CareReport diagnosis = await engine.ScanAsync([module], progress, ct);
        if (!options.Json)
        {
            // The ANSI sequence "\r\x1b[K" moves to the line start and clears it, which erases the
            // last progress message before normal output.
            Console.Error.Write("\r\x1b[K");
        }

        ScanResult result = diagnosis.Results.Single();

        // Diğer modüllerle aynı örüntü: önce kurulacakları seç, sonra soru sor.
        IReadOnlyList<Finding> selected = options.Update
            ? DriversCommandLine.Select(result.Findings, options.All)
            : [];

        // The scan-only path has its exit code decided by ScanExitCode, and the null passed to the
        // JSON writer marks that no update was attempted.
        if (!options.Update)
        {
            if (options.Json)
            {
                WriteDriversJson(result, null);
            }
            else
            {
                PrintDrivers(module, result);
            }

            return DriversCommandLine.ScanExitCode(result);
        }

        // A failed scan has no reliable findings to install, so the update stops here.
        if (result.Failed)
        {
            Console.Error.WriteLine(L.T($"Tarama başarısız: {result.Error}"));
            return 1;
        }

        if (selected.Count == 0)
        {
            // A second selection with all set to true counts what the all option would add. For
            // example, with two optional findings and no recommended ones, selected is empty but
            // optional is 2.
            int optional = DriversCommandLine.Select(result.Findings, all: true).Count;
            if (options.Json)
            {
                // An empty list, unlike the null in scan mode, tells JSON consumers that an update
                // ran and had nothing to install.
                WriteDriversJson(result, Array.Empty<object>());
            }
            else
            {
                Console.WriteLine(
                    optional > 0
                        ? L.T($"Önerilen güncelleme yok; {optional} isteğe bağlı güncelleme var (kurmak için --hepsi).")
                        : L.T("Kurulacak güncelleme yok."));
            }

            return 0;
        }

        // Windows Update'in aksine Vallevan'ın kendi yönetici muhafızı var. macOS/Linux'ta
        // bu bayrak o derinlikte hiç sorgulanmadığından kapıyı da orada geçmek gerekmiyor.
        if (OperatingSystem.IsWindows() &&
            selected.Any(f => f.RequiresElevation) &&
            !engine.Platform.Services.Privileged.IsAlreadyElevated)
        {
            Console.Error.WriteLine(L.T("Sürücü ve bileşen kurmak için komut istemini yönetici olarak açın (vallevan-cli bu işlemde UAC penceresi açmaz)."));
            return 1;
        }

        // İmzasız sürücünün yayıncısı gösterilmez; bunu otomatik kurmak kullanıcıya
        // hangi yazılımı kurduğunu bile söylemeden olurdu.
        List<Finding> unsigned = selected.Where(f => !f.SafeToAutoApply).ToList();
        // JSON mode cannot prompt, so it requires the yes option and otherwise exits with the
        // usage code 2.
        if (unsigned.Count > 0 && !options.Yes)
        {
            if (options.Json)
            {
                Console.Error.WriteLine(L.T("Onay gerektiren güncellemeler var; --json ile soru sorulamaz, --evet ekleyin."));
                return 2;
            }

            Console.WriteLine(L.T("Sormadan kurulmayanlar (nedeni satırda):"));
            // At most 15 titles are listed, to keep the prompt short.
            foreach (Finding f in unsigned.Take(15))
            {
                Console.WriteLine($"   ! {f.Title}");
            }

            if (!Confirm(L.T("Devam edilsin mi? [e/H] ")))
            {
                return 1;
            }
        }

        if (!options.Json)
        {
            Console.WriteLine(L.T($"{selected.Count} güncelleme kurulacak:"));
            foreach (Finding f in selected)
            {
                Console.WriteLine($"   - {f.Title}");
            }
        }

        // This timestamp is taken before FixAsync so that the journal filter below keeps only
        // entries written during this run.
        var started = DateTimeOffset.UtcNow;
        IProgress<(string ModuleId, FixProgress Progress)>? fixProgress = options.Json
            ? null
            : new Progress<(string ModuleId, FixProgress Progress)>(p =>
                Console.Error.Write($"\r\x1b[K{PathUtil.Ellipsize(p.Progress.Message, 70)} ({Math.Min(p.Progress.Done + 1, p.Progress.Total)}/{p.Progress.Total})"));

        // Geri alma listesine gerçekten ne girdiğini buradaki kayıttan anlıyoruz.
        IReadOnlyList<FixResult> results = await engine.FixAsync(
            [(module, selected)], fixProgress, ct);
        if (!options.Json)
        {
            Console.Error.Write("\r\x1b[K");
        }

        // If no result came back, an empty result is used, so the loops below print nothing and
        // report zero failures.
        FixResult outcome = results.SingleOrDefault() ?? FixResult.Empty(module.Id);
        var entries = journal
            .ReadAll()
            .Where(e => e.ModuleId == module.Id && e.At >= started)
            .ToList();

        if (options.Json)
        {
            WriteDriversJson(result, outcome.Outcomes.Select(o =>
            {
                // LastOrDefault picks the newest journal entry for the finding, in case the run
                // wrote more than one.
                JournalEntry? entry = entries.LastOrDefault(e => e.FindingId == o.Finding.Id);
                return new
                {
                    id = o.Finding.Id,
                    title = o.Finding.Title,
                    ok = o.Success,
                    error = o.Error,
                    changeId = entry?.Id,
                    reversible = o.Success && entry?.Reversible == true,
                };
            }).ToList<object>());
            return outcome.Failed > 0 ? 1 : 0;
        }

        // The pattern matches only a non-null snapshot whose message is non-empty.
        if (engine.LastSnapshot is { Message.Length: > 0 } snapshot)
        {
            Console.WriteLine(L.T($"Geri yükleme noktası: {snapshot.Message}"));
        }

        foreach (FixOutcome o in outcome.Outcomes)
        {
            JournalEntry? entry = entries.LastOrDefault(e => e.FindingId == o.Finding.Id);
            if (o.Success)
            {
                // Geri almak istedikleri değişikliğin kimliğini aynı çıktıdan alsınlar.
                Console.WriteLine($"   + {entry?.Title ?? o.Finding.Title}");
                // A change that cannot be reversed gets no undo hint.
                if (entry != null && entry.Reversible)
                {
                    Console.WriteLine($"     {L.T($"Geri almak için: vallevan-cli degisiklikler --geri-al {entry.Id}")}");
                }
            }
            else
            {
                Console.WriteLine($"   ! {o.Finding.Title}: {o.Error}");
            }
        }

        Console.WriteLine(L.T($"{outcome.Succeeded} başarılı, {outcome.Failed} başarısız."));
        // The restart notice depends on a successful entry's title containing the localized marker
        // text, compared ordinally.
        if (entries.Any(e => e.Success && e.Title.Contains(L.T("yeniden başlatma gerekiyor"), StringComparison.Ordinal)))
        {
            Console.WriteLine(L.T("Bazı sürücülerin tamamlanması için bilgisayarı yeniden başlatın."));
        }

        return outcome.Failed > 0 ? 1 : 0;
    }
}
