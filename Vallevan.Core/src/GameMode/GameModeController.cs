/*
 * Turns a game mode on and off by switching the power plan, stopping services and trimming
 * background memory once, then undoes the plan and service changes on turn-off or after the owning
 * process has died. Each plan or service change is written to the state store before it is applied
 * and removed again if the backend reports an error, so the stored record lists what restore has
 * to undo. One semaphore serializes turn-on, turn-off and stale recovery within this instance.
 * Restore returns the plan, restarts services newest-first, then saves a state that keeps only the
 * options.
 */
using System.Linq;
using Vallevan.Core.Localization;

namespace Vallevan.Core.GameMode;

/// <summary>
/// Oyun modunu açıp kapatan denetçi. Her adımdan önce durum dosyasına yazılır;
/// böylece <see cref="RecoverIfStaleAsync"/> sahip süreç öldüğünde yapılanları
/// geri alabilir.
/// </summary>
public sealed class GameModeController
{
    private readonly GameModeStore _store;
    private readonly IGameModeBackend _backend;
    private readonly TimeProvider _time;
    /// <summary>
    /// Single-permit gate taken by each public async operation; the private Core methods run while
    /// the caller holds it and never take it themselves.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public GameModeController(
        GameModeStore store,
        IGameModeBackend backend,
        TimeProvider? time = null)
    {
        _store = store;
        _backend = backend;
        // Without an injected provider the system clock stamps Since.
        _time = time ?? TimeProvider.System;
    }

    public GameModeStore Store => _store;

    public IGameModeBackend Backend => _backend;

    public GameModeState Load() => _store.Load();

    /// <summary>Mod açık mı — durum dosyası + sahip süreç doğrulamasıyla.</summary>
    public bool IsOn()
    {
        var state = _store.Load();
        // A stored "on" flag alone is not enough: if the process recorded by id and start time is
        // no longer alive, the mode counts as off.
        return state.IsOn && _backend.IsProcessAlive(state.OwnerProcessId, state.OwnerStartedAt);
    }

    /// <summary>Seçenekleri kaydeder.</summary>
    public string? SaveOptions(GameModeOptions options)
    {
        var state = _store.Load();
        state.Options = options;
        // Passes the store's result through; TurnOnCoreAsync treats a null result from Save as
        // success.
        return _store.Save(state);
    }

    /// <summary>Oyun modunu açar: güç planı → servisleri durdur → bir kez bellek boşalt.</summary>
    public async Task<GameModeReport> TurnOnAsync(CancellationToken ct)
    {
        // If the wait is cancelled it throws before the try, so Release is never called without a
        // matching acquire.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var current = _store.Load();
            if (current.IsOn)
            {
                // Three outcomes: owner alive and it is this process gives an unchanged success;
                // owner alive elsewhere gives a failure; owner dead falls through to restore
                // first.
                if (_backend.IsProcessAlive(current.OwnerProcessId, current.OwnerStartedAt))
                    return current.OwnerProcessId == _backend.CurrentProcess().Pid
                        ? new GameModeReport(true, true, [], [L.T("Oyun modu zaten açık.")], Changed: false)
                        : new GameModeReport(
                            Success: false,
                            IsOn: true,
                            Changed: true,
                            Done: [],
                            Notes: [L.T("Oyun modu başka bir Vallevan penceresinde açık; oradan kapatın.")]);
                // Ölü sahip izi: durumun üstüne yenisini kurmadan önce geri al.
                await RestoreCoreAsync(current, ct).ConfigureAwait(false);
            }

            // Options are reloaded because RestoreCoreAsync may have rewritten the state, keeping
            // only the saved options.
            return await TurnOnCoreAsync(_store.Load().Options, ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<GameModeReport> TurnOnCoreAsync(GameModeOptions options, CancellationToken ct)
    {
        var process = _backend.CurrentProcess();
        // A fresh state replaces any earlier record, stamped with this process's id and start time
        // so later liveness checks can tell whether the owner is alive.
        var state = new GameModeState
        {
            IsOn = true,
            Since = _time.GetLocalNow(),
            OwnerProcessId = process.Pid,
            OwnerStartedAt = process.StartedAt,
            Options = options,
        };

        // Bu durum dosyası yazılamazsa ne plan ne servis geri alınabilir —
        // hiçbir şeyi değiştirmeden dur.
        var statusError = _store.Save(state);
        // Returns before publishing the signal or touching the plan, services or memory.
        if (statusError is not null)
        {
            return new GameModeReport(Success: false, IsOn: false, Changed: false, Done: [],
                Notes: [L.T($"Oyun modu durumu yazılamadı, hiçbir şey değiştirilmedi: {statusError}")]);
        }

        // Oyun modunun açıldığını dinleyicilere duyur.
        GameModeSignal.Publish(on: true);

        var done = new List<string>();
        var notes = new List<string>();

        // The steps run in a fixed order: power plan, then services, then memory, each adding to
        // the shared done and notes lists.
        if (options.SwitchPowerPlan)
            await SwitchPowerPlanAsync(state, done, notes, ct).ConfigureAwait(false);
        else
            notes.Add(L.T("Güç planı seçiminiz gereği değiştirilmedi."));

        if (options.StopServices)
            await StopServicesAsync(state, done, notes, ct).ConfigureAwait(false);
        else
            notes.Add(L.T("Servisler seçiminiz gereği durdurulmadı."));

        if (options.TrimMemory)
        {
            var used = _backend.MemoryUsedPercent();
            // When the used percentage is unknown and no trim happens, nothing is added to notes.
            if (GameModeRules.ShouldTrimMemory(options.TrimMemory, used))
            {
                // Only the count is kept; trimming has no undo record, and RestoreCoreAsync does
                // not act on it.
                state.TrimmedProcesses = await _backend.TrimBackgroundMemoryAsync(ct).ConfigureAwait(false);
                done.Add(L.T($"Arka plandaki {state.TrimmedProcesses} programın belleği bir kez boşaltıldı (bellek %{used:0} doluydu)."));
            }
            else if (used is not null)
            {
                notes.Add(L.T($"Bellek %{used:0} dolu; boşaltmanın kazancı olmayacağı için dokunulmadı."));
            }
        }

        state.Notes = notes;
        // The result of this final save is ignored; the undo records were already saved step by
        // step.
        _store.Save(state);

        return new GameModeReport(
            Success: true,
            IsOn: true,
            Changed: true,
            Done: done,
            Notes: notes,
            MayNeedReboot: true);
    }

    private async Task SwitchPowerPlanAsync(
        GameModeState state, List<string> done, List<string> notes, CancellationToken ct)
    {
        var schemes = await _backend.ReadPowerSchemesAsync(ct).ConfigureAwait(false);
        // The active scheme is the first one flagged Active; a null list or no flagged entry stops
        // the switch, since there would be nothing to return to.
        var active = schemes?.FirstOrDefault(s => s.Active);
        if (schemes is null || active is null)
        {
            notes.Add(L.T("Etkin güç planı okunamadı; geri dönülemeyeceği için güç planı değiştirilmedi."));
            return;
        }

        if (GameModeRules.IsPerformanceScheme(active))
        {
            notes.Add(L.T($"Güç planı zaten \"{active.Name}\"; değiştirilmedi."));
            return;
        }

        var target = GameModeRules.ChoosePerformanceScheme(schemes);
        if (target is null)
        {
            // Modern bekleme (Connected Standby) kullanan dizüstü ve tabletlerde
            // Windows Yüksek performans planını çoğu zaman sunmaz; kibar bir not.
            notes.Add(L.T("Bu bilgisayarda Yüksek performans güç planı yok (modern bekleme kullanan dizüstülerde Windows çoğu zaman yalnızca Dengeli'yi sunar); güç planı değiştirilmedi. Ayarlar › Sistem › Güç'teki güç modunu \"En iyi performans\" yapabilirsiniz."));
            return;
        }

        // ÖNCE kaydet, SONRA değiştir: değişiklik yarıda kesilse de geri dönüş
        // kaydı durumda olsun.
        state.PreviousPowerScheme = active with { Active = false };
        // Both records are stored as copies with Active cleared, so the saved state does not carry
        // the live flag.
        state.AppliedPowerScheme = target with { Active = false };
        _store.Save(state);

        var error = await _backend.SetPowerSchemeAsync(target.Guid, ct).ConfigureAwait(false);
        // Clearing the records on error keeps restore from switching back from a plan that was
        // never applied.
        if (error is not null)
        {
            state.PreviousPowerScheme = null;
            state.AppliedPowerScheme = null;
            _store.Save(state);
            notes.Add(L.T($"Güç planı değiştirilemedi: {error}"));
            return;
        }

        done.Add(L.T($"Güç planı: {active.Name} → {target.Name}"));
    }

    private async Task StopServicesAsync(
        GameModeState state, List<string> done, List<string> notes, CancellationToken ct)
    {
        var candidates = await _backend.StoppableServicesAsync(ct).ConfigureAwait(false);
        // An empty list adds one note and leaves the state's service list as it was.
        if (candidates.Count == 0)
        {
            notes.Add(L.T("Durdurulacak servis yok (listedekiler zaten durmuş ya da bu sistemde yok)."));
            return;
        }

        foreach (var candidate in candidates)
        {
            // Cancellation between services throws with the already stopped services still
            // recorded and the state still on, so a later turn-off or recovery can restart them.
            ct.ThrowIfCancellationRequested();
            // ÖNCE yaz, SONRA durdur: durdurma yarıda kesilse de servis
            // geri dönüş kaydında olsun.
            var record = new StoppedService(candidate.Name, candidate.DisplayName);
            state.StoppedServices.Add(record);
            _store.Save(state);

            var error = await _backend.StopServiceAsync(candidate.Name, ct).ConfigureAwait(false);
            if (error is not null)
            {
                // Dropping the record keeps restore from starting a service this code did not
                // stop; the loop goes on with the remaining candidates.
                state.StoppedServices.Remove(record);
                _store.Save(state);
                notes.Add(L.T($"{candidate.DisplayName} durdurulamadı: {error}"));
                continue;
            }

            done.Add(L.T($"{candidate.DisplayName} geçici olarak durduruldu."));
        }
    }

    /// <summary>Oyun modunu kapatır: planı + durdurulanları geri verir.</summary>
    public async Task<GameModeReport> TurnOffAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var current = _store.Load();
            if (!current.IsOn)
                return new GameModeReport(true, false, [], [L.T("Oyun modu zaten kapalı.")], Changed: false);
            // Restore runs only when the stored flag is on; the owner's liveness is not checked
            // here.
            return await RestoreCoreAsync(current, ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Sahibi ölmüş bir kayıt varsa geri alır; yoksa null döner.
    /// </summary>
    public async Task<GameModeReport?> RecoverIfStaleAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var state = _store.Load();
            // IsStale decides from the loaded state and the owner's liveness; when it says no,
            // null is returned and nothing is touched.
            return GameModeRules.IsStale(
                state, _backend.IsProcessAlive(state.OwnerProcessId, state.OwnerStartedAt))
                ? await RestoreCoreAsync(state, ct).ConfigureAwait(false)
                : null;
        }
        finally
        {
            _gate.Release();
        }
    }

    // ---- kapatma/temizlik -------------------------------------------------

    private async Task<GameModeReport> RestoreCoreAsync(GameModeState state, CancellationToken ct)
    {
        var done = new List<string>();
        var notes = new List<string>();

        // Power restore needs both the plan to return to and the plan that was applied; if either
        // is missing, the plan is left as it is.
        if (state.PreviousPowerScheme is { } previous && state.AppliedPowerScheme is { } applied)
        {
            var schemes = await _backend.ReadPowerSchemesAsync(ct).ConfigureAwait(false);
            var active = schemes?.FirstOrDefault(s => s.Active);
            // The decision uses the currently active scheme's Guid, which is null when schemes
            // cannot be read; decisions other than Restore and UserChanged add nothing.
            var decision = GameModeRules.DecidePowerRestore(state, active?.Guid);
            if (decision == PowerRestoreDecision.Restore)
            {
                var error = await _backend.SetPowerSchemeAsync(previous.Guid, ct).ConfigureAwait(false);
                if (error is not null)
                    notes.Add(L.T($"Güç planı \"{previous.Name}\"e döndürülemedi: {error}. Ayarlar › Sistem › Güç'ten seçebilirsiniz."));
                else
                    done.Add(L.T($"Güç planı: {applied.Name} → {previous.Name}"));
            }
            else if (decision == PowerRestoreDecision.UserChanged)
            {
                // Kullanıcı bilinçli olarak değiştirmiş: dokunulmaz, bildirilir.
                notes.Add(L.T($"Güç planını oyun modu açıkken \"{active!.Name}\" yapmışsınız; seçiminize dokunulmadı."));
            }
        }

        // Yenisinden eskiye geri verilir.
        foreach (var service in state.StoppedServices.AsEnumerable().Reverse())
        {
            ct.ThrowIfCancellationRequested();
            // Each service is queried before starting it; a null result means it no longer exists
            // and it is only noted.
            var current = await _backend.QueryServiceAsync(service.Name, ct).ConfigureAwait(false);
            if (current is null)
            {
                notes.Add(L.T($"{service.DisplayName} artık bu sistemde yok."));
                continue;
            }

            if (current.Running)
            {
                done.Add(L.T($"{service.DisplayName} zaten çalışıyor."));
                continue;
            }

            // Running services are counted as done and disabled ones are left alone, so only
            // services that are stopped and still enabled reach the start call.
            if (current.Disabled)
            {
                // Bu arada devre dışı bırakılmış: başlatılmaz, seçime dokunulmaz.
                notes.Add(L.T($"{service.DisplayName} bu arada devre dışı bırakılmış; başlatılmadı."));
                continue;
            }

            var error = await _backend.StartServiceAsync(service.Name, ct).ConfigureAwait(false);
            if (error is not null)
                notes.Add(L.T($"{service.DisplayName} yeniden başlatılamadı: {error}. Başlatma türü değişmediği için bilgisayar yeniden başlayınca kendiliğinden başlar."));
            else
                done.Add(L.T($"{service.DisplayName} yeniden başlatıldı."));
        }

        // For services stopped as A, B, C, the loop above tried C, B, A before this save clears
        // the on flag, owner and undo records; a cancellation thrown inside the loop skips this
        // save, leaving the record for a retry.
        _store.Save(new GameModeState { Options = state.Options });
        GameModeSignal.Publish(on: false);
        // Success is reported even when notes hold individual restore failures.
        return new GameModeReport(Success: true, IsOn: false, Changed: true, Done: done, Notes: notes, MayNeedReboot: true);
    }
}
