/*
 * Drives a removal wizard through a series of stages, and the Stage value selects what the view
 * shows. In single-program mode, InitializeAsync resolves the argument and prepares a preview.
 * StartAsync then either relaunches elevated or creates a restore point and runs the uninstaller,
 * after which ScanAsync lists the leftovers for review and DeleteSelectedAsync removes the chosen
 * ones. In batch mode, created with a list of already-uninstalled targets, initialization goes
 * straight to one combined scan, and deletion goes through RemoveManyAsync and FinishBatch. The
 * fields _target, _preview, _step, _plan and _batchPlan are filled in that order as the flow
 * advances, and one cancellation source is shared by every background call.
 */
using System.Collections.ObjectModel;
using Avalonia;
using Vallevan.Core.Localization;
using Vallevan.Core.Journal;
using Vallevan.Core.Util;
using Vallevan.Windows.Removal;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Vallevan.App.ViewModels;

// Kaldırma sihirbazı: kendi kendine ilerleyen bir akış. Kullanıcı yalnızca süreci başlatır,
// programın kendi kaldırıcısını çalıştırır, gösterilen listeyi gözden geçirip onaylar.
public partial class RemovalWizardViewModel : ViewModelBase
{
    private readonly RemovalSession _session;
    private readonly string _argument;              // başlangıç sorgusu (ID, ad, yol)
    /// <summary>
    /// Receives the target's Link. A null return means the elevated relaunch went ahead and this
    /// wizard closes; a non-null return is a message shown as a notice while the wizard stays where
    /// it is.
    /// </summary>
    private readonly Func<string, string?>? _relaunchElevated;
    /// <summary>
    /// Shared by every background call. Close and Cancel both cancel it, and because it is readonly
    /// it is never replaced, so any later call observes cancellation, and the resulting
    /// OperationCanceledException is swallowed by the catch blocks.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Set by InitializeAsync in single mode only. It stays null in batch mode, which is why
    /// StartAsync and ContinueAnywayAsync do nothing there.
    /// </summary>
    private RemovalTarget? _target;
    private RemovalPreview? _preview;
    /// <summary>
    /// Holds the uninstaller's result. ScanAsync, DeleteSelectedAsync and SkipLeftovers pass it on,
    /// and it stays null if StartAsync never reached the uninstaller.
    /// </summary>
    private UninstallStep? _step;
    private RemovalPlan? _plan;
    // Toplu kaldırma kipi bu liste doluyken çalışır.
    private readonly IReadOnlyList<RemovalTarget>? _batch;
    /// <summary>
    /// Set only by a batch scan. Its presence, not IsBatch, is what ScanAsync's empty-plan branch
    /// and DeleteSelectedAsync check to pick the batch path.
    /// </summary>
    private BatchRemovalPlan? _batchPlan;

    // Gösterim sırası: ilk önce gerçek kayıt defteri girdileri, sonra klasörler.
    private static readonly RemovalItemKind[] DisplayOrder =
    [
        RemovalItemKind.RegistryEntry, RemovalItemKind.InstallerRegistration, RemovalItemKind.Service,
        RemovalItemKind.ScheduledTask, RemovalItemKind.FirewallRule, RemovalItemKind.UrlProtocol,
        RemovalItemKind.AppPath, RemovalItemKind.Folder, RemovalItemKind.Shortcut,
        RemovalItemKind.BackgroundTaskRegistration, RemovalItemKind.AppInstallation,
        RemovalItemKind.AppModelRepository, RemovalItemKind.StateRepository,
        RemovalItemKind.AppStateNotification, RemovalItemKind.ExplorerLayout,
    ];

    /// <summary>
    /// Copied from the plan's Note after every scan.
    /// </summary>
    [ObservableProperty] public partial string PlanNote { get; private set; }

    /// <summary>
    /// Rebuilt by ShowPreview. HasNotes is computed from Count and is refreshed by an explicit
    /// OnPropertyChanged call.
    /// </summary>
    public ObservableCollection<string> Notes { get; } = new();
    public ObservableCollection<string> Steps { get; } = new();
    /// <summary>
    /// Cleared and refilled on each scan, one group per item kind.
    /// </summary>
    public ObservableCollection<RemovalGroupViewModel> Groups { get; } = new();
    /// <summary>
    /// Filled by the scan and then appended to, not cleared, by Finish or FinishBatch, so skips
    /// from scanning and from removal appear together.
    /// </summary>
    public ObservableCollection<string> SkippedLines { get; } = new();
    public ObservableCollection<string> FailedLines { get; } = new();

