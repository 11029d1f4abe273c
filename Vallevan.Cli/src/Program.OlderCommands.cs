/*
 * Implements the scan, schedule, update, DNS, programs, change-journal, password, software-update
 * and driver subcommands over CareEngine and the platform services. Each command receives the
 * remaining argument list and consumes the flags it knows with List.Remove, so what is left can be
 * read as positional values. Each returns a process exit code: 0 for success, 1 for a failed
 * operation, and 2 for bad input where the command checks it. The DNS and driver paths take a
 * restore snapshot before changing anything and record their outcomes in the change journal, so
 * the change history and undo can see them.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Vallevan;
using Vallevan.Core.Catalog;
using Vallevan.Core.Drivers;
using Vallevan.Core.Engine;
using Vallevan.Core.Journal;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Platform;
using Vallevan.Core.Safety;
using Vallevan.Core.Network;
using Vallevan.Windows.Impact;
using Vallevan.Linux.Impact;
using Vallevan.Core.Trends;
using Vallevan.Core.Util;
using Vallevan.Core.Modules.Cleanup;
using Vallevan.Core.Modules.Common;
using Vallevan.Core.Modules.Common.Suggestions;
using Vallevan.Core.Modules.Protection;
using Vallevan.Core.Modules.Repair;
using Vallevan.Core.Modules.Storage;
using Vallevan.Hosting;
using Vallevan.Windows;
using Vallevan.Windows.Osk;
using Vallevan.Linux;
using Vallevan.Windows.Scanning;
using Vallevan.Windows.Cleanup;
using Vallevan.Windows.Drivers;
using Vallevan.Windows.Removal;
using Vallevan.Windows.Rules;
using Vallevan.Linux.Modules.Cleanup;
using Vallevan.Linux.Repairs;

namespace Vallevan.Cli;

internal static partial class Program
{
    /// <summary>
    /// With --değişenler it hands off to the change journal; otherwise it runs one scan and report,
    /// or with --sürekli it repeats watching rounds until the token is cancelled.
    /// </summary>
    private static async Task<int> ScanAsync(CareEngine engine, List<string> args, CancellationToken ct)
    {
        // Each flag is accepted in both its Turkish-letter and ASCII spelling.
        if (args.Remove("--değişenler") || args.Remove("--degisenler"))
        {
            // The first non-flag argument is forwarded as a batch id, because ChangesAsync treats
            // args[0] as the id of the batch to detail.
            var batch = args.FirstOrDefault(a => !a.StartsWith("--"));
            return await ChangesAsync(engine, batch is null ? [] : [batch], ct);
        }

        // Removing flags here keeps them out of args before ResolveModules reads the module names
        // from it.
        bool json = args.Remove("--json");
        bool continuous = args.Remove("--sürekli") || args.Remove("--surekli");
        var selected = ResolveModules(engine, args, defaultQuick: true);

        // A local function, so one-shot and continuous mode print the same health and trend output
        // after every scan.
        IReadOnlyList<ScanResult> Scan()
        {
            var results = engine.Scan(selected, new Progress<string>(Console.WriteLine));
            PrintHealth(engine.Platform, results);
            PrintTrends(engine.Platform.Services.Trends, engine.Clock.Today);
            return results;
        }

        if (!continuous)
        {
            var results = Scan();
            // Tarama yalnızca ölçer; değişiklik üret, onay istemleri CLI'dadır.
            var plans = engine.BuildPlans(results, mode: null);
            PrintReport(results, plans);
            // Exits 1 when any module's scan reports failure, even though the report is still
            // printed.
            return results.Any(r => r.Failed) ? 1 : 0;
        }

        // Sürekli tarama: önceki bulgu sonucundan ilgili modülü yeniden tara;
        // yardım olan bulguları listele (tarama salt okunurdur).
        while (!ct.IsCancellationRequested)
        {
            // WatchAsync receives Scan as a delegate so every rescan prints as in one-shot mode;
            // the outer loop starts a new round until cancellation.
            int exit = await engine.Platform.Modules.OfType<IScanHelpModule>().WatchAsync(
                Scan,
                new Progress<string>(Console.WriteLine),
                ct);
            // Drains keys pressed during the round, and intercept keeps them from being echoed
            // before the next round starts.
            while (Console.KeyAvailable)
            {
                Console.ReadKey(intercept: true);
            }
        }

        // Reached only once the token is cancelled.
        return 0;
    }

    /// <summary>
    /// zamanlamalar lists tasks and zamanlama registers the default plan; every other verb falls to
    /// the removal branch.
    /// </summary>
    private static async Task<int> ScheduleAsync(IPlatform platform, string verb, CancellationToken ct)
    {
        var scheduler = platform.Services.Scheduler;
        switch (verb)
        {
            case "zamanlamalar":
                // Only tasks whose names start with the app prefix are listed, compared without
                // regard to case.
                var tasks = scheduler.List().Where(t => t.Name.StartsWith(ScheduleInstaller.DefaultTaskPrefix, StringComparison.OrdinalIgnoreCase)).ToList();
                if (tasks.Count == 0)
                {
                    Console.WriteLine(L.T("Kayıtlı zamanlama yok."));
                }
                else
                {
                    Console.WriteLine(L.T("Kayıtlı zamanlamalar:"));
                    foreach (var task in tasks)
                    {
                        // A task with no next run shows "yok".
                        string next = task.NextRun is { } n ? n.LocalDateTime.ToString("yyyy-MM-dd HH:mm") : L.T("yok");
                        Console.WriteLine($"   {task.Name}  —  sonraki: {next}  —  son: {task.LastResult}");
                    }
                    Console.WriteLine(L.T("vallevan-cli zamanlama kaldır --ad {ad} ile silinebilir."));
                }
                return 0;

            // The new ScheduleRequest yields the defaults noted below, and the plan is built for
            // the running executable path.
            case "zamanlama":
                // Varsayılanlar: hızlı tarama, yarın 11:00, [x]'li (otomatik yapılabilir) temizlik.
                var plan = ScheduleInstaller.ResolvePlan(
                    platform.Paths.AppDirectory,
                    Environment.ProcessPath,
                    new ScheduleRequest());
                var registration = scheduler.Register(plan, ct);
                if (registration.Success)
                {
                    Console.WriteLine(registration.Message);
                    // Shows the exact arguments the scheduled runner will be started with.
                    Console.WriteLine($"   {string.Join(' ', plan.RunnerArguments)}");
                    return 0;
                }

                Console.Error.WriteLine(registration.Message);
                return 1;

            default: // kaldır
                // Only zamanlamayi-kaldir removes every owned task; any other verb reaching here
                // removes just the default task.
                bool kaldir = verb == "zamanlamayi-kaldir";

                // Needs a prefix match plus a boundary: with prefix P, the names "P" and "P
                // weekly" match, but "Pextra" does not.
                static bool OwnsTask(string name)
                {
                    const string prefix = ScheduleInstaller.DefaultTaskPrefix;
                    return name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                        && (name.Length == prefix.Length || name[prefix.Length] == ' ');
                }

                // The single-task path lists the default task only when it is registered, so an
                // empty list gives the 'no schedule' message on both paths.
                var tasksToRemove = kaldir
                    ? scheduler.List().Where(t => OwnsTask(t.Name)).ToList()
                    : scheduler.Get(ScheduleInstaller.DefaultTaskName) is { } defaultTask
                        ? new List<TaskStatus> { defaultTask } : new List<TaskStatus>();
                if (tasksToRemove.Count == 0)
                {
                    Console.WriteLine(kaldir ? L.T("Kaldırılacak zamanlama yok.") : L.T("Bu bilgisayarda zamanlama kayıtlı değil."));
                    return 0;
                }

                foreach (var task in tasksToRemove)
                {
                    // Each removal's message is printed, and the command returns 0 whatever the
                    // individual results were.
                    Console.WriteLine(scheduler.Remove(task.Name).Message);
                }

                return 0;
        }
    }

    /// <summary>
    /// --denetle implies --uygula; --kapat or --ac only toggle the automatic check and return
    /// before any release lookup.
    /// </summary>
    private static async Task<int> UpdateAsync(IPlatform platform, List<string> args, CancellationToken ct)
    {
        bool check = args.Remove("--denetle");
        bool apply = args.Remove("--uygula") || check; // denetleme güncellemeyi de indirip kurar
        // --kapat is tested first, so when both flags are given it decides the outcome and --ac is
        // left in args.
        string? auto = args.Remove("--kapat") ? "kapat" : args.Remove("--ac") ? "ac" : null;

        var updater = platform.Services.Updater;
        if (auto is not null)
        {
            var adjust = updater.AdjustSchedule(auto == "ac");
            Console.WriteLine(adjust.Message);
            // Only a Failed adjustment gives exit 1; every other status counts as success.
            return adjust.Status == AdjustmentStatus.Failed ? 1 : 0;
        }

        Console.WriteLine($"vallevan-cli {updater.CurrentVersion}");
        Console.WriteLine(updater.IsAutomaticCheckScheduled()
            ? L.T("Otomatik denetleme: açık (her gün öğle, Yazılım Güncellemeci modülü ile = en iyi uygulama).")
            : L.T("Otomatik denetleme: kapalı — vallevan-cli güncelle --ac"));

        var release = await updater.FindReleaseAsync(ct);
        // A null release means the lookup itself failed, which is distinct from "no newer
        // version".
        if (release is null)
        {
            Console.Error.WriteLine(L.T("Güncelleme denetlenemedi: internet bağlantısı yok ya da GitHub'a erişilemiyor."));
            return 1;
        }

        if (!release.IsNewer)
        {
            Console.WriteLine($"✓ En son sürüm: {updater.CurrentVersion}");
            return 0;
        }

        var patch = await updater.InspectReleaseAsync(release, ct);
        Console.WriteLine(patch.Message);
        // Stops after printing the inspection message unless a new version is available and
        // applying was requested.
        if (patch.Status != PatchStatus.NewVersionAvailable || !apply)
        {
            return 0;
        }

        // Each report rewrites the same console line with a carriage return, and the trailing
        // spaces blank any leftover characters from a longer earlier text.
        var progress = new Progress<double>(p => Console.Write($"\r{UpdateInstaller.Describe(p)}        "));
        var download = await updater.DownloadUpdateAsync(release, progress, ct);
        // Ends the progress line so later messages start on a fresh one.
        Console.WriteLine();
        // A cancelled download counts as a normal exit 0.
        if (download.Status == InstallStatus.Cancelled)
        {
            return 0;
        }

        if (download.Status != InstallStatus.ReadyToInstall)
        {
            Console.Error.WriteLine(download.Message);
            return 1;
        }

        // The null-forgiving operator is used only after the status has been checked as
        // ReadyToInstall.
        var install = await platform.Services.PrivilegedActions.InstallUpdateAsync(download.InstallerPath!, ct);
        Console.WriteLine(install.Message);
        // Both ReadyToInstall and Cancelled from the installer give exit 0.
        return install.Status is InstallStatus.ReadyToInstall or InstallStatus.Cancelled ? 0 : 1;
    }

    /// <summary>Yapılandırılmış DNS ile izlenen alan adlarını çözüp gecikmeleri ölçer (salt okunur).</summary>
    private static async Task<int> DnsTestAsync(CareEngine engine, List<string> args, CancellationToken ct)
    {
        // Looks up the module by the id "dns"; a missing module, or one of another type, gives
        // exit 1.
        var dns = engine.FindModule("dns") as DnsModule;
        if (dns is null)
        {
            Console.Error.WriteLine(L.T("DNS modülü bulunamadı."));
            return 1;
        }

        await dns.ScanAsync(new Progress<string>(Console.WriteLine), ct);
        // When no state is available, only the scan's progress lines appear and the exit code is
        // still 0.
        var state = dns.LastState;
        if (state is not null)
        {
            Console.WriteLine();
            PrintDnsState(state);
        }

        return 0;
    }

    /// <summary>İstenen resolver'ları göndererek karşılaştırır; çift onayla uygular, geri alır.</summary>
    private static async Task<int> DnsChangeAsync(CareEngine engine, DnsModule dns, string use, bool automatic, bool undo, bool yes, CancellationToken ct)
    {
        // A fresh scan makes the state reflect the current servers and the recorded original
        // servers before anything is compared.
        await dns.ScanAsync(new Progress<string>(Console.WriteLine), ct);
        var state = dns.LastState;
        if (state is null)
        {
            Console.Error.WriteLine(L.T("DNS durumu okunamadı."));
            return 1;
        }

        IReadOnlyList<IpAddressInput> target;
        if (undo)
        {
            // Undo targets the recorded original servers; an empty list means the network provider
            // supplies DNS automatically.
            target = state.OriginalServers;
            Console.WriteLine(target.Count > 0
                ? L.T("Alınacaklar:")
                : L.T("Atanmış DNS yok; ağ sağlayıcısı otomatik verecek."));
        }
        else
        {
            // warp and google expand to two preset addresses each; any other value is passed on as
            // a single resolver address.
            var candidates = use switch
            {
                "warp" => new[] { "1.1.1.1", "1.0.0.1" },
                "google" => ["8.8.8.8", "8.8.4.4"],
                _ => new[] { use },
            };

            // Compares the candidates, and the resulting candidate list becomes the target to
            // apply.
            var result = await dns.EvaluateAsync(candidates, new Progress<string>(Console.WriteLine), ct);
            Console.WriteLine(L.T($"{result.ResolverLabel} önerilecekler:"));
            target = result.Candidate;
        }

        // The yes flag without automatic is refused with exit 1, so skipping the prompt needs both
        // flags.
        if (yes && !automatic)
        {
            Console.Error.WriteLine(L.T("Gerçekten uygulamak için --uygula da ekleyin (biri tek başına ne denetler ne uygular)."));
            return 1;
        }

        // The yes flag skips the interactive choice; otherwise the user's pick decides.
        bool proceed = yes || Prompt.Choose(
                L.T("Uygulansın mı?"),
                [(L.T("Evet, uygula"), true), (L.T("Hayır, vazgeç"), false)]);
        if (!proceed)
        {
            Console.WriteLine(L.T("Vazgeçildi."));
            return 0;
        }

        // The lock is held until the method returns through await using; when it is busy, another
        // change owns the network settings and nothing is touched.
        await using var netLock = await engine.AcquireDependencyLockAsync(ct);
        if (netLock.IsBusy)
        {
            Console.Error.WriteLine(L.T("Ağ ayarı şu anda uygulanamıyor: başka bir şey zaten değiştiriyor."));
            return 1;
        }

        // The snapshot result is added to SafetyResults whatever its outcome, and no change is
        // made before it.
        var restorePoint = await engine.TakeSnapshotAsync($"Ağ ayarı öncesi - {dns.Name}", withHardware: false, ct: ct);
        Console.WriteLine(restorePoint.Message);
        engine.Journal.SafetyResults.Add(restorePoint);

        // The undo branch clears the setting through ClearAsync and returns, so ApplyAsync below
        // runs only for a new resolver choice.
        if (undo)
        {
            var restored = await dns.ClearAsync(new Progress<string>(Console.WriteLine), ct);
            Console.WriteLine(restored.Message);
            engine.Journal.SafetyResults.Add(restored);
            // Automatic runs record only safety results; a ChangeRecord is added only for
            // user-driven changes.
            if (!automatic)
            {
                engine.Journal.Changes.Add(new ChangeRecord
                {
                    Kind = LedgerEntryKind.NetworkSetting,
                    Description = $"{dns.Name}: seçilen ağın DNS ayarı geri alındı",
                    OriginalValue = state.ServersText,
                    ResultValue = restored.ApplySucceeded ? L.T("Otomatik (sağlayıcı)") : restored.Message,
                });
            }

            // Fails when verification failed or when the change itself did not apply.
            return restored.Verification == SafetyVerification.Failed || !restored.ApplySucceeded ? 1 : 0;
        }

        var applied = await dns.ApplyAsync(target, new Progress<string>(Console.WriteLine), ct);
        Console.WriteLine(applied.Message);
        engine.Journal.SafetyResults.Add(applied);
        if (!automatic)
        {
            engine.Journal.Changes.Add(new ChangeRecord
            {
                Kind = LedgerEntryKind.NetworkSetting,
                Description = $"{dns.Name}: seçilen ağın DNS ayarı güncellendi",
                OriginalValue = state.ServersText,
                ResultValue = applied.ApplySucceeded ? applied.AppliedText : applied.Message,
            });
        }
        // Same success rule as the undo branch.
        return applied.Verification == SafetyVerification.Failed || !applied.ApplySucceeded ? 1 : 0;
    }

    /// <summary>Sağlayıcı veritabanıyla etki haritasını üretir; isteğe bağlı CSV/JSON yazar.</summary>
    private static async Task<int> ProgramsAsync(CareEngine engine, List<string> args, CancellationToken ct)
    {
        bool json = args.Remove("--json");
        // --csv takes the first non-flag argument as the output path; with no path, exportPath
        // stays null and the normal listing runs.
        string? exportPath = args.Remove("--csv")
            ? args.FirstOrDefault(value => !value.StartsWith("--"))
            : null;

        // The installed programs are joined as tab-separated name and publisher lines, one per
        // program, and MaybeRefreshAsync uses them when deciding on a database refresh.
        string installedNow = string.Join(Environment.NewLine,
            engine.Platform.Services.Scanner.GetInstalledProgramsWithDisk()
                .Select(program => $"{program.Name}\t{program.Publisher ?? ""}"));
        await engine.Platform.Services.AppDatabaseRefresher.MaybeRefreshAsync(
            installedNow,
            new Progress<string>(Console.WriteLine),
            ct);

        // The banner is empty without update info; the known-program count appears only when it is
        // positive.
        string banner = engine.FootprintUpdate is null
            ? ""
            : L.T("Veritabanı güncel: ") + engine.FootprintUpdate.Version
                + (engine.FootprintUpdate.DbCount > 0 ? L.T($" · {engine.FootprintUpdate.DbCount} program tanıyor") : "")
                + " · " + TimeFormatter.RelativeAgo(engine.FootprintUpdate.UpdatedAt, L.T("tarih bilinmiyor"));

        AppFootprintMap map;
        ProgramFootprint[] filtered;
        if (exportPath is not null)
        {
            map = engine.BuildFootprintMap();
            filtered = map.Footprints;
            // Creates the target folder first; GetDirectoryName returns null for a root path, in
            // which case "." is used.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(exportPath)) ?? ".");
            await File.WriteAllTextAsync(
                exportPath,
                await FootprintExporter.ToCsvAsync(filtered, engine.Journal.Snapshots, ct),
                ct);
            Console.WriteLine(L.T($"Kaydedildi: {exportPath}"));
            // A CSV export ends the command without printing the listing or the banner.
            return 0;
        }

        map = engine.BuildFootprintMap();
        filtered = map.Footprints;

        // JSON goes to stdout with no banner, so the output stays parseable.
        if (json)
        {
            Console.WriteLine(await FootprintExporter.ToJsonAsync(filtered, engine.Journal.Snapshots, ct));
            return 0;
        }

        if (banner.Length > 0)
        {
            Console.WriteLine(banner);
        }

        if (filtered.Length == 0)
        {
            Console.WriteLine(L.T("Kayıtlı program yok."));
        }
        else
        {
            // Native apps are gathered under one shared heading; every other program is grouped by
            // its own Group.
            foreach (var group in filtered.GroupBy(f => NativeApps.IsNativeApp(f.Program) ? L.T("Hazır gelen araçlar") : f.Group))
            {
                Console.WriteLine();
                Console.WriteLine(L.T($"-- {group.Key} --"));
                foreach (var footprint in group)
                {
                    Console.WriteLine();
                    Console.WriteLine($"{footprint.Program.Name}   [{footprint.Group}]");
                    foreach (string line in ProgramsCommandLine.Describe(footprint, engine.Journal.Snapshots))
                    {
                        Console.WriteLine(line);
                    }

                    foreach (string suggestion in ProgramsCommandLine.RecommendationLines(footprint))
                    {
                        Console.WriteLine(suggestion);
                    }
                }
            }
        }

        // Uninstaller snapshots whose apps are no longer installed are listed after the programs.
        if (map.SnapshotsMissingInstalledApps.Count > 0)
        {
            Console.WriteLine();
            Console.WriteLine(L.T("Program Kaldırıcı yedekleri:"));
            foreach (string line in ProgramsCommandLine.DescribeUninstallerSnapshots(map.SnapshotsMissingInstalledApps))
            {
                Console.WriteLine(line);
            }
        }

        return 0;
    }

    private static async Task<int> ChangesAsync(CareEngine engine, List<string> args, CancellationToken ct)
    {
        // Every call first adds a snapshot labelled with the current time in the current culture,
        // even when the journal turns out to be empty.
        await engine.TakeSnapshotAsync(
            "Vallevan değişiklik kaydı " + engine.Clock.Now.ToString("g", LocalizationSettings.Current.Culture),
            withHardware: false,
            ct: ct);

        var batches = engine.Journal.ChangeBatches;
        if (batches.Count == 0)
        {
            Console.WriteLine(L.T("Henüz başvuru kaydı yok — tarar, temizler ya da onarırken ilki oluşur."));
            return 0;
        }

        // Builds one summary line: the label with success, failure and group counts, then
        // "|"-separated parts for the time span, the start snapshot, success counts by kind and
        // the failed names.
        string Describe(ChangeBatch batch)
        {
            var snapshot = batch.StartSnapshotId is { } id
                ? engine.Journal.FindSnapshot(id)
                : null;
            string? after = batch.EndSnapshotId is { } end
                ? engine.Journal.FindSnapshot(end)?.Created.ToString("g", LocalizationSettings.Current.Culture)
                : null;
            // Shows only the start time when there is no end snapshot or it cannot be found.
            string when = string.IsNullOrWhiteSpace(after)
                ? batch.Started.ToString("g", LocalizationSettings.Current.Culture)
                : batch.Started.ToString("g", LocalizationSettings.Current.Culture) + " → " + after;
            // Counts distinct change groups case-insensitively; the suffix is omitted only for
            // exactly one group, so 3 groups gives "..., 3 olay tipi".
            int groupCount = batch.Changes.GroupBy(DescribeChangeGroup, StringComparer.OrdinalIgnoreCase).Count();
            string label = batch.Label
                + " - " + batch.Completed.Total + " başarılı, " + batch.Failed.Count + " hata"
                + (groupCount == 1 ? "" : ", " + groupCount + " olay tipi");
            // Passes at most the failed locations with a limit of 6 to the formatter.
            string names = JournalCommandLine.FailedNamesText(
                batch.Failed.Select(failure => failure.Item.Location).ToList(),
                6);
            var detail = new List<string> { when };
            if (snapshot is not null)
            {
                detail.Add(L.T("başlangıç görüntüsü: ") + snapshot.Id);
            }

            // Kinds with a zero count are dropped, and the rest are ordered largest first.
            var counts = batch.Completed.ByKind
                .Where(pair => pair.Value > 0)
                .OrderByDescending(pair => pair.Value)
                .Select(pair => ItemStats.Describe(pair.Key, pair.Value))
                .ToList();
            if (counts.Count > 0)
            {
                detail.Add(L.T("başarılı ") + string.Join(", ", counts));
            }

            if (names.Length > 0)
            {
                detail.Add(L.T("hatalı ") + names);
            }

            return label + " | " + string.Join(" | ", detail);
        }

        // --dışarı exports the history and opens the exported file through the shell; exit 1 when
        // no path came back.
        if (args.Remove("--dışarı"))
        {
            var (path, message) = await engine.ExportChangesAsync(null, ct, new Progress<string>(Console.WriteLine));
            Console.WriteLine(message);
            if (path is not null)
            {
                await ProcessRunner.StartAsync(new ProcessStartArgs { FileName = path, UseShellExecute = true });
            }

            return path is null ? 1 : 0;
        }

        if (args.Remove("--geri"))
        {
            // Undo runs unless the last scan's action reports Busy; then execution falls through
            // and --geri has no effect of its own.
            CareStatus? current = engine.LastScan is { } last
                ? engine.BuildAction(last, ".", null).Status
                : null;
            if (current != CareStatus.Busy)
            {
                // The crumb records the start of the undo and is disposed when this block ends.
                using var crumb = FileCleanerCrumb.Set(new FileCrumb { Kind = "undo", Phase = "start" });
                var outcome = await engine.UndoLastStepAsync(ct: ct);
                // A null outcome means nothing was undone, and the message explains why.
                if (outcome.Outcome is null)
                {
                    Console.WriteLine(outcome.Message);
                    return 1;
                }

                // Done is set only for Passed and Failed only for Failed; any other verification
                // leaves both false.
                crumb.Fill(new FileCrumb
                {
                    Kind = "undo", Phase = "end", Label = outcome.Outcome.Label,
                    Done = outcome.Outcome.Verification == SafetyVerification.Passed,
                    Failed = outcome.Outcome.Verification == SafetyVerification.Failed,
                });
                Console.WriteLine(outcome.Message);
                return outcome.Outcome.Verification == SafetyVerification.Failed ? 1 : 0;
            }
        }

        // After --geri falls through, any remaining argument is taken as a batch id.
        if (args.Count > 0)
        {
            var batch = engine.Journal.FindChangeBatch(args[0]);
            var items = batch?.Changes ?? [];
            // An unknown id and a batch with no changes give the same error with exit 1.
            if (batch is null || items.Count == 0)
            {
                Console.Error.WriteLine(L.T($"'{args[0]}' kimliğiyle kaydedilmiş tamamlanmış işlem yok."));
                return 1;
            }

            Console.WriteLine(Describe(batch));
            foreach (var group in items.GroupBy(DescribeChangeGroup, StringComparer.OrdinalIgnoreCase))
            {
                Console.WriteLine($"-- {group.Key} (" + group.Count() + ")");
                foreach (var item in group)
                {
                    string suffix = item.Quarantine is null ? "" : L.T("  [karantinada]");
                    // Location is preferred over DisplayName when it is non-empty, and the
                    // detected detail is appended when there is one.
                    Console.WriteLine("  " + (item.Location.Length > 0 ? item.Location : item.DisplayName) + "  --  " + FormatOrNever(item.RemovedAt) + "  "
                        + (item.DetectedDetail.Length > 0
                            ? item.Detail + L.T(" · tespitte ") + item.DetectedDetail
                            : item.Detail)
                        + suffix);
                }
            }

            if (items.Any(change => change.Quarantine is not null))
            {
                Console.WriteLine(L.T("Dosyaları geri getirmek için: vallevan-cli karantina <numara>"));
            }

            return 0;
        }

        // Shows at most the first 30 batches in journal order.
        Console.WriteLine(string.Join(
            Environment.NewLine,
            batches.Take(30).Select(b => Describe(b))));
        if (batches.Count > 30)
        {
            // Reports how many batches were left out beyond the first 30.
            Console.WriteLine(L.T($"... ve {batches.Count - 30} işlem daha. '{JournalCommandLine.KeepForDays}' gün geçince kayıtlar otomatik temizlenir."));
        }

        Console.WriteLine(L.T("Ayrıntı: vallevan-cli değişenler <numara>"));
        return 0;
    }

    /// <summary>
    /// Only --grafik does any work; without it the command returns 0 with no output.
    /// </summary>
    private static async Task<int> PasswordCheckAsync(CareEngine engine, List<string> args, CancellationToken ct)
    {
        if (args.Remove("--grafik"))
        {
            int days = 30;
            string? dayArg = args.FirstOrDefault(arg => !arg.StartsWith("--"));
            // The window defaults to 30 days; a non-numeric day argument gives exit 2.
            if (dayArg is not null && !int.TryParse(dayArg, out days))
            {
                Console.Error.WriteLine(L.T("Gün 1–366 arasında olmalı."));
                return 2;
            }

            var (ok, range, trend, message) = await engine.PasswordHealthTrendAsync(days, ct);
            if (!ok)
            {
                Console.Error.WriteLine(message);
                return 1;
            }

            // Prints the resolved date range with its day count.
            Console.WriteLine($"{range.StartKey} — {range.EndKey} (" + range.Days + " " + L.T("gün") + ")");
            Console.WriteLine(L.T("Henüz kayıtlı ölçüm yok."));
            return 0;
        }

        return 0;
    }

    private static async Task<int> SoftwareUpdatesAsync(CareEngine engine, List<string> args, CancellationToken ct)
    {
        // --yeniden / --denetle: bu oturumda taze liste (sonuçlar on bakışta önbelleklenir).
        if (args.Remove("--yeniden") || args.Remove("--denetle"))
        {
            // Dropping the cache forces a fresh lookup in this call.
            engine.SoftwareUpdateCache.Invalidate();
        }

        (var updateResult, string message) = await engine.SoftwareUpdatesAsync(null, ct);
        Console.WriteLine(message);
        // A missing result, a failed verification or a change that did not apply all give exit 1.
        return updateResult is null || updateResult.Verification == SafetyVerification.Failed || !updateResult.ApplySucceeded ? 1 : 0;
    }

    private static async Task<int> DriversAsync(CareEngine engine, ChangeJournal journal, List<string> args, CancellationToken ct)
    {
        bool json = args.Remove("--json");
        bool update = args.Remove("--guncelle");
        // Checks cancellation before any module work starts.
        ct.ThrowIfCancellationRequested();

        // Finds the module by the id "drivers"; on platforms without it the command ends with exit
        // 1.
        var module = engine.Platform.Modules.FirstOrDefault(m => m.Id == "drivers");
        if (module is null)
        {
            Console.Error.WriteLine(L.T("Sürücü modülü bu platformda yok."));
            return 1;
        }

        var progress = new Progress<string>(Console.WriteLine);
        ScanResult result = await module.ScanAsync(progress, ct);
        var outcomes = new List<object>();
        if (update)
        {
            // Fixing needs both the IScanAndFix interface and the ApplyFix capability; otherwise
            // only a message is printed and the scan output still follows.
            var more = module as IScanAndFix;
            if (more is null || !module.Capabilities.Supports(ModuleCapabilities.ApplyFix))
            {
                Console.Error.WriteLine(L.T("Bu platform sürücü düzeltemez — sürüm sitelerine bakın."));
            }
            else
            {
                // --hepsi is passed as the guided argument to DriversCommandLine.Select, and only
                // the ids of the selected findings go into the plan.
                var selected = DriversCommandLine.Select(result.Findings, guided: args.Contains("--hepsi"))
                    .Select(f => f.Id).ToList();
                var plan = new FixPlan { ModuleId = module.Id, Findings = result.Findings, SelectedFindingIds = selected };
                // The context gives the module a restore-point callback, which takes a snapshot
                // including hardware, and a verify callback with an empty known-good list.
                var context = new FixContext
                {
                    OperationId = Guid.NewGuid().ToString("N"),
                    CreateRestorePointAsync = ct => engine.TakeSnapshotAsync(L.T("Güncellemelerden önce - Vallevan"), true, ct),
                    VerifyAsync = ct => engine.Platform.Services.IntegrityVerifier.VerifyAsync(
                        new VerificationRequest { KnownGood = [] }, progress, ct),
                };
                var fix = await more.ApplyFixAsync(context, plan, progress, ct);
                // Copies the outcome back onto the findings: one with an issue gets FixIssue and
                // Applied from the Fixed set, and one without an issue is marked Applied only if
                // it was fixed.
                foreach (Finding f in result.Findings)
                {
                    if (fix.Issues.TryGetValue(f.Id, out string? issue))
                    {
                        f.FixIssue = issue;
                        f.Applied = fix.Fixed.Contains(f.Id);
                    }
                    else if (fix.Fixed.Contains(f.Id))
                    {
                        f.Applied = true;
                    }
                }

                // Records the fix in the journal passed in, and keeps a summary object for the
                // JSON output.
                journal.Fixes.Add(fix);
                outcomes.Add(new
                {
                    batch = fix.Label,
                    @fixed = fix.Fixed,
                    skipped = fix.Skipped,
                    items = fix.AppliedItems.Select(item => item.Location).ToList(),
                    summary = ItemStats.Summary(fix.AppliedStats),
                });
                if (!json)
                {
                    Console.WriteLine();
                    Console.WriteLine($"Onarım geçmişi: {fix.Label} - {ItemStats.Summary(fix.AppliedStats)}");
                    // Applied items are numbered from 1.
                    for (int i = 0; i < fix.AppliedItems.Count; i++)
                    {
                        var applied = fix.AppliedItems[i];
                        string name = applied.Location.Length > 0 ? applied.Location : applied.DisplayName;
                        Console.WriteLine($"  {i + 1}. {name}  --  {FormatOrNever(applied.RemovedAt)}  {applied.Detail}");
                    }

                    if (fix.Issues.Count > 0)
                    {
                        Console.WriteLine($"-- Tamamlanmayanlar ({fix.Issues.Count})");
                        foreach (var issue in fix.Issues)
                        {
                            Console.WriteLine($"  ! {issue.Value}");
                        }
                    }

                    // Windows'un reddettiği (ör. sorunlu kurulum) sürücü gerçekten KURULMUYOR:
                    // "aranıyor..." İŞARETÇİSİ DÖNMESİN, gerekçesi ve sonraki adım söylensin.
                    string refused = await engine.Platform.Services.DriverUpdates
                        .PendingRequestMessageAsync(CancellationToken.None);
                    // A refusal message takes precedence over the "searching and installing" note.
                    if (refused.Length > 0)
                    {
                        Console.WriteLine($"  ! {refused} " + L.T("Onarım Seçeneklerine Git komutu artık ürettiği için hâlâ isteniyorsa aynı yere gidin; birkaç kez aynı engel yenilenirse bu sürümü üretici sitesinden alın."));
                    }
                    else if (fix.Fixed.Count > 0)
                    {
                        Console.WriteLine($"  ~ Aranıyor ve kuruluyor: işletim sistemi bildirimleri; indirme yoksa kullanıcı isteği artık oluşur, açınca durum sürer. Üretici sürücü sitesini Yazılım Güncellemeci Tara sekmesindeki indirme ve sürüm bilgisiyle doğrulayın.");
                    }
                }
            }
        }

        // The JSON output includes the fix outcomes collected above.
        if (json)
        {
            WriteDriversJson(result, outcomes);
        }
        else
        {
            PrintDrivers(module, result);
        }

        // The exit code follows only the scan's Failed flag; unfinished fixes do not change it.
        return result.Failed ? 1 : 0;
    }
}
