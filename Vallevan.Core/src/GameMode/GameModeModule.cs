using System.Text.Json;
using Vallevan.Core.Journal;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;

namespace Vallevan.Core.GameMode;

/// <summary>
/// The game mode as an on/off toggle: <c>on</c> applies the reversible profile (Windows power
/// scheme to Performance, a few non-essential services paused, a one-shot memory trim, maintenance
/// waits while a game runs); <c>off</c> restores exactly what <c>on</c> changed.
///
/// It runs through <see cref="Engine.CareEngine.RunActionAsync"/> like every other module action,
/// which is what writes the change journal. A turn-off through <see cref="SetAsync"/> and a startup
/// recovery also mark the session's journal entry undone, so a game mode that has ended no longer
/// offers undo.
/// </summary>
public sealed class GameModeModule : CareModuleBase, IReversibleModule
{
    public const string ModuleId = "gamemode";
    public const string ActionOn = "on";
    public const string ActionOff = "off";

    private const string StatusId = "gamemode-status";

    /// <summary>
    /// Whether the most recent run's restore actually changed anything — a machine whose game mode
    /// was already off restores nothing, and <see cref="DescribeUndo"/> then offers no undo button.
    /// A per-run answer, not persisted.
    /// </summary>
    private bool _lastChanged;

    /// <param name="paths">Where the state file and backup live.</param>
    /// <param name="backend">The platform the controller talks to.</param>
    public GameModeModule(Platform.AppPaths paths, IGameModeBackend backend, TimeProvider? time = null)
        : this(new GameModeController(new GameModeStore(paths), backend, time))
    {
    }

    public GameModeModule(GameModeController controller)
    {
        // Both constructors end here. The first builds its own controller from paths and backend,
        // while this one shares a controller with the tray item.
        Controller = controller;
    }

    /// <summary>The controller both the module and the tray item drive.</summary>
    public GameModeController Controller { get; }

    public override string Id => ModuleId;
    public override string Name => L.T("Oyun Modu");
    public override string Description => L.T(
        "Oyun oynarken güç planını Yüksek performansa alır, birkaç gereksiz arka plan servisini " +
        "geçici durdurur ve Vallevan'ın kendi arka plan işlerini bekletir; kapatınca hepsini geri " +
        "yükler. FPS'i sihirle artırmaz: kazanç sisteme göre değişir.");
    public override ModuleCategory Category => ModuleCategory.Speedup;
    /// <summary>
    /// The toggle is driven only by the user, never by quick care. Setting SupportsFix to false
    /// keeps it out of the bulk fix path.
    /// </summary>
    public override bool IncludedInQuickCare => false;
    public override bool SupportsFix => false;

    /// <summary>What the profile changes, in one honest paragraph (About and the module page).</summary>
    public static string WhatItDoes => L.T(
        "Açınca: güç planı Yüksek performansa (varsa Nihai Performans) geçer; Windows Search " +
        "dizinleyicisi, SysMain (ön yükleme) ve telemetri servisi çalışıyorsa geçici durdurulur; " +
        "bellek %70'ten fazla doluysa arka plandaki programların belleği bir kez boşaltılır; " +
        "Vallevan'ın otonom bakımı bekler. Kapatınca (ya da Vallevan kapanınca) önceki güç planına " +
        "dönülür ve durdurulan servisler yeniden başlatılır. Servislerin başlatma türü değişmez: " +
        "bir şey ters giderse bilgisayarı yeniden başlatmak her şeyi eski hâline getirir.");

    /// <summary>The sentence that keeps the feature honest (About and the module page).</summary>
    public static string WhatToExpect => L.T(
        "Kazanç sisteme göre değişir. Dizüstünde güç planı genellikle en çok fark yaratandır; " +
        "masaüstünde ve hızlı bir SSD'de fark küçük olabilir. Ekran kartı ve oyun ayarlarının " +
        "yerini tutmaz; Windows'un kendi Oyun Modu ayrı bir ayardır ve açık kalmalıdır.");

    /// <summary>
    /// The notifications line (About and the module page): the Windows "Do not disturb" switch is
    /// left alone, and Windows 11 turns it on by itself during full-screen games.
    /// </summary>
    public static string DoNotDisturbNote => L.T(
        "Bildirimler: Windows'un \"Rahatsız etmeyin\"ini uygulamaların açıp kapatabileceği belgelenmiş bir " +
        "yol yok; Vallevan buna dokunmaz. Windows 11 tam ekran oyun oynarken onu zaten kendiliğinden açar " +
        "(Ayarlar › Sistem › Bildirimler › Rahatsız etmeyin'i otomatik aç).");

