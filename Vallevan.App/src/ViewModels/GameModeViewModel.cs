/*
 * Game mode page state: the module's controller is read in the constructor and again on every
 * refresh. When game mode is on, the list shows the running session; when it is off, it shows a
 * preview built on a worker thread. The toggle runs the module's SetAsync off the UI thread, and
 * each checkbox change saves all three options. IsBusy blocks the toggle command and skips
 * refreshes from the external change signal while a switch runs. The static signal subscription
 * made in the constructor stays until Dispose removes it.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Vallevan.Core.Engine;
using Vallevan.Core.Modules;
using Vallevan.Core.GameMode;
using Vallevan.Core.Localization;
using Vallevan.Core.Platform;
using Vallevan.Core.Util;

namespace Vallevan.App.ViewModels;

/// <summary>
/// Oyun modu: oyuncunun her an dokunabileceği bir düğme, açılıp açılmadığı, ne zamandır
/// açık olduğu ve ne yaptığı / yapacaklarını Türkçe anlaşılır cümlelerle gösteren bir
/// liste. Durum değiştiğinde sayfa kendiliğinden yenileniyor.
/// </summary>
public partial class GameModeViewModel : ViewModelBase, IDisposable
{
    readonly GameModeModule _module;
    readonly CareEngine _engine;
    public ObservableCollection<string> Lines { get; } = new();

    public GameModeViewModel(GameModeModule module, CareEngine engine)
    {
        _module = module;
        _engine = engine;
        // Options load before IsOn is read; the _loadingOptions guard keeps these assignments from
        // being saved straight back.
        LoadOptions(module.Controller.Load().Options);
        IsOn = module.Controller.IsOn();
        // A static event holds a reference to this instance, so Dispose must be called to release
        // it.
        GameModeSignal.Changed += OnSignal;
    }

    public string Name => _module.Name;
    public string Description => _module.Description;
    public string CategoryName => _module.Category.DisplayName();
    public string IconKey => _module.Id;
    public string WhatItDoes => GameModeModule.WhatItDoes;
    public string WhatToExpect => GameModeModule.WhatToExpect;
    public string DoNotDisturbNote => GameModeModule.DoNotDisturbNote;

    public string AutoStartNote => L.T("Oyun açılınca kendiliğinden açılmaz: Steam ve Epic kitaplık klasörlerinde sürekli açık kalan oyun dışı programlar da var (ör. Wallpaper Engine) ve başlatıcılar yardımcı süreçler açar; güvenilir bir tanıma için oyunları sizin seçeceğiniz bir liste gerekir. Şimdilik oyundan önce buradan açın.");

    public bool IsSupported => _module.Controller.Backend.IsSupported;

    /// <summary>Oyun modu açık mı.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ToggleText), nameof(StatusTitle), nameof(LinesHeader))]
    public partial bool IsOn { get; private set; }

    /// <summary>Uygulama / güncelleme sürerken düğme donuyor; art arda basmak aynı işi iki kez koşturmaz.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanToggle))]
    [NotifyCanExecuteChangedFor(nameof(ToggleCommand))]
    public partial bool IsBusy { get; private set; }

    [ObservableProperty] public partial string? SinceText { get; private set; }
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasMessage))] public partial string? Message { get; private set; }
    [ObservableProperty] public partial bool MessageIsError { get; private set; }

    /// <summary>Aç/kapat seçimleri. Her tıklama ayrı ayrı kaydediliyor.</summary>
    [ObservableProperty] public partial bool SwitchPowerPlan { get; set; }
    [ObservableProperty] public partial bool StopServices { get; set; }
    [ObservableProperty] public partial bool TrimMemory { get; set; }

    /// <summary>
    /// True only inside LoadOptions, so the generated setters' change hooks skip saving while
    /// loaded values are assigned.
    /// </summary>
    bool _loadingOptions;

    partial void OnSwitchPowerPlanChanged(bool value) => SaveOptions();

    partial void OnStopServicesChanged(bool value) => SaveOptions();

    partial void OnTrimMemoryChanged(bool value) => SaveOptions();

    void LoadOptions(GameModeOptions options)
    {
        _loadingOptions = true;
        SwitchPowerPlan = options.SwitchPowerPlan;
        StopServices = options.StopServices;
        TrimMemory = options.TrimMemory;
        _loadingOptions = false;
    }

    void SaveOptions()
    {
        if (_loadingOptions)
        {
            return;
        }

        // The full set of three options is written on every single change; a non-null result is
        // treated as the error text.
        var saveResult = _module.Controller.SaveOptions(new GameModeOptions
        {
            SwitchPowerPlan = SwitchPowerPlan,
            StopServices = StopServices,
            TrimMemory = TrimMemory,
        });
        if (saveResult is not null)
        {
            SetMessage(L.T($"Seçimler kaydedilemedi: {saveResult}"), true);
            return;
        }

        // Kapalı oyun modu için anlık önizleme; açıkken o anki oturumun durumu gösteriliyor.
        if (!IsOn)
        {
            // Fire-and-forget: RefreshAsync catches failures itself, except cancellation.
            _ = RefreshAsync();
        }
    }

    public Task OnNavigatedToAsync() => RefreshAsync();

    public async Task RefreshAsync()
    {
        var state = _module.Controller.Load();
        IsOn = _module.Controller.IsOn();
        // A start time is shown only when the mode is on and the saved state has a Since value;
        // otherwise the text is cleared.
        SinceText = IsOn && state.Since is { } since ? L.T($"Açılma: {TimeFormatter.Relative(since)}") : null;

        IReadOnlyList<string> lines;
        try
        {
            // Describing a running session is synchronous. Building a preview runs through
            // Task.Run so the probe does not block the UI thread.
            lines = IsOn
                ? GameModeModule.DescribeSession(state)
                : await Task.Run(() => _module.PreviewAsync(state.Options));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failed read leaves one error line in the list instead of an empty list.
            lines = new[] { L.T($"Durum okunamadı: {ex.Message}") };
        }

        // The list is replaced as a whole after the await. With overlapping refreshes, the one
        // that finishes last wins.
        Lines.Clear();
        foreach (var line in lines)
        {
            Lines.Add(line);
        }
    }

    [RelayCommand(CanExecute = nameof(CanToggle))]
    private async Task ToggleAsync()
    {
        // Setting this disables ToggleCommand through CanExecute and makes OnSignal skip refreshes
        // during the switch.
        IsBusy = true;
        Message = null;
        // The direction is captured once, so signals that change IsOn mid-operation cannot flip
        // it.
        var turningOn = !IsOn;
        try
        {
            var r = await System.Threading.Tasks.Task.Run(() => _module.SetAsync(_engine, turningOn, CancellationToken.None));
            // A successful turn-on sets no message. Only failures and turn-off results are
            // reported.
            if (!r.Success)
            {
                SetMessage(r.Message ?? L.T("İşlem başarısız."), true);
            }
            else if (!turningOn)
            {
                // Kapatırken geri yükleme sonucu söylenmeli.
                SetMessage(string.IsNullOrEmpty(r.Message) ? L.T("Oyun modu kapatıldı.") : L.T($"Geri yüklendi: {r.Message}"), false);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            SetMessage(L.T($"Oyun modu değiştirilemedi: {ex.Message}"), true);
        }
        finally
        {
            IsBusy = false;
        }
        // This refresh runs after IsBusy is cleared, so it shows the new state and any signal
        // skipped while busy.
        await RefreshAsync();
    }

    [RelayCommand]
    void OpenNotificationSettings() => Open("ms-settings:notifications");

    [RelayCommand]
    void OpenWindowsGameMode() => Open("ms-settings:gaming-gamemode");

    [RelayCommand]
    void OpenPowerSettings() => Open("ms-settings:powersleep");

    [RelayCommand]
    void DismissMessage() => Message = null;

    void Open(string uri)
    {
        // ShellOpener.Open returning false is the only failure path shown here.
        if (!ShellOpener.Open(uri))
        {
            SetMessage(L.T("Ayarlar açılamadı."), true);
        }
    }

    public bool HasMessage => !string.IsNullOrEmpty(Message);
    /// <summary>
    /// Only IsBusy changes announce this property. IsSupported is read fresh but never announced.
    /// </summary>
    public bool CanToggle => IsSupported && !IsBusy;

    public string ToggleText => IsOn ? L.T("Oyun modunu kapat") : L.T("Oyun modunu aç");
    public string StatusTitle => IsOn ? L.T("Oyun modu açık") : L.T("Oyun modu kapalı");
    public string LinesHeader => IsOn ? L.T("Şu an değişenler") : L.T("Açınca değişecekler");

    void SetMessage(string text, bool error)
    {
        // The error flag is set first, so it is already correct when the Message change
        // notification fires.
        MessageIsError = error;
        Message = text;
    }

    /// <summary>
    /// The signal may come from any thread, so the refresh is posted to the UI thread. The on
    /// argument is ignored and the state is read again from the controller.
    /// </summary>
    void OnSignal(object? sender, bool on)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // Başka bir aksiyon sürerken üstüne binme; sayfa bir sonraki yenilemesinde okur.
            if (!IsBusy)
            {
                _ = RefreshAsync();
            }
        });
    }

    public void Dispose() => GameModeSignal.Changed -= OnSignal;
}
