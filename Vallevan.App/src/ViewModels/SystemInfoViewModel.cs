/*
 * Reads a hardware inventory through a module on a background thread, splits it into two column
 * lists of sections for display, and keeps the inventory and trend history so a text report can be
 * copied without reading again. Navigation starts a load only when nothing has been loaded and no
 * load is running; the refresh command reloads on demand. IsLoading and HasData drive the busy and
 * empty flags and whether the refresh and copy commands are enabled. Loading and copying messages
 * share one notice, which the dismiss command clears.
 */
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Vallevan.App.Services;
using Vallevan.Core.Hardware;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Modules.Common;
using Vallevan.Core.Trends;
using Vallevan.Core.Util;

namespace Vallevan.App.ViewModels;

/// <summary>
/// Sistem bilgisi sayfasının ViewModel'i. Envanter ilk açılışta otomatik okunur; sayfaya geri dönüldüğünde
/// yeniden okunmaz, mevcut veri tutulur. Salt okunur bir görünümdür. Trend servisi varsa, okumadan sonra
/// alınan trend geçmişi de rapora eklenir.
/// </summary>
public partial class SystemInfoViewModel : ViewModelBase
{
    public const string PageKey = "sysinfo";

    private readonly SystemInfoModule _module;
    private readonly IDialogService _dialogs;
    /// <summary>
    /// Optional; when null, no history is fetched and reports are built with a null history.
    /// </summary>
    private readonly HealthTrends? _trends;
    // Yüklenen envanter + okuma sonrası bir kez alınan trend özeti — Kopyala raporu
    // yeniden okumadan üretsin.
    private HardwareInventory? _inventory;
    private TrendHistory? _history;

    public SystemInfoViewModel(SystemInfoModule module, IDialogService dialogs, HealthTrends? trends = null)
    {
        _module = module;
        _dialogs = dialogs;
        _trends = trends;
    }

    public string Name => _module.Name;
    public string Description => _module.Description;
    public string CategoryName => _module.Category.DisplayName();
    public string IconKey => _module.Id;
    /// <summary>Gizlilik taahhüdü — sayfa altında gösterilir.</summary>
    public string PrivacyNote => HardwareReport.PrivacyNote;

    /// <summary>
    /// A change re-raises IsBusy and ShowEmpty and re-evaluates both commands, so they are disabled
    /// while a load runs.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBusy), nameof(ShowEmpty))]
    [NotifyCanExecuteChangedFor(nameof(RefreshCommand), nameof(CopyCommand))]
    public partial bool IsLoading { get; private set; }

    /// <summary><see cref="IsLoading"/> ile aynı.</summary>
    public bool IsBusy => IsLoading;

    /// <summary>
    /// Set only after a successful load and never cleared here, so a failed refresh keeps the
    /// earlier columns and copy stays enabled.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowEmpty))]
    [NotifyCanExecuteChangedFor(nameof(CopyCommand))]
    public partial bool HasData { get; private set; }

    /// <summary>
    /// True, for example, after the very first load fails.
    /// </summary>
    public bool ShowEmpty => !HasData && !IsLoading;

    [ObservableProperty]
    public partial IReadOnlyList<InventorySection> LeftColumn { get; private set; } = Array.Empty<InventorySection>();

    [ObservableProperty]
    public partial IReadOnlyList<InventorySection> RightColumn { get; private set; } = Array.Empty<InventorySection>();

    [ObservableProperty]
    public partial string? ReadAtText { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNotes))]
    public partial string? NotesText { get; private set; }

    public bool HasNotes => !string.IsNullOrEmpty(NotesText);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNotice))]
    public partial string? Notice { get; private set; }

    [ObservableProperty]
    public partial bool NoticeIsError { get; private set; }

    public bool HasNotice => !string.IsNullOrEmpty(Notice);

    /// <summary>
    /// A failed first load leaves _inventory null, so the next navigation tries again.
    /// </summary>
    public Task OnNavigatedToAsync()
    {
        // Otomatik okuma — daha önce hiç okunmadıysa ve okuma sürmüyorsa bir kez.
        return _inventory is null && !IsLoading ? LoadAsync() : Task.CompletedTask;
    }

    private bool CanRefresh => !IsLoading;

    [RelayCommand(CanExecute = nameof(CanRefresh))]
    private Task RefreshAsync() => LoadAsync();

    private async Task LoadAsync()
    {
        IsLoading = true;
        Notice = null;
        var sw = Stopwatch.StartNew();

        try
        {
            // Task.Run moves the read off the calling thread; the token is never cancelled, so the
            // read runs to completion.
            var inventory = await Task.Run(() => _module.ReadAsync(CancellationToken.None));
            _inventory = inventory;
            // Trend servisi yoksa geçmiş de yoktur.
            _history = _trends?.History();

            // Bölümlere ayırma Core'da (saf veri) — view yalnız bu iki listeyi çizer.
            var (left, right) = HardwareReport.SplitColumns(HardwareReport.Sections(inventory, trends: _history));
            LeftColumn = left;
            RightColumn = right;

            // Notes are joined one per line; null when there are none, which makes HasNotes false.
            NotesText = inventory.Notes.Count > 0 ? string.Join("\n", inventory.Notes) : null;

            // The stopwatch covers the read, the trend fetch and the split, so the duration after
            // the local read time is the whole load.
            ReadAtText = L.T($"{inventory.ReadAt.ToLocalTime():dd.MM.yyyy HH:mm} · {TimeFormatter.Duration(sw.Elapsed)}");
            HasData = true;
        }
        catch (Exception ex)
        {
            // GetBaseException unwraps nested exceptions, such as an AggregateException, to show
            // the innermost message.
            SetNotice(L.T($"Sistem bilgisi okunamadı: {ex.GetBaseException().Message}"), error: true);
        }
        finally
        {
            // Runs on failure too, so the commands become usable again.
            IsLoading = false;
        }
    }

    private bool CanCopy => HasData && !IsLoading;

    [RelayCommand(CanExecute = nameof(CanCopy))]
    private async Task CopyAsync()
    {
        // CanCopy checks HasData, not this field, so it is checked here as well.
        if (_inventory is null)
            return;

        try
        {
            // Yeniden okumadan, yüklü envanterden üretilir.
            var text = HardwareReport.ToText(_inventory, trends: _history);
            // A false result means the clipboard was unavailable; it gets an error notice distinct
            // from the exception message.
            var ok = await _dialogs.CopyTextAsync(text);
            SetNotice(ok ? L.T("Özet panoya kopyalandı.") : L.T("Pano kullanılamıyor; özet kopyalanamadı."), error: !ok);
        }
        catch (Exception ex)
        {
            SetNotice(L.T($"Panoya kopyalanamadı: {ex.GetBaseException().Message}"), error: true);
        }
    }

    [RelayCommand]
    private void DismissNotice() => Notice = null;

    private void SetNotice(string text, bool error)
    {
        Notice = text;
        NoticeIsError = error;
    }
}
