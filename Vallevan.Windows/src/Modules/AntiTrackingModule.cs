using System.Globalization;
using System.Text;
using Vallevan.Core.Journal;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Platform;
using Vallevan.Core.Settings;
using Vallevan.Windows.Platform;
using Vallevan.Windows.Rules;

namespace Vallevan.Windows.Modules;

/// <summary>İZLEME KARŞITI — Windows'un izleme ve öneri ayarlarını tek listede gösterir: reklam kimliği, Başlat ve kilit ekranı önerileri, Gezgin tanıtımları, web araması, etkinlik geçmişi, tanılama verisi ve Recall. Kapatılan ayarların önceki değerleri saklanır; "Geri al" bunları geri yazar. "Ayarları aç" o ayarın Windows sayfasını açar, "Açık kalsın" ise saklı önceki değeri siler.</summary>
[System.Runtime.Versioning.SupportedOSPlatformAttribute("windows")]
public sealed class AntiTrackingModule : CareModuleBase, IRevertWatch, IReversibleModule
{
    /// <summary>Eylem: ayarın saklı önceki değerlerini geri yaz.</summary>
    private const string ActionRestore = "restore";

    /// <summary>Eylem: ayarın Windows'taki kendi sayfasını aç.</summary>
    private const string ActionOpen = "open";

    /// <summary>Eylem: ayarı bilerek açık bırak — geri alma kaydı silinir.</summary>
    public const string ActionKeepOn = "keep-on";

    /// <summary>Yalnız-oku sorgu: Recall isteğe bağlı özelliğinin durumu.</summary>
    private const string RecallStateScript = "(Get-WindowsOptionalFeature -Online -FeatureName Recall -ErrorAction SilentlyContinue).State";

    /// <summary>Microsoft Edge kuruluysa bulunan App Paths anahtarı (HKLM).</summary>
    private const string EdgeAppPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\msedge.exe";

    /// <summary>Aynı App Paths, WOW6432 görünümünde.</summary>
    private const string EdgeAppPath32 = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\App Paths\msedge.exe";

    /// <summary>Komut çalıştırma, yetki ve yol servisleri.</summary>
    private readonly PlatformServices _services;

    /// <summary>Kayıt defteri okuma sağlayıcısı.</summary>
    private readonly IRegistry _registry;

    /// <summary>Kayıt defteri değerlerini yazan/silen düzenleyici.</summary>
    private readonly RegistryEditor _editor;

    /// <summary>Geri alma kaydının dosya yolu.</summary>
    private readonly string _storeFile;

    public AntiTrackingModule(PlatformServices services, IRegistry registry)
    {
        _services = services;
        _registry = registry;
        // The editor gets a backup directory under the app paths, apart from this module's own
        // restore file.
        _editor = new RegistryEditor(registry, services.Privileged, RegistryBackup.DefaultDirectory(services.Paths));
        // The restore file lives in the config directory, so it stays between runs and is shared
        // by scans, fixes and journal undo.
        _storeFile = Path.Combine(services.Paths.ConfigDir, "izleme-geri-al.json");
    }

    /// <summary>Modülün görünen adı.</summary>
    public override string Name => L.T("İzleme Karşıtı");

    /// <summary>Modülün ne yaptığını anlatan metin.</summary>
    public override string Description => L.T("Reklam kimliği, Başlat ve kilit ekranı önerileri, Gezgin tanıtımları, web araması, etkinlik geçmişi, tanılama verisi ve yapay zekâ özellikleri gibi izleme ayarlarını gösterir; seçtiklerinizi kapatır, eski değerleri saklar ve \"Geri al\" ile geri yazar.");

    /// <summary>Ağaçtaki grubu.</summary>
    public override ModuleCategory Category => ModuleCategory.Protection;

    /// <summary>Düzeltme düğmesinin metni ("Kapat").</summary>
    public override string FixVerb => L.C("eylem", "Kapat");

    /// <inheritdoc />
    public override string Id => "antitracking";

