using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Vallevan.Core.AutoCare;
using Vallevan.Core.Localization;
using Vallevan.Core.Platform;
using Vallevan.Core.Settings;
using Vallevan.Core.Util;

namespace Vallevan.App.ViewModels;

/// <summary>
/// Durum sayfasındaki otonom bakım kartı: hangi modda çalıştığı, son bakımın özeti, bakımı şimdi başlatma düğmesi
/// ve onay bekleyen değişiklikler. Ayarlar'daki açma/kapama düğmesi bu kartın <see cref="IsEnabled"/> değerini
/// paylaşır.
/// </summary>
public partial class AutoCareViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Görev kurulamadıysa uygulama bu süre geçmeden kendiliğinden yeniden denemez (her açılışta UAC istemlerine
    /// maruz kalmayalım; kullanıcı ayrıca her zaman "Etkinleştir"e basabilir).
    /// </summary>
    public static readonly TimeSpan SetupRetryAfter = TimeSpan.FromDays(7);

    private static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(4);

    private readonly ISettingsProvider _settings;
    private readonly IAutoCareHost _host;
    private readonly AutoCareStateStore _store;
    private readonly Core.Engine.CareEngine _engine;
    private readonly DispatcherTimer _timer;
    private bool _inProcessRun;

    public AutoCareViewModel(IPlatform platform, ISettingsProvider settings, Core.Engine.CareEngine engine)
    {
        _settings = settings;
        _engine = engine;
        // A host that is missing is replaced by a null host, so later calls never need a null
        // check.
        _host = platform.Services.AutoCare ?? new NullAutoCareHost();
        _store = new AutoCareStateStore(platform.Services.Paths);
        IsEnabled = settings.Current.AutoCareEnabled;
        settings.Changed += OnSettingsChanged;

        // Çalışan bir bakım olabilir (başka bir pencere ya da ayarlardaki açma/kapama onu başlattı): duruma
        // bakarak kart, Durum sayfasına dönüldüğünde "henüz çalışmadı" yazmasın.
        _timer = new DispatcherTimer { Interval = RefreshInterval };
        // DispatcherTimer ticks on the UI thread, so Refresh can change the bound collection
        // directly.
        _timer.Tick += (_, _) => Refresh();
        _timer.Start();
        Refresh();
    }

    /// <summary>Onay bekleyen değişikliklerin satırları.</summary>
    public ObservableCollection<AutoCarePendingRow> Pending { get; } = [];

    public AutoCareStateStore Store => _store;
    public IAutoCareHost Host => _host;

    /// <summary>Otonom bakım açık mı (Ayarlar ile paylaşılan tek bayrak).</summary>
    [ObservableProperty]
    public partial bool IsEnabled { get; private set; }

    /// <summary>Sistem görevi kurulu mu.</summary>
    [ObservableProperty]
    public partial bool IsSetUp { get; private set; }

    [ObservableProperty]
    public partial bool IsRunning { get; private set; }

    [ObservableProperty]
    public partial string StatusText { get; private set; } = "";

    /// <summary>Son bakım özeti; hiç çalışmamışsa <c>null</c>.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasLastRun))]
    public partial string? LastRunText { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMessage))]
    public partial string? Message { get; private set; }

    [ObservableProperty]
    public partial bool HasPending { get; private set; }

    [ObservableProperty]
    public partial string PendingTitle { get; private set; } = "";

    /// <summary>Görevi kurma düğmesi görünür mü (otonom bakım açık ama görev kurulu değil).</summary>
    [ObservableProperty]
    public partial bool CanSetUp { get; private set; }

    public bool HasLastRun => LastRunText is not null;

    public bool HasMessage => !string.IsNullOrEmpty(Message);

    private void OnSettingsChanged(object? sender, EventArgs e)
    {
        IsEnabled = _settings.Current.AutoCareEnabled;
        Refresh();
    }

    /// <summary>Kartın durum, son bakım özetine ve onay bekleyenlere göre yeniden hesaplanır (zamanlayıcı ve tetikleyiciler çağırır).</summary>
    public void Refresh()
    {
        var state = _store.Load();
        var now = DateTimeOffset.Now;
        // The card counts as running if this process started a run or if the stored state shows a
        // run in progress, such as one launched by the system task in another process.
        IsRunning = _inProcessRun || AutoCareTriggers.IsRunning(state, now);

        var last = state.LastRun;
        // Skipped runs are not shown as the last run, so the text describes the last run that
        // actually did something.
        LastRunText = AutoCareTexts.LastRunLine(last is { Skipped: false } ? last : null, now);

        var pending = state.Pending
            .OrderBy(static p => p.FirstSeen)
            .Select(static p => new AutoCarePendingRow(
                p.Key, p.Title, p.ModuleName, AutoCareTexts.ReasonLabel(p.Reason),
                p.SizeBytes > 0 ? SizeFormatter.Format(p.SizeBytes) : null))
            .ToList();
        // Only the order of keys is compared, so a row whose key stays the same keeps its old
        // title, module and size text until the key list itself changes.
        if (!pending.Select(static r => r.Key).SequenceEqual(Pending.Select(static r => r.Key)))
        {
            // Liste değişmemişse ObservableCollection'a dokunulmaz; zamanlayıcı her çağrıldığında boş bir koleksiyon etkinliği üretilmez.
            Pending.Clear();
            foreach (var p in pending)
            {
                Pending.Add(p);
            }
        }
        // Pending rows stay in the collection while auto care is off; only their visibility is
        // turned off.
        HasPending = IsEnabled && Pending.Count > 0;

        PendingTitle = L.T($"{Pending.Count} değişiklik onayını bekliyor");

        StatusText = !IsEnabled ? L.T("Otonom bakım kapalı. Ayarlar'dan açabilirsiniz.")
            : IsRunning ? L.T("Bakım yapılıyor…")
            : IsSetUp ? L.T("Açık · Vallevan güvenli temizlik, onarım ve güncellemeleri kendisi yapar; kişisel dosyalarınıza dokunmaz.")
            : L.T("Açık · Vallevan bu açıkken bakım yapar; kapalıyken de yapması için görevi kurun.");
    }

    /// <summary>Sistem görevinin kurulu olup olmadığını yoklar ve kartı yeniler.</summary>
    public async Task RefreshHostAsync()
    {
        if (!_host.IsSupported)
        {
            IsSetUp = false;
            CanSetUp = false;
            Refresh();
            return;
        }

        try
        {
            var status = await _host.GetStatusAsync(CancellationToken.None);
            IsSetUp = status.TaskInstalled;
            // The setup button is offered only while auto care is on and the task is missing.
            CanSetUp = IsEnabled && !status.TaskInstalled;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            IsSetUp = false;
            // If the status query fails, the task is treated as not installed, so setup is offered
            // again.
            CanSetUp = IsEnabled;
        }
        Refresh();
    }

    /// <summary>
    /// Otonom bakım açık ama görev kurulu değilse görevi kurmayı dener; kurulum son <see cref="SetupRetryAfter"/>
    /// içinde başarısız olduysa yeniden denenmez.
    /// </summary>
    public async Task EnsureSetUpAsync()
    {
        await RefreshHostAsync();
        // The check comes after polling the host, so IsSetUp reflects the current task state
        // rather than a stale value.
        if (!IsEnabled || IsSetUp || !_host.IsSupported)
        {
            return;
        }
        var declinedAt = _store.Load().SetupDeclinedAt;
        if (declinedAt is not null && DateTimeOffset.Now - (DateTimeOffset)declinedAt < SetupRetryAfter)
        {
            return;
        }
        await SetUpAsync();
    }

    [RelayCommand]
    private async Task SetUpAsync()
    {
        Message = null;
        var result = await _host.SetUpAsync(_settings.Current.AutoCareBackground, CancellationToken.None);
        if (result.Success)
        {
            _store.Update(static s => s.SetupDeclinedAt = null);
            Message = result.StdOut.Length > 0 ? result.StdOut : null;
        }
        else
        {
            // A failure stores the time, and EnsureSetUpAsync then skips automatic retries until
            // SetupRetryAfter has passed. A success clears it, so a later failure starts a new
            // wait.
            _store.Update(static s => s.SetupDeclinedAt = DateTimeOffset.Now);
            Message = L.T($"Otonom bakım görevi kurulamadı: {result.ErrorSummary}");
        }
        // The status is polled again so IsSetUp and CanSetUp match the result of the setup
        // attempt.
        await RefreshHostAsync();
    }

    [RelayCommand]
    private Task RunNowAsync() => StartAsync(AutoCareTrigger.Manual);

    /// <summary>
    /// Bakımı başlatır: görev kuruluysa bakım sistem görevine devredilir; görev başlatılamazsa ya da kurulu
    /// değilse bakım uygulamanın içinde yürütülür.
    /// </summary>
    public async Task StartAsync(AutoCareTrigger trigger)
    {
        // This guard prevents a second run from starting while one is in progress here or in the
        // system task. It also stops any run while the feature is off.
        if (!IsEnabled || IsRunning)
        {
            return;
        }
        Message = null;
        if (IsSetUp)
        {
            // Tetikleyici önce yazılır ki görev çalışmaya başlar başlamaz onu bulsun.
            AutoCareRunner.Request(_store, trigger, DateTimeOffset.Now);
            if ((await _host.StartNowAsync(CancellationToken.None)).Success)
            {
                // The flag is set here because the task runs outside this process and its state
                // may not be stored yet.
                IsRunning = true;
                return;
            }
            // Görev çalıştırılamadı (silinmiş olabilir); bakım uygulamanın içinde yürütülür.
            IsSetUp = false;
        }
        await RunInProcessAsync(trigger);
    }

    /// <summary>
    /// Bakımı uygulamanın içinde yürütür; bittiğinde, ayar açıksa ve el ile başlatılmadıysa masaüstü bildirimi gösterir.
    /// </summary>
    private async Task RunInProcessAsync(AutoCareTrigger trigger)
    {
        // The flag is set before Refresh, so timer ticks during the run keep IsRunning true even
        // while the stored state does not yet show a run.
        _inProcessRun = true;
        IsRunning = true;
        Refresh();
        try
        {
            var runner = new AutoCareRunner(_engine, _store);
            // The run is moved off the UI thread so the timer and the window stay responsive. The
            // continuation returns to the UI context, so Message and Refresh are still updated
            // there.
            var result = await Task.Run(() => runner.RunAsync(new AutoCareRunOptions(trigger, Environment.IsPrivilegedProcess), null,
                CancellationToken.None));
            if (trigger != AutoCareTrigger.Manual && _settings.Current.NotifyAfterMaintenance && AutoCareTexts.ShouldNotify(result))
            {
                // El ile başlatılan bakımlar bildirim göstermez.
                await DesktopNotifier.NotifyAsync(AutoCareTexts.NotificationTitle, AutoCareTexts.Body(result), CancellationToken.None);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Message = L.T($"Bakım tamamlanamadı: {ex.Message}");
        }
        finally
        {
            // This is reset in finally so a failed run does not leave the card stuck in the
            // running state.
            _inProcessRun = false;
            Refresh();
        }
    }

    [RelayCommand]
    private async Task ApproveAllAsync()
    {
        var keys = Pending.Select(static p => p.Key).ToList();
        if (keys.Count == 0)
        {
            return;
        }
        AutoCareRunner.Approve(_store, keys);
        Refresh();
        // Approval starts a manual run, so it shows no desktop notice. The call does nothing if
        // the feature is off or a run is in progress, and the approval stays stored.
        await StartAsync(AutoCareTrigger.Manual);
    }

    [RelayCommand]
    private void DeclineAll()
    {
        var keys = Pending.Select(static p => p.Key).ToList();
        if (keys.Count == 0)
        {
            return;
        }
        AutoCareRunner.Decline(_store, keys);
        Refresh();
    }

    [RelayCommand]
    private async Task ApproveOneAsync(AutoCarePendingRow? row)
    {
        if (row is null)
        {
            return;
        }
        AutoCareRunner.Approve(_store, [row.Key]);
        Refresh();
        await StartAsync(AutoCareTrigger.Manual);
    }

    [RelayCommand]
    private void DeclineOne(AutoCarePendingRow? row)
    {
        if (row is null)
        {
            return;
        }
        AutoCareRunner.Decline(_store, [row.Key]);
        Refresh();
    }

    public void Dispose()
    {
        _timer.Stop();
        // Unsubscribing stops the long-lived settings provider from keeping this view model alive
        // and calling Refresh after disposal.
        _settings.Changed -= OnSettingsChanged;
    }
}
