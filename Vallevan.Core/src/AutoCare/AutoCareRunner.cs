/*
 * Runs one auto-care pass and records its outcome in the shared state store. RunAsync marks the
 * store as running and hands off to RunCoreAsync, which picks modules by trigger, scans them,
 * classifies each finding through AutoCarePolicy, fixes the ones to apply, and writes back the
 * summary, pending list and trimmed approvals. Keys built by KeyOf tie a finding to its pending,
 * approved and declined entries across runs and across the static Approve and Decline calls.
 * RunScheduledAsync checks the stored state first and returns a skipped summary instead of running
 * when a run is already going or no start condition holds.
 */
using Vallevan.Core.Engine;
using Vallevan.Core.Modules;

namespace Vallevan.Core.AutoCare;

/// <summary>Bir bakım koşusunun seçenekleri: tetik ve yönetici hakkıyla çalışılıp çalışılmadığı.</summary>
public sealed record AutoCareRunOptions(AutoCareTrigger Trigger, bool Elevated);

/// <summary>
/// Bir bakım koşusunu — tara, sınıfla, isteneni otomatik uygula, sonucu duruma kaydet —
/// sürdürür. Sorulacak bulgular onay bekleyenler listesine yazılır.
/// </summary>
public sealed class AutoCareRunner
{
    private readonly Engine.CareEngine _engine;
    private readonly AutoCareStateStore _store;
    private readonly TimeProvider _time;

    /// <summary>Özette saklanan en çok hata satırı — sonucun <i>özeti</i>, günlükleme değil.</summary>
    public const int MaxErrorLines = 5;

    /// <summary>
    /// When no provider is given the system clock is used; passing a provider lets the start time
    /// and Duration be controlled from outside.
    /// </summary>
    public AutoCareRunner(Engine.CareEngine engine, AutoCareStateStore store, TimeProvider? time = null)
    {
        _engine = engine;
        _store = store;
        _time = time ?? TimeProvider.System;
    }

    /// <summary>Koşuyu yürütür; süresince durumda "çalışıyor" işareti tutar.</summary>
    public async Task<AutoCareRunSummary> RunAsync(AutoCareRunOptions options, IProgress<string>? progress, CancellationToken ct)
    {
        // This one timestamp serves as the run's start, as FirstSeen for newly pending items and
        // as LastLowDiskRun.
        DateTimeOffset started = _time.GetLocalNow();

        _store.Update(s =>
        {
            s.RunningSince = started;
            // Bekleyen istek bu koşuyla karşılanmış sayılır.
            s.RequestedTrigger = null;
            s.RequestedAt = null;
        });
        try
        {
            return await RunCoreAsync(options, started, progress, ct).ConfigureAwait(false);
        }
        finally
        {
            // İstisnalı çıkış da — durum dosyasında "hâlâ çalışıyor" kalınca bir sonraki
            // her koşu "zaten çalışıyor" dalına düşerdi.
            _store.Update(s => s.RunningSince = null);
        }
    }

