/*
 * Benchmarks the current DNS servers against targets built from the live system state and turns
 * the ranked results into read-only findings, then lets the caller point every connection at a
 * chosen server list, return them to automatic, or restore an earlier setting. Each change path
 * reads the state through the configurator, stops if the system reports it cannot change, stores
 * prior per-connection settings in the settings store before applying, and applies the new list.
 * It then polls the state until the expected primary server appears and deletes stored records
 * that the system now matches. That stored list is shared by UseAsync, ResetToAutomaticAsync and
 * both undo paths. A connection is stored only when it has no record yet, so the earliest setting
 * survives repeated changes.
 */
using Vallevan.Core.Journal;
using Vallevan.Core.Localization;
using Vallevan.Core.Network;
using Vallevan.Core.Settings;

namespace Vallevan.Core.Modules.Common;

/// <summary>
/// DNS hız testi ve karşılaştırma; öneriyi uygulama, otomatiğe (DHCP) dönüş ve geri alma.
/// </summary>
public sealed class DnsModule : CareModuleBase, IReversibleModule
{
    public const string ModuleId = "dns";

    private readonly ISettingsProvider _settings;
    private readonly IDnsConfigurator _configurator;
    private readonly IDnsProber _prober;
    private readonly DnsBenchmarkOptions _options;
    /// <summary>
    /// Wait before each read in SettleAndReadAsync; a zero or negative value skips the wait, which
    /// keeps repeated reads instant. With the one-second default, verification takes up to four
    /// seconds.
    /// </summary>
    private readonly TimeSpan _settleDelay;

    public static string PrivacyNote =>
        L.T("Test yalnızca listedeki sunuculara, herkese açık alan adları için DNS sorgusu gönderir; " +
            "başka hiçbir yere bir şey gönderilmez.");

    public DnsModule(ISettingsProvider settings, IDnsConfigurator configurator,
                     IDnsProber? prober = null, DnsBenchmarkOptions? options = null,
                     TimeSpan? settleDelay = null)
    {
        _settings = settings;
        _configurator = configurator;
        // Optional dependencies fall back to concrete defaults, so only the settings store and the
        // configurator must be supplied.
        _prober = prober ?? new UdpDnsProber();
        _options = options ?? new DnsBenchmarkOptions();
        _settleDelay = settleDelay ?? TimeSpan.FromSeconds(1);
    }

    public override string Id => ModuleId;
    public override string Name => L.T("DNS Hız Testi");
    public override string Description => L.T(
        "Şu anki DNS sunucunuzu Cloudflare, Google, Quad9 ve AdGuard ile ölçüp karşılaştırır; " +
        "belirgin ölçüde hızlısı varsa önerir, sorarak geçer ve istediğinizde otomatiğe (DHCP) döner.");
    public override ModuleCategory Category => ModuleCategory.Tools;
    public override bool IncludedInQuickCare => false;
    /// <summary>
    /// Every finding below is built with CanFix false; DNS changes happen through UseAsync,
    /// ResetToAutomaticAsync and the undo methods instead.
    /// </summary>
    public override bool SupportsFix => false;

    public DnsBenchmarkOptions Options => _options;

    /// <summary>Değişiklikten önce kaydedilen bağlantı ayarları.</summary>
    public IReadOnlyList<DnsConnectionSetting> SavedPrevious => _settings.Current.DnsPrevious;

    public Task<DnsSystemState> ReadStateAsync(CancellationToken ct) => _configurator.ReadAsync(ct);

    // ── Tarama ──────────────────────────────────────────────────────────────────