    /// <summary>
    /// Single-program mode. Nothing runs until InitializeAsync is called.
    /// </summary>
    public RemovalWizardViewModel(RemovalSession session, string argument, Func<string, string?>? relaunchElevated)
    {
        _session = session;
        _argument = argument;
        _relaunchElevated = relaunchElevated;
    }

    // Kaldırıcısı biten programların birikmiş kalıntıları: tek taramada gösterilir, seçilenlerin
    // programına bölünüp her birine kendi kararı uygulanır.
    public RemovalWizardViewModel(RemovalSession session, IReadOnlyList<RemovalTarget> uninstalled)
    {
        // Batch mode has no query and no elevation delegate, so the relaunch path in StartAsync
        // cannot be taken.
        _session = session;
        _argument = "";
        _relaunchElevated = null;
        _batch = uninstalled;
    }

    public bool IsBatch => _batch is not null;

    public string ReviewText => IsBatch
        ? L.T("Kaldırılan programlardan kalanlar bulundu: hepsi tek listede. Her öğe programına ait olduğu kanıtlanmış; seçilenler silinir (klasörler Geri Dönüşüm Kutusu'na, kayıt defteri önce yedeklenir).")
        : L.T("Programdan kalanlar bulundu. Hepsi bu programa ait olduğu kanıtlanmış öğeler; seçilenler silinir (klasörler Geri Dönüşüm Kutusu'na, kayıt defteri önce yedeklenir).");

    public event Action? CloseRequested;

