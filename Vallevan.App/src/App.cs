using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Vallevan.App.Services;
using Vallevan.App.Views;
using Vallevan.Core.AutoCare;
using Vallevan.Core.Downloads;
using Vallevan.Core.GameMode;
using Vallevan.Core.Licensing;
using Vallevan.Core.Localization;
using Vallevan.Core.Platform;
using Vallevan.Core.Startup;
using Vallevan.Core.Update;
using Vallevan.Hosting;

namespace Vallevan.App;

public partial class App : Avalonia.Application
{
    private MainWindow? _window;
    private ViewModels.MainViewModel? _viewModel;
    private IClassicDesktopStyleApplicationLifetime? _desktop;
    private AutoCareAgent? _autoCareAgent;
    private SingleInstance? _singleInstance;
    private bool _exiting;
    private DownloadClipboardWatcher? _clipboardWatcher;
    private static bool _downloadHintShown;

    /// <summary>Timer that periodically checks for newly appeared startup entries while the window is open.</summary>
    private DispatcherTimer? _startupWatchTimer;

    /// <summary>Opens the license window manually; if the license is invalid, the startup window
    /// forces the open anyway.</summary>
    public static Action? OpenLicense { get; private set; }

    private void OnTrayClicked(object? sender, EventArgs e) => ShowWindow();

    private void OnTrayShow(object? sender, EventArgs e) => ShowWindow();

    private void OnTrayScan(object? sender, EventArgs e)
    {
        ShowWindow();
        // ShowWindow returns without a window, and _viewModel is only set alongside it, so tray
        // actions fired before start-up finishes do nothing.
        if (_viewModel is null) return;
        _viewModel.NavigateToKey("pano");
        if (_viewModel.Dashboard.ScanCommand.CanExecute(null))
            _viewModel.Dashboard.ScanCommand.Execute(null);
    }

    private void OnTrayRunNow(object? sender, EventArgs e)
    {
        if (_viewModel?.AutoCare.RunNowCommand.CanExecute(null) == true)
            _viewModel.AutoCare.RunNowCommand.Execute(null);
    }

    private void OnTrayExit(object? sender, EventArgs e)
    {
        // Must be set before Shutdown: the Closing handler checks it and would otherwise cancel
        // the close and hide the window to the tray.
        _exiting = true;
        _desktop?.Shutdown();
    }

    /// <summary>Whether the window should stay in the background: Otonom Bakım is enabled and its "keep working after the window is closed" option is on.</summary>
    private static bool StaysInBackground => AppServices.Settings.Current.AutoCareEnabled
        && AppServices.Settings.Current.AutoCareBackground
        && !AppServices.IsDesign;

    /// <summary>Whether the window should remain hidden while downloads are running — transfers continue in the background process.</summary>
    private static bool KeepsDownloading => !AppServices.IsDesign
        && DownloadService.IsStarted
        && DownloadService.Manager.HasActiveWork;

    private void ShowWindow()
    {
        if (_window is null) return;
        // When closed with ShutdownMode=OnExplicitShutdown, MainWindow must be assigned again
        // before showing the window — otherwise reopening creates a window that opens but closes instantly.
        if (_desktop is not null && _desktop.MainWindow is null)
            _desktop.MainWindow = _window;
        _window.Show();
        // Show alone does not restore a minimized window, so the state is reset before Activate.
        if (_window.WindowState == WindowState.Minimized)
            _window.WindowState = WindowState.Normal;
        _window.Activate();
    }