    protected override async Task<IReadOnlyList<Finding>> ScanCoreAsync(
        IProgress<ScanProgress>? progress, List<string> warnings, CancellationToken ct)
    {
        // Benchmark progress is translated to ScanProgress using its Current and Fraction. When
        // the scan has no progress sink, null is passed on rather than a wrapper.
        var result = await RunTestAsync(
            progress is null ? null : new Relay<DnsBenchmarkProgress>(
                benchmarkProgress => progress.Report(new ScanProgress(
                    benchmarkProgress.Current, benchmarkProgress.Fraction))),
            ct).ConfigureAwait(false);

        warnings.AddRange(result.State.Warnings);
        // The reason is added only when the state says changes are impossible and a reason text is
        // present.
        if (!result.State.CanChange && result.State.CannotChangeReason is { } reason)
            warnings.Add(reason);

        var findings = new List<Finding>
        {
            new()
            {
                // The first finding, with the fixed id, holds the recommendation text and the
                // privacy note; the ranking rows follow it.
                Id = "oneri",
                ModuleId = Id,
                Group = L.T("Öneri"),
                Title = result.Report.Recommendation.Text,
                Detail = PrivacyNote,
                CanFix = false,
                SelectedByDefault = false,
            },
        };

        foreach (var row in result.Report.Results)
        {
            var target = row.Target;
            var now = target.IsCurrent ? L.T(" (şu anki)") : "";
            // One finding per result row, keyed by address text with the row attached as Payload.
            // A row with Rank 2 gets a title starting "2. ", and a row with no rank gets no
            // prefix.
            findings.Add(new Finding
            {
                Id = target.AddressText,
                ModuleId = Id,
                Group = target.IsLocalCache
                    ? L.T("Yerel önbellek (karşılaştırmaya girmez)")
                    : L.T("Sıralama"),
                Title = $"{(row.Rank is { } rank ? $"{rank}. " : "")}{target.Name} · {target.AddressText}{now}",
                Detail = L.T($"Medyan {DnsFormat.Ms(row.MedianMs)} · p90 {DnsFormat.Ms(row.P90Ms)} · " +
                             $"başarısız {DnsFormat.Failures(row)} · {target.Note}"),
                CanFix = false,
                SelectedByDefault = false,
                Payload = row,
            });
        }

        return findings;
    }

    /// <summary>
    /// Calls the wrapped delegate directly on the reporting thread, holding a lock so reports
    /// arriving from several threads never run the outer callback at the same time.
    /// </summary>
    private sealed class Relay<T> : IProgress<T>
    {
        private readonly Action<T> _report;
        private readonly Lock _gate = new();

        public Relay(Action<T> report) => _report = report;

        public void Report(T value)
        {
            lock (_gate)
                _report(value);
        }
    }

    /// <summary>
    /// The state is read first because the target list is built from it, and the result returns
    /// that same state alongside the report.
    /// </summary>
    public async Task<DnsTestResult> RunTestAsync(IProgress<DnsBenchmarkProgress>? progress, CancellationToken ct)
    {
        var state = await _configurator.ReadAsync(ct).ConfigureAwait(false);
        var targets = DnsTarget.Build(state);
        var report = await new DnsBenchmark(_prober, _options).RunAsync(targets, progress, ct).ConfigureAwait(false);
        return new DnsTestResult(state, report);
    }

    // ── Öneriyi uygula ──────────────────────────────────────────────────────────

