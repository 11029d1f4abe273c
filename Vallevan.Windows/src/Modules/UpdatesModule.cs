/*
 * Finds software updates and turns them into findings. Each scan reads the Windows Update success
 * time from the registry, then, when winget can be found, checks the winget version, lists
 * upgradable packages and pins, and enriches each package with publisher, running-process, pin and
 * skip context. GetActions picks actions by the finding's payload type, RunActionAsync carries
 * them out, and FixOneAsync upgrades one package with at most one retry. The pin and skip actions
 * are reversible: CaptureBeforeAsync stores a WingetPinUndo record before the action, DescribeUndo
 * labels the applied change, and UndoAsync reverses it. Skip state lives in a SkippedUpdatesStore
 * that is reloaded on every read, so a skip written by an action shows up in the next scan and the
 * next action list.
 */
using System.Text.Json;
using Vallevan.Core.Journal;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Platform;
using Vallevan.Windows.Parsing;
using Vallevan.Windows.Platform;
using Vallevan.Windows.Rules;
using Vallevan.Windows.Scanning;

namespace Vallevan.Windows.Modules;

/// <summary>
/// Software updates: package updates via winget (list + targeted upgrades), Windows Update state, and
/// pin/skip controls that can be undone. Parsing lives in Vallevan.Windows.Parsing (winget output varies by
/// version and language); next-step text in Vallevan.Windows.Rules.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class UpdatesModule : CareModuleBase, IReversibleModule
{
    /// <summary>
    /// These ids are matched in RunActionAsync and CaptureBeforeAsync. The values of ActionPin and
    /// ActionUnpin are also written into undo records as record.Action, and DescribeUndo and
    /// UndoAsync compare against them. Changing these values would make older journal records be
    /// read as the other action.
    /// </summary>
    private const string ActionOpenWindowsUpdate = "open-windows-update";
    private const string ActionOpenStore = "open-app-installer";
    private const string ActionPin = "pin";
    private const string ActionUnpin = "unpin";
    private const string ActionSkipVersion = "skip-version";
    private const string ActionUnskip = "unskip-version";

    /// <summary>
    /// Shared group label for every pin finding, so all pins are listed under one heading.
    /// </summary>
    public static string GroupPinned => L.T("Bu sürümde kalanlar (winget pin)");

    private readonly PlatformServices _services;
    private readonly IRegistry _registry;
    private readonly KnownFolders _folders;
    /// <summary>
    /// Built from services.Paths in the constructor and never cached in memory here. Load is called
    /// again at scan time and for each action list, so writes from Skip or Unskip show up on the
    /// next read.
    /// </summary>
    private readonly SkippedUpdatesStore _skips;

    public UpdatesModule(PlatformServices services, IRegistry registry, KnownFolders folders)
    {
        _services = services;
        _registry = registry;
        _folders = folders;
        _skips = new SkippedUpdatesStore(services.Paths);
    }

    public override string Id => "updates";
    public override string Name => L.T("Yazılım Güncelleyici");
    public override string Description =>
        L.T("winget ile güncellenebilir programları bulur ve Windows Update durumunu gösterir.");
    public override ModuleCategory Category => ModuleCategory.Protection;
    public override string? FixVerb => L.T("Güncelle");

    // Only a sane per-command timeout: winget's upgrade-listing runs for a while, so no short overall cap.
    private static readonly TimeSpan ScanTimeout = TimeSpan.FromMinutes(3);

    // Timeout for a single `winget upgrade <id>` — downloads can be large, but nothing should take forever.
    private static readonly TimeSpan UpgradeTimeout = TimeSpan.FromMinutes(15);

    protected override async Task<IReadOnlyList<Finding>> ScanCoreAsync(
        IProgress<ScanProgress>? progress, List<string> warnings, CancellationToken ct)
    {
        // The Windows Update finding is added before any winget work. It is therefore still
        // returned when winget is missing or times out.
        var findings = new List<Finding> { WindowsUpdateFinding() };

        // winget is located again in FixOneAsync and RunWingetAsync instead of being stored, so
        // each operation uses whatever path is found at that moment.
        var winget = WingetLocator.Find(_folders);
        if (winget is null)
        {
            warnings.Add(L.T("winget bulunamadı; program güncellemeleri listelenemedi."));
            findings.Add(WingetMissingFinding());
            return findings;
        }

        // An outdated winget is surfaced but scanning continues.
        var ver = await _services.Commands.RunAsync(winget, new[] { "--version" }, ct, TimeSpan.FromSeconds(30)).ConfigureAwait(false);
        // StdOut is passed even when the version call failed. CheckWingetVersion alone decides,
        // and Version is assumed non-null whenever Outdated is true.
        var versionCheck = UpdateRules.CheckWingetVersion(ver.StdOut);
        if (versionCheck.Outdated)
            findings.Add(WingetOutdatedFinding(versionCheck.Version!));

        progress?.Report(new ScanProgress(L.T("winget upgrade çalışıyor (kaynaklar sorgulanıyor)"), 0.3));
        // The flags ask winget to also list packages whose installed version is unknown, accept
        // source agreements without asking, and never wait for user input.
        var raw = await _services.Commands.RunAsync(winget,
            new[] { "upgrade", "--include-unknown", "--accept-source-agreements", "--disable-interactivity" },
            ct, ScanTimeout).ConfigureAwait(false);

        // On timeout the scan stops here. Only the Windows Update finding and any outdated-winget
        // finding are returned, with no pins and no packages.
        if (raw.TimedOut)
        {
            warnings.Add(L.T("winget zaman aşımına uğradı; program güncellemeleri listelenemedi."));
            return findings;
        }

        // Parsing runs whatever the exit code is, so a run that exits non-zero but still printed a
        // table yields packages.
        var parsed = WingetUpgradeParser.Parse(raw.StdOut);
        foreach (var note in parsed.Notes)
            warnings.Add($"winget: {note}");

        // The failure warning appears only when nothing could be parsed. A non-zero exit that
        // still produced packages adds no extra warning.
        if (parsed.Packages.Count == 0 && !raw.Success)
            warnings.Add(L.T($"winget başarısız ({raw.ExitCode}): {raw.ErrorSummary}"));

        // Pin list: a failed run drops the pins and their findings but never the scan; a parse failure is
        // already a warning inside the parser.
        progress?.Report(new ScanProgress(L.T("Sabitlenmiş paketler"), 0.7));
        var pinRun = await _services.Commands.RunAsync(winget,
            WingetCommands.PinListArgs, ct, TimeSpan.FromMinutes(1)).ConfigureAwait(false);
        // Success is not checked here. Whatever the parser can read from stdout becomes pin
        // findings, and an empty output simply gives no pins.
        var pins = WingetPinParser.Parse(pinRun.StdOut);
        foreach (var pin in pins)
            findings.Add(PinFinding(pin));
        // Matching ignores case, so a pin recorded as "Foo.Bar" still marks the package "foo.bar"
        // as pinned.
        var pinnedIds = pins.Select(p => p.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Install states name the publisher, and running processes let UpdateRules attribute a running
        // program. Both reads degrade to empty (no context → the generic advice) rather than failing the scan.
        progress?.Report(new ScanProgress(L.T("Açık programlar ve yayımcılar"), 0.85));
        var installed = ReadInstalledPrograms(warnings);
        var processes = ReadRunningProcesses();
        // Loaded once per scan, so every package in this scan is checked against the same snapshot
        // of skips.
        var skipped = _skips.Load();
        foreach (var pkg in parsed.Packages)
        {
            var info = RunningPackageRules.InfoFor(pkg, installed);
            // The four context fields feed UpdateRules.ForPackage: publisher from the uninstall
            // entries, the matching running process if any, whether the id is pinned, and whether
            // this exact Available version was skipped.
            var context = new PackageContext(
                info.Publisher,
                RunningPackageRules.FindRunning(pkg, info, processes),
                pinnedIds.Contains(pkg.Id),
                SkippedUpdates.IsSkipped(skipped, pkg.Id, pkg.Available));
            findings.Add(PackageFinding(pkg, context));
        }

        progress?.Report(new ScanProgress(L.T("Bitti"), 1.0));
        return findings;
    }

    /// <summary>The uninstall-entry inventory; an unreadable hive only thins the context (and says so).</summary>
    private IReadOnlyList<InstalledProgram> ReadInstalledPrograms(List<string> warnings)
    {
        try
        {
            // Only I/O, access and security exceptions are caught. Any other exception from the
            // reader propagates and fails the scan.
            return UninstallEntryReader.Read(_registry);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            warnings.Add(L.T($"Programlar listesi okunamadı (yayımcı ve açık program denetimi eksik kalabilir): {ex.Message}"));
            return Array.Empty<InstalledProgram>();
        }
    }

    /// <summary>Running programs with their image paths; processes that cannot be opened are left out.</summary>
    private static IReadOnlyList<PackageProcess> ReadRunningProcesses()
    {
        // Returns an empty list on non-Windows, so package context falls back to having no running
        // processes.
        if (!OperatingSystem.IsWindows()) return [];
        var list = new List<PackageProcess>();
        foreach (var (pid, _, name) in Vallevan.Windows.Interop.Win32.SnapshotProcesses())
            if (Vallevan.Windows.Interop.Win32.GetProcessImagePath(pid) is { } path) list.Add(new PackageProcess(name, path));
        return list;
    }

    public static Finding PackageFinding(WingetPackage pkg, PackageContext? context = null)
    {
        // All the rule output comes from UpdateRules.ForPackage, and a null context is passed
        // through to it. The "winget:" prefix keeps package ids apart from pin ids ("pin:") and
        // from the fixed ids of the Windows Update and winget-problem findings.
        var c = UpdateRules.ForPackage(pkg, context);
        return new Finding
        {
            Id = "winget:" + pkg.Id,
            ModuleId = "updates",
            Group = c.Group,
            Title = pkg.Name,
            Detail = c.Detail,
            Severity = c.Severity,
            SelectedByDefault = c.SelectedByDefault,
            CanFix = c.CanFix,
            SafeToAutoApply = c.SafeToAutoApply,
            DeferInAutoCare = c.DeferInAutoCare,
            ManualSteps = c.ManualSteps,
            AcknowledgeForDays = c.AcknowledgeForDays,
            AcknowledgeAsNoUpdate = true,
            Payload = pkg,
        };
    }

    /// <summary>
    /// A WingetProblemPayload makes GetActions offer the store action. Missing: true, with no
    /// version, tells it apart from the outdated case.
    /// </summary>
    private static Finding WingetMissingFinding() => new()
    {
        Id = "winget-missing",
        ModuleId = "updates",
        Group = "Winget",
        Title = L.T("winget bulunamadı"),
        Detail = L.T("Windows Paket Yöneticisi (winget) bu makinede yok ya da erişilemiyor. " +
                     "Microsoft Store'dan 'Uygulama Yükleyici'yi kurarsanız program güncellemeleri buradan yapılabilir."),
        Severity = Severity.Info,
        CanFix = false,
        SelectedByDefault = false,
        Payload = new WingetProblemPayload(Missing: true, null),
    };

    /// <summary>
    /// Medium severity and not fixable here. Acknowledging it hides it for 30 days, after which the
    /// next scan shows it again if winget is still below UpdateRules.MinimumWinget.
    /// </summary>
    public static Finding WingetOutdatedFinding(Version version) => new()
    {
        Id = "winget-outdated",
        ModuleId = "updates",
        Group = "Winget",
        Title = L.T($"winget eski (v{version})"),
        Detail = L.T($"Bu winget sürümü eski; en az v{UpdateRules.MinimumWinget} gerekir. Sabitleme ve bazı " +
                     $"güncellemeler çalışmayabilir. Microsoft Store'daki 'Uygulama Yükleyici' güncellenince winget de güncellenir."),
        Severity = Severity.Medium,
        CanFix = false,
        SelectedByDefault = false,
        ManualSteps = L.T("Microsoft Store'da 'Uygulama Yükleyici'yi (App Installer) güncelleyin."),
        AcknowledgeForDays = 30,
        Payload = new WingetProblemPayload(Missing: false, version),
    };

    /// <summary>UpdateRules.WindowsUpdate applied to the recorded LastSuccessTime; unreadable/unparseable data
    /// falls through to the "couldn't determine" outcome.</summary>
    private Finding WindowsUpdateFinding()
    {
        // The raw registry string goes straight to WindowsUpdateTime.Parse. The parsed value also
        // becomes the finding's Timestamp and its payload, which is what makes GetActions offer
        // "open Windows Update".
        var last = WindowsUpdateTime.Parse(_registry.GetString(
            RegistryRoot.LocalMachine,
            @"Software\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\Results\Install",
            "LastSuccessTime"));
        // The age is measured against the clock at scan time, so the same registry value can give
        // a different severity on a later scan.
        var c = UpdateRules.WindowsUpdate(last, DateTimeOffset.Now);
        return new Finding
        {
            Id = "windows-update",
            ModuleId = Id,
            Group = "Windows Update",
            Title = "Windows Update",
            Detail = c.Detail,
            Severity = c.Severity,
            CanFix = false,
            SelectedByDefault = false,
            ManualSteps = c.ManualSteps,
            AcknowledgeForDays = c.AcknowledgeForDays,
            AcknowledgeAsNoUpdate = true,
            Timestamp = last,
            Payload = new WindowsUpdateInfoPayload(last),
        };
    }

    protected override async Task<FixOutcome> FixOneAsync(Finding finding, CancellationToken ct)
    {
        // Only package findings can be fixed. Pins, Windows Update and winget problems return a
        // failed outcome without running anything.
        if (finding.Payload is not WingetPackage pkg)
            return new FixOutcome(finding, false, 0, L.T("Bu bulgu güncellenemez."));
        // An id that fails IsValidWingetId is refused before winget is called, so a cut-off id is
        // never passed to an upgrade.
        if (!Vallevan.Core.Migration.PackageNames.IsValidWingetId(pkg.Id))
            return new FixOutcome(finding, false, 0,
                L.T("Kimlik çıktıda kırpılmış; güncelleme için winget'i doğrudan kullanın."));

        var winget = WingetLocator.Find(_folders);
        if (winget is null)
            return new FixOutcome(finding, false, 0, L.T("winget bulunamadı."));

        var args = WingetCommands.UpgradeArgs(pkg);
        var outcome = await UpgradeOnceAsync(winget, args, ct).ConfigureAwait(false);

        // Retries at most once, and only for statuses that ShouldRetry accepts. Success or a
        // non-retryable failure is returned as it is.
        if (!outcome.Success && WingetUpgradeResult.ShouldRetry(outcome.Status))
        {
            // The delay depends on the status and honours cancellation, so cancelling during the
            // wait throws instead of starting the second attempt.
            await Task.Delay(WingetUpgradeResult.RetryDelay(outcome.Status), ct).ConfigureAwait(false);
            outcome = await UpgradeOnceAsync(winget, args, ct).ConfigureAwait(false);
            // A failed retry keeps its own message and has a note added saying it was retried
            // once. A null message is left null.
            if (!outcome.Success && outcome.Message != null)
                outcome = outcome with { Message = L.T($"{outcome.Message} (bir kez yeniden denendi)") };
        }

        return new FixOutcome(finding, outcome.Success, 0, outcome.Message);
    }

    private async Task<WingetUpgradeOutcome> UpgradeOnceAsync(string winget, string[] args, CancellationToken ct)
    {
        var r = await _services.Commands.RunAsync(winget, args, ct, UpgradeTimeout).ConfigureAwait(false);
        // Classification uses the exit code, both output streams and the timeout flag together, so
        // a timed-out run can be told apart from a real winget error.
        return WingetUpgradeResult.Classify(r.ExitCode, r.StdOut, r.StdErr, r.TimedOut);
    }

    /// <summary>
    /// Falls back to the id as the title when the pin list gave no name.
    /// </summary>
    public static Finding PinFinding(WingetPin pin) => new()
    {
        Id = "pin:" + pin.Id,
        ModuleId = "updates",
        Group = GroupPinned,
        Title = pin.Name.Length > 0 ? pin.Name : pin.Id,
        Detail = L.T($"{pin.Id} · kurulu {pin.Version} · {WingetCommands.DescribePin(pin)}. winget bu paketi toplu " +
                     $"güncellemede atlar; \"Sabitlemeyi kaldır\" normale döndürür."),
        Severity = Severity.Info,
        CanFix = false,
        SelectedByDefault = false,
        Payload = pin,
    };

    public override IReadOnlyList<FindingAction> GetActions(Finding finding)
    {
        // Dispatches on the payload type. A package whose id looks truncated or is invalid falls
        // to the default case and gets no actions, which matches the refusal in FixOneAsync.
        switch (finding.Payload)
        {
            case WindowsUpdateInfoPayload:
                return new[] { new FindingAction(ActionOpenWindowsUpdate, L.T("Windows Update'i aç")) };
            case WingetProblemPayload:
                return new[] { new FindingAction(ActionOpenStore, L.T("Microsoft Store'da Uygulama Yükleyici'yi aç")) };
            case WingetPackage pkg when !pkg.IdLooksTruncated && Vallevan.Core.Migration.PackageNames.IsValidWingetId(pkg.Id):
                return PackageActions(pkg);
            case WingetPin:
                // Unpin is the only action for a pin, and it is marked destructive.
                return new[] { new FindingAction(ActionUnpin, L.T("Sabitlemeyi kaldır"), IsDestructive: true) };
            default:
                return Array.Empty<FindingAction>();
        }
    }

    /// <summary>
    /// Skip and unskip are mutually exclusive and depend on the current store. Pinning is offered
    /// on its own terms. For example, a package whose Available version 2.0 is already skipped gets
    /// "unskip", plus "pin" if its installed version can be pinned. A package with an unknown or
    /// empty Available version gets no skip action.
    /// </summary>
    private List<FindingAction> PackageActions(WingetPackage pkg)
    {
        var actions = new List<FindingAction>();
        if (SkippedUpdates.IsSkipped(_skips.Load(), pkg.Id, pkg.Available))
            actions.Add(new FindingAction(ActionUnskip, L.T("Atlamayı kaldır")));
        else if (!UpdateRules.IsUnknownVersion(pkg.Available) && pkg.Available.Length > 0)
            actions.Add(new FindingAction(ActionSkipVersion, L.T("Yalnızca bu sürümü atla")));
        if (WingetCommands.IsPinnableVersion(pkg.Version))
            actions.Add(new FindingAction(ActionPin, L.T("Bu sürümde kalsın")));
        return actions;
    }

    public override async Task<ActionResult> RunActionAsync(Finding finding, FindingAction action, CancellationToken ct)
    {
        // The "when" guards check the payload type. An action paired with the wrong kind of
        // finding falls to the default failure instead of throwing.
        switch (action.Id)
        {
            case ActionOpenWindowsUpdate:
                return ShellLauncher.Open("ms-settings:windowsupdate");
            case ActionOpenStore:
                return ShellLauncher.Open("ms-windows-store://pdp/?ProductId=9NBLGGH4NNS1");
            // Whether the version can be pinned is checked again here, not only in PackageActions,
            // so a stale action cannot pin an unpinnable version.
            case ActionPin when finding.Payload is WingetPackage target && WingetCommands.IsPinnableVersion(target.Version):
            {
                // An empty or whitespace source becomes null, so the command builder leaves the
                // source out.
                var r = await RunWingetAsync(WingetCommands.PinAddArgs(target.Id, target.Version,
                    NullIfEmpty(target.Source), blocking: false), ct).ConfigureAwait(false);
                return r.Success
                    ? ActionResult.Ok(L.T($"{target.Name} {target.Version} sürümünde kalacak; winget daha yenisine yükseltmez."), true)
                    : ActionResult.Fail($"winget pin add {r.ExitCode}: {r.ErrorSummary}");
            }
            case ActionUnpin when finding.Payload is WingetPin pin:
            {
                var r = await RunWingetAsync(WingetCommands.PinRemoveArgs(pin.Id, NullIfEmpty(pin.Source)), ct).ConfigureAwait(false);
                return r.Success
                    ? ActionResult.Ok(L.T($"{pin.Id} sabitlemesi kaldırıldı."), true)
                    : ActionResult.Fail($"winget pin remove {r.ExitCode}: {r.ErrorSummary}");
            }
            case ActionSkipVersion when finding.Payload is WingetPackage target:
            {
                // Skip and Unskip return null on success and otherwise a problem text that is
                // shown inside the failure message.
                var problem = _skips.Skip(target.Id, target.Available, DateTimeOffset.Now);
                return problem is null
                    ? ActionResult.Ok(L.T($"{target.Name} {target.Available} atlanacak; daha yeni bir sürüm çıkınca yeniden önerilir."), true)
                    : ActionResult.Fail(L.T($"Atlama listesi yazılamadı: {problem}"));
            }
            case ActionUnskip when finding.Payload is WingetPackage target:
            {
                var problem = _skips.Unskip(target.Id);
                return problem is null
                    ? ActionResult.Ok(L.T($"{target.Name} {target.Available} yeniden güncellenebilir."), true)
                    : ActionResult.Fail(L.T($"Atlama listesi yazılamadı: {problem}"));
            }
            default:
                return ActionResult.Fail(L.T("Bu modülde böyle bir eylem yok."));
        }
    }

    /// <summary>Emptiness → null for an optional value the command builder omits.</summary>
    private static string? NullIfEmpty(string s) => string.IsNullOrWhiteSpace(s) ? null : s;

    /// <summary>
    /// When winget is missing, this returns a made-up CommandResult with exit code 1 instead of
    /// throwing. Callers then report it through their normal failure branch.
    /// </summary>
    private async Task<CommandResult> RunWingetAsync(string[] args, CancellationToken ct)
    {
        var winget = WingetLocator.Find(_folders);
        if (winget is null)
            return new CommandResult(1, "", L.T("winget bulunamadı."), TimedOut: false);
        return await _services.Commands.RunAsync(winget, args, ct, TimeSpan.FromMinutes(2)).ConfigureAwait(false);
    }

    // ------------------------------------------------------------ IReversibleModule (pins + skips)

    /// <summary>Capture the pin or skip state an action may touch before it runs; other actions capture nothing.</summary>
    public Task<JsonElement?> CaptureBeforeAsync(Finding finding, FindingAction action, CancellationToken ct)
    {
        // Skip and unskip records use "skip" and "unskip" instead of the action ids, and store
        // Available in the PinnedVersion field. A pin record stores no pin type and the installed
        // version. An unpin record keeps the pin's type and pinned version so the pin can be
        // restored. The null-conditional on action means a null action matches nothing.
        WingetPinUndo? record = (action?.Id, finding.Payload) switch
        {
            (ActionPin, WingetPackage target) => new WingetPinUndo(target.Id, ActionPin, null, target.Version,
                NullIfEmpty(target.Source)),
            (ActionUnpin, WingetPin pin) => new WingetPinUndo(pin.Id, ActionUnpin, pin.PinType, pin.PinnedVersion,
                NullIfEmpty(pin.Source)),
            (ActionSkipVersion, WingetPackage target) => new WingetPinUndo(target.Id, "skip", null,
                target.Available, NullIfEmpty(target.Source)),
            (ActionUnskip, WingetPackage target) => new WingetPinUndo(target.Id, "unskip", null,
                target.Available, NullIfEmpty(target.Source)),
            _ => null,
        };
        // With no record, null is returned and nothing is captured for undo.
        return Task.FromResult<JsonElement?>(record is null ? null : JournalJson.ToElement(record));
    }

    /// <summary>Only a successful pin/unpin or skip/unskip with a readable record can be described for undo.</summary>
    public UndoInfo? DescribeUndo(AppliedChange change)
    {
        // Failed changes and unreadable records give null, so they offer no undo.
        var record = change.Success ? JournalJson.FromElement<WingetPinUndo>(change.Before) : null;
        if (record is null || string.IsNullOrEmpty(record.Id))
            return null;
        if (record.Action is "skip" or "unskip")
        {
            // Skips only touch the local store, so they are always reported as undoable.
            return UndoInfo.Undoable(record, record.Action == "skip"
                ? L.T($"{change.Finding.Title} {record.PinnedVersion} sürümü atlandı")
                : L.T($"{change.Finding.Title} {record.PinnedVersion} için atlama kaldırıldı"));
        }
        var label = record.Action == ActionPin
            ? L.T($"{change.Finding.Title} {record.PinnedVersion} sürümünde kalacak (winget pin)")
            : L.T($"{record.Id} sabitlemesi kaldırıldı (winget pin)");
        // A pin change is undoable only if UndoArgs can build the reversing winget command from
        // the record. Otherwise the label is kept but marked as not reversible.
        return WingetCommands.UndoArgs(record) is not null
            ? UndoInfo.Undoable(record, label)
            : UndoInfo.NotReversible(L.T("Vallevan bu sabitlemeyi geri alamaz."), label);
    }

    public async Task<UndoResult> UndoAsync(JournalEntry entry, CancellationToken ct)
    {
        var record = entry.UndoAs<WingetPinUndo>();
        if (record is null || string.IsNullOrEmpty(record.Id))
            return UndoResult.Fail(L.T("Geri alma kaydı okunamadı."));
        if (record.Action is "skip" or "unskip")
        {
            // Undoing a skip removes it. Undoing an unskip skips the stored version again, which
            // needs PinnedVersion; if that is empty, the record is treated as unreadable.
            var problem = record.Action == "skip"
                ? _skips.Unskip(record.Id)
                : !string.IsNullOrEmpty(record.PinnedVersion)
                    ? _skips.Skip(record.Id, record.PinnedVersion, DateTimeOffset.Now)
                    : L.T("Geri alma kaydı okunamadı.");
            if (problem is not null)
                return UndoResult.Fail(L.T($"Atlama listesi yazılamadı: {problem}"));
            return UndoResult.Ok(record.Action == "skip"
                ? L.T($"{record.Id} {record.PinnedVersion} yeniden güncellenebilir.")
                : L.T($"{record.Id} {record.PinnedVersion} yeniden atlanacak."));
        }
        // A null here means the record cannot be turned into a winget command, so the undo fails
        // without running winget.
        var args = WingetCommands.UndoArgs(record);
        if (args is null)
            return UndoResult.Fail(L.T("Geri alma kaydı okunamadı."));
        var r = await RunWingetAsync(args, ct).ConfigureAwait(false);
        // The success text names the reverse of the recorded action: undoing a pin means the pin
        // was removed, and undoing an unpin means the package was pinned again.
        return r.Success
            ? UndoResult.Ok(record.Action == ActionPin
                ? L.T($"{record.Id} sabitlemesi kaldırıldı.")
                : L.T($"{record.Id} yeniden sabitlendi."))
            : UndoResult.Fail($"winget {r.ExitCode}: {r.ErrorSummary}");
    }
}