    /// <summary>
    /// Yalnız okuma: Windows sürümünü, Content Delivery Manager ve Edge varlığını, 26100 ve sonrasında Recall durumunu
    /// ve ayarların geçerli değerlerini geri alma kaydıyla birlikte okuyup kurallarla eşler. Recall sorgusu başarısız
    /// olursa Recall durumu boş kalır.
    /// </summary>
    protected override async Task<IReadOnlyList<Finding>> ScanCoreAsync(IProgress<ScanProgress>? progress, List<string> warnings, CancellationToken ct)
    {
        progress?.Report(new ScanProgress(L.T("Windows sürümü"), 0.10));
        // The build is parsed with the invariant culture. A missing or non-numeric value gives
        // null rather than an error.
        var build = int.TryParse(_registry.GetString(RegistryRoot.LocalMachine, @"Software\Microsoft\Windows NT\CurrentVersion", "CurrentBuild"),
            NumberStyles.Integer, CultureInfo.InvariantCulture, out var b) ? b : (int?)null;
        var env = new TrackingEnvironment
        {
            Build = build,
            Ubr = _registry.GetInt32(RegistryRoot.LocalMachine, @"Software\Microsoft\Windows NT\CurrentVersion", "UBR"),
            ContentDeliveryManagerPresent = _registry.KeyExists(RegistryRoot.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager"),
            EdgeInstalled = _registry.KeyExists(RegistryRoot.LocalMachine, EdgeAppPath) || _registry.KeyExists(RegistryRoot.LocalMachine, EdgeAppPath32),
        };

        // The Recall query runs only on build 26100 or later. If the build couldn't be read, it is
        // null and the query is skipped.
        if (build is >= 26100)
        {
            progress?.Report(new ScanProgress("Recall", 0.40));
            try
            {
                // The PowerShell query is capped at 60 seconds, so a hung feature query can't
                // stall the scan.
                var feature = await PowerShellRunner.RunAsync(_services.Commands, RecallStateScript,
                    ct, TimeSpan.FromSeconds(60)).ConfigureAwait(false);
                env = env with { RecallFeatureEnabled = AntiTrackingRules.ParseOptionalFeatureState(feature.StdOut) };
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception)
            {
                // Sorgu başarısız: Recall durumu bilinmiyor sayılır.
            }
        }

        progress?.Report(new ScanProgress(L.T("İzleme ayarları"), 0.70));
        var store = LoadStore(out var storeError);
        // An unreadable store doesn't stop the scan. The warning is shown and the settings are
        // evaluated against an empty store.
        if (storeError is not null)
        {
            warnings.Add(storeError);
        }

        // Taken once, so every finding from this scan carries the same time.
        var now = DateTimeOffset.Now;
        // All findings share one timestamp taken just before evaluation.
        var findings = AntiTrackingRules.Evaluate(env, Read, store)
            .Select(c => c.ToFinding(Id, now)).ToList();
        progress?.Report(new ScanProgress(L.T("Bitti"), 1.0));
        return findings;
    }

    /// <summary>Bir kayıt defteri değerinin anlık okuması.</summary>
    private object? Read(RegistryValueRef r) => _registry.GetValue(r.Root, r.Key, r.Name);

    /// <summary>
    /// Gösterim için Windows sürümü ("26100.3029"). Okunamazsa null; UBR yoksa yalnız ana sürüm.
    /// </summary>
    public string? CurrentOsBuild()
    {
        var build = _registry.GetString(RegistryRoot.LocalMachine, @"Software\Microsoft\Windows NT\CurrentVersion", "CurrentBuild");
        if (string.IsNullOrWhiteSpace(build))
        {
            return null;
        }
        var ubr = _registry.GetInt32(RegistryRoot.LocalMachine, @"Software\Microsoft\Windows NT\CurrentVersion", "UBR");
        // For example, CurrentBuild "26100" and UBR 3029 give "26100.3029". Without UBR, only
        // "26100" is returned.
        return ubr is null ? build.Trim() : $"{build.Trim()}.{ubr.Value.ToString(CultureInfo.InvariantCulture)}";
    }

    /// <summary>En az bir ayarın saklı önceki değeri var mı. Kayıt okunamazsa false.</summary>
    public bool IsWatching
    {
        get
        {
            var store = LoadStore(out var error);
            // The error is checked too, because an unreadable store comes back empty rather than
            // null.
            return store is not null && error is null && store.Entries.Count > 0;
        }
    }

    /// <summary>Önbellekteki bulgulardan yeniden açılmış (geri dönmüş) olanlar.</summary>
    public IReadOnlyList<Finding> RevertedFindings(ScanResult result) =>
        result.Findings.Where(f => f.Payload is TrackingCheck { State: TrackingState.Reverted }).ToList();

    /// <remarks>Önce önceki değerler kaydedilir; kaydedilemezse ayar değiştirilmez. Yazdıktan sonra değerler yeniden okunup denetlenir.</remarks>
    protected override async Task<FixOutcome> FixOneAsync(Finding finding, CancellationToken ct)
    {
        // Findings with another payload, or settings that can't be turned off, are reported as
        // already off without any change.
        if (finding.Payload is not TrackingCheck c || !c.CanTurnOff)
        {
            return new FixOutcome(finding, false, 0, L.T("Bu ayar zaten kapalı."));
        }
        var setting = c.Setting;
        var store = LoadStore(out var storeError);
        // When the store can't be read, LoadStore returns an empty store. Saving that store with
        // one new entry would overwrite every other setting's saved values, so the change is
        // refused instead.
        if (storeError is not null)
        {
            return new FixOutcome(finding, false, 0, storeError + " " + L.T("Güvenlik için değiştirilmedi."));
        }
        // The existing entry is handed to the rules along with the current values, so an entry
        // captured by an earlier turn-off is available when this one is built.
        var entry = AntiTrackingRules.CaptureRestore(setting, Read, DateTimeOffset.Now, store.Get(setting.Id));
        // The previous values are saved before anything is written to Windows. If the save fails,
        // the method returns before the write, so a setting is never turned off without a way
        // back.
        var saveError = SaveStore(store.With(entry));
        if (saveError is not null)
        {
            return new FixOutcome(finding, false, 0, L.T($"Önceki değerler kaydedilemediği için değiştirilmedi: {saveError}"));
        }
        var error = await _editor.SetValuesAsync(AntiTrackingRules.OffAssignments(setting), ct).ConfigureAwait(false);
        if (error is not null)
        {
            return new FixOutcome(finding, false, 0, Explain(error, setting));
        }
        // Values are read back after the write, because a write can succeed yet leave the value
        // unchanged. Any value that still isn't off is listed in the failure message.
        var left = setting.Values.Where(v => !v.IsOff(Read(v.Ref))).ToList();
        return left.Count == 0 ? new FixOutcome(finding, true)
            : new FixOutcome(finding, false, 0, L.T($"Yazıldı ama değer değişmemiş görünüyor: {string.Join(", ", left)}."));
    }

    /// <summary>Yönetici yetkisi isteyen ayarda erişim hatasına açıklama ekler; diğer durumlarda metin olduğu gibi kalır.</summary>
    private static string Explain(string error, TrackingSetting setting) =>
        setting.RequiresElevation && error.Contains("access", StringComparison.OrdinalIgnoreCase)
            ? error + " " + L.T("Bu ayar yönetici yetkisi ister; Vallevan'ı yönetici olarak başlatıp yeniden deneyin.")
            : error;

    /// <remarks>Kapatılmış ayarda "Geri al", açık ayarda "Açık kalsın", sayfası olan ayarda "Ayarları aç".</remarks>
    public override IReadOnlyList<FindingAction> GetActions(Finding finding)
    {
        if (finding.Payload is not TrackingCheck c)
        {
            return Array.Empty<FindingAction>();
        }
        var actions = new List<FindingAction>();
        // "Restore" is offered only while the setting is in the state of having been turned off by
        // this tool.
        if (c.State == TrackingState.OffByVallevan)
        {
            actions.Add(new FindingAction(ActionRestore, L.T("Geri al"), false, c.Setting.RequiresElevation));
        }
        // OnDrifted is a setting that was turned off here and is now on again.
        if (c.State == TrackingState.Reverted)
        {
            // Ayar bilerek açık bırakılabilir; o zaman geri alma kaydı silinir.
            actions.Add(new FindingAction(ActionKeepOn, L.T("Açık kalsın"), false, false));
        }
        // "Open settings" appears for any state, as long as the setting has a page.
        if (c.Setting.OpenTarget is not null)
        {
            actions.Add(new FindingAction(ActionOpen, L.T("Ayarları aç"), false, false));
        }
        return actions;
    }

    /// <summary>Bulgunun eylemini çalıştırır: sayfayı aç, geri al ya da açık bırak.</summary>
    public override async Task<ActionResult> RunActionAsync(Finding finding, FindingAction action, CancellationToken ct)
    {
        if (finding.Payload is not TrackingCheck c)
        {
            return ActionResult.Fail(L.T("Bu modülde böyle bir eylem yok."));
        }
        switch (action.Id)
        {
            case ActionOpen:
                // The target is checked again because the action can arrive without GetActions
                // having offered it.
                return c.Setting.OpenTarget is { } target ? ShellLauncher.Open(target, null) : ActionResult.Fail(L.T("Bu ayarın açılacak sayfası yok."));
            case ActionRestore:
                return await RestoreAsync(c.Setting, ct).ConfigureAwait(false);
            case ActionKeepOn:
                return KeepOn(c.Setting);
            default:
                return ActionResult.Fail(L.T("Bu modülde böyle bir eylem yok."));
        }
    }

    /// <summary>"Açık kalsın": bu ayarın saklı önceki değeri silinir; Windows'a hiçbir şey yazılmaz. Kayıt okunamazsa denenmez, yazılamazsa söylenir.</summary>
    private ActionResult KeepOn(TrackingSetting setting)
    {
        var store = LoadStore(out var error);
        if (error is not null)
        {
            return ActionResult.Fail(error);
        }
        // Having no entry counts as success, so "Keep on" can be repeated without error.
        if (store.Get(setting.Id) is null)
        {
            return ActionResult.Ok(string.Format(L.T("{0}: zaten kayıt yok."), setting.DisplayTitle), true);
        }
        // Only the store changes here. The setting's current value in Windows is left as it is.
        var saveError = SaveStore(store.Without(setting.Id));
        return saveError is null
            ? ActionResult.Ok(string.Format(L.T("{0}: açık kalacak; Vallevan bunu artık \"geri açılan\" saymaz."), setting.DisplayTitle), true)
            : ActionResult.Fail(string.Format(L.T("Geri alma kaydı güncellenemedi: {0}"), saveError));
    }

    /// <summary>Saklı önceki değerleri geri yazar (ya da önceden olmayan değerleri siler), sonra kaydı atar. Kayıt okunamazsa denenmez, güncellenemezse söylenir.</summary>
    private async Task<ActionResult> RestoreAsync(TrackingSetting setting, CancellationToken ct)
    {
        var store = LoadStore(out var error);
        if (error is not null)
        {
            return ActionResult.Fail(error);
        }
        var entry = store.Get(setting.Id);
        // Without a saved entry there is nothing to write back, so the restore fails without
        // touching Windows.
        if (entry is null)
        {
            return ActionResult.Fail(L.T("Bu ayar için saklanmış önceki değer bulunamadı; Windows Ayarları'ndan elle açabilirsiniz."));
        }
        // Values that didn't exist before the turn-off come back as deletions, not as assignments.
        var (assignments, deletions) = AntiTrackingRules.RestoreOperations(entry);
        var errors = new List<string>();
        // Writes and deletes run separately. A failed write doesn't stop the deletes, and errors
        // from both are collected.
        if (assignments.Count > 0)
        {
            var editError = await _editor.SetValuesAsync(assignments, ct).ConfigureAwait(false);
            if (editError is not null)
            {
                errors.Add(Explain(editError, setting));
            }
        }
        if (deletions.Count > 0)
        {
            var deleteOutcome = await _editor.DeleteAsync(deletions, ct).ConfigureAwait(false);
            errors.AddRange(deleteOutcome.Errors);
        }
        if (errors.Count > 0)
        {
            return ActionResult.Fail(L.T($"Geri alınamadı: {string.Join(" · ", errors)}"));
        }
        // The entry is removed only after every write and delete has succeeded. On any error it
        // stays, so "Restore" can be retried.
        var saveError = SaveStore(store.Without(setting.Id));
        // At this point the values are already back in Windows, so the outcome stays a success
        // even if the entry couldn't be removed. The message only carries a warning.
        var warning = saveError is null ? "" : " (" + L.T($"Geri alma kaydı güncellenemedi: {saveError}") + ")";
        return ActionResult.Ok(L.T($"{setting.DisplayTitle}: önceki değerler geri yazıldı.") + warning, true);
    }

    /// <summary>Geri alma kaydını okur. Okunamazsa boş kayıt ve hata metni döner.</summary>
    private TrackingRestoreStore LoadStore(out string? error)
    {
        error = null;
        try
        {
            return TrackingRestoreStore.Deserialize(StateFile.Read(_storeFile));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException
                                      or FormatException or NotSupportedException)
        {
            // The store is returned empty, and the error text is how callers tell "no entries"
            // apart from "couldn't read". Every writer checks it before saving.
            error = string.Format(L.T("Geri alma kaydı okunamadı ({0}): {1}"), _storeFile, ex.Message);
            return new TrackingRestoreStore(null);
        }
    }

    /// <summary>Kaydedilemezse sebebi döner, başarılıysa null.</summary>
    private string? SaveStore(TrackingRestoreStore store) => StateFile.Write(_storeFile, store.Serialize());

    /// <summary>Günlük için geri alma bilgisi: başarılı kapatma geri alınabilir; başarılı "Geri al" geri alınamaz olarak kaydedilir; diğer eylemler ve başarısız değişiklikler kaydedilmez.</summary>
    public UndoInfo? DescribeUndo(AppliedChange change)
    {
        if (change.Finding.Payload is not TrackingCheck c)
        {
            return null;
        }
        // A successful restore is logged as not reversible, and a failed one is not logged at all.
        if (change.Action is { Id: ActionRestore })
        {
            return change.Success
                ? UndoInfo.NotReversible(L.T("Yeniden kapatmak için İzleme Karşıtı'nda \"Kapat\"ı kullanın."),
                    string.Format(L.T("{0}: önceki değerler geri yazıldı"), c.Setting.DisplayTitle), ChangeKind.Setting)
                : null;
        }
        // Other actions ("Open settings", "Keep on") and failed turn-offs leave no journal entry.
        // Only a successful turn-off becomes undoable.
        if (change.Action is not null || !change.Success)
        {
            return null;
        }
        // Only the setting id and title go into the journal. The previous values stay in the store
        // file, so undo depends on that file still holding the entry.
        return UndoInfo.Undoable(new TrackingUndo(c.Setting.Id, c.Setting.DisplayTitle),
            string.Format(L.T("{0} kapatıldı"), c.Setting.DisplayTitle), ChangeKind.Setting,
            note: L.T("Vallevan'tan önceki değerler geri yazılır."));
    }

    /// <summary>Günlükteki kapatmayı geri alır: saklı önceki değerleri geri yazar ve kaydı atar. Kayıt yoksa reddedilir.</summary>
    public async Task<UndoResult> UndoAsync(JournalEntry entry, CancellationToken ct)
    {
        var undo = entry.UndoAs<TrackingUndo>();
        if (undo is null)
        {
            return UndoResult.Fail(L.T("Geri alma kaydı okunamadı."));
        }
        var store = LoadStore(out var error);
        if (error is not null)
        {
            return UndoResult.Fail(error);
        }
        var saved = store.Get(undo.Setting);
        if (saved is null)
        {
            // A missing entry usually means the setting was already restored or kept on through
            // the module's own actions.
            return UndoResult.Fail(L.T($"{undo.Title}: saklanmış önceki değer yok (zaten geri alınmış olabilir)."));
        }
        var (assignments, deletions) = AntiTrackingRules.RestoreOperations(saved);
        var errors = new List<string>();
        if (assignments.Count > 0)
        {
            var editError = await _editor.SetValuesAsync(assignments, ct).ConfigureAwait(false);
            if (editError is not null)
            {
                // Unlike RestoreAsync, the edit error is added unchanged, with no elevation hint.
                errors.Add(editError);
            }
        }
        if (deletions.Count > 0)
        {
            var outcome = await _editor.DeleteAsync(deletions, ct).ConfigureAwait(false);
            errors.AddRange(outcome.Errors);
        }
        if (errors.Count > 0)
        {
            return UndoResult.Fail(L.T($"Geri alınamadı: {string.Join(" · ", errors)}"));
        }
        // The entry is removed only after all writes and deletes succeed. A failed save is
        // reported as a warning, because the values are already restored.
        var saveError = SaveStore(store.Without(undo.Setting));
        var warning = saveError is null ? "" : " (" + L.T($"Geri alma kaydı güncellenemedi: {saveError}") + ")";
        return UndoResult.Ok(L.T($"{undo.Title}: önceki değerler geri yazıldı.") + warning);
    }

    /// <summary>Günlükte saklanan geri alma bilgisi: ayarın kimliği ve görünen adı.</summary>
    public sealed record TrackingUndo(string Setting, string Title);
}