    public async Task<DnsChangeOutcome> UseAsync(IReadOnlyList<string> servers, string label, CancellationToken ct)
    {
        // An empty list is rejected before anything is read, because servers[0] later serves as
        // the primary to verify.
        if (servers.Count == 0)
            return new DnsChangeOutcome(false, L.T("Sunucu verilmedi."), null);

        var state = await _configurator.ReadAsync(ct);
        if (!state.CanChange)
            return new DnsChangeOutcome(false,
                state.CannotChangeReason ?? L.T("Bu sistemde DNS değiştirilemiyor."), state);

        // Recording must come before applying; a non-null message means the save failed, and
        // nothing is changed.
        var remembered = RememberPrevious(state.Connections);
        if (remembered is not null)
            return new DnsChangeOutcome(false, remembered, state);

        // Snapshot of the moment just before this change; DescribeChange uses it for journal undo,
        // independently of the stored records.
        var before = Snapshot(state);
        var result = await _configurator.ApplyAsync(
            state.Connections.Select(c => c.With(servers)).ToList(), ct);

        // The state is re-read and pruned even when applying failed, so the message shows what the
        // system actually uses.
        var after = await SettleAndReadAsync(servers[0], ct);
        PruneSaved(after);

        if (!result.Success)
            return new DnsChangeOutcome(false,
                L.T($"DNS değiştirilemedi: {string.Join(" · ", result.Errors)} Şu an kullanılan: {after.ServersText}."),
                after) { Before = before };

        // Applying succeeded but the primary did not appear within the polling attempts. This is
        // still reported as success, with the note that it takes effect after reconnecting.
        if (!after.Servers.Any(s => s.Address.ToString() == servers[0]))
            return new DnsChangeOutcome(true,
                L.T($"Ayar kaydedildi ama sistem şu an hâlâ {after.ServersText} kullanıyor; " +
                    $"bağlantı yeniden kurulunca geçerli olur."),
                after) { Before = before };

        return new DnsChangeOutcome(true,
            L.T($"DNS değişti ({label}): şu an kullanılan {after.ServersText}."), after) { Before = before };
    }

    /// <summary>Tüm bağlantıları otomatik (DHCP) DNS'e döndürür.</summary>
    public async Task<DnsChangeOutcome> ResetToAutomaticAsync(CancellationToken ct)
    {
        var state = await _configurator.ReadAsync(ct);
        if (!state.CanChange)
            return new DnsChangeOutcome(false,
                state.CannotChangeReason ?? L.T("Bu sistemde DNS değiştirilemiyor."), state);

        // Already automatic: returns success without writing, saving records or setting Before, so
        // DescribeChange treats it as not reversible.
        if (state.Connections.All(c => c.IsAutomatic))
            return new DnsChangeOutcome(true,
                L.T($"DNS zaten otomatik (DHCP): şu an kullanılan {state.ServersText}."), state);

        var remembered = RememberPrevious(state.Connections);
        if (remembered is not null)
            return new DnsChangeOutcome(false, remembered, state);

        var before = Snapshot(state);
        var result = await _configurator.ApplyAsync(
            state.Connections.Select(c => c.With(Array.Empty<string>())).ToList(), ct);

        var after = await SettleAndReadAsync(null, ct);
        PruneSaved(after);

        if (!result.Success)
            return new DnsChangeOutcome(false,
                L.T($"Otomatiğe dönülemedi: {string.Join(" · ", result.Errors)} Şu an kullanılan: {after.ServersText}."),
                after) { Before = before };

        return new DnsChangeOutcome(true,
            L.T($"Otomatik (DHCP) DNS'e dönüldü: şu an kullanılan {after.ServersText}."), after) { Before = before };
    }

    /// <summary>Bu sürüm uygulamadan ÖNCE ne ayarlanmışsa onu döndürür (geri al).</summary>
    public Task<DnsChangeOutcome> UndoAsync(CancellationToken ct)
    {
        // Uses the stored records, which reflect the earliest setting, while journal undo uses the
        // Before snapshot of one specific change.
        var saved = SavedPrevious;
        if (saved.Count == 0)
            return Task.FromResult(new DnsChangeOutcome(false, L.T("Geri alınacak bir DNS değişikliği yok."), null));

        return RestoreAsync(saved, L.T("Önceki DNS ayarına dönüldü"), ct);
    }

    // ── Geri alma ───────────────────────────────────────────────────────────────

