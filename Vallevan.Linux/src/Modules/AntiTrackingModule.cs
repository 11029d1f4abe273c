using System.Text.Json;
using Vallevan.Core.Journal;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Platform;
using Vallevan.Core.Settings;
using Vallevan.Linux.Native;

namespace Vallevan.Linux.Modules;

/// <summary>
/// Always-on telemetry / reporting / news controls the distro ships enabled. Off only. Each
/// change keeps the earlier value in Vallevan's own restore store so the UI can put it back; turning
/// a knob back ON is stock Ubuntu behaviour and stays the user's call.
/// </summary>
public sealed class AntiTrackingModule : CareModuleBase, IReversibleModule
{
    private const string ActionRestore = "restore";

    private readonly PlatformServices _s;
    private readonly string _storeFile;

    public AntiTrackingModule(PlatformServices services)
    {
        _s = services;
        _storeFile = Path.Combine(services.Paths.ConfigDir, "izleme-geri-al.json");
    }

    public override string Id => "antitracking";
    public override string Name => L.T("İzleme Karşıtı");
    public override string Description => L.T("Ubuntu'nun çökme raporlama, hata izleyici, paket anketi, haber ve veri paylaşımı ayarlarını gösterir; seçtiklerinizi kapatır, önceki hâli saklar ve \"Geri al\" ile geri getirir.");
    public override ModuleCategory Category => ModuleCategory.Protection;

    /// <summary>
    /// The verb the hub and the setup wizard show on this module's single elevating button. Every
    /// fixable row here is a telemetry switch being turned off: the restore action lives on a row
    /// that is already OFF, so this can never end up being applied where it means something
    /// different.
    /// </summary>
    public override string FixVerb => L.C("eylem", "Kapat");

    protected override async Task<IReadOnlyList<Finding>> ScanCoreAsync(
        IProgress<ScanProgress>? progress, List<string> warnings, CancellationToken ct)
    {
        var probe = await CollectAsync(progress, ct).ConfigureAwait(false);

        // A corrupt store must not hide the knobs: the probe still shows the live state, and the
        // finding simply cannot offer the restore arrow that needs the earlier value.
        var store = LoadStore(out var storeError);
        if (storeError is not null)
            warnings.Add(storeError);

        progress?.Report(new ScanProgress(L.T("Bitti"), 1.0));
        return LinuxTrackingRules.Evaluate(probe, store, DateTimeOffset.Now)
                                 .Select(c => c.ToFinding(Id))
                                 .ToList();
    }