    protected override async Task<IReadOnlyList<Finding>> ScanCoreAsync(
        IProgress<ScanProgress>? progress, List<string> warnings, CancellationToken ct)
    {
        GameModeState state = Controller.Load();
        bool on = Controller.IsOn();
        List<string> lines = new();
        if (on)
        {
            lines.AddRange(DescribeSession(state));
        }
        else if (Controller.Backend.IsSupported)
        {
            // What turning it on would do right now — a read only.
            progress?.Report(new ScanProgress(L.T("Güç planı ve servisler okunuyor"), 0.5));
            lines.AddRange(await PreviewAsync(state.Options, ct).ConfigureAwait(false));
        }

        // Timestamp is set only while the mode is on, from the session start. Payload carries the
        // on/off flag that GetActions turns into the single toggle button.
        Finding status = new() { Id = StatusId, ModuleId = Id, Group = L.T("Durum"), Title = on ? L.T("Oyun modu açık") : L.T("Oyun modu kapalı"), Detail = string.Join(" · ", lines), Items = lines, Timestamp = on ? state.Since : null, Severity = Severity.Info, CanFix = false, SelectedByDefault = false, Payload = new GameModeStatusPayload(on) };
        return new[] { status };
    }

    /// <summary>
    /// What an active profile has done: the power plan change (old → new, from what the state file
    /// remembers), the services it stopped, the memory trim and the session's notes. Empty when it
    /// did nothing at all.
    /// </summary>
    public static IReadOnlyList<string> DescribeSession(GameModeState state)
    {
        List<string> lines = new();
        // Both schemes are needed to print old → new. A session that did not switch plans adds no
        // plan line.
        if (state.AppliedPowerScheme is not null && state.PreviousPowerScheme is not null)
        {
            lines.Add(L.T($"Güç planı: {state.PreviousPowerScheme.Name} → {state.AppliedPowerScheme.Name}"));
        }

        lines.AddRange(state.StoppedServices.Select(s => L.T($"{s.DisplayName} geçici olarak durduruldu.")));
        // A trim that touched no process adds no line, so a session that did nothing yields an
        // empty list.
        if (state.TrimmedProcesses > 0)
        {
            lines.Add(L.T($"Arka plandaki {state.TrimmedProcesses} programın belleği bir kez boşaltıldı."));
        }

        lines.AddRange(state.Notes);
        return lines;
    }

    /// <summary>
    /// What turning the mode on with these options would do on this machine, without doing it: the
    /// power plan it would switch to (old → new), which listed services it would stop (an already
    /// off one counts as unchanged), and whether a memory trim is due and how full memory is.
    /// Reads only; empty when the platform is not supported.
    /// </summary>
    public async Task<IReadOnlyList<string>> PreviewAsync(GameModeOptions options, CancellationToken ct = default)
    {
        List<string> lines = new();
        // Returns an empty list rather than failing. ScanCoreAsync also checks support before
        // calling, so this matters only for other callers.
        if (!Controller.Backend.IsSupported)
        {
            return lines;
        }

        if (options.SwitchPowerPlan)
        {
            IReadOnlyList<PowerScheme>? plans = await Controller.Backend.ReadPowerSchemesAsync(ct).ConfigureAwait(false);
            PowerScheme? current = plans?.FirstOrDefault(s => s.Active);
            // With no readable plan list there is no performance plan either. The null current
            // plan then takes the first branch below.
            PowerScheme? performance = plans is null ? null : GameModeRules.ChoosePerformanceScheme(plans);
            // The order matters. An unreadable current plan wins, then "already on a performance
            // plan", then a switch if a performance plan exists, else the plan stays.
            lines.Add(current is null
                ? L.T("Güç planı okunamadı; değiştirilmeyecek.")
                : GameModeRules.IsPerformanceScheme(current)
                    ? L.T($"Güç planı zaten \"{current.Name}\".")
                    : performance is not null
                        ? L.T($"Güç planı: {current.Name} → {performance.Name}")
                        : L.T($"Güç planı: \"{current.Name}\" kalacak (bu bilgisayarda Yüksek performans planı yok)."));
        }

        if (options.StopServices)
        {
            foreach (ServiceSnapshot candidate in await Controller.Backend.CandidateServicesAsync(ct).ConfigureAwait(false))
            {
                // A service is listed as one to stop only if it is running, can be stopped and is
                // not disabled. Every other candidate, including a disabled or non-stoppable
                // running one, is shown as already stopped.
                lines.Add(candidate.Running && candidate.CanStop && !candidate.Disabled
                    ? L.T($"Durdurulacak: {candidate.DisplayName}") + (string.IsNullOrEmpty(candidate.Reason) ? "" : " — " + candidate.Reason)
                    : L.T($"Zaten durmuş: {candidate.DisplayName}"));
            }
        }

        if (options.TrimMemory)
        {
            double? used = Controller.Backend.MemoryUsedPercent();
            if (used is not null)
            {
                // The first argument is true because TrimMemory was already checked above. Whether
                // a trim is due then depends only on the usage figure. A null reading adds no
                // line.
                lines.Add(GameModeRules.ShouldTrimMemory(true, used)
                    ? L.T($"Bellek %{used:0} dolu: arka plandaki programların belleği bir kez boşaltılacak.")
                    : L.T($"Bellek %{used:0} dolu: boşaltmaya gerek yok."));
            }
        }

        return lines;
    }