    /// <summary>
    /// Brings the license into the app: gate through the startup window, verification at startup,
    /// and updating the label when subscription state changes in the middle of a session. The gate's open state
    /// is tracked here because a startup check may return while startup is still running.
    /// </summary>
    private void AttachLicense(
        MainWindow window,
        ViewModels.MainViewModel viewModel,
        IClassicDesktopStyleApplicationLifetime desktop)
    {
        var manager = new LicenseManager(AppServices.Platform.Services.Paths);
        LicenseGate.Manager = manager;
        // Offline state is loaded first so ApplyLabel and the gate have a state before the online
        // check in Opened returns.
        manager.LoadOffline();

        bool gateOpen = false;

        void ApplyLabel(LicenseState s) => Dispatcher.UIThread.Post(() => viewModel.LicenseText = s.Kind switch
        {
            LicenseKind.Trial => L.T($"Deneme: {s.DaysLeft} gün kaldı") + " · " + L.T("Abonelik"),
            LicenseKind.Subscriber => L.T("Abonelik etkin"),
            _ => null, // license check hasn't returned yet: hide the warning rather than show a wrong label
        });

        async Task GateAsync()
        {
            // Guards against stacking two license dialogs: Opened and Activated both call this,
            // and opening the dialog itself can re-raise Activated on the main window.
            if (gateOpen || manager.State.IsAllowed) return;
            gateOpen = true;
            var dialog = new LicenseWindow(manager, blocking: true);
            await dialog.ShowDialog(window);
            // Cleared before the shutdown check so a later activation can reopen the gate if the
            // state is still not allowed.
            gateOpen = false;
            // Closing the window without activation ends the app — the window is mandatory.
            if (!dialog.Unlocked && !manager.State.IsAllowed)
            {
                _exiting = true;
                desktop.Shutdown();
            }
        }

        manager.Changed += s => ApplyLabel(s);
        ApplyLabel(manager.State);

        // Manual open of the license window, on demand.
        OpenLicense = () => Dispatcher.UIThread.Post(ShowLicenseFromTray);

        async void ShowLicenseFromTray()
        {
            // The gate dialog is already modal over the window; a second dialog from the tray
            // would stack on top of it.
            if (gateOpen) return; // The startup window already covers the user's request.
            await new LicenseWindow(manager, blocking: false).ShowDialog(window);
        }

        window.Opened += async (_, _) =>
        {
            // A failed online check is only logged; the gate below still decides from whatever
            // state LoadOffline left.
            try { await manager.StartAsync(); } catch (Exception ex) { Console.Error.WriteLine("[vallevan] lisans: " + ex.Message); }
            await GateAsync();
        };
        window.Activated += async (_, _) => await GateAsync();
    }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        var env = EnvFlags.Read();

        if (env.ForceDesign)
            AppServices.UseDesignPlatform();

        var themeService = new ThemeService();
        themeService.Apply(env.ThemeOverride ?? AppServices.Settings.Current.Theme);
        InstallFlow.Initialize(env);

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // The uninstall and removal paths end start-up here: no window, downloads, license or
            // single-instance listener is created.
            if (InstallFlow.TryHandleUninstall(this, desktop))
            {
                base.OnFrameworkInitializationCompleted();
                return;
            }

            // Command-line removal requests open the removal flow instead of the main window.
            if (RemovalFlow.TryHandleCommandLine(this, desktop, env))
            {
                base.OnFrameworkInitializationCompleted();
                return;
            }

            // Auto start counts only outside automation and design mode, so those runs always open
            // the window normally.
            bool fromAutoStart = desktop.Args?.Contains(SingleInstance.BackgroundFlag) == true
                && !env.IsAutomation && !AppServices.IsDesign;

            // Outside automation and design mode the download service starts with the app.
            bool downloadsStarted = !env.IsAutomation && !AppServices.IsDesign;
            // Downloads start before the view model is built, so badge and browser wiring below
            // can use the running manager.
            if (downloadsStarted)
                DownloadService.Start();

            var window = new MainWindow();
            var dialogs = new DialogService(() => window);
            var viewModel = new ViewModels.MainViewModel(
                AppServices.Platform,
                AppServices.Settings,
                AppServices.History,
                AppServices.Engine,
                new ResultsStore(),
                dialogs,
                themeService,
                updater: CreateUpdater());

            window.DataContext = viewModel;
            // Leaving MainWindow unset keeps the window hidden on an auto-start launch; ShowWindow
            // assigns it later.
            if (!fromAutoStart)
                desktop.MainWindow = window;
            // The licence gate holds in every mode, automation and sample data included.
            AttachLicense(window, viewModel, desktop);
            _window = window;
            _viewModel = viewModel;
            _desktop = desktop;

            // A background start has no MainWindow assigned, so OnMainWindowClose could never end
            // the app; explicit shutdown keeps it alive behind the tray icon.
            desktop.ShutdownMode = fromAutoStart || StaysInBackground
                ? ShutdownMode.OnExplicitShutdown
                : ShutdownMode.OnMainWindowClose;