    private async Task<LinuxTrackingProbe> CollectAsync(
        IProgress<ScanProgress>? progress, CancellationToken ct)
    {
        progress?.Report(new ScanProgress(L.T("Çökme raporlama"), 0.1));
        var apportDefaults = ProcFs.ReadText("/etc/default/apport");

        // Whoopsie units are queried only when the binary exists. On systems without it, systemctl
        // would report the units as unknown for no benefit.
        var whoopsieInstalled = File.Exists("/usr/bin/whoopsie") || File.Exists("/usr/sbin/whoopsie");
        var units = new List<UnitState>();
        if (whoopsieInstalled)
        {
            foreach (var unit in new[] { "whoopsie.service", "whoopsie.path" })
            {
                var state = await UnitAsync(unit, ct).ConfigureAwait(false);
                if (state is not null) units.Add(state);
            }
        }

        progress?.Report(new ScanProgress("Ubuntu Pro", 0.4));
        var proAvailable = CommandRunner.IsAvailable("pro");
        bool? aptNews = null;
        if (proAvailable)
        {
            var r = await _s.Commands.RunAsync(
                "pro", ["config", "show"], ct, timeout: TimeSpan.FromSeconds(30)).ConfigureAwait(false);
            // A failed `pro config show` leaves the value null (unknown) instead of false, so the
            // row does not claim news is already off.
            aptNews = r.Success ? LinuxTrackingRules.ParseAptNews(r.StdOut) : null;
        }

        progress?.Report(new ScanProgress(L.T("Veri paylaşımı"), 0.7));

        // Resolved by ubuntu-report's own format (base directory + fixed path parts) and each
        // insights config's own file name.
        var cacheDir = Environment.GetEnvironmentVariable("XDG_CACHE_HOME") is { Length: > 0 } cache
            ? cache : Path.Combine(_s.Paths.Home, ".cache");
        var configDir = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") is { Length: > 0 } config
            ? config : Path.Combine(_s.Paths.Home, ".config");

        var ubuntuReportAvailable = CommandRunner.IsAvailable("ubuntu-report");
        var ubuntuReportFile = ubuntuReportAvailable ? UbuntuReportFile(cacheDir) : null;

        var insightsAvailable = CommandRunner.IsAvailable("ubuntu-insights");
        var insightsConsent = new Dictionary<string, bool>(StringComparer.Ordinal);
        var dir = Path.Combine(configDir, "ubuntu-insights");
        // Consent files are read only when ubuntu-insights is installed. Unreadable directories
        // are skipped, so a permission error hides the insights rows rather than failing the scan.
        if (insightsAvailable && Directory.Exists(dir))
        {
            try
            {
                foreach (var path in Directory.EnumerateFiles(dir, "*-consent.toml"))
                {
                    var source = LinuxTrackingRules.InsightsSourceFromFileName(Path.GetFileName(path));
                    // Files whose names do not yield a source are skipped. A file whose content
                    // does not parse leaves that source out of the dictionary instead of guessing
                    // its consent.
                    if (source is null) continue;
                    if (LinuxTrackingRules.ParseInsightsConsent(ProcFs.ReadText(path)) is { } consent)
                        insightsConsent[source] = consent;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        return new LinuxTrackingProbe
        {
            ApportDefaults = apportDefaults,
            ApportService = apportDefaults is null ? null : await UnitAsync("apport.service", ct).ConfigureAwait(false),
            WhoopsieInstalled = whoopsieInstalled,
            WhoopsieDefaults = ProcFs.ReadText("/etc/default/whoopsie"),
            WhoopsieUnits = units,
            PopconConf = ProcFs.ReadText("/etc/popularity-contest.conf"),
            MotdNews = ProcFs.ReadText("/etc/default/motd-news"),
            ProAvailable = proAvailable,
            AptNews = aptNews,
            UbuntuReportAvailable = ubuntuReportAvailable,
            UbuntuReportFile = ubuntuReportFile,
            UbuntuReportContent = ubuntuReportFile is null ? null : ProcFs.ReadText(ubuntuReportFile),
            InsightsAvailable = insightsAvailable,
            InsightsConsent = insightsConsent,
        };
    }

    /// <summary>
    /// Where ubuntu-report records the switch: the user cache directory, then "ubuntu-report",
    /// then the OS ID and VERSION_ID. Without both values from os-release there is no file.
    /// </summary>
    private static string? UbuntuReportFile(string cacheDir)
    {
        // Lines without '=' are dropped and surrounding quotes are trimmed. With ID=ubuntu and
        // VERSION_ID="24.04", the file is <cache>/ubuntu-report/ubuntu.24.04. ToDictionary throws
        // if a key appears twice.
        var os = ProcFs.ReadLines("/etc/os-release")
            .Select(l => l.Split('=', 2))
            .Where(p => p.Length == 2)
            .ToDictionary(p => p[0].Trim(), p => p[1].Trim().Trim('"'), StringComparer.Ordinal);
        return os.TryGetValue("ID", out var id) && os.TryGetValue("VERSION_ID", out var version)
            ? Path.Combine(cacheDir, "ubuntu-report", $"{id}.{version}")
            : null;
    }

    private async Task<UnitState?> UnitAsync(string unit, CancellationToken ct)
    {
        // A missing systemctl, or output from is-enabled that cannot be parsed, gives null, and
        // the unit is then left out of the probe instead of being shown with a guessed state.
        if (!Systemctl.IsAvailable) return null;
        var enabled = await _s.Commands.RunAsync(
            "systemctl", ["is-enabled", unit], ct, timeout: TimeSpan.FromSeconds(15)).ConfigureAwait(false);
        if (LinuxTrackingRules.ParseIsEnabled(enabled.StdOut) is not { } isEnabled) return null;
        var active = await _s.Commands.RunAsync(
            "systemctl", ["is-active", unit], ct, timeout: TimeSpan.FromSeconds(15)).ConfigureAwait(false);
        return new UnitState(unit, isEnabled, LinuxTrackingRules.ParseIsActive(active.StdOut));
    }

    protected override async Task<FixOutcome> FixOneAsync(Finding finding, CancellationToken ct)
    {
        // Only rows found ON by default are fixed. Anything else already counts as off, so the
        // reply is a refusal with a reason rather than a repeated change.
        if (finding.Payload is not LinuxTrackingCheck { State: LinuxTrackingState.On } check)
            return new FixOutcome(finding, false, 0, L.T("Bu ayar zaten kapalı."));

        // The probe is taken again because the finding may be stale; the plan must start from what
        // is on disk and in systemd right now.
        var probe = await CollectAsync(null, ct).ConfigureAwait(false);
        var store = LoadStore(out var storeError);

        // Continuing on a corrupt store would do the work here and then fail the save, which is a
        // real change the user is owed a journal entry for but never gets one. Stop the whole
        // fix instead, before anything has been touched.
        if (storeError is not null)
            return new FixOutcome(finding, false, 0, storeError + " " + L.T("Güvenlik için değiştirilmedi."));

        // Passing the entry already in the store lets the plan keep the value from before the
        // first switch-off; a repeated fix would otherwise record Vallevan's own OFF as the earlier
        // state.
        var plan = LinuxTrackingRules.PlanOff(check.Id, probe, DateTimeOffset.Now, store.Get(check.Id));
        // A null plan or one with no restore record means there is nothing to change, and that
        // counts as success rather than as an error.
        if (plan?.Restore is null)
            return new FixOutcome(finding, true, 0);

        // The restore record is written before any setting is touched, so a failed save leaves
        // everything unchanged and a later undo always finds the earlier value it needs.
        var saveError = StateFile.Write(_storeFile, store.With(plan.Restore).Serialize());
        if (saveError is not null)
        {
            return new FixOutcome(finding, false, 0,
                L.T($"Önceki hâl kaydedilemediği için değiştirilmedi: {saveError}"));
        }

        var errors = await ExecuteAsync(plan, ct).ConfigureAwait(false);
        if (errors.Count > 0)
            return new FixOutcome(finding, false, 0, string.Join(" · ", errors));

        // Re-probe instead of trusting the steps: a `systemctl disable whoopsie` whose write the
        // vendor preset turned back on looks identical from here to a real success otherwise.
        var after = await CollectAsync(null, ct).ConfigureAwait(false);
        // An empty store is passed so the re-check judges only the live state; the saved entry
        // written just above must not turn the row into OFF-by-Vallevan and hide that the knob is
        // still on.
        var still = LinuxTrackingRules.Evaluate(after, new LinuxTrackingRestoreStore(null), DateTimeOffset.Now)
                                      .FirstOrDefault(c => c.Id == check.Id);
        if (still is { State: LinuxTrackingState.On })
            return new FixOutcome(finding, false, 0, L.T("Adımlar tamamlandı ama ayar hâlâ açık görünüyor."));

        return new FixOutcome(finding, true, 0);
    }

    /// <summary>
    /// Runs the plan's edits and commands, returning one line per failure. A failed file write
    /// stops the plan there, before any command runs; a refused delete or command is named and
    /// the rest still run.
    /// </summary>
    private async Task<List<string>> ExecuteAsync(LinuxTrackingPlan plan, CancellationToken ct)
    {
        var errors = new List<string>();

        foreach (var write in plan.Writes)
        {
            // Root writes go through the privileged service and user writes through StateFile. The
            // first failure of either kind returns at once, so no command runs on a half-written
            // configuration.
            if (write.Root)
            {
                var r = await _s.Privileged.WriteFileAsync(write.Path, write.Content, ct).ConfigureAwait(false);
                if (!r.Success)
                {
                    errors.Add(L.T($"{write.Path} yazılamadı: {r.ErrorSummary}"));
                    return errors;
                }
            }
            else if (StateFile.Write(write.Path, write.Content) is { } writeError)
            {
                errors.Add(L.T($"{write.Path} yazılamadı: {writeError}"));
                return errors;
            }
        }

        // Removing a user's own files needs no elevation and runs as that user, never as root.
        foreach (var file in plan.DeleteUserFiles)
        {
            try { if (File.Exists(file)) File.Delete(file); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                errors.Add(L.T($"{file} silinemedi: {ex.Message}"));
            }
        }

        // Commands run after all writes and deletes, so services are reloaded or disabled against
        // the edited files. One failing command does not stop the rest.
        foreach (var c in plan.Commands)
        {
            var r = c.Root
                ? await _s.Privileged.RunAsync(c.File, c.Args, ct, timeout: TimeSpan.FromMinutes(2)).ConfigureAwait(false)
                : await _s.Commands.RunAsync(c.File, c.Args, ct, timeout: TimeSpan.FromMinutes(2)).ConfigureAwait(false);
            if (!r.Success)
                errors.Add(L.T($"{c} başarısız: {r.ErrorSummary}"));
        }

        return errors;
    }

    public override IReadOnlyList<FindingAction> GetActions(Finding finding)
    {
        // The restore action is offered only on rows Vallevan itself turned off, and it asks for
        // elevation only when that check needs root.
        if (finding.Payload is not LinuxTrackingCheck { State: LinuxTrackingState.OffByVallevan } check)
            return [];
        return [new FindingAction(ActionRestore, L.T("Geri al"), IsDestructive: false,
            RequiresElevation: check.RequiresElevation)];
    }

    public override async Task<ActionResult> RunActionAsync(
        Finding finding, FindingAction action, CancellationToken ct)
    {
        if (finding.Payload is not LinuxTrackingCheck check || action.Id != ActionRestore)
            return ActionResult.Fail(L.T("Bu modülde böyle bir eylem yok."));

        var store = LoadStore(out var storeError);
        if (storeError is not null)
            return ActionResult.Fail(storeError);

        var entry = store.Get(check.Id);
        if (entry is null)
            return ActionResult.Fail(L.T("Bu ayar için saklanmış önceki hâl bulunamadı."));

        var errors = await ExecuteAsync(LinuxTrackingRules.PlanRestore(entry), ct).ConfigureAwait(false);
        if (errors.Count > 0)
            return ActionResult.Fail(L.T($"Geri alınamadı: {string.Join(" · ", errors)}"));

        // The entry is dropped only after every restore step has succeeded. A failed restore keeps
        // it, so the button or the journal can try again.
        var saveError = StateFile.Write(_storeFile, store.Without(check.Id).Serialize());
        // The settings are already back at this point, so a failed store update is reported as a
        // note beside a success rather than as a failure.
        var note = saveError is null ? "" : " " + L.T($"(Geri alma kaydı güncellenemedi: {saveError})");
        return ActionResult.Ok(L.T($"{check.Title}: önceki hâl geri getirildi.") + note,
            rescanSuggested: true);
    }

    // --- durable restore record (shared by the "Geri al" button and the journal's Geri Al) ---

    /// <summary>
    /// The saved state, with the read error when the file exists but cannot be read: an empty
    /// store is then a lie, it would hide the restore arrow over a perfectly good record.
    /// </summary>
    private LinuxTrackingRestoreStore LoadStore(out string? error)
    {
        error = null;
        try
        {
            return LinuxTrackingRestoreStore.Deserialize(StateFile.Read(_storeFile));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            // The same error text is reused by the scan as a warning and by fix, restore and undo
            // as a refusal, so all of them name the unreadable file.
            error = L.T($"Geri alma kaydı okunamadı ({_storeFile}): {ex.Message}");
            return new LinuxTrackingRestoreStore(null);
        }
    }

    // --- reversal records (the shared journal calls these) ---

    /// <summary>
    /// Off-a-default knobs are the only reversible kind. Off-by-Vallevan knobs are reversed by the
    /// module's own "Geri al" button (which reads the restore store), not the journal: this
    /// change's own record has nothing earlier to restore to.
    /// </summary>
    public UndoInfo? DescribeUndo(AppliedChange change)
    {
        if (change.Finding.Payload is not LinuxTrackingCheck check) return null;
        // A successful restore is itself recorded but cannot be undone from the journal, because
        // the earlier value it used has been removed from the store.
        if (change.Action is { Id: ActionRestore })
        {
            return change.Success
                ? UndoInfo.NotReversible(
                    L.T("Yeniden kapatmak için İzleme Karşıtı'nda \"Kapat\"ı kullanın."),
                    L.T($"{check.Title}: önceki hâl geri getirildi"), ChangeKind.Setting)
                : null;
        }
        // Only a successful plain fix (no action) is journalled as undoable; failed changes and
        // any other action leave nothing to reverse.
        if (change.Action is not null || !change.Success) return null;
        return UndoInfo.Undoable(new TrackingUndo(check.Id, check.Title),
            L.T($"{check.Title} kapatıldı"), ChangeKind.Setting,
            note: L.T("Vallevan'tan önceki hâli geri getirilir."));
    }

    public sealed record TrackingUndo(string Setting, string Title);

    public async Task<UndoResult> UndoAsync(JournalEntry entry, CancellationToken ct)
    {
        var undo = entry.UndoAs<TrackingUndo>();
        if (undo is null) return UndoResult.Fail(L.T("Geri alma kaydı okunamadı."));

        var store = LoadStore(out var storeError);
        if (storeError is not null)
            return UndoResult.Fail(storeError);

        var stored = store.Get(undo.Setting);
        if (stored is null)
        {
            return UndoResult.Fail(
                L.T($"{undo.Title}: saklanmış önceki hâl yok (zaten geri alınmış olabilir)."));
        }

        // This uses the same restore store as the "Geri al" button. Whichever path runs first
        // removes the entry, and the other then reports that there is nothing saved instead of
        // restoring twice.
        var errors = await ExecuteAsync(LinuxTrackingRules.PlanRestore(stored), ct)
            .ConfigureAwait(false);
        if (errors.Count > 0)
            return UndoResult.Fail(L.T($"Geri alınamadı: {string.Join(" · ", errors)}"));

        var saveError = StateFile.Write(_storeFile, store.Without(undo.Setting).Serialize());
        var note = saveError is null
            ? ""
            : " " + L.T($"(Geri alma kaydı güncellenemedi: {saveError})");
        return UndoResult.Ok(L.T($"{undo.Title}: önceki hâl geri getirildi.") + note);
    }
}