    /// <summary>The status finding with the current on/off state, for driving the toggle outside a scan.</summary>
    public Finding StatusFinding() => new()
    {
        Id = StatusId,
        ModuleId = Id,
        Group = L.T("Durum"),
        Title = Name,
        CanFix = false,
        SelectedByDefault = false,
        Payload = new GameModeStatusPayload(Controller.IsOn())
    };

    /// <summary>One toggle button: off while the mode is on, on while it is off; none for other findings.</summary>
    public override IReadOnlyList<FindingAction> GetActions(Finding finding)
    {
        // Only "on" is the primary action. A finding without the status payload gets no buttons.
        return finding.Payload is GameModeStatusPayload on
            ? on.IsOn
                ? new[] { new FindingAction(ActionOff, L.T("Oyun modunu kapat"), RequiresElevation: false) }
                : new[] { new FindingAction(ActionOn, L.T("Oyun modunu aç"), RequiresElevation: false) { Role = FindingAction.ActionRole.Primary } }
            : Array.Empty<FindingAction>();
    }

    public override async Task<ActionResult> RunActionAsync(
        Finding finding, FindingAction action, CancellationToken ct)
    {
        // Checked before dispatch, so an unsupported platform fails the same way for every action
        // id, including unknown ones.
        if (!Controller.Backend.IsSupported)
        {
            return ActionResult.Fail(L.T("Oyun modu bu platformda yok."));
        }

        GameModeReport report;
        switch (action.Id)
        {
            case ActionOn:
                report = await Controller.TurnOnAsync(ct).ConfigureAwait(false);
                break;
            case ActionOff:
                report = await Controller.TurnOffAsync(ct).ConfigureAwait(false);
                break;
            default:
                return ActionResult.Fail(L.T("Bu modülde böyle bir eylem yok."));
        }

        // Recorded for DescribeUndo, which the engine asks right after this returns.
        _lastChanged = report.Changed;
        string? message = report.Summary.Length > 0 ? report.Summary : null;
        // A failure with an empty summary falls back to a generic "could not be turned on"
        // message, even for the off action. A success with an empty summary passes null.
        return report.Success ? ActionResult.Ok(message, report.Changed) : ActionResult.Fail(message ?? L.T("Oyun modu açılamadı."));
    }

    public UndoInfo? DescribeUndo(AppliedChange change)
    {
        // A failed run, or one that changed nothing (for example "off" when the mode was already
        // off), gets no journal undo at all.
        if (!change.Success || !_lastChanged)
        {
            return null;
        }

        string suffix = string.IsNullOrWhiteSpace(change.Message) ? "" : ": " + change.Message;
        switch (change.Action?.Id)
        {
            case ActionOn:
            {
                // Undoable only while the mode is still on; once it is off there is nothing left to restore.
                GameModeState state = Controller.Load();
                // Undo is offered only while the state still says on. It carries the session's
                // start time so UndoAsync can check it is undoing this session and not a newer
                // one.
                return state is not null && state.IsOn
                    ? UndoInfo.Undoable(
                        new GameModeUndo(state.Since),
                        L.T("Oyun modu açıldı") + suffix,
                        ChangeKind.Setting,
                        note: L.T("Geri almak oyun modunu kapatır: önceki güç planına dönülür, durdurulan servisler yeniden başlatılır."))
                    : null;
            }

            case ActionOff:
                return UndoInfo.NotReversible(
                    L.T("Oyun modunu yeniden açmak için Hızlandırma › Oyun Modu."),
                    L.T("Oyun modu kapatıldı") + suffix,
                    ChangeKind.Setting);
            default:
                return null;
        }
    }