    /// <summary>
    /// Every derived stage flag must be listed here, because those flags are plain getters that
    /// raise no notification of their own.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsLoading), nameof(IsFailed), nameof(IsReady),
        nameof(IsWorking), nameof(IsUninstallProblem), nameof(IsReview), nameof(IsDone), nameof(ShowProgress), nameof(ShowClose))]
    public partial RemovalWizardStage Stage { get; private set; }

    public bool IsLoading => Stage == RemovalWizardStage.Loading;
    public bool IsFailed => Stage == RemovalWizardStage.Failed;
    public bool IsReady => Stage == RemovalWizardStage.Ready;
    public bool IsWorking => Stage == RemovalWizardStage.Working;
    public bool IsUninstallProblem => Stage == RemovalWizardStage.UninstallProblem;
    public bool IsReview => Stage == RemovalWizardStage.Review;
    public bool IsDone => Stage == RemovalWizardStage.Done;
    public bool ShowProgress => Stage is RemovalWizardStage.Loading or RemovalWizardStage.Working;
    public bool ShowClose => Stage is RemovalWizardStage.Failed or RemovalWizardStage.Done;

    public string Title => L.T("Kaldırma sihirbazı");

    [ObservableProperty] public partial string ProgramName { get; private set; } = "";
    [ObservableProperty] public partial string Details { get; private set; }
    [ObservableProperty] public partial string InstallFolder { get; private set; }
    [ObservableProperty] public partial string? SizeText { get; private set; }
    [ObservableProperty] public partial string? SourceText { get; private set; }
    [ObservableProperty] public partial string StatusText { get; private set; } = L.T("Program aranıyor…");
    [ObservableProperty] public partial double ProgressValue { get; private set; }
    /// <summary>
    /// Starts indeterminate; only DeleteSelectedAsync switches to a measured bar.
    /// </summary>
    [ObservableProperty] public partial bool ProgressIndeterminate { get; private set; } = true;
    [ObservableProperty] public partial string ErrorText { get; private set; }
    [ObservableProperty] public partial string? NoticeText { get; private set; }
    [ObservableProperty] public partial string UninstallMessage { get; private set; }
    [ObservableProperty] public partial string SummaryText { get; private set; }
    [ObservableProperty] public partial bool SummaryIsError { get; private set; }
    /// <summary>
    /// Replaced by ShowPreview with the force-removal label when there is no uninstaller invocation
    /// and the target is not a Store app.
    /// </summary>
    [ObservableProperty] public partial string RemoveButtonText { get; private set; } = L.C("program", "Kaldır");
    [ObservableProperty] public partial string? ElevationNote { get; private set; }
    [ObservableProperty] public partial string SelectionText { get; private set; } = "";

    public bool HasNotes => Notes.Count > 0;
    public bool HasSkipped => SkippedLines.Count > 0;
    public bool HasFailed => FailedLines.Count > 0;

    /// <summary>
    /// Batch mode skips resolving and preparing entirely. In single mode, a failed resolve ends in
    /// Failed, a successful prepare reaches Ready, and cancellation leaves the stage unchanged.
    /// </summary>
    public async Task InitializeAsync(bool autoStart)
    {
        if (_batch is not null)
        {
            await InitializeBatchAsync();
            return;
        }

        SetBusy(L.T("Program aranıyor…"), RemovalWizardStage.Loading);
        try
        {
            // Session work runs on the thread pool, and the await resumes on the caller's context,
            // so the property updates after it happen there.
            var resolved = await Task.Run(() => _session.ResolveAsync(_argument, _cts.Token));
            if (!resolved.Success)
            {
                Fail(resolved.Message ?? L.T("Program bulunamadı."));
                return;
            }

            _target = resolved.Target;
            ShowTarget(_target);

            StatusText = L.T("Kaldırılacaklar hazırlanıyor…");
            _preview = await Task.Run(() => _session.PrepareAsync(_target, _cts.Token));
            ShowPreview(_preview);
            Stage = RemovalWizardStage.Ready;

            // StartAsync accepts both the Loading and Ready stages, so starting automatically and
            // pressing the button follow the same path.
            if (autoStart)
                await StartAsync();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Fail(L.T($"Beklenmeyen hata: {ex.Message}")); }
    }

    // Toplu kaldırma: kaldırıcılar zaten bitmiş; tek taramayla hepsinden kalanlar aranır.
    private async Task InitializeBatchAsync()
    {
        // With three targets this reads as the count 3 followed by the localized text, and Details
        // lists the three display names separated by commas.
        ProgramName = L.T($"{_batch!.Count} program kaldırıldı");
        Details = string.Join(", ", _batch.Select(t => t.DisplayName));
        UninstallMessage = L.T("Kaldırıcılar bitti. Şimdi hepsinden kalanlar tek taramada aranıyor.");
        // No restore point and no uninstaller in this path, because the uninstallers have already
        // run.
        try { await ScanAsync(); }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Fail(L.T($"Beklenmeyen hata: {ex.Message}")); }
    }

    /// <summary>
    /// Builds the header. Publisher and version are added only when present, and exactly one kind
    /// line is always appended, e.g. "Publisher · sürüm 2.1 · bütün kullanıcılar".
    /// </summary>
    private void ShowTarget(RemovalTarget t)
    {
        ProgramName = t.DisplayName;
        var lines = new List<string>();
        if (!string.IsNullOrWhiteSpace(t.Publisher)) lines.Add(t.Publisher!);
        if (!string.IsNullOrWhiteSpace(t.Version)) lines.Add(L.T($"sürüm {t.Version}"));
        lines.Add(t.Kind == RemovalTargetKind.StoreApp ? L.T("Microsoft Store uygulaması")
            : t.Kind == RemovalTargetKind.Portable ? L.T("taşınabilir program (kurulu değil)")
            : (t.Program.IsPerUser ? L.T("yalnızca bu kullanıcı") : L.T("bütün kullanıcılar")));
        Details = string.Join(" · ", lines);
        InstallFolder = t.InstallFolder;
        // A size of zero or less hides the size rather than showing an empty value.
        SizeText = t.SizeBytes > 0 ? SizeFormatter.Format(t.SizeBytes) : null;
        // Sources with the "kayit:" or "appx:" prefixes are hidden. The check is ordinal and
        // therefore case-sensitive.
        SourceText = t.Source.StartsWith("kayit:", StringComparison.Ordinal)
                     || t.Source.StartsWith("appx:", StringComparison.Ordinal) ? null : t.Source;
    }

    private void ShowPreview(RemovalPreview p)
    {
        Notes.Clear();
        Steps.Clear();
        if (p.SharedRuntime)
            Notes.Add(L.T("Bu, başka programların da kullandığı ortak bir çalışma zamanı; kaldırmak o programları bozabilir. Yalnızca kendi kaldırıcısı çalıştırılır, dosyalarına Vallevan dokunmaz."));
        if (p.UninstallerMissing)
            Notes.Add(L.T("Programın kaldırıcısı yok (elle silinmiş olabilir): Vallevan kalan her şeyi doğrudan siler (zorla kaldırma)."));
        if (p.Target.Kind == RemovalTargetKind.Portable)
            Notes.Add(L.T("Bu klasör hiçbir kurulu programa ait değil; taşınabilir bir program olarak zorla kaldırılır. Klasör Geri Dönüşüm Kutusu'na gider."));
        OnPropertyChanged(nameof(HasNotes));

        Steps.Add(L.T("Ayarlarda açıksa önce bir geri yükleme noktası oluşturulur."));
        // The uninstaller step is listed only when the program has an invocation or is a Store
        // app, the same condition that decides the button label below.
        if (p.Invocation is not null || p.Target.Kind == RemovalTargetKind.StoreApp)
            Steps.Add(L.T("Programın kendi kaldırıcısı açılır; pencerelerindeki adımları tamamlayın. Vallevan, kaldırıcı ve açtığı bütün alt süreçler bitene kadar bekler."));
        Steps.Add(L.T("Ardından bilgisayar programdan kalanlar için taranır: klasörler, kısayollar, kayıt defteri, servisler, zamanlanmış görevler, güvenlik duvarı kuralları."));
        Steps.Add(L.T("Bulunanlar işaretli gelir; onayınızla silinir. Klasörler Geri Dönüşüm Kutusu'na gider, kayıt defteri girdileri önce yedeklenir; hepsi Değişiklikler sayfasına yazılır."));

        RemoveButtonText = p.Invocation is null && p.Target.Kind != RemovalTargetKind.StoreApp
            ? L.T("Zorla kaldır") : L.C("program", "Kaldır");
        // Only the Relaunch and RunHereSkipElevated decisions produce a note; any other decision
        // clears it to null.
        ElevationNote = p.Elevation switch
        {
            ElevationDecision.Relaunch
                => L.T("Yönetici izni gerekiyor: \"Kaldır\"a basınca bir kez onay istenir ve sihirbaz yönetici olarak devam eder."),
            ElevationDecision.RunHereSkipElevated
                => L.T("Bazı kalıntılar yönetici izni istiyor; bu hesap yönetici olmadığı için onlara dokunulmayacak."),
            _ => null,   // gerekmiyor: sessiz geç
        };
    }

    [RelayCommand]
    private async Task StartAsync()
    {
        // Requires a prepared target and preview. The stage check stops a second run once Working
        // or any later stage has been reached.
        if (_target is null || _preview is null || Stage is not (RemovalWizardStage.Loading or RemovalWizardStage.Ready))
            return;

        // Yönetici eşiği: yönetici izni gerekiyorsa sihirbaz yönetici olarak yeniden başlatılır.
        if (_preview.Elevation == ElevationDecision.Relaunch && _relaunchElevated is not null)
        {
            var message = _relaunchElevated(_target!.Link);
            if (message is not null)
            {
                NoticeText = message;
                return;
            }
            CloseRequested?.Invoke();
            return;
        }

        try
        {
            // 1) Geri yükleme noktası.
            SetBusy(L.T("Geri yükleme noktası denetleniyor…"));
            var snapshot = await Task.Run(() => _session.CreateRestorePointAsync(_cts.Token));
            // A null snapshot means there is nothing to report, so any existing notice is kept.
            if (snapshot is not null)
                NoticeText = snapshot.Message;

            // 2) Programın kendi kaldırıcısı.
            var progress = new Progress<string>(text => StatusText = text);
            _step = await Task.Run(() => _session.UninstallAsync(_preview, progress, _cts.Token));
            UninstallMessage = _step.Message;

            // Any status other than Completed or Skipped stops at UninstallProblem. From there,
            // ContinueAnywayAsync scans anyway and SkipLeftovers finishes without scanning.
            if (_step.Status is UninstallStatus.Completed or UninstallStatus.Skipped)
                await ScanAsync();
            else
                Stage = RemovalWizardStage.UninstallProblem;
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Fail(L.T($"Beklenmeyen hata: {ex.Message}")); }
    }

    /// <summary>
    /// Lets the user scan for leftovers after an uninstaller problem; the guard keeps batch mode
    /// out.
    /// </summary>
    [RelayCommand]
    private async Task ContinueAnywayAsync()
    {
        if (_target is null)
            return;
        try { await ScanAsync(); }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Fail(L.T($"Beklenmeyen hata: {ex.Message}")); }
    }

    /// <summary>
    /// Does not catch exceptions itself; every caller wraps it in the same cancellation and failure
    /// handling.
    /// </summary>
    private async Task ScanAsync()
    {
        SetBusy(L.T("Programdan kalanlar taranıyor…"));
        var progress = new Progress<string>(text => StatusText = L.T($"Taranıyor: {text}"));
        if (_batch is not null)
        {
            _batchPlan = await Task.Run(() => _session.ScanManyAsync(_batch, _cts.Token, progress));
            _plan = _batchPlan.Plan;
        }
        else
        {
            _plan = await Task.Run(() => _session.ScanAsync(_target!, _cts.Token, progress));
        }

        PlanNote = _plan.Note;
        Groups.Clear();
        // Groups are sorted by the index of their kind in DisplayOrder, e.g. RegistryEntry (0)
        // comes before Folder (7). A kind missing from the array gets -1 and sorts first. Each
        // item receives UpdateSelection as its callback.
        foreach (var group in _plan.Items.GroupBy(i => i.Kind).OrderBy(g => Array.IndexOf(DisplayOrder, g.Key)))
            Groups.Add(new RemovalGroupViewModel(RemovalReport.GroupName(group.Key),
                group.Select(i => new RemovalItemViewModel(i, UpdateSelection)).ToList()));

        SkippedLines.Clear();
        foreach (var skipped in _plan.Skipped)
            SkippedLines.Add(skipped.Location + " — " + skipped.Reason);
        OnPropertyChanged(nameof(HasSkipped));

        // Refreshes the count and the Delete command's state for the freshly built groups.
        UpdateSelection();

        if (_plan.IsEmpty)
        {
            // An empty batch scan ends directly in Done. An empty single scan still calls
            // RemoveAsync with no items and no progress, so the session produces an outcome for
            // the summary.
            if (_batchPlan is not null)
            {
                SummaryText = L.T("Kaldırılan programlardan geriye kalıntı bulunmadı.");
                SummaryIsError = false;
                Stage = RemovalWizardStage.Done;
                return;
            }
            Finish(await Task.Run(() => _session.RemoveAsync(_target!, _step, Array.Empty<RemovalItem>(),
                null, _cts.Token)));
            return;
        }

        Stage = RemovalWizardStage.Review;
    }

    /// <summary>
    /// With two selected items of 1024 and 0 bytes, the text shows "2 öğe seçili" with the
    /// formatted 1024 bytes; when the total is zero or less, the size is dropped.
    /// </summary>
    private void UpdateSelection()
    {
        var selected = Groups.SelectMany(g => g.Items).Where(i => i.IsSelected).ToList();
        var bytes = selected.Sum(i => i.Item.SizeBytes);
        SelectionText = bytes <= 0
            ? L.T($"{selected.Count} öğe seçili")
            : L.T($"{selected.Count} öğe seçili · {SizeFormatter.Format(bytes)}");
        // Re-evaluates CanDeleteSelected so the Delete button turns off when nothing is selected.
        DeleteSelectedCommand.NotifyCanExecuteChanged();
    }

    private bool CanDeleteSelected() => Groups.SelectMany(g => g.Items).Any(i => i.IsSelected);

    [RelayCommand(CanExecute = nameof(CanDeleteSelected))]
    private async Task DeleteSelectedAsync()
    {
        // A batch run has no target but does have a batch plan, so either one is enough to
        // proceed.
        if (_target is null && _batchPlan is null)
            return;

        var selected = Groups.SelectMany(g => g.Items).Where(i => i.IsSelected).Select(i => i.Item).ToList();
        SetBusy(L.T("Siliniyor…"));
        ProgressIndeterminate = false;
        var progress = new Progress<(string text, double fraction)>(p =>
        {
            StatusText = p.text;
            // The reported fraction is scaled by 100, so 0.25 shows as 25 on the bar.
            ProgressValue = p.fraction * 100;
        });

        try
        {
            if (_batchPlan is not null)
            {
                var outcomes = await Task.Run(() => _session.RemoveManyAsync(_batchPlan, selected, progress, _cts.Token));
                FinishBatch(outcomes);
            }
            else
            {
                var outcome = await Task.Run(() => _session.RemoveAsync(_target!, _step, selected, progress, _cts.Token));
                Finish(outcome);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Fail(L.T($"Beklenmeyen hata: {ex.Message}")); }
    }

    /// <summary>
    /// Records an uninstall-only result only when both the target and the uninstaller step exist.
    /// In batch mode _step is null, so the summary says nothing was removed.
    /// </summary>
    [RelayCommand]
    private void SkipLeftovers()
    {
        if (_target is not null && _step is not null)
            _session.RecordUninstallOnly(_target, _step);
        SummaryText = _step?.Status == UninstallStatus.Completed
            ? L.T($"{ProgramName} kaldırıldı; kalıntılar silinmedi.")
            : L.T("Hiçbir kalıntı silinmedi.");
        SummaryIsError = false;
        Stage = RemovalWizardStage.Done;
    }

    [RelayCommand]
    private void SelectAll() => SetAll(true);
    [RelayCommand]
    private void SelectNone() => SetAll(false);

    /// <summary>
    /// Sets every item and then recalculates the selection once at the end.
    /// </summary>
    private void SetAll(bool value)
    {
        foreach (var item in Groups.SelectMany(g => g.Items)) item.IsSelected = value;
        UpdateSelection();
    }

    [RelayCommand]
    private void Close()
    {
        // Cancels any in-flight session call before the host closes the window.
        _cts.Cancel();
        CloseRequested?.Invoke();
    }

    /// <summary>
    /// Cancels pending work without raising CloseRequested, leaving closing to the host.
    /// </summary>
    public void Cancel() => _cts.Cancel();

    /// <summary>
    /// Only outcomes that removed or skipped something get a summary line, one per outcome joined
    /// by newlines. An error is flagged if any outcome has a failure, even one not summarized.
    /// </summary>
    private void FinishBatch(IReadOnlyList<RemovalOutcome> outcomes)
    {
        var acted = outcomes.Where(o => o.Results.Count > 0 || o.Skipped.Count > 0).ToList();
        SummaryText = acted.Count == 0 ? L.T("Hiçbir kalıntı silinmedi.")
            : string.Join(Environment.NewLine, acted.Select(RemovalReport.Summary));
        SummaryIsError = outcomes.Any(o => o.Failed.Count > 0);

        FailedLines.Clear();
        foreach (var failed in outcomes.SelectMany(o => o.Failed))
            FailedLines.Add(failed.Item.Location + " — " + failed.Error);
        foreach (var skipped in outcomes.SelectMany(o => o.Skipped))
            SkippedLines.Add(skipped.Location + " — " + skipped.Reason);
        OnPropertyChanged(nameof(HasFailed));
        OnPropertyChanged(nameof(HasSkipped));
        Stage = RemovalWizardStage.Done;
    }

    /// <summary>
    /// FailedLines is cleared before refilling, but SkippedLines is appended to so that skips found
    /// during the scan stay visible.
    /// </summary>
    private void Finish(RemovalOutcome outcome)
    {
        SummaryText = RemovalReport.Summary(outcome);
        SummaryIsError = outcome.Failed.Count > 0;
        FailedLines.Clear();
        foreach (var failed in outcome.Failed)
            FailedLines.Add(failed.Item.Location + " — " + failed.Error);
        foreach (var skipped in outcome.Skipped)
            SkippedLines.Add(skipped.Location + " — " + skipped.Reason);
        OnPropertyChanged(nameof(HasFailed));
        OnPropertyChanged(nameof(HasSkipped));
        Stage = RemovalWizardStage.Done;
    }

    /// <summary>
    /// Resets the bar to indeterminate at zero. InitializeAsync passes Loading, and every other
    /// caller uses the default Working stage.
    /// </summary>
    private void SetBusy(string text, RemovalWizardStage stage = RemovalWizardStage.Working)
    {
        StatusText = text;
        ProgressIndeterminate = true;
        ProgressValue = 0;
        Stage = stage;
    }

    /// <summary>
    /// Failed shows ErrorText and the Close button; nothing here cancels work that is still
    /// running.
    /// </summary>
    private void Fail(string message)
    {
        ErrorText = message;
        Stage = RemovalWizardStage.Failed;
    }
}