            window.Closing += (_, e) =>
            {
                // The tray's "Exit" option already sets _exiting: only the close button keeps the window in the background.
                if (!_exiting && (StaysInBackground || KeepsDownloading))
                {
                    e.Cancel = true;
                    window.Hide();
                    // Once the window is hidden instead of closed, only an explicit Shutdown ends
                    // the app, even if it started in OnMainWindowClose mode.
                    desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                    if (StaysInBackground)
                        ShowBackgroundHintOnce();
                    else
                        ShowDownloadHintOnce();
                }
            };

            if (downloadsStarted)
            {
                var manager = DownloadService.Manager;
                int badgeQueued = 0;
                void Request()
                {
                    // Coalesces bursts of manager.Changed into one posted UI update: only the
                    // caller that flips the flag from 0 to 1 posts, later callers return until the
                    // posted work runs. Changed may fire from any thread, hence Interlocked rather
                    // than a plain bool.
                    if (Interlocked.Exchange(ref badgeQueued, 1) == 1) return;
                    Dispatcher.UIThread.Post(() =>
                    {
                        // The flag is cleared before reading ActiveCount, so a change that lands
                        // while this runs queues a fresh post instead of being lost.
                        Interlocked.Exchange(ref badgeQueued, 0);
                        viewModel.UpdateDownloadsBadge(manager.ActiveCount);
                    });
                }
                manager.Changed += Request;
                Request();

                // Deliver requests queued while Vallevan was closed; a browser request that arrives
                // while the window isn't active is announced with a desktop notification.
                DownloadRequestEntry.DeliverPending();
                DownloadService.BrowserRequestAccepted += item => Dispatcher.UIThread.Post(() =>
                {
                    // An active window already shows the new download, so the desktop notification
                    // is skipped.
                    if (window.IsActive) return; // already looking at Vallevan
                    DesktopNotifier.NotifyAsync(
                        L.T("Vallevan indiriyor"),
                        item.SuggestedFileName ?? item.Title ?? item.Url, CancellationToken.None);
                });

                _clipboardWatcher = new DownloadClipboardWatcher(() => window, manager);
                _clipboardWatcher.Start();

                desktop.Exit += (_, _) =>
                {
                    _clipboardWatcher?.Dispose();
                    // Waits at most 10 seconds for downloads to stop so exit cannot hang
                    // indefinitely; Wait wraps failures in AggregateException.
                    try { DownloadService.StopAsync().Wait(TimeSpan.FromSeconds(10)); }
                    catch (AggregateException ex) { Console.Error.WriteLine("[vallevan] indirmeler kapatılırken: " + ex.GetBaseException().Message); }
                };
            }

            if (!env.IsAutomation && !AppServices.IsDesign)
            {
                _singleInstance = new SingleInstance();
                _singleInstance.Listen(() => Dispatcher.UIThread.Post(ShowWindow));
                // Releases the single-instance claim before a relaunch so the new process is not
                // treated as a second copy and handed back to this one.
                Relauncher.BeforeStart = _singleInstance.Release;
            }
            if (!env.IsAutomation && !AppServices.IsDesign)
            {
                _autoCareAgent = new AutoCareAgent(viewModel.AutoCare, AppServices.Settings, new GameModeStore(AppServices.Platform.Services.Paths));
                _autoCareAgent.Start();
                GameModeLifecycle.Attach(desktop, AppServices.Platform, AppServices.Engine);
                // Background session: refresh the host state right away, the window may never open.
                if (fromAutoStart) viewModel.AutoCare.RefreshHostAsync();
                // Opened can fire again after the window is hidden and shown; the flag keeps the
                // set-up offer to the first open only.
                bool setUpOffered = false;
                window.Opened += async (_, _) =>
                {
                    if (setUpOffered) return;
                    setUpOffered = true;
                    try { await viewModel.AutoCare.EnsureSetUpAsync(); }
                    catch (Exception ex) { Console.Error.WriteLine("[vallevan] otonom bakım kurulamadı: " + ex.Message); }
                };
            }

            viewModel.OpenRemovalWizard = target =>
                RemovalFlow.OpenWizard(target, window);
            viewModel.ConfigureModulePage = page =>
                UninstallerPage.Configure(page, window, dialogs);