    /// <summary>DNS değişikliğinin geri alma tarifi.</summary>
    public UndoInfo DescribeChange(DnsChangeOutcome? outcome, string title)
    {
        // Not reversible when the outcome is null, failed, or has no Before connections.
        if (outcome?.Success != true || outcome.Before is not { Count: > 0 } before)
            return UndoInfo.NotReversible(
                L.T("DNS değişmedi."), title, ChangeKind.Network);

        return UndoInfo.Undoable(
            new DnsUndo(before.Select(static c => c.Copy()).ToList()),
            title, ChangeKind.Network,
            note: L.T("Değişiklikten önceki DNS ayarına döner; bağlantı bir an kesilebilir."));
    }

    /// <summary>
    /// No undo description is given from an applied change; DescribeChange is the source of undo
    /// data.
    /// </summary>
    public UndoInfo? DescribeUndo(AppliedChange change) => null;

    public async Task<UndoResult> UndoAsync(JournalEntry entry, CancellationToken ct)
    {
        // A journal entry that cannot be read as DnsUndo, or holds no connections, fails without
        // touching the system.
        var before = entry.UndoAs<DnsUndo>()?.Connections;
        if (before is not { Count: > 0 })
            return UndoResult.Fail(L.T("Önceki DNS ayarı kaydı okunamadı."));

        var outcome = await RestoreAsync(before,
            L.T("Değişiklikten önceki DNS ayarına dönüldü"), ct);
        return new UndoResult(outcome.Success, outcome.Message);
    }

    /// <summary>Geri alma tarifi — değişiklikten önceki bağlantı ayarları.</summary>
    public sealed record DnsUndo(List<DnsConnectionSetting> Connections);

    /// <summary>Verilen bağlantı ayarlarını uygular, sistemi okuyup sonucu bildirir — geri alma
    /// burayı kullanır.</summary>
    private async Task<DnsChangeOutcome> RestoreAsync(
        IReadOnlyList<DnsConnectionSetting> saved, string successText, CancellationToken ct)
    {
        // Shared by both undo paths; stored settings are applied only to connections that exist
        // right now.
        var state = await _configurator.ReadAsync(ct);
        if (!state.CanChange)
            return new DnsChangeOutcome(false,
                state.CannotChangeReason ?? L.T("Bu sistemde DNS değiştirilemiyor."), state);

        // Şu an etkin olmayan bağlantılar atlanır; kayıtları sonra geri alınmak üzere kalır.
        var reconciled = new List<DnsConnectionSetting>();
        var deferred = new List<string>();
        foreach (var entry in saved)
        {
            // Matched by Id. Unmatched entries are listed by name and left in the store, since
            // PruneSaved removes only records matching a live connection.
            var match = state.Connections.FirstOrDefault(c => c.Id == entry.Id);
            if (match is null) { deferred.Add(entry.Name); continue; }

            var copy = entry.Copy();
            copy.Device = match.Device; // Sistem isimleri değişmiş olabilir — sistemdeki kullanılır.
            // SavedAt is cleared because this copy is applied to the system, not kept as a stored
            // record.
            copy.SavedAt = null;
            reconciled.Add(copy);
        }

        // If no saved connection is active, nothing is applied and the deferred names are
        // reported.
        if (reconciled.Count == 0)
            return new DnsChangeOutcome(false,
                L.T($"Kaydedilen bağlantı şu an etkin değil ({string.Join(", ", deferred)}); " +
                    $"etkinleşince yeniden deneyin."), state);

        var before = Snapshot(state);
        var result = await _configurator.ApplyAsync(reconciled, ct);

        // The first server of any reconciled connection is the one verified; if all are automatic,
        // this is null and only one read is made.
        var verifyWith = reconciled.SelectMany(c => c.Servers).FirstOrDefault();
        var after = await SettleAndReadAsync(verifyWith, ct);
        PruneSaved(after);

        var note = deferred.Count > 0
            ? L.T($" Etkin olmayan bağlantılar sonra geri alınabilir: {string.Join(", ", deferred)}.")
            : "";

        if (!result.Success)
            return new DnsChangeOutcome(false,
                L.T($"Geri alınamadı: {string.Join(" · ", result.Errors)} Şu an kullanılan: {after.ServersText}."),
                after) { Before = before };

        return new DnsChangeOutcome(true,
            L.T($"{successText} ({string.Join(", ", reconciled.Select(c => c.Describe()).Distinct())}): " +
                $"şu an kullanılan {after.ServersText}.{note}"), after) { Before = before };
    }