    public async Task<UndoResult> UndoAsync(JournalEntry entry, CancellationToken ct)
    {
        GameModeState state = Controller.Load();
        GameModeUndo? undo = entry.UndoAs<GameModeUndo>();
        if (undo is null)
        {
            return UndoResult.Fail(L.T("Geri alma kaydı okunamadı."));
        }

        // Turn it off only when the mode still running is the session this entry recorded.
        if (state.IsOn && state.Since == undo.Since)
        {
            GameModeReport report = await Controller.TurnOffAsync(ct).ConfigureAwait(false);
            return UndoResult.Ok(report.Summary.Length > 0 ? report.Summary : L.T("Oyun modu kapatıldı."));
        }

        // The mode was already off again (or the records are from different sessions) — nothing left to do.
        return UndoResult.Ok(L.T("Oyun modu zaten kapatılmıştı; değişiklikler o sırada geri yüklendi."));
    }

    /// <summary>
    /// Turns the mode on or off through the engine — the same path a module-page button takes, so
    /// the change is journaled once — and on a successful turn-off marks this session's own journal
    /// entry undone too.
    /// </summary>
    public async Task<ActionResult> SetAsync(Engine.CareEngine engine, bool on, CancellationToken ct)
    {
        // Read before the action runs, because the entry to mark is the one for the session that
        // was on when this call started. The turn-off itself may change what the state file
        // reports afterwards.
        DateTimeOffset? since = Controller.Load().Since;
        ActionResult result = await engine.RunActionAsync(this, StatusFinding(),
            new FindingAction(on ? ActionOn : ActionOff, Name, RequiresElevation: false), ct).ConfigureAwait(false);
        if (!on && result.Success)
        {
            // Only the entry of the session that was on when this started.
            MarkSessionUndone(engine, since);
        }

        return result;
    }

    /// <summary>
    /// Restores a game mode an earlier run left on, records that restore in the journal and marks
    /// that session's entry undone; null when there was nothing to recover.
    /// </summary>
    public async Task<GameModeReport?> RecoverAsync(Engine.CareEngine engine, CancellationToken ct)
    {
        // Captured before recovery for the same reason as in SetAsync. The matching journal entry
        // is found by the start time of the session being recovered, not by what the state holds
        // once it is restored.
        DateTimeOffset? since = Controller.Load().Since;
        GameModeReport? report = await Controller.RecoverIfStaleAsync(ct).ConfigureAwait(false);
        if (report is null)
        {
            return null;
        }

        // The recovery is journaled as its own non-reversible entry before the old session's entry
        // is marked undone. The journal then shows both what was restored and that the earlier
        // "on" can no longer be undone.
        engine.RecordChange(this, L.T("Yarıda kalan oyun modu geri yüklendi"), report.Success, report.Summary,
            UndoInfo.NotReversible(L.T("Vallevan oyun modu açıkken kapanmıştı; bu açılışta önceki güç planı ve servisler geri yüklendi."), L.T("Yarıda kalan oyun modu geri yüklendi"), ChangeKind.Setting));
        // Runs even when report.Success is false. A recovery attempt closes the stale session's
        // undo offer either way.
        MarkSessionUndone(engine, since);
        return report;
    }

    /// <summary>
    /// Marks undone the journal entry of the session that began at <paramref name="since"/> — not
    /// simply the journal's latest, since the journal outlives a single run and may still hold an
    /// earlier session's entry that was never undone.
    /// </summary>
    private void MarkSessionUndone(Engine.CareEngine engine, DateTimeOffset? since)
    {
        ChangeJournal? journal = engine.Journal;
        if (journal is null)
        {
            return;
        }

        // Matches only a reversible, not yet undone "on" entry whose stored start time equals
        // since. An older session's leftover entry, or an "off" or recovery entry, is never
        // marked. LastOrDefault picks the newest match if several share the time. With no match
        // nothing changes.
        JournalEntry? session = journal.ReadAll().LastOrDefault(e => e.ModuleId == Id
            && e.ActionId == ActionOn
            && !e.IsUndone
            && e.Reversible
            && e.UndoAs<GameModeUndo>() is { } undo
            && undo.Since == since);
        if (session is not null)
        {
            journal.MarkUndone(session.Id, DateTimeOffset.UtcNow);
        }
    }

    /// <summary>
    /// Nothing is captured before the action. The restore data lives in the controller's state
    /// file, and the undo record holds only the session start time.
    /// </summary>
    Task<JsonElement?> IReversibleModule.CaptureBeforeAsync(Finding finding, FindingAction action, CancellationToken ct) =>
        Task.FromResult<JsonElement?>(null);
}