            if (!AppServices.IsDesign && !env.IsAutomation)
                window.Opened += (_, _) =>
                {
                    // Elevated drag-and-drop is Windows-only; the attribute on EnableElevatedDrop
                    // requires this check.
                    if (OperatingSystem.IsWindows())
                        EnableElevatedDrop(window);
                };

            // Keeps the Explorer uninstall verb in line with the setting, off the UI thread.
            if (!env.IsAutomation && RemovalFlow.ExplorerVerbSupported)
            {
                // The setting is read on the UI thread before the Task.Run, so the background work
                // uses that one snapshot.
                bool verbEnabled = AppServices.Settings.Current.ExplorerUninstallVerb;
                Task.Run(() =>
                {
                    var error = RemovalFlow.SyncExplorerVerb(verbEnabled);
                    if (error is not null)
                        Console.Error.WriteLine("[vallevan] " + error);
                });
            }

            // Back-stop for unexpected exceptions: log them for support, alert the user,
            // and keep the app alive so work in progress isn't lost.
            Dispatcher.UIThread.UnhandledException += (_, e) =>
            {
                // Marked handled so the dispatcher does not end the process; the error is still
                // logged and shown through ReportError.
                e.Handled = true;
                Console.Error.WriteLine($"[vallevan] yakalanmamış istisna: {e.Exception}");
                viewModel.ReportError(e.Exception);
            };
            AutomationHooks.Attach(window, viewModel, desktop, env);
            // Both paths may run in one session (auto start, then the window opens);
            // StartAutomaticChecks is called each time.
            window.Opened += (_, _) => viewModel.Updates.StartAutomaticChecks();
            if (fromAutoStart)
                viewModel.Updates.StartAutomaticChecks();

            // Checks whether an OS update reverted settings Vallevan applied; failures are only logged.
            if (!env.IsAutomation && !AppServices.IsDesign)
                window.Opened += async (_, _) =>
                {
                    try
                    {
                        await viewModel.Dashboard.CheckOsUpdateRevertsAsync();
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine("[vallevan] güncelleme sonrası denetim başarısız: " + ex.Message);
                    }
                };

            // The startup-application watch: new entries raise an alert window, then a periodic
            // check runs while Vallevan stays open.
            if (!env.IsAutomation && !AppServices.IsDesign)
                StartStartupWatch(window, viewModel, fromAutoStart);

            if (!env.IsAutomation && !AppServices.IsDesign)
                viewModel.StartPhoneLink();

            if (!env.IsAutomation && !AppServices.IsDesign)
                BrowserIntegrationStartup.Start();

            if (InstallFlow.Service is not null)
            {
                bool offered = false;
                window.Opened += async (_, _) =>
                {
                    if (offered) return;
                    offered = true;
                    try { await InstallFlow.OfferInstallAsync(window, dialogs, desktop); }
                    catch (Exception ex) { Console.Error.WriteLine($"[vallevan] kurulum önerisi başarısız: {ex}"); }
                };
            }
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Starts the periodic startup-entry check: new entries trigger the alert window. The first
    /// check waits 20 seconds, then it repeats hourly. A background open (auto start) begins it
    /// right away; otherwise it begins when the window opens.
    /// </summary>
    private void StartStartupWatch(MainWindow window, ViewModels.MainViewModel viewModel, bool background)
    {
        viewModel.Dashboard.NewStartupEntriesDetected += items =>
            ShowStartupAlert(window, viewModel, items);
        bool started = false;

        async Task CheckOnceAsync()
        {
            try { await viewModel.Dashboard.CheckStartupEntriesAsync(); }
            catch (Exception ex) { Console.Error.WriteLine("[vallevan] başlangıç girdileri denetlenemedi: " + ex.Message); }
        }

        async Task BeginOnceAsync()
        {
            // Both the background post and every Opened event reach here; the flag keeps a single
            // timer, and it is set before the first await so a second caller arriving during the
            // 20-second delay returns at once.
            if (started) return;
            started = true;
            // Example: the first check runs about 20 seconds after start, then at roughly 1h20,
            // 2h20 and so on while the process lives.
            await Task.Delay(TimeSpan.FromSeconds(20));
            await CheckOnceAsync();
            _startupWatchTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(1) };
            _startupWatchTimer.Tick += async (_, _) => await CheckOnceAsync();
            _startupWatchTimer.Start();
        }

