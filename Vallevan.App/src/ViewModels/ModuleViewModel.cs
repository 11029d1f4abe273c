/*
 * Drives the page for one care module: scanning, showing findings in groups, selecting them,
 * applying the module's fix and running per-row actions. A scan runs the module on the thread
 * pool, stores the result in the shared results store, and Load rebuilds groups, warnings and
 * counters from it. The store's Changed event and OnNavigatedTo reload a stored result that
 * differs by reference from the one shown, but only while idle. State gates the commands: Scanning
 * and Fixing count as busy. After a fix with at least one success, the succeeded findings are
 * removed from the store, a rescan runs that keeps the fix summary, and AfterFix is awaited last.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Vallevan.App.Services;
using Vallevan.Core.Engine;
using Vallevan.Core.Journal;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Settings;
using Vallevan.Core.Util;

namespace Vallevan.App.ViewModels;

public partial class ModuleViewModel : ViewModelBase
{
    /// <summary>
    /// Maps a fix verb to the passive participle used in the fix confirmation sentence. PassiveVerb
    /// walks this array in order and returns the first entry that L.IsAction matches. Participles
    /// are wrapped in L.N here and pass through L.T only when chosen.
    /// </summary>
    private static readonly (string Verb, string Participle)[] PassiveVerbs =
    {
        ("Temizle", L.N("temizlenecek")),
        ("Onar", L.N("onarılacak")),
        ("Güncelle", L.N("güncellenecek")),
        ("Devre dışı bırak", L.N("devre dışı bırakılacak")),
        ("Çöp kutusuna taşı", L.N("çöp kutusuna taşınacak")),
        ("Kaldır", L.N("kaldırılacak")),
        ("Kapat", L.N("kapatılacak")),
        ("Sil", L.N("silinecek")),
    };

    private readonly CareEngine _engine;
    private readonly ResultsStore _results;
    private readonly ISettingsProvider _settings;
    private readonly IDialogService _dialogs;
    /// <summary>
    /// Optional navigation callback whose false return means the page was not found, which
    /// RunActionAsync reports as an error notice. When it is null, actions with a NavigateTo target
    /// fall through to the normal action flow.
    /// </summary>
    private readonly Func<string, bool>? _navigate;
    /// <summary>
    /// One token source shared by scanning and fixing, so Cancel signals whichever operation
    /// created it last. Each new scan or fix disposes the previous source before creating its own.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// The result currently on screen. It is compared by reference with the stored result to decide
    /// whether a reload is needed.
    /// </summary>
    private ScanResult? _loaded;

    public ModuleViewModel(
        ICareModule module,
        CareEngine engine,
        ResultsStore results,
        ISettingsProvider settings,
        IDialogService dialogs,
        Func<string, bool>? navigate = null)
    {
        Module = module;
        _engine = engine;
        _results = results;
        _settings = settings;
        _dialogs = dialogs;
        _navigate = navigate;
        // Lets a result written to the store for this module refresh the page while it is idle.
        _results.Changed += OnResultsChanged;
        FixVerb = module.FixVerb;
        SupportsFix = module.SupportsFix;
        // The empty-state hint depends on fix support, and fixing modules name their own fix verb
        // in it.
        EmptyText = module.SupportsFix
            ? L.T($"Henüz tarama yapılmadı. Tara'ya basın; bulguları gözden geçirip \"{module.FixVerb}\" ile uygulayın.")
            : L.T("Henüz tarama yapılmadı. Tara'ya basın; bu modül bilgi verir, satır eylemleriyle işlem yaparsınız.");
    }

    public ICareModule Module { get; }
    public string Name => Module.Name;
    public string Description => Module.Description;
    public string CategoryName => Module.Category.DisplayName();
    public string IconKey => Module.Id;
    public string FixVerb { get; }
    public bool SupportsFix { get; }
    public string EmptyText { get; }

    /// <summary>
    /// Onarımı ve satır eylemlerini onay sormadan çalıştırır; kayıt yeri
    /// isteyen eylemler bu kipte atlanır.
    /// </summary>
    public bool SkipConfirmation { get; set; }

    public ObservableCollection<PageToolViewModel> Tools { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPageHint))]
    public partial string? PageHint { get; set; }

    public bool HasPageHint => !string.IsNullOrEmpty(PageHint);

    /// <summary>
    /// Başarılı bir onarımdan ve ardından gelen yeniden taramadan sonra
    /// çağrılır; hata verirse not olarak gösterilir.
    /// </summary>
    public Func<FixResult, Task>? AfterFix { get; set; }
    public ObservableCollection<FindingGroupViewModel> Groups { get; } = new();
    public ObservableCollection<string> Warnings { get; } = new();
    public ObservableCollection<string> FixErrors { get; } = new();

    /// <summary>
    /// Every derived flag below reads State. Changing it raises their notifications and
    /// re-evaluates CanExecute for scan, cancel, fix and the select commands. Row action commands
    /// are not covered, so NotifyActionCommands is called by hand around state changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmpty), nameof(IsScanning), nameof(HasResults),
        nameof(IsFixing), nameof(IsBusy), nameof(ShowProgress), nameof(CanFix), nameof(NoFindings))]
    [NotifyCanExecuteChangedFor(nameof(ScanCommand), nameof(CancelCommand),
        nameof(FixCommand), nameof(SelectAllCommand), nameof(SelectNoneCommand))]
    public partial ModuleState State { get; private set; }

    public bool IsEmpty => State == ModuleState.Empty;
    public bool IsScanning => State == ModuleState.Scanning;
    /// <summary>
    /// Results stay visible during Fixing, so the list remains on screen while the fix runs.
    /// </summary>
    public bool HasResults => State is ModuleState.Results or ModuleState.Fixing;
    public bool IsFixing => State == ModuleState.Fixing;
    public bool IsBusy => State is ModuleState.Scanning or ModuleState.Fixing;
    public bool ShowProgress => IsBusy;

    [ObservableProperty]
    public partial string? Filter { get; set; } = "";

    /// <summary>
    /// Generated hook that runs on every Filter change and re-filters every group.
    /// </summary>
    partial void OnFilterChanged(string? value) => ApplyFilter();

    // --- İlerleme ---

    [ObservableProperty]
    public partial string ProgressText { get; private set; }

    [ObservableProperty]
    public partial double ProgressValue { get; private set; }

    [ObservableProperty]
    public partial bool ProgressIndeterminate { get; private set; } = true;

    // --- Uyarılar ---

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasWarnings), nameof(WarningsHeader))]
    public partial int WarningCount { get; private set; }

    public bool HasWarnings => WarningCount > 0;
    public string WarningsHeader => L.T($"{WarningCount} uyarı");

    [ObservableProperty]
    public partial bool ShowWarnings { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasScanError))]
    public partial string? ScanError { get; private set; }

    public bool HasScanError => !string.IsNullOrEmpty(ScanError);

    // --- Not ---

    /// <summary>
    /// Onarım sonrası gösterilen satır içi not. Sonraki tarama/onarım bunu sıfırlar.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNotice))]
    public partial string? Notice { get; set; }

    [ObservableProperty]
    public partial bool NoticeIsError { get; private set; }

    public bool HasNotice => !string.IsNullOrEmpty(Notice);

    // --- Onarım özeti ---

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFixSummary))]
    public partial string? FixSummaryText { get; private set; }

    public bool HasFixSummary => !string.IsNullOrEmpty(FixSummaryText);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FixErrorsHeader))]
    public partial bool HasFixErrors { get; private set; }

    [ObservableProperty]
    public partial bool ShowFixErrors { get; set; }

    public string FixErrorsHeader => L.T($"{FixErrors.Count} hata");

    // --- Özet çubuğu ---

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NoFindings))]
    public partial int TotalCount { get; private set; }

    /// <summary>
    /// A change here also refreshes CanFix and the fix command. For that reason RecomputeSelection
    /// must run after any change to the selection.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanFix))]
    [NotifyCanExecuteChangedFor(nameof(FixCommand))]
    public partial int SelectedCount { get; private set; }

    [ObservableProperty]
    public partial long SelectedBytes { get; private set; }

    [ObservableProperty]
    public partial string FooterText { get; private set; } = "";

    [ObservableProperty]
    public partial string? ScanInfoText { get; private set; }

    /// <summary>
    /// True only for a loaded result with zero findings and no scan error, so a failed scan does
    /// not claim the system is clean.
    /// </summary>
    public bool NoFindings => HasResults && TotalCount == 0 && !HasScanError;

    /// <summary>
    /// Needs module support, at least one selected fixable finding and the Results state. Scanning
    /// and Fixing both disable the fix.
    /// </summary>
    public bool CanFix => SupportsFix && SelectedCount > 0 && State == ModuleState.Results;

    // --- Bayat gösterilen sonuçlar ---

    /// <summary>
    /// Sayfaya her gelindiğinde, gösterilenden farklı bir tarama saklanmışsa onu
    /// getirir.
    /// </summary>
    public void OnNavigatedTo()
    {
        // A running scan loads its own result when it finishes, so a busy page is left alone here.
        var stored = _results.Get(Module.Id);
        if (stored != null && !ReferenceEquals(stored, _loaded) && !IsBusy)
            Load(stored);
    }

    private void OnResultsChanged(string moduleId)
    {
        // Module ids are compared case-insensitively. Events for other modules, and any event
        // while busy, are ignored.
        if (!string.Equals(moduleId, Module.Id, StringComparison.OrdinalIgnoreCase) || IsBusy)
            return;
        var stored = _results.Get(Module.Id);
        if (stored != null && !ReferenceEquals(stored, _loaded))
            Load(stored);
    }

    /// <summary>
    /// Rebuilds the page from a result. Handlers are detached from the old groups before clearing,
    /// so discarded groups stop calling RecomputeSelection. Findings are grouped by their Group key
    /// in first-seen order, warnings are copied, the error and duration text are set, and State
    /// moves to Results. The filter and selection counters are reapplied last so they cover the new
    /// groups.
    /// </summary>
    private void Load(ScanResult result)
    {
        _loaded = result;

        foreach (var g in Groups)
            g.SelectionChanged -= RecomputeSelection;
        Groups.Clear();
        foreach (var group in result.Findings.GroupBy(f => f.Group))
        {
            // Each row gets the module's actions through SafeActions, the shared RunActionAsync
            // handler, and a predicate that disables its actions while the page is busy.
            var findings = group.Select(f => new FindingViewModel(f, SafeActions(f), RunActionAsync, () => !IsBusy)
            {
                Explanation = ExplanationViewModel.For(Module, f, _settings),
            });
            var vm = new FindingGroupViewModel(group.Key, findings);
            vm.SelectionChanged += RecomputeSelection;
            Groups.Add(vm);
        }

        Warnings.Clear();
        foreach (var w in result.Warnings)
            Warnings.Add(w);
        WarningCount = Warnings.Count;
        ScanError = result.Error;
        // Duration text is shown only for a result that did not fail.
        ScanInfoText = result.Failed ? null : L.T($"{TimeFormatter.Duration(result.Duration)} sürdü");
        State = ModuleState.Results;
        ApplyFilter();
        RecomputeSelection();

        // Önizlemede, açıklama panelinin çizildiğini göstermek için katalog
        // kaydı olan ilk bulgunun açıklaması açık gelir.
        if (Module is Design.DesignModule)
        {
            // Only the first finding across all groups whose explanation has a catalog entry is
            // expanded. If none has one, nothing changes.
            var first = Groups.SelectMany(g => g.Findings)
                .FirstOrDefault(f => f.Explanation?.HasCatalogEntry == true);
            if (first?.Explanation is { } ex)
                ex.IsExpanded = true;
        }
    }

    /// <summary>Eylem açıklayıcısı modüle aittir; o patlarsa satır eylemsiz kalır, sayfa değil.</summary>
    private IReadOnlyList<FindingAction> SafeActions(Finding finding)
    {
        try
        {
            return Module.GetActions(finding);
        }
        catch
        {
            return Array.Empty<FindingAction>();
        }
    }

    private void ApplyFilter()
    {
        foreach (var g in Groups)
            g.ApplyFilter(Filter);
    }

    private void RecomputeSelection()
    {
        // Only findings that are both selected and fixable count toward the selection. Example:
        // five findings, three checked, one of them not fixable, the other two 100 and 200 bytes,
        // gives TotalCount 5, SelectedCount 2 and SelectedBytes 300.
        var all = Groups.SelectMany(g => g.Findings).ToList();
        TotalCount = all.Count;
        var selected = all.Where(f => f.IsSelected && f.CanFix).ToList();
        SelectedCount = selected.Count;
        SelectedBytes = selected.Sum(f => f.Finding.SizeBytes);
        // Fixing modules show the selected size only when it is above zero. Info-only modules show
        // just the item count.
        FooterText = TotalCount == 0
            ? L.T("Bulgu yok")
            : SupportsFix
                ? SelectedBytes > 0
                    ? L.T($"{TotalCount} öğe · {SelectedCount} seçili · {SizeFormatter.Format(SelectedBytes)}")
                    : L.T($"{TotalCount} öğe · {SelectedCount} seçili")
                : L.T($"{TotalCount} öğe");
    }

    /// <summary>
    /// Selecting needs loaded results, an idle page and at least one group.
    /// </summary>
    private bool CanSelect => HasResults && !IsBusy && Groups.Count > 0;

    [RelayCommand(CanExecute = nameof(CanSelect))]
    private void SelectAll()
    {
        foreach (var g in Groups)
            g.SetAll(true);
        // Refreshes counters and the fix command after the bulk change.
        RecomputeSelection();
    }

    [RelayCommand(CanExecute = nameof(CanSelect))]
    private void SelectNone()
    {
        foreach (var g in Groups)
            g.SetAll(false);
        RecomputeSelection();
    }

    [RelayCommand]
    private void ToggleWarnings() => ShowWarnings = !ShowWarnings;

    [RelayCommand]
    private void ToggleFixErrors() => ShowFixErrors = !ShowFixErrors;

    [RelayCommand]
    private void DismissNotice() => Notice = null;

    private bool CanScan => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanScan))]
    private Task ScanAsync()
    {
        // Yeni bir taramanın, bir önceki onarımdan kalan özet ya da notu
        // göstermeyi sürdürmesi doğru değildir. Onarımdan sonraki yeniden
        // tarama ScanCoreAsync'i doğrudan çağırır, böylece özet korunur.
        FixSummaryText = null;
        FixErrors.Clear();
        HasFixErrors = false;
        Notice = null;
        return ScanCoreAsync();
    }

    private async Task ScanCoreAsync()
    {
        // Shared by the Scan command, the rescan after a fix and action-suggested rescans. Unlike
        // ScanAsync, it leaves the fix summary and notice alone. wasState is kept so that
        // cancelling the very first scan can return the page to Empty.
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        var wasState = State;
        State = ModuleState.Scanning;
        ProgressText = L.T("Tarama başlıyor…");
        ProgressIndeterminate = true;
        ProgressValue = 0;
        ScanError = null;
        // Disables every row action for the duration of the scan.
        NotifyActionCommands();

        // Progress<T> posts each report to the context captured when it was created. Reports
        // arriving after the state left Scanning are dropped, so a late update cannot overwrite
        // the final text. A null fraction gives an indeterminate bar, and 0.42 gives a value of
        // 42.
        var progress = new Progress<ScanProgress>(p =>
        {
            if (State != ModuleState.Scanning)
                return;
            ProgressText = p.Message;
            ProgressIndeterminate = p.Fraction is null;
            ProgressValue = (p.Fraction ?? 0) * 100;
        });
        try
        {
            // The module scan runs on the thread pool. The token is passed both to Task.Run and to
            // the module, and either may end in OperationCanceledException.
            var result = await Task.Run(() => Module.ScanAsync(progress, ct), ct);
            // Set before storing, so the reference checks in OnNavigatedTo and OnResultsChanged
            // treat this result as already shown.
            _loaded = result;
            _results.Set(result);
            Load(result);
        }
        catch (OperationCanceledException)
        {
            // The page returns to Empty only if it was empty before and nothing was ever loaded.
            // Otherwise the previously loaded findings stay on screen, because Load is not called.
            State = wasState == ModuleState.Empty && _loaded == null ? ModuleState.Empty : ModuleState.Results;
            SetNotice(L.T("Tarama iptal edildi."), false);
        }
        catch (Exception ex)
        {
            // After a failure, the state depends only on whether any result was ever loaded.
            State = _loaded == null ? ModuleState.Empty : ModuleState.Results;
            SetNotice(L.T($"Tarama sırasında beklenmeyen bir hata oluştu: {ex.Message}"), true);
        }
        finally
        {
            NotifyActionCommands();
        }
    }

    private bool CanCancel => IsBusy;

    /// <summary>
    /// Enabled only while busy, and cancels whichever operation owns the current token source.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCancel))]
    private void Cancel() => _cts?.Cancel();

    /// <summary>
    /// Public entry for callers outside the page to show a notice with the same styling rules.
    /// </summary>
    public void ShowNotice(string text, bool error) => SetNotice(text, error);

    [RelayCommand(CanExecute = nameof(CanFix))]
    private async Task FixAsync()
    {
        // Yalnızca otomatik uygulanması güvenli olmayan bulgular için onay
        // istenir; reddedilirse güvenli olanlarla devam edilir.
        var selected = Groups.SelectMany(g => g.Findings).Where(f => f.IsSelected && f.CanFix).Select(f => f.Finding).ToList();
        // Only selected rows that can be fixed are sent. With none, the command does nothing.
        if (selected.Count == 0)
            return;

        var risky = selected.Where(f => !f.SafeToAutoApply).ToList();
        // Asks only when risky findings exist, the ConfirmBeforeFix setting is on and
        // SkipConfirmation is off.
        if (risky.Count > 0 && _settings.Current.ConfirmBeforeFix && !SkipConfirmation)
        {
            long riskyBytes = risky.Sum(f => f.SizeBytes);
            var sizePart = riskyBytes > 0 ? $", {SizeFormatter.Format(riskyBytes)}" : "";
            // The dialog lists at most ten titles. With 13 risky findings it shows ten bullet
            // lines and one line counting the 3 left over.
            var names = string.Join("\n", risky.Take(10).Select(f => "• " + f.Title));
            if (risky.Count > 10)
                names += "\n" + L.T($"… ve {risky.Count - 10} öğe daha");
            var ok = await _dialogs.ConfirmAsync(FixVerb,
                L.T($"{risky.Count} öğe{sizePart} {PassiveVerb(FixVerb)}; bunlar onayınızı istiyor:\n{names}"),
                FixVerb, true);
            if (!ok)
            {
                // Declining does not abort the fix. It continues with the auto-applicable findings
                // and returns only if none remain.
                selected = selected.Where(f => f.SafeToAutoApply).ToList();
                if (selected.Count == 0)
                    return;
            }
        }

        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        // From here the page is Fixing, and any earlier notice, summary and error list are
        // cleared.
        State = ModuleState.Fixing;
        Notice = null;
        FixSummaryText = null;
        FixErrors.Clear();
        HasFixErrors = false;
        ProgressIndeterminate = false;
        ProgressValue = 0;
        ProgressText = L.T($"{FixVerb}: başlıyor…");
        NotifyActionCommands();

        // Shows the current item as one-based, clamped to the total. Done 2 of 5 shows (3/5), and
        // Done 5 of 5 stays (5/5). A fraction of 0.4 becomes 40.
        var progress = new Progress<(string ModuleId, FixProgress Progress)>(x =>
        {
            if (State != ModuleState.Fixing)
                return;
            var p = x.Progress;
            ProgressText = $"{p.Message} ({Math.Min(p.Done + 1, p.Total)}/{p.Total})";
            ProgressValue = p.Fraction * 100;
        });

        FixResult? result = null;
        try
        {
            // The plan holds this module only, so only the first engine result is used. If the
            // engine returns none, an empty result for this module stands in.
            var plan = new List<(ICareModule Module, IReadOnlyList<Finding> Findings)> { (Module, selected) };
            var results = await Task.Run(() => _engine.FixAsync(plan, progress, ct), ct);
            result = results.FirstOrDefault() ?? FixResult.Empty(Module.Id);
            foreach (var e in result.Errors)
                FixErrors.Add(e);
            HasFixErrors = FixErrors.Count > 0;
            // FixErrorsHeader reads FixErrors.Count, which is not an observable property, so its
            // change is raised by hand.
            OnPropertyChanged(nameof(FixErrorsHeader));

            var freed = SizeFormatter.Format(result.BytesFreed);
            var snap = _engine.LastSnapshot;
            // The engine's last snapshot message is appended to the summary only when it is
            // non-empty.
            var tail = snap is { Message.Length: > 0 } ? $" {snap.Message}" : "";
            // Chooses among four wordings by freed bytes and failures. Example: BytesFreed 0,
            // Succeeded 3 and Failed 1 give the last form, which has no size and names 3 applied
            // and 1 failed.
            FixSummaryText = result.BytesFreed > 0 && result.Failed == 0
                ? L.T($"{freed} temizlendi, {result.Succeeded} öğe başarıyla uygulandı.") + tail
                : result.BytesFreed > 0
                    ? L.T($"{freed} temizlendi, {result.Succeeded} öğe uygulandı, {result.Failed} öğe başarısız.") + tail
                    : result.Failed == 0
                        ? L.T($"{result.Succeeded} öğe başarıyla uygulandı.") + tail
                        : L.T($"{result.Succeeded} öğe uygulandı, {result.Failed} öğe başarısız.") + tail;
        }
        catch (OperationCanceledException)
        {
            // On cancellation result stays null, so no rescan or AfterFix follows.
            FixSummaryText = L.T("İşlem iptal edildi.");
        }
        catch (Exception ex)
        {
            SetNotice(L.T($"İşlem sırasında beklenmeyen bir hata oluştu: {ex.Message}"), true);
        }

        // Reached after success, cancellation or failure alike, since neither catch rethrows.
        State = ModuleState.Results;
        NotifyActionCommands();
        // Rescan and AfterFix run only when at least one finding succeeded. An exception from
        // AfterFix becomes an error notice.
        if (result != null && result.Succeeded > 0)
        {
            // Yeniden taramayı beklemeden, gerçekten kaldırılanları sonuç
            // kümesinden al: başarısızlar dokunulmadan kalsın.
            _results.RemoveFindings(Module.Id, result.Outcomes.Where(o => o.Success).Select(o => o.Finding));
            // Called directly rather than through ScanAsync, so the fix summary and errors stay
            // visible after the rescan.
            await ScanCoreAsync();
            if (AfterFix != null)
            {
                try
                {
                    await AfterFix(result);
                }
                catch (Exception ex)
                {
                    SetNotice(L.T($"İşlem sırasında beklenmeyen bir hata oluştu: {ex.Message}"), true);
                }
            }
        }
    }

    private FindingViewModel Row(Finding f) => new(f, SafeActions(f), RunActionAsync, () => !IsBusy)
    {
        Explanation = ExplanationViewModel.For(Module, f, _settings),
    };

    /// <summary>
    /// Handles a row action in order of priority: navigation, fixing specific findings,
    /// confirmations with an optional save path, then execution through the engine. It does nothing
    /// while busy.
    /// </summary>
    private async Task RunActionAsync(FindingActionViewModel action)
    {
        if (IsBusy)
            return;
        if (action.Action.NavigateTo is { } page && _navigate is not null)
        {
            if (!_navigate(page))
                SetNotice(L.T("Bu sayfa bu sistemde yok."), true);
            return;
        }

        // Eylem belirli bulguları onarmak istiyorsa yalnızca onlar seçilir ve
        // olağan onarım akışı çalıştırılır.
        if (action.Action.FixFindingIds is { Count: > 0 } wanted)
        {
            // Ids are matched ordinally, so case matters. All selections are cleared first, and
            // going through FixCommand means the usual risky-item confirmation still applies. If
            // no fixable finding matches, CanExecute is false and nothing runs, but the earlier
            // selection stays cleared.
            var set = wanted.ToHashSet(StringComparer.Ordinal);
            foreach (var g in Groups)
                g.SetAll(false);
            foreach (var f in Groups.SelectMany(g => g.Findings).Where(f => f.CanFix && set.Contains(f.Finding.Id)))
                f.IsSelected = true;
            RecomputeSelection();
            if (FixCommand.CanExecute(null))
                await FixCommand.ExecuteAsync(null);
            return;
        }

        // Non-destructive actions ask only when they carry a Confirmation message. Destructive
        // actions always get a generic warning that the step cannot be undone, with an elevation
        // line when needed, and their own message is not shown. SkipConfirmation bypasses both.
        if (action.Action.Confirmation is { } message && !action.IsDestructive && !SkipConfirmation
            && !await _dialogs.ConfirmAsync(action.Label, message, action.Label, false))
        {
            return;
        }
        if (action.IsDestructive && !SkipConfirmation
            && !await _dialogs.ConfirmAsync(action.Label,
                L.T($"\"{action.Finding.Title}\" için \"{action.Label}\" uygulanacak. Bu işlem geri alınamaz.")
                + (action.RequiresElevation ? "\n" + L.T("Yetki yükseltme istenecek.") : ""),
                action.Label, true))
        {
            return;
        }

        var toRun = action.Action;
        if (toRun.SaveFile is { } saveRequest)
        {
            // Kayıt isteyen eylemde önce açıklama gösterilir, sonra kayıt yeri
            // sorulur; onaysız kipte eylem atlanır.
            if (SkipConfirmation)
                return;
            if (!await _dialogs.ConfirmAsync(saveRequest.Title, saveRequest.Explanation, L.T("Kayıt yerini seç"), false))
                return;
            var path = await _dialogs.PickSaveFileAsync(saveRequest.Title, saveRequest.SuggestedFileName,
                saveRequest.FileTypeName, saveRequest.Extension);
            if (string.IsNullOrWhiteSpace(path))
                return;
            // The with expression makes a copy of the action carrying the chosen path, and the
            // row's own action is left unchanged.
            toRun = toRun with { TargetPath = path };
        }

        // Marks the row as running and re-evaluates every row action command.
        action.IsRunning = true;
        NotifyActionCommands();
        try
        {
            // Runs on the thread pool with CancellationToken.None, so the Cancel command does not
            // reach it.
            var result = await Task.Run(() => _engine.RunActionAsync(Module, action.Finding.Finding, toRun, CancellationToken.None));
            // A missing message falls back to a generic success or failure text, and the notice is
            // styled as an error when the action failed.
            SetNotice(result.Message ?? (result.Success ? L.T("İşlem tamamlandı.") : L.T("İşlem başarısız.")), !result.Success);
            if (result.Success && result.RescanSuggested)
            {
                // The running flag is cleared before the rescan, which rebuilds the rows through
                // Load.
                action.IsRunning = false;
                await ScanCoreAsync();
            }
        }
        catch (Exception ex)
        {
            SetNotice(L.T($"Eylem başarısız: {ex.Message}"), true);
        }
        finally
        {
            action.IsRunning = false;
            NotifyActionCommands();
        }
    }

    /// <summary>
    /// Re-evaluates CanExecute for every action on every row across all groups.
    /// </summary>
    private void NotifyActionCommands()
    {
        foreach (var f in Groups.SelectMany(g => g.Findings))
            foreach (var a in f.Actions)
                a.RunCommand.NotifyCanExecuteChanged();
    }

    private void SetNotice(string text, bool error)
    {
        // NoticeIsError is set before Notice, so views reacting to the text change already see the
        // right style.
        NoticeIsError = error;
        Notice = text;
    }

    private static string PassiveVerb(string verb)
    {
        // Bilinen fiiller için edilgen çekim kullanılır; bilinmeyenlerde
        // genel kalıba düşülür.
        var v = verb.Trim();
        // The first matching entry wins. An unknown verb falls back to a generic phrase that
        // quotes the original untrimmed verb.
        foreach (var (verbKey, participle) in PassiveVerbs)
        {
            if (L.IsAction(v, verbKey))
                return L.T(participle);
        }
        return L.T($"için \"{verb}\" uygulanacak");
    }
}
