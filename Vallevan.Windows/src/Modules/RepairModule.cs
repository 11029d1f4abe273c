/*
 * Exposes a catalog of Windows repair tools as optional findings and runs a chosen tool's action.
 * ScanCoreAsync builds the findings from RepairCatalog and stores each tool in the finding's
 * Payload; GetActions and RunActionAsync read the tool back from that payload. An action either
 * opens a target, hands SFC or DISM off to SystemFileRepair, or runs the tool's steps. Steps run
 * in-process one by one through RunStepAsync. When the tool needs rights the process lacks,
 * RunScriptElevatedAsync instead runs them in one elevated cmd script and then checks each step's
 * end state with Verify. Both paths build the report with RepairReport and turn its verdict into
 * Ok or Fail.
 */
using System.Globalization;
using System.IO;
using System.Runtime.Versioning;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Platform;
using Vallevan.Windows.Platform;
using Vallevan.Windows.Rules;

namespace Vallevan.Windows.Modules;

/// <summary>
/// Onarım modülü: sık bozulan Windows bileşenlerini sıfırlayan seçilmiş araçlar. Eleme yapmaz;
/// her araç isteğe bağlı bir bulgudur, kendi onay penceresiyle çalışır. Bir araç ya bir hedefi açar,
/// ya sistem dosyası onarımını (SFC, DISM RestoreHealth) başlatır, ya da adımlarını sırayla koşturur.
/// Yönetici değilken yetki isteyen adımlar TEK yükseltilmiş cmd betiğinde koşar; ardından her adımın
/// sonucu tek tek doğrulanır ve raporlanır.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class RepairModule : CareModuleBase
{
    /// <summary>Yükseltilmiş betiğin çıktısının yazıldığı, yapılandırma klasöründeki dosya.</summary>
    public const string OutputFileName = "onarim-cikti.txt";

    /// <summary>net.exe çıkış kodu: hizmet zaten istenen durumdaydı.</summary>
    private const int NetAlreadyInState = 2;

    /// <summary>taskkill.exe çıkış kodu: hedef süreç bulunamadı.</summary>
    private const int TaskkillNotFound = 128;

    /// <summary>
    /// Supplies the command runner, the privileged runner and the config path used for the elevated
    /// script output.
    /// </summary>
    private readonly PlatformServices _services;
    private readonly IRegistry _registry;
    private readonly KnownFolders _folders;
    /// <summary>
    /// Runs SFC and DISM and prepares the output file before each elevated script run.
    /// </summary>
    private readonly SystemFileRepair _systemFiles;

    /// <param name="services">Platform hizmetleri demeti.</param>
    /// <param name="registry">Kayıt Defteri erişimi (DWORD değeri yazan adımlar ve doğrulamaları).</param>
    /// <param name="folders">Bilinen klasör çözücüsü (araç kataloğunun kurulması).</param>
    public RepairModule(PlatformServices services, IRegistry registry, KnownFolders folders)
    {
        _services = services;
        _registry = registry;
        _folders = folders;
        // Built here from the same services, so SFC, DISM and the tool steps share one command and
        // privilege setup.
        _systemFiles = new SystemFileRepair(services);
    }

    /// <summary>Kalıcı, dilden bağımsız kimlik.</summary>
    public override string Id => "repair";

    /// <summary>Kullanıcıya görünen, dile çevrilen ad.</summary>
    public override string Name => L.T("Onarım Araçları");

    /// <summary>Kullanıcıya görünen, dile çevrilen açıklama.</summary>
    public override string Description => L.T("Windows Update, ağ, DNS, Mağaza, simge önbelleği, arama dizini, yazdırma kuyruğu ve saat gibi sık bozulan bileşenleri sıfırlar; sistem dosyası onarımı ve Windows'un tanılama araçlarına kısayollar sunar.");

    /// <summary>Onarım araçları tek kategoride.</summary>
    public override ModuleCategory Category => ModuleCategory.Tools;

    /// <summary>Onarım araçları isteğe bağlı bulgulardır, Hızlı Bakımda önerilmez.</summary>
    public override bool IncludedInQuickCare => false;

    /// <summary>
    /// Onarım Tek Tuşla Düzelt kuyruğuna tıklama yoluyla girmez; her araç kendi
    /// <c>FindingAction</c>'ının onay penceresiyle çalışır.
    /// </summary>
    public override bool SupportsFix => false;

    /// <summary>Yükseltilmiş betiğin çıktısının yazıldığı dosyanın yolu.</summary>
    private string OutputFile => Path.Combine(_services.Paths.ConfigDir, OutputFileName);

    /// <summary>Katalogdaki araçları bulgu olarak döner.</summary>
    protected override Task<IReadOnlyList<Finding>> ScanCoreAsync(
        IProgress<ScanProgress>? progress, List<string> warnings, CancellationToken ct)
    {
        progress?.Report(new ScanProgress(L.T("Araç listesi"), 0.5));
        // The catalog is rebuilt on every scan, so findings always reflect the current known
        // folders; each tool becomes one finding with Payload set to the tool itself.
        List<Finding> findings = RepairCatalog.Build(_folders).Select(ToFinding).ToList();
        progress?.Report(new ScanProgress(L.T("Bitti"), 1.0));
        return Task.FromResult<IReadOnlyList<Finding>>(findings);
    }

    /// <summary>Araç tanımını bulguya eşler; araç bulgunun yükünde taşınır.</summary>
    private Finding ToFinding(RepairTool t) => new()
    {
        Id = t.Id,
        ModuleId = Id,
        Group = t.Group,
        Title = t.Title,
        Detail = t.Detail,
        Path = t.Path,
        Severity = Severity.Low,
        SelectedByDefault = false,
        CanFix = false,
        RequiresElevation = t.RequiresElevation,
        Payload = t
    };

    /// <summary>Aracın seçilmiş eylemlerini bulgunun eylem listesinde döner.</summary>
    public override IReadOnlyList<FindingAction> GetActions(Finding finding) =>
        finding.Payload is RepairTool t
            ? t.Actions.Select(a => new FindingAction(a.Id, a.Label, false, a.RequiresElevation)).ToList()
            : new List<FindingAction>();

    /// <summary>
    /// Aracı çalıştırır: hedefi olan eylem hedefi açar; SFC ve DISM eylemleri sistem dosyası
    /// onarımına gider; "run" eylemi aracın adımlarını koşturur.
    /// </summary>
    public override async Task<ActionResult> RunActionAsync(
        Finding finding, FindingAction action, CancellationToken ct)
    {
        // Findings from other modules carry no RepairTool payload and are rejected here.
        if (finding.Payload is not RepairTool tool)
        {
            return ActionResult.Fail(L.T("Bu modülde böyle bir eylem yok."));
        }

        // Action ids are matched against the tool's own action list, so an id valid for one tool
        // fails on another.
        RepairAction? chosen = tool.Actions.FirstOrDefault(x => x.Id == action.Id);
        if (chosen is null)
        {
            return ActionResult.Fail(L.T("Bu bulguda böyle bir eylem yok."));
        }

        // An action with a target only opens it and never reaches the id switch below.
        if (chosen.OpenTarget is not null)
        {
            return ShellLauncher.Open(chosen.OpenTarget);
        }

        // Only the ids "sfc", "dism-restore" and "run" do work; any other id without an open
        // target fails.
        return chosen.Id switch
        {
            "sfc" => await _systemFiles.RunSfcAsync(ct).ConfigureAwait(false),
            "dism-restore" => await _systemFiles.RunDismRestoreHealthAsync(ct).ConfigureAwait(false),
            "run" => await RunToolAsync(tool, ct).ConfigureAwait(false),
            _ => ActionResult.Fail(L.T("Bu modülde böyle bir eylem yok."))
        };
    }

    /// <summary>
    /// Aracın adımlarını çalıştırır. Yetki gerekip yönetici değilken her şey TEK yükseltilmiş cmd'ye gider
    /// (<see cref="RepairScript"/>). Adımlar başarısız olursa ve araç izin veriyorsa betik yükseltilmiş
    /// olarak yeniden denenir.
    /// </summary>
    private async Task<ActionResult> RunToolAsync(RepairTool tool, CancellationToken ct)
    {
        // A tool with no steps fails early rather than reporting an empty success.
        if (tool.Steps.Count == 0)
        {
            return ActionResult.Fail(L.T("Bu aracın çalıştırılacak adımı yok."));
        }

        bool elevated = _services.Privileged.IsAlreadyElevated;
        // Tools that need elevation never try the in-process path when unelevated; they go
        // straight to the single elevated script.
        if (tool.RequiresElevation && !elevated)
        {
            return await RunScriptElevatedAsync(tool, ct).ConfigureAwait(false);
        }

        List<RepairStepResult> results = new(tool.Steps.Count);
        foreach (RepairStep step in tool.Steps)
        {
            // Cancellation is checked between steps, so a step already started runs to its end or
            // its own timeout.
            ct.ThrowIfCancellationRequested();
            // Each step gets the tool's full timeout on its own, so the in-process run can take
            // longer than that timeout in total.
            results.Add(await RunStepAsync(step, tool.Timeout, ct).ConfigureAwait(false));
        }

        // A failed unelevated run is retried elevated only if the tool allows it and has script
        // steps; the first run's results are discarded and the elevated run's report is returned
        // instead.
        if (!RepairReport.IsSuccess(results) && tool.RetryElevatedOnFailure && !elevated && tool.HasScriptSteps)
        {
            return await RunScriptElevatedAsync(tool, ct).ConfigureAwait(false);
        }

        string report = RepairReport.Compose(tool, results);
        // Success is judged once over all step results, so one failed step makes the whole action
        // a Fail that still carries the full report.
        return RepairReport.IsSuccess(results) ? ActionResult.Ok(report) : ActionResult.Fail(report);
    }

    /// <summary>Tek bir adımı koşturur ve sonucunu üretir.</summary>
    private async Task<RepairStepResult> RunStepAsync(RepairStep step, TimeSpan timeout, CancellationToken ct)
    {
        try
        {
            switch (step.Kind)
            {
                case RepairStepKind.Command:
                {
                    // A Command step runs the step's own file and arguments; any non-success
                    // becomes Failed with the runner's error summary.
                    CommandResult r = await _services.Commands.RunAsync(
                        step.File, step.Args, ct, timeout).ConfigureAwait(false);
                    return r.Success
                        ? new RepairStepResult(step, RepairStepOutcome.Done)
                        : new RepairStepResult(step, RepairStepOutcome.Failed, r.ErrorSummary);
                }

                case RepairStepKind.StopService:
                {
                    // The /y switch answers net's prompt to also stop dependent services, so the
                    // command does not wait for input.
                    CommandResult r = await _services.Commands.RunAsync(
                        "net.exe", new[] { "stop", step.File, "/y" }, ct, timeout).ConfigureAwait(false);
                    if (r.Success)
                    {
                        return new RepairStepResult(step, RepairStepOutcome.Done);
                    }

                    // net exit code 2 means the service was already in the requested state; for
                    // example, stopping a stopped service returns 2 and is recorded as Done with a
                    // note, not as Failed.
                    return r.ExitCode == NetAlreadyInState
                        ? new RepairStepResult(step, RepairStepOutcome.Done, L.T("zaten durmuştu"))
                        : new RepairStepResult(step, RepairStepOutcome.Failed, r.ErrorSummary);
                }

                case RepairStepKind.StartService:
                {
                    CommandResult r = await _services.Commands.RunAsync(
                        "net.exe", new[] { "start", step.File }, ct, timeout).ConfigureAwait(false);
                    if (r.Success)
                    {
                        return new RepairStepResult(step, RepairStepOutcome.Done);
                    }

                    // The same exit code 2 on start means the service was already running and
                    // counts as Done.
                    return r.ExitCode == NetAlreadyInState
                        ? new RepairStepResult(step, RepairStepOutcome.Done, L.T("zaten çalışıyordu"))
                        : new RepairStepResult(step, RepairStepOutcome.Failed, r.ErrorSummary);
                }

                case RepairStepKind.KillProcess:
                {
                    // /f forces the kill and /im matches by image name, so every process with that
                    // name is ended.
                    CommandResult r = await _services.Commands.RunAsync(
                        "taskkill.exe", new[] { "/f", "/im", step.File }, ct, timeout).ConfigureAwait(false);
                    if (r.Success)
                    {
                        return new RepairStepResult(step, RepairStepOutcome.Done);
                    }

                    // Exit code 128 means no such process was running; the step is Skipped rather
                    // than Failed.
                    return r.ExitCode == TaskkillNotFound
                        ? new RepairStepResult(step, RepairStepOutcome.Skipped, L.T("çalışmıyordu"))
                        : new RepairStepResult(step, RepairStepOutcome.Failed, r.ErrorSummary);
                }

                case RepairStepKind.RenameDirectory:
                    // Directory work runs on the thread pool so the awaiting caller is not blocked
                    // by slow disk operations.
                    return await Task.Run(() => RenameDirectory(step), ct).ConfigureAwait(false);

                case RepairStepKind.DeleteFiles:
                    // The token is passed inside as well, so deletion can stop between files and
                    // not only before starting.
                    return await Task.Run(() => DeleteFiles(step, ct), ct).ConfigureAwait(false);

                case RepairStepKind.SetDword:
                    (RegistryRoot root, string path) = step.RegistryTarget;
                    // Args[0] is the value name and Args[1] its number parsed with invariant
                    // culture; for example ["Name", "1"] writes DWORD 1 under the step's registry
                    // root and path.
                    _registry.SetValue(root, path, step.Args[0], int.Parse(step.Args[1], CultureInfo.InvariantCulture), RegistryValueType.DWord);
                    return new RepairStepResult(step, RepairStepOutcome.Done);

                case RepairStepKind.Launch:
                {
                    // Extra arguments are joined with quoting into one command line; with no
                    // arguments null is passed.
                    ActionResult launched = ShellLauncher.Open(
                        step.File, step.Args.Count == 0 ? null : ArgumentQuoter.Join(step.Args));
                    return launched.Success
                        ? new RepairStepResult(step, RepairStepOutcome.Done)
                        : new RepairStepResult(step, RepairStepOutcome.Failed, launched.Message);
                }

                default:
                    // An unknown step kind is reported as Failed instead of throwing, so the
                    // remaining steps still run.
                    return new RepairStepResult(step, RepairStepOutcome.Failed, L.T("tanınmayan adım"));
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so it ends the whole run instead of being recorded as a
            // failed step.
            throw;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException
                                        or ArgumentException or InvalidOperationException
                                        or System.ComponentModel.Win32Exception)
        {
            // Only the listed exception types become a Failed result with the exception message;
            // any other exception propagates to the caller.
            return new RepairStepResult(step, RepairStepOutcome.Failed, ex.Message);
        }
    }

    /// <summary>Klasörü adımın hedef adına taşır; hedef önceden varsa önce silinir.</summary>
    private static RepairStepResult RenameDirectory(RepairStep step)
    {
        // A missing source folder means there is nothing to reset, so the step is Skipped.
        if (!Directory.Exists(step.File))
        {
            return new RepairStepResult(step, RepairStepOutcome.Skipped, L.T("klasör yok"));
        }

        // The rename target is deleted first if it exists, because Directory.Move fails when the
        // destination is already there.
        string trash = step.RenameTarget;
        try
        {
            if (Directory.Exists(trash))
            {
                Directory.Delete(trash, recursive: true);
            }

            // Move both renames the folder and frees the original path, so the component can
            // rebuild it fresh.
            Directory.Move(step.File, trash);
            return new RepairStepResult(step, RepairStepOutcome.Done);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Kilitli bir dosya taşımayı engellerse adım başarısız sayılır.
            return new RepairStepResult(step, RepairStepOutcome.Failed, L.T($"yeniden adlandırılamadı, atlandı: {ex.Message}"));
        }
    }

    /// <summary>
    /// Desenle eşleşen dosyaları siler; yalnız üst klasöre bakılır (alt klasörlere girilmez), kilitli
    /// dosyalar sayılır, akış durmaz.
    /// </summary>
    private static RepairStepResult DeleteFiles(RepairStep step, CancellationToken ct)
    {
        // A missing folder is Skipped, like a missing folder in RenameDirectory.
        if (!Directory.Exists(step.File))
        {
            return new RepairStepResult(step, RepairStepOutcome.Skipped, L.T("klasör yok"));
        }

        int deleted = 0;
        int skipped = 0;
        // The file list is built in full before deleting, so removing files does not disturb the
        // enumeration.
        foreach (string file in MatchingFiles(step))
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // Salt okunur bayrağı silmeyi engellerse (bazı önbellek dosyalarında olur) bayrak indirilir.
                File.SetAttributes(file, FileAttributes.Normal);
                File.Delete(file);
                // Only files actually removed are counted; a file that fails is counted as skipped
                // and the loop moves on.
                deleted++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                skipped++;
            }
        }

        // No match at all is reported as Skipped, not Done, so an empty folder does not look like
        // work done.
        if (deleted == 0 && skipped == 0)
        {
            return new RepairStepResult(step, RepairStepOutcome.Skipped, L.T("silinecek dosya yoktu"));
        }

        // Any locked file makes the step Failed; for example 5 deleted and 2 locked gives "5 dosya
        // silindi, 2 dosya kilitli".
        return skipped == 0
            ? new RepairStepResult(step, RepairStepOutcome.Done, L.T($"{deleted} dosya silindi"))
            : new RepairStepResult(step, RepairStepOutcome.Failed, L.T($"{deleted} dosya silindi, {skipped} dosya kilitli"));
    }

    /// <summary>Adımın dosya desenine uyan dosyalar; erişilemeyen girdiler atlanır, gizli ve sistem dosyaları dahildir.</summary>
    private static IEnumerable<string> MatchingFiles(RepairStep step)
    {
        try
        {
            // AttributesToSkip None includes hidden and system files, which are skipped by
            // default; only the top folder is searched, case-insensitively.
            EnumerationOptions options = new()
            {
                AttributesToSkip = FileAttributes.None,
                RecurseSubdirectories = false,
                IgnoreInaccessible = true,
                MatchCasing = MatchCasing.CaseInsensitive
            };
            // Args[0] is the search pattern; ToList forces enumeration inside the try, so errors
            // during the lazy walk are caught here too.
            return Directory.EnumerateFiles(step.File, step.Args[0], options).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable folder yields no files, which DeleteFiles reports as Skipped and
            // Verify as Done.
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Aracın adımlarını TEK UAC ekranıyla, aracın süre bütçesiyle yükseltilmiş bir cmd betiğinde koşturur.
    /// Ardından her adım tek tek doğrulanır; Launch adımları burada doğrudan açılır.
    /// </summary>
    private async Task<ActionResult> RunScriptElevatedAsync(RepairTool tool, CancellationToken ct)
    {
        string outputFile = OutputFile;
        // A non-null value is a warning that the output file could not be prepared, and the run
        // stops before any elevation prompt.
        string? prepareWarning = SystemFileRepair.PrepareOutputFile(outputFile);
        if (prepareWarning is not null)
        {
            return ActionResult.Fail(prepareWarning);
        }

        // The script holds only steps RepairScript can express; an empty result means nothing
        // needs elevation.
        IReadOnlyList<string> cmdArgs = RepairScript.Build(tool.Steps, outputFile);
        if (cmdArgs.Count == 0)
        {
            return ActionResult.Fail(L.T("Bu aracın yükseltilmiş çalıştırılacak adımı yok."));
        }

        // One privileged call runs the whole script, so the user sees a single UAC prompt; the
        // tool's timeout bounds the whole script, not each step.
        CommandResult r = await _services.Privileged.RunAsync(
            "cmd.exe", cmdArgs, ct, tool.Timeout).ConfigureAwait(false);

        // When the runner reports the elevation as cancelled, nothing ran, so no verification is
        // attempted.
        if (r.ExitCode == WindowsPrivilegedRunner.ErrorCancelled)
        {
            return ActionResult.Fail(L.T("Yetki yükseltme iptal edildi."));
        }

        // Süre aşılırsa betik arka planda sürüyor olabilir; kullanıcı çıktı dosyasına yönlendirilir.
        if (r.TimedOut)
        {
            // The minutes are rounded to whole numbers; for example a 90-second timeout shows as
            // 2.
            return ActionResult.Fail(
                L.T($"{tool.Title}: adımlar {tool.Timeout.TotalMinutes:0} dakikada bitmedi; arka planda sürüyor olabilir. Çıktı: {outputFile}"));
        }

        List<RepairStepResult> results = new(tool.Steps.Count);
        // The script's exit code is not trusted on its own; each step is checked against the
        // system state it should have left.
        foreach (RepairStep step in tool.Steps)
        {
            ct.ThrowIfCancellationRequested();
            // Launch steps are run here in the user's session, since Verify cannot check them.
            results.Add(step.Kind == RepairStepKind.Launch
                ? await RunStepAsync(step, tool.Timeout, ct).ConfigureAwait(false)
                : Verify(step));
        }

        string report = RepairReport.Compose(tool, results);
        // A nonzero cmd exit code only adds a note pointing to the output file; the verdict still
        // comes from the verified step results.
        if (!r.Success && r.ExitCode != 0)
        {
            report = report + " (" + L.T($"cmd {r.ExitCode} koduyla bitti; ayrıntı: {outputFile}") + ")";
        }

        return RepairReport.IsSuccess(results) ? ActionResult.Ok(report) : ActionResult.Fail(report);
    }

    /// <summary>
    /// Yükseltilmiş betiğin bir adımı gerçekten başarıp başarmadığını sistemin son durumundan sınar;
    /// durumu sınanamayan adımlar doğrulanmamış sayılır.
    /// </summary>
    private RepairStepResult Verify(RepairStep step)
    {
        // Command, StopService and KillProcess steps fall to the default case and are reported as
        // Unverified.
        switch (step.Kind)
        {
            case RepairStepKind.StartService:
                // null means the service state could not be read, which gives Unverified rather
                // than Failed.
                bool? running = IsServiceRunning(step.File);
                return running switch
                {
                    true => new RepairStepResult(step, RepairStepOutcome.Done),
                    false => new RepairStepResult(step, RepairStepOutcome.Failed, L.T("servis çalışmıyor")),
                    null => new RepairStepResult(step, RepairStepOutcome.Unverified, L.T("servis durumu okunamadı"))
                };

            case RepairStepKind.RenameDirectory:
                // The rename target existing counts as Done; only if it is missing does the source
                // folder decide between Failed and Skipped.
                if (Directory.Exists(step.RenameTarget))
                {
                    return new RepairStepResult(step, RepairStepOutcome.Done);
                }

                return Directory.Exists(step.File)
                    ? new RepairStepResult(step, RepairStepOutcome.Failed, L.T("yeniden adlandırılamadı (kilitli olabilir), atlandı"))
                    : new RepairStepResult(step, RepairStepOutcome.Skipped, L.T("klasör yok"));

            case RepairStepKind.DeleteFiles:
                if (!Directory.Exists(step.File))
                {
                    return new RepairStepResult(step, RepairStepOutcome.Skipped, L.T("klasör yok"));
                }

                // Success means no matching files are left; the count of remaining files is
                // reported as likely locked.
                int remaining = MatchingFiles(step).Count();
                return remaining == 0
                    ? new RepairStepResult(step, RepairStepOutcome.Done)
                    : new RepairStepResult(step, RepairStepOutcome.Failed, L.T($"{remaining} dosya kaldı (kilitli olabilir)"));

            case RepairStepKind.SetDword:
                (RegistryRoot root, string path) = step.RegistryTarget;
                int expected = int.Parse(step.Args[1], CultureInfo.InvariantCulture);
                // The value is read back and compared with the number the step wrote; a missing or
                // different value is Failed.
                return _registry.GetInt32(root, path, step.Args[0]) == expected
                    ? new RepairStepResult(step, RepairStepOutcome.Done)
                    : new RepairStepResult(step, RepairStepOutcome.Failed, L.T("değer yazılamadı"));

            default:
                // Kinds with no readable end state are Unverified with no note.
                return new RepairStepResult(step, RepairStepOutcome.Unverified);
        }
    }

    /// <summary>Servisin çalışıp çalışmadığını döner; durum okunamazsa belirsiz.</summary>
    private static bool? IsServiceRunning(string name)
    {
        try
        {
            using System.ServiceProcess.ServiceController controller = new(name);
            // Any status other than Running, including StartPending, counts as not running.
            return controller.Status == System.ServiceProcess.ServiceControllerStatus.Running;
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // An unknown service name or access failure gives null, which the caller reports as
            // Unverified.
            return null;
        }
    }
}