    /// <summary>
    /// Deep copies, so the snapshot is not tied to connection objects the state may still hold.
    /// </summary>
    private static List<DnsConnectionSetting> Snapshot(DnsSystemState state) =>
        state.Connections.Select(c => c.Copy()).ToList();

    /// <summary>
    /// Sistemde zaten kaydedilen ayara dönmüş bağlantıların kaydını siler.
    /// </summary>
    private void PruneSaved(DnsSystemState after)
    {
        // A record is removed when the live connection with the same Id has the same config. The
        // change is made on a clone and saved once; IO or access errors leave the records for a
        // later prune.
        var current = _settings.Current;
        var restored = current.DnsPrevious
            .Where(p => after.Connections.FirstOrDefault(c => c.Id == p.Id) is { } match && SameConfig(match, p))
            .Select(p => p.Id)
            .ToHashSet();
        if (restored.Count == 0)
            return;

        try
        {
            var next = current.Clone();
            next.DnsPrevious.RemoveAll(p => restored.Contains(p.Id));
            _settings.Save(next);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Önemsiz: bir sonraki geri alma aynı şeyi yapar.
        }
    }

    /// <summary>
    /// Only IgnoreAutoDns and the ordered server list are compared, so [a, b] and [b, a] differ
    /// while device and name are ignored.
    /// </summary>
    public static bool SameConfig(DnsConnectionSetting a, DnsConnectionSetting b) =>
        a.IgnoreAutoDns == b.IgnoreAutoDns && a.Servers.SequenceEqual(b.Servers);

    private string? RememberPrevious(IReadOnlyList<DnsConnectionSetting> connections)
    {
        var current = _settings.Current;
        // Connections that already have a record are skipped. If automatic is changed to X and
        // then X to Y, the record still holds automatic, and UndoAsync returns there.
        var fresh = connections
            .Where(c => !current.DnsPrevious.Any(p => p.Id == c.Id))
            .ToList();
        if (fresh.Count == 0)
            return null;

        try
        {
            var next = current.Clone();
            // One timestamp marks every record added in this call.
            var now = DateTimeOffset.Now;
            foreach (var connection in fresh)
            {
                var copy = connection.Copy();
                copy.SavedAt = now;
                next.DnsPrevious.Add(copy);
            }
            _settings.Save(next);
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Önceden kaydedilmediyse geri alınamayacak ayarlar — sessizce uygulamak yanlış.
            return L.T($"Önceki DNS ayarı kaydedilemediği için hiçbir şey değiştirilmedi: {ex.Message}");
        }
    }

    /// <summary>
    /// Each attempt waits, then reads, for at most four reads. If the expected primary never
    /// appears, the last state read is returned anyway. The delay honours cancellation.
    /// </summary>
    private async Task<DnsSystemState> SettleAndReadAsync(string? expectedPrimary, CancellationToken ct)
    {
        // Yeni ayar sisteme biraz gecikmeyle yansır; birkaç kez okunur.
        const int maxAttempts = 4;
        DnsSystemState state;
        var attempt = 0;
        do
        {
            if (_settleDelay > TimeSpan.Zero)
                await Task.Delay(_settleDelay, ct);

            state = await _configurator.ReadAsync(ct);
            // A null expectation ends the loop after the first read; otherwise a server whose
            // address text equals the expected primary ends it.
            if (expectedPrimary is null || state.Servers.Any(s => s.Address.ToString() == expectedPrimary))
                break;
            attempt++;
        }
        while (attempt < maxAttempts);
        return state;
    }
}
