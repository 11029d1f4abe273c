/*
 * Keeps one row per quick-care module and drives a scan, then a batch fix, across them. A scan
 * runs the engine off the UI thread, stores every result in the shared ResultsStore and applies it
 * to the matching row. A fix takes the ticked rows' fixable findings, removes the successful ones
 * from the store and reapplies what is left. State drives IsBusy and the can-execute of the scan,
 * fix and cancel commands. _cts is replaced on each run so Cancel reaches only the latest one.
 * Score and health blockers are recomputed from everything in the store after each scan or fix.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Vallevan.App.Services;
using Vallevan.Core.Engine;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Platform;
using Vallevan.Core.Settings;
using Vallevan.Core.Util;

namespace Vallevan.App.ViewModels;

/// <summary>
/// The dashboard (Pano): scans the quick-care modules at once, lists one row per module, fixes the
/// ticked rows in one batch, and shows the disk-usage cards and the protection score.
/// </summary>
public partial class DashboardViewModel : ViewModelBase
{
    private readonly IPlatform _platform;
    private readonly CareEngine _engine;
    private readonly ISettingsProvider _settings;
    private readonly CareHistoryStore _history;
    private readonly ResultsStore _results;
    private readonly IDialogService _dialogs;
    /// <summary>
    /// Opens a module page by id; rows and health items both call it.
    /// </summary>
    private readonly Action<string> _openModule;
    private readonly Action _openChanges;
    /// <summary>
    /// Replaced at the start of each scan or fix.
    /// </summary>
    private CancellationTokenSource? _cts;

    public DashboardViewModel(IPlatform platform, CareEngine engine, ISettingsProvider settings, CareHistoryStore history,
        ResultsStore results, IDialogService dialogs, Action<string> openModule, UpdateViewModel updates,
        Action openChanges, AutoCareViewModel autoCare)
    {
        _platform = platform;
        _engine = engine;
        _settings = settings;
        _history = history;
        _results = results;
        _dialogs = dialogs;
        _openModule = openModule;
        _openChanges = openChanges;
        Updates = updates;
        AutoCare = autoCare;
        // Rows are built once from the engine's current quick-care list; OnNavigatedToAsync
        // rebuilds them if that list later changes.
        BuildRows();
    }

    public UpdateViewModel Updates { get; }
    public AutoCareViewModel AutoCare { get; }
    public string Title => L.T("Pano");
    public string Subtitle => L.T("Tek taramayla bilgisayarınızın durumunu görün; işaretli olanları tek tıkla onarın.");

    public ObservableCollection<DashboardModuleRowViewModel> Rows { get; } = [];
    public ObservableCollection<StorageCardViewModel> StorageCards { get; } = [];
    public ObservableCollection<HealthItemViewModel> HealthItems { get; } = [];
    public bool HasHealthItems => HealthItems.Count > 0;

    /// <summary>
    /// Each State change re-queries the scan, fix and cancel commands and updates the derived busy
    /// flags.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsBusy), nameof(IsScanning), nameof(HasResults))]
    [NotifyCanExecuteChangedFor(nameof(ScanCommand), nameof(FixCommand), nameof(CancelCommand))]
    public partial DashboardState State { get; private set; } = DashboardState.Idle;

    public bool IsBusy => State is DashboardState.Scanning or DashboardState.Fixing;
    public bool IsScanning => State == DashboardState.Scanning;
    public bool HasResults => State == DashboardState.Scanned;

    [ObservableProperty] public partial double Progress { get; private set; }
    [ObservableProperty] public partial string StatusText { get; private set; } = L.T("Tarama henüz yapılmadı.");
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasScore))] public partial int? Score { get; private set; }
    public bool HasScore => Score is not null;
    /// <summary>
    /// Not raised automatically; UpdateScore notifies it after setting Score.
    /// </summary>
    public string ScoreText => Score is { } s ? L.T($"Koruma puanı: {s}/100") : "";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasNotice))] public partial string? Notice { get; private set; }
    [ObservableProperty] public partial bool NoticeIsError { get; private set; }
    public bool HasNotice => !string.IsNullOrEmpty(Notice);

    /// <summary>
    /// Found again on every read from the latest Scan entry in history; callers raise its change by
    /// hand after scans and on navigation.
    /// </summary>
    public string LastScanText
    {
        get
        {
            var last = _history.Entries.LastOrDefault(e => e.Kind == CareHistoryKind.Scan);
            return last is null ? L.T("Henüz tarama yok") : L.T($"Son tarama: {last.At.ToLocalTime():dd.MM.yyyy HH:mm}");
        }
    }

    /// <summary>One row per quick-care module, in the order the engine gives them.</summary>
    private void BuildRows()
    {
        // Rebuilding replaces the row objects, so any scan results shown on the old rows are lost.
        Rows.Clear();
        foreach (var module in _engine.QuickCareModules)
        {
            var row = new DashboardModuleRowViewModel(module, r => _openModule(r.Module.Id));
            // Tick changes update both the fix button and its size label.
            row.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(row.IsChecked)) RowCheckChanged(); };
            Rows.Add(row);
        }
    }

    public async Task OnNavigatedToAsync()
    {
        OnPropertyChanged(nameof(LastScanText));
        // While busy, navigation also skips the storage refresh; a running scan keeps a lookup of
        // the existing rows, so they must not be replaced under it.
        if (IsBusy) return;
        // The row set follows the settings' quick-care choice; rebuilt only when idle.
        if (!Rows.Select(r => r.Module.Id).SequenceEqual(_engine.QuickCareModules.Select(m => m.Id)))
            BuildRows();
        try
        {
            // Cards are cleared only after the info arrives, so a failure keeps the old cards;
            // volumes with zero total size get no card.
            var info = await _platform.SystemInfo.GetAsync(CancellationToken.None);
            StorageCards.Clear();
            foreach (var v in info.Volumes.Where(v => v.TotalBytes > 0))
                StorageCards.Add(new StorageCardViewModel(v));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Console.Error.WriteLine("[vallevan] disk bilgisi alınamadı: " + ex.Message);
        }
    }

    /// <summary>
    /// Scanning needs at least one row.
    /// </summary>
    private bool CanScan => !IsBusy && Rows.Count > 0;

    [RelayCommand(CanExecute = nameof(CanScan))]
    private async Task ScanAsync()
    {
        _cts = new CancellationTokenSource();
        State = DashboardState.Scanning;
        Notice = null;
        Progress = 0;
        StatusText = L.T("Taranıyor…");
        foreach (var row in Rows) { row.Status = RowStatus.Scanning; row.Message = null; row.FixNote = null; }
        // Case-insensitive lookup, so module ids in progress reports and results match rows
        // regardless of case.
        var byId = Rows.ToDictionary(r => r.Module.Id, StringComparer.OrdinalIgnoreCase);
        // Created on the UI thread, so Progress<T> posts its callback there. Example: 3 of 4
        // modules done gives 75. A message is shown only while the row is still scanning, so a
        // late report never covers a row's result.
        var progress = new Progress<EngineProgress>(p =>
        {
            Progress = p.ModulesTotal == 0 ? 0 : 100.0 * p.ModulesDone / p.ModulesTotal;
            if (byId.TryGetValue(p.ModuleId, out var row) && row.IsScanning) row.Message = p.Progress.Message;
        });
        try
        {
            var report = await Task.Run(() => _engine.ScanAsync(Rows.Select(r => r.Module).ToList(), progress, _cts.Token));
            foreach (var result in report.Results)
            {
                // Stored before the row is updated, because UpdateScore reads the store rather
                // than the rows.
                _results.Set(result);
                if (byId.TryGetValue(result.ModuleId, out var row)) row.ApplyResult(result);
            }
            UpdateScore();
            StatusText = report.TotalFindings == 0
                ? L.T("Her şey yolunda; sorun bulunamadı.")
                : L.T($"{report.TotalFindings} bulgu · {SizeFormatter.Format(report.TotalBytes)}");
            State = DashboardState.Scanned;
        }
        catch (OperationCanceledException)
        {
            // No report arrives on cancel, so rows still scanning return to pending and the state
            // goes back to Idle with no results view.
            foreach (var row in Rows.Where(r => r.IsScanning)) { row.Status = RowStatus.Pending; row.Message = null; }
            StatusText = L.T("Tarama iptal edildi.");
            State = DashboardState.Idle;
        }
        finally
        {
            OnPropertyChanged(nameof(LastScanText));
            OnPropertyChanged(nameof(FixLabel));
        }
    }

    /// <summary>
    /// Needs a ticked row that has at least one fixable finding.
    /// </summary>
    private bool CanFix => !IsBusy && Rows.Any(r => r.IsChecked && r.FixableCount > 0);

    public string FixLabel
    {
        get
        {
            // Sums FixableBytes over every ticked row; the size is shown only when that total is
            // above zero.
            var rows = Rows.Where(r => r.IsChecked).ToList();
            var bytes = rows.Sum(r => r.FixableBytes);
            return bytes > 0 ? L.T($"Seçilenleri onar ({SizeFormatter.Format(bytes)})") : L.T("Seçilenleri onar");
        }
    }

    /// <summary>Fixes every ticked row's default-selected fixable findings in one engine batch.</summary>
    [RelayCommand(CanExecute = nameof(CanFix))]
    private async Task FixAsync()
    {
        // Fixes every ticked row's fixable findings as one engine batch.
        var plan = Rows.Where(r => r.IsChecked && r.FixableCount > 0)
            .Select(r => (r.Module, r.FixableFindings)).ToList();
        // Confirmation is asked only when the setting asks for it and some finding is not safe to
        // apply automatically; a refusal returns before State changes.
        var risky = plan.SelectMany(p => p.FixableFindings).Where(f => !f.SafeToAutoApply).ToList();
        if (risky.Count > 0 && _settings.Current.ConfirmBeforeFix
            && !await _dialogs.ConfirmAsync(L.T("Onar"), L.T($"{risky.Count} öğe onayınızı istiyor. Devam edilsin mi?"), L.T("Onar"), true))
            return;

        _cts = new CancellationTokenSource();
        State = DashboardState.Fixing;
        StatusText = L.T("Onarılıyor…");
        try
        {
            var results = await Task.Run(() => _engine.FixAsync(plan.Select(p => (p.Module, p.FixableFindings)), null, _cts.Token));
            foreach (var result in results)
            {
                var row = Rows.FirstOrDefault(r => string.Equals(r.Module.Id, result.ModuleId, StringComparison.OrdinalIgnoreCase));
                // Only successful outcomes leave the store; failed findings stay so they can be
                // retried.
                _results.RemoveFindings(result.ModuleId, result.Outcomes.Where(o => o.Success).Select(o => o.Finding));
                if (row is null) continue;
                // Example: 3 succeeded, 0 failed and 0 bytes freed reads "3 onarıldı"; any failure
                // replaces the size with a failure count.
                row.FixNote = result.Failed == 0
                    ? (result.BytesFreed > 0
                        ? L.T($"{result.Succeeded} onarıldı · {SizeFormatter.Format(result.BytesFreed)}")
                        : L.T($"{result.Succeeded} onarıldı"))
                    : L.T($"{result.Succeeded} onarıldı, {result.Failed} başarısız");
                // Reapplies what the store still holds for the module so the row's counts show
                // only what remains; with no stored result the row keeps its earlier state.
                if (_results.Get(result.ModuleId) is { } left) row.ApplyResult(left);
            }
            var freed = results.Sum(r => r.BytesFreed);
            var failed = results.Sum(r => r.Failed);
            NoticeIsError = failed > 0;
            Notice = failed > 0
                ? L.T($"{results.Sum(r => r.Succeeded)} öğe onarıldı, {failed} öğe onarılamadı.")
                : L.T($"{results.Sum(r => r.Succeeded)} öğe onarıldı; {SizeFormatter.Format(freed)} yer açıldı. " +
                    $"Değişiklikler sayfasından geri alabilirsiniz.");
            UpdateScore();
            StatusText = L.T("Onarım bitti.");
        }
        catch (OperationCanceledException)
        {
            StatusText = L.T("Onarım iptal edildi.");
        }
        finally
        {
            // Set in finally, so even a cancelled fix returns to the results view rather than
            // Idle.
            State = DashboardState.Scanned;
            OnPropertyChanged(nameof(FixLabel));
        }
    }

    private bool CanCancel => IsBusy;

    [RelayCommand(CanExecute = nameof(CanCancel))]
    private void Cancel() => _cts?.Cancel();

    [RelayCommand]
    private void OpenChanges() => _openChanges();

    [RelayCommand]
    private void DismissNotice() => Notice = null;

    /// <summary>Score and protection blockers from the results this session holds.</summary>
    private void UpdateScore()
    {
        // Rebuilds the score and the blocker list from every module and every stored result,
        // taking the user's acknowledgements into account.
        var acks = _settings.Current.HealthAcknowledgements;
        Score = HealthScoring.Score(_platform.Modules, _results.All, acks);
        OnPropertyChanged(nameof(ScoreText));
        HealthItems.Clear();
        foreach (var blocker in HealthScoring.Blockers(_platform.Modules, _results.All, acks))
            HealthItems.Add(new HealthItemViewModel(blocker, _openModule));
        OnPropertyChanged(nameof(HasHealthItems));
    }

    /// <summary>Row tick changes re-evaluate the fix button.</summary>
    private void RowCheckChanged()
    {
        FixCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(FixLabel));
    }
}