    private async Task<AutoCareRunSummary> RunCoreAsync(
        AutoCareRunOptions options, DateTimeOffset started,
        IProgress<string>? progress, CancellationToken ct)
    {
        // A LowDisk trigger scans only the cleanup-only list; ids the engine cannot resolve are
        // dropped by OfType, so they shrink the scan without an error.
        IReadOnlyList<ICareModule> modules =
        [
            .. (options.Trigger == AutoCareTrigger.LowDisk ? AutoCarePolicy.CleanupOnlyModules : AutoCarePolicy.ScannedModules)
                .Select(id => _engine.FindModule(id)).OfType<ICareModule>(),
        ];

        progress?.Report(Vallevan.Core.Localization.L.T("Taranıyor…"));
        // DegreeOfParallelism KASTEN 3 — "en fazla 3 paralel modül".
        CareReport report = await _engine.ScanAsync(modules, progress: null, ct, maxParallel: 3)
            .ConfigureAwait(false);

        // ───── 1) Sınıfla, planı kur ─────
        AutoCareState snapshot = _store.Load();
        // Keys are compared case-sensitively here, unlike module ids, so they must match KeyOf
        // output exactly.
        HashSet<string> approved   = new(snapshot.Approved,  StringComparer.Ordinal);
        HashSet<string> declined  = new(snapshot.Declined,  StringComparer.Ordinal);
        // Stored pending keys must be unique, because ToDictionary throws on a duplicate key.
        Dictionary<string, AutoCarePendingItem> previousPending =
            snapshot.Pending.ToDictionary(p => p.Key, StringComparer.Ordinal);

        List<(Vallevan.Core.Modules.ICareModule, IReadOnlyList<Finding>)> plan = [];
        List<AutoCarePendingItem> pending = [];
        HashSet<string> seenKeys = new(StringComparer.Ordinal);
        int skippedAdmin = 0;

        foreach (ScanResult result in report.Results)
        {
            ICareModule? module = _engine.FindModule(result.ModuleId);
            if (module is null)
                continue;

            List<Finding> apply = [];
            foreach (Finding f in result.Findings)
            {
                AutoCareDecision decision = AutoCarePolicy.Classify(module.Id, f);
                string key = AutoCarePolicy.KeyOf(module.Id, f);
                seenKeys.Add(key);

                // Apply findings and approved Ask findings go to the fix list, but in a
                // non-elevated run those needing elevation are only counted; an approved one left
                // unfixed stays approved because it is neither applied nor unseen.
                if (decision.Action == AutoCareAction.Apply
                    || (decision.Action == AutoCareAction.Ask && approved.Contains(key)))
                {
                    if (f.RequiresElevation && !options.Elevated)
                        skippedAdmin++;
                    else
                        apply.Add(f);
                }
                else if (decision.Action == AutoCareAction.Ask && !declined.Contains(key))
                {
                    // Ask findings that are neither approved nor declined become pending, and a
                    // key that was pending before keeps its old FirstSeen so its age survives
                    // reruns; declined and Skip findings are dropped here.
                    DateTimeOffset firstSeen = previousPending.TryGetValue(key, out AutoCarePendingItem? prior)
                        ? prior.FirstSeen : started;
                    pending.Add(new(key, module.Id, module.Name, f.Title, f.Detail,
                        f.SizeBytes, decision.Reason, firstSeen));
                }
            }

            // Modules with nothing to apply are left out, so FixAsync only receives non-empty
            // batches.
            if (apply.Count > 0)
                plan.Add((module, apply));
        }

        // ───── 2) Uygula ─────
        IReadOnlyList<FixResult> fixes = [];
        // With an empty plan no fix runs, and every count below comes out as zero.
        if (plan.Count > 0)
        {
            progress?.Report(Vallevan.Core.Localization.L.T("Düzeltiliyor…"));
            fixes = await _engine.FixAsync(plan, progress: null, ct).ConfigureAwait(false);
        }

        // The module id stands in for the name when the engine cannot find the module.
        List<AutoCareModuleLine> lines = [.. fixes.Select(r => new AutoCareModuleLine(
            r.ModuleId, _engine.FindModule(r.ModuleId)?.Name ?? r.ModuleId,
            r.Succeeded, r.Failed, r.BytesFreed))];

        // Example: previous pending {a, b} and current pending {b, c} give Pending 2 and
        // NewPending 1.
        int newPending = pending.Count(p => !previousPending.ContainsKey(p.Key));

        // Updated counts only successes from the updates module, Errors keeps the first
        // MaxErrorLines errors in fix order, and the final false marks a real run, unlike Skipped
        // which passes true.
        AutoCareRunSummary summary = new(
            StartedAt: started,
            Duration: _time.GetLocalNow() - started,
            Trigger: options.Trigger,
            BytesFreed: fixes.Sum(r => r.BytesFreed),
            Applied: fixes.Sum(r => r.Succeeded),
            Failed: fixes.Sum(r => r.Failed),
            Updated: fixes.Where(r => string.Equals(r.ModuleId, "updates", StringComparison.OrdinalIgnoreCase)).Sum(r => r.Succeeded),
            SkippedNeedsAdmin: skippedAdmin,
            Pending: pending.Count,
            NewPending: newPending,
            Errors: [.. fixes.SelectMany(r => r.Errors).Take(MaxErrorLines)],
            Modules: lines,
            false);

        // Only successful outcomes produce keys here, and these are the approvals removed after
        // the run.
        HashSet<string> appliedKeys = fixes
            .SelectMany(r => r.Outcomes.Where(o => o.Success)
                .Select(o => AutoCarePolicy.KeyOf(r.ModuleId, o.Finding)))
            .ToHashSet(StringComparer.Ordinal);

        // ───── 3) Durumu kaydet ─────
        _store.Update(s =>
        {
            s.LastRun = summary;
            // Example: with stored pending "updates:x" and "junk:y", a LowDisk run that finds
            // "junk:z" leaves "updates:x" and "junk:z".
            if (options.Trigger == AutoCareTrigger.LowDisk)
                s.LastLowDiskRun = started;
            if (options.Trigger == AutoCareTrigger.LowDisk)
                // Dar tarama yalnız kendi modüllerinin bekleyenlerini yeniler.
                s.Pending = [.. s.Pending.Where(p => !AutoCarePolicy.CleanupOnlyModules.Contains(p.ModuleId, StringComparer.OrdinalIgnoreCase)), .. pending];
            else
                s.Pending = pending;

            // An approval is kept when it was not applied and either was seen in this scan or its
            // module was not scanned successfully; an approved "registry:k" therefore survives a
            // LowDisk run, which never scans registry.
            s.Approved = [.. s.Approved.Where(k => !appliedKeys.Contains(k) && (seenKeys.Contains(k) || !WasScanned(k, report)))];
        });
        return summary;
    }