        if (background)
            Dispatcher.UIThread.Post(() => _ = BeginOnceAsync());
        window.Opened += async (_, _) => await BeginOnceAsync();
    }

    /// <summary>
    /// On the first close-to-tray, plainly tells the user once that Vallevan doesn't close
    /// with the window — otherwise the tray-icon-only state reads like "nothing is running".
    /// </summary>
    private static void ShowBackgroundHintOnce()
    {
        try
        {
            var store = new AutoCareStateStore(AppServices.Platform.Services.Paths);
            // The flag is stored in the auto-care state file, so this hint appears once per
            // installation rather than once per session.
            if (store.Load().BackgroundHintShown) return;
            // The flag is written before notifying; if writing fails, the catch below skips the
            // notification too.
            store.Update(s => s.BackgroundHintShown = true);
            DesktopNotifier.NotifyAsync(
                L.T("Vallevan arka planda çalışıyor"),
                L.T("Otonom bakım sürüyor. Pencereyi tepsideki Vallevan simgesinden açabilir, oradan tamamen çıkabilirsiniz."),
                CancellationToken.None);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* state file can't be written — just skip the hint */ }
    }

    /// <summary>
    /// Tells the user once per session that downloads keep running behind the tray icon
    /// after the window was closed.
    /// </summary>
    private static void ShowDownloadHintOnce()
    {
        // A static flag that is not persisted, so it resets with every process start.
        if (_downloadHintShown) return;
        _downloadHintShown = true;
        DesktopNotifier.NotifyAsync(
            L.T("Vallevan indirmeye devam ediyor"),
            L.T("Pencere kapandı ama indirmeler tepside sürüyor. Vallevan'ı tepsideki simgeden açabilir, oradan tamamen " +
                "çıkabilirsiniz."), CancellationToken.None);
    }

    /// <summary>
    /// Shows an alert window for programs that were added to startup without the user's knowledge.
    /// Skipped when the user is already looking at the Dashboard.
    /// </summary>
    private void ShowStartupAlert(MainWindow window, ViewModels.MainViewModel viewModel,
        IReadOnlyList<StartupWatchPending> items)
    {
        // An empty batch raises no window.
        if (items.Count == 0) return;

        // The user is already in the app: the same material is right there on the Dashboard.
        if (window.IsActive && viewModel.CurrentPage is ViewModels.DashboardViewModel) return;

        var first = items[0];
        // One entry gets the fixed title plus a per-entry description; several entries get a
        // summary title, and the body names only the first source.
        var title = items.Count == 1
            ? StartupWatchRules.NotificationTitle
            : StartupWatchRules.NotificationText(items);
        var body = (items.Count == 1 ? StartupWatchRules.Describe(first) + "\n" : "") +
                   L.T($"{first.Source}. İncele, Başlangıç Yöneticisi'ni bu girdiye süzülmüş açar; Vallevan hiçbir şeyi engellemez.");

        // Review brings up the main window on this entry; dismiss acknowledges all of them.
        new StartupAlertWindow(title, body,
            onReview: () =>
            {
                ShowWindow();
                viewModel.Dashboard.ReviewStartupEntry(first.Key);
            },
            onOk: () => viewModel.Dashboard.AcknowledgeStartupKeys(items.Select(i => i.Key)))
            .Show();
    }

    [SupportedOSPlatform("windows")]
    private static void EnableElevatedDrop(MainWindow window)
    {
        try
        {
            window.EnableElevatedFileDrop();
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[vallevan] sürükle-bırak açılamadı: " + ex.Message);
        }
    }

    /// <summary>
    /// Creates Vallevan's self-update service for the release this `.exe` was built from.
    /// Returns `null` in design mode or when creation fails — the app still runs;
    /// the updater section simply refuses to drive.
    /// </summary>
    private static Updater? CreateUpdater()
    {
        if (AppServices.IsDesign) return null;
        // Any failure is logged and null is returned, so start-up continues without self-update.
        try { return UpdateFactory.Create(AppServices.Platform, AppVersion.Of(typeof(App).Assembly)); }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[vallevan] güncelleyici hazırlanamadı: {ex.Message}");
            return null;
        }
    }
}