    /// <summary>Modül tarandı, üstelik başarıyla mı.</summary>
    private static bool WasScanned(string key, CareReport report)
    {
        // The module id is the text before the first colon; the limit of two keeps any later
        // colons inside the finding id.
        string moduleId = key.Split(':', 2)[0];
        return report.Results.Any(r => string.Equals(r.ModuleId, moduleId, StringComparison.OrdinalIgnoreCase) && !r.Failed);
    }

    /// <summary>
    /// Planlanmış koşu — başka bir koşu sürüyorsa ya da başlatma koşulu yoksa atlanmış bir özet döndürür.
    /// </summary>
    public async Task<AutoCareRunSummary> RunScheduledAsync(
        bool elevated, IProgress<string>? progress = null, CancellationToken ct = default,
        TimeSpan? idle = null, bool gameModePaused = false)
    {
        DateTimeOffset now = _time.GetLocalNow();
        AutoCareState state = _store.Load();
        // A run already in progress yields a skipped summary without touching the store.
        if (AutoCareTriggers.IsRunning(state, now))
            return Skipped(now, AutoCareTrigger.Scheduled, state);

        // The trigger is chosen from the stored state, the current time, idle time and game-mode
        // pause; null means nothing is due.
        AutoCareTrigger? trigger = AutoCareTriggers.ForScheduledStart(state, now, idle, gameModePaused);

        if (trigger is null)
            return Skipped(now, AutoCareTrigger.Scheduled, state);
        return await RunAsync(new AutoCareRunOptions(trigger.Value, elevated), progress, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// A skipped summary keeps the current pending count so callers can still show it, with all
    /// other counts zero and the final flag set to true.
    /// </summary>
    private static AutoCareRunSummary Skipped(DateTimeOffset now, AutoCareTrigger trigger, AutoCareState state) =>
        new(now, TimeSpan.Zero, trigger, 0L, 0, 0, 0, 0, state.Pending.Count, 0,
            Array.Empty<string>(), Array.Empty<AutoCareModuleLine>(), true);

    /// <summary>Elle bir koşu ister — istek durum dosyasına yazılır.</summary>
    public static void Request(AutoCareStateStore store, AutoCareTrigger trigger, DateTimeOffset now) =>
        store.Update(s =>
        {
            // RunAsync clears both fields when any run starts, so a request stands only until the
            // next run of whatever trigger.
            s.RequestedTrigger = trigger;
            s.RequestedAt = now;
        });

    /// <summary>
    /// Approved keys leave pending and are fixed on the next run that sees them; Declined is not
    /// cleared, but the runner checks approval first, so a key in both sets is applied.
    /// </summary>
    public static void Approve(AutoCareStateStore store, IEnumerable<string> keys)
    {
        store.Update(s =>
        {
            HashSet<string> given = new(keys, StringComparer.Ordinal);
            s.Pending = [.. s.Pending.Where(p => !given.Contains(p.Key))];
            s.Approved = [.. s.Approved.Union(given, StringComparer.Ordinal)];
        });
    }

    /// <summary>
    /// Declining also withdraws any earlier approval, and declined Ask findings never return to
    /// pending.
    /// </summary>
    public static void Decline(AutoCareStateStore store, IEnumerable<string> keys)
    {
        store.Update(s =>
        {
            HashSet<string> given = new(keys, StringComparer.Ordinal);
            s.Pending = [.. s.Pending.Where(p => !given.Contains(p.Key))];
            s.Approved = [.. s.Approved.Where(k => !given.Contains(k))];
            s.Declined = [.. s.Declined.Union(given, StringComparer.Ordinal)];
        });
    }
}
