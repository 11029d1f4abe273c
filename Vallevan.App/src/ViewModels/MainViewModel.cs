/*
 * Root view model that builds the navigation list and decides which page view model is shown for
 * each navigation item. The constructor registers four fixed items and one item per platform
 * module, grouping the module items by category. It also builds the monitor, update, auto-care and
 * dashboard view models, subscribes to result changes for sidebar badges, and then opens the
 * dashboard. Navigate is the single routing point: it builds specialized pages on first use and
 * caches them in fields, and generic care pages in a dictionary. The shared _itemsByKey map drives
 * routing, badge updates and key-based navigation, and Dispose removes the results subscription.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Vallevan.App.Services;
using Vallevan.Core.Engine;
using Vallevan.Core.GameMode;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Modules.Common;
using Vallevan.Core.Platform;
using Vallevan.Core.Settings;
using Vallevan.Core.Update;
using Vallevan.Core.Util;
using Vallevan.Windows.Removal;

namespace Vallevan.App.ViewModels;

/// <summary>Kök görünüm modeli; sol gezinme + içerik alanı.</summary>
public partial class MainViewModel : ViewModelBase, System.IDisposable
{
    /// <summary>
    /// Cache of generic care pages, keyed by module id with case ignored. GetModuleViewModel fills
    /// it, so each module keeps one page for the life of this object, and IsBusy scans every entry.
    /// </summary>
    private readonly Dictionary<string, ModuleViewModel> _moduleViewModels = new(System.StringComparer.OrdinalIgnoreCase);
    private readonly IPlatform _platform;
    private readonly ISettingsProvider _settings;
    private readonly ResultsStore _results;
    private readonly IDialogService _dialogs;
    private readonly IThemeService _theme;
    private readonly CareEngine _engine;

    [ObservableProperty]
    private string? _licenseText;

    /// <summary>
    /// The specialized pages below stay null until their item is first navigated to, and they are
    /// reused afterwards. While a page is still null, IsBusy counts it as not busy.
    /// </summary>
    private SettingsViewModel? _settingsViewModel;
    private DnsViewModel? _dnsViewModel;
    private DiskMapViewModel? _diskMap;
    private SystemInfoViewModel? _systemInfo;
    private CrashHistoryViewModel? _crashHistory;
    private ChangesViewModel? _changes;
    private ProgramMigrationViewModel? _migration;
    private PasswordCheckViewModel? _passwordCheck;
    private PhonesViewModel? _phones;
    private GameModeViewModel? _gameMode;
    private DownloadsViewModel? _downloads;
    private FileShredderViewModel? _shredder;

    /// <summary>
    /// The updater may be null; it is passed unchanged to UpdateViewModel.
    /// </summary>
    public MainViewModel(IPlatform platform, ISettingsProvider settings, CareHistoryStore history, CareEngine engine, ResultsStore results, IDialogService dialogs, IThemeService theme, Updater? updater = null)
    {
        _platform = platform;
        _settings = settings;
        _results = results;
        _dialogs = dialogs;
        _theme = theme;
        _engine = engine;
        PlatformName = platform.Name;

        // The fixed items carry a null module, so NavigateToModule and UpdateBadge skip them.
        // Register also stores each item in _itemsByKey for lookup by key.
        DashboardItem = Register(new NavItemViewModel("pano", L.T("Pano"), "dashboard", null));
        SettingsItem = Register(new NavItemViewModel("ayarlar", L.T("Ayarlar"), "settings", null));
        ChangesItem = Register(new NavItemViewModel("degisiklikler", L.T("Değişiklikler"), "changes", null));
        DownloadsItem = Register(new NavItemViewModel("indirmeler", L.T("İndirme Yöneticisi"), "downloads", null));

        var groups = new List<NavGroupViewModel>();
        // Categories are visited in enum declaration order, and a category with no matching
        // modules gets no group. _itemsByKey is a field initializer, so it already exists here
        // even though it is declared further down.
        foreach (ModuleCategory category in System.Enum.GetValues<ModuleCategory>())
        {
            var items = platform.Modules.Where(m => m.Category == category)
                .Select(m => Register(new NavItemViewModel(m.Id, m.Name, m.Id, m)))
                .ToList();
            if (items.Count > 0)
                groups.Add(new NavGroupViewModel(category.DisplayName(), items));
        }
        Groups = groups;

        Monitor = new LiveMonitorViewModel(platform.Performance, settings);
        Updates = new UpdateViewModel(updater, settings);
        AutoCare = new AutoCareViewModel(platform, settings, engine);
        // The dashboard's open-module callback discards the page that NavigateToModule returns; it
        // only needs the navigation to happen.
        Dashboard = new DashboardViewModel(platform, engine, settings, history, results, dialogs, id =>
        {
            NavigateToModule(id);
        }, Updates, () => Navigate(ChangesItem), AutoCare);
        // Every change in the results store refreshes that module's badge; Dispose removes this
        // handler.
        _results.Changed += UpdateBadge;
        Dashboard.StartupReviewRequested += OpenModuleFiltered;

        // This must run after Dashboard is assigned, because the dashboard item falls through to
        // the final branch of Navigate, which uses Dashboard.
        Navigate(DashboardItem);
    }

    /// <summary>Ana sayfadan filtreli açılan liste boşsa ekrana gelince otomatik taranır.</summary>
    public void OpenModuleFiltered(string moduleId, string? filter)
    {
        // Returns without effect when the id is unknown, when the item has no module, or when the
        // page opened is a specialized page rather than a generic ModuleViewModel.
        if (NavigateToModule(moduleId) is not { } module) return;
        module.Filter = filter;
        // A scan starts only when the filtered list is empty and the command allows execution, so
        // existing results are not rescanned.
        if (module.IsEmpty && module.ScanCommand.CanExecute(null))
            module.ScanCommand.Execute(null);
    }

    public string AppName => "Vallevan";
    public string PlatformName { get; }

    public NavItemViewModel DashboardItem { get; }
    public NavItemViewModel SettingsItem { get; }
    public NavItemViewModel ChangesItem { get; }
    public NavItemViewModel DownloadsItem { get; }

    /// <summary>
    /// Created on first access; the badge handler is attached once, when the page is created.
    /// </summary>
    public DownloadsViewModel Downloads => _downloads ??= CreateDownloads();

    private DownloadsViewModel CreateDownloads()
    {
        var downloads = new DownloadsViewModel(DownloadService.Manager, _dialogs);
        downloads.ActiveCountChanged += UpdateDownloadsBadge;
        return downloads;
    }

    public void UpdateDownloadsBadge(int active)
    {
        // For example, an active count of 3 shows "3" formatted with the current culture; a count
        // of 0 or below clears both the badge and its description.
        DownloadsItem.Badge = active > 0 ? active.ToString(L.Culture) : null;
        DownloadsItem.BadgeDescription = active > 0 ? L.T($"{active} indirme sürüyor ya da bekliyor") : null;
    }

    public void OpenDownloads(string? url = null)
    {
        Navigate(DownloadsItem);
        // Navigation happens first so the downloads page is shown before the add dialog is filled
        // with the URL.
        if (url is not null) Downloads.OpenAddWith(url);
    }
    public IReadOnlyList<NavGroupViewModel> Groups { get; }
    public LiveMonitorViewModel Monitor { get; }
    public DashboardViewModel Dashboard { get; }
    public UpdateViewModel Updates { get; }
    public AutoCareViewModel AutoCare { get; }

    [ObservableProperty]
    public partial ViewModelBase? CurrentPage { get; private set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasGlobalError))]
    private string? _globalError;

    public bool HasGlobalError => !string.IsNullOrEmpty(GlobalError);

    /// <summary>Gerçek zamanlı sayaçlar pencere görünürken açık tutulur.</summary>
    public bool IsWindowActive
    {
        get => Monitor.IsWindowActive;
        set => Monitor.IsWindowActive = value;
    }

    /// <summary>
    /// Computed on each read and not raised as a change notification. Only the dashboard, the
    /// cached care pages and the listed specialized pages are consulted.
    /// </summary>
    public bool IsBusy => Dashboard.IsBusy
        || _moduleViewModels.Values.Any(m => m.IsBusy)
        || (_dnsViewModel?.IsBusy ?? false)
        || (_diskMap?.IsBusy ?? false)
        || (_systemInfo?.IsBusy ?? false)
        || (_crashHistory?.IsBusy ?? false)
        || (_changes?.IsBusy ?? false)
        || (_migration?.IsBusy ?? false)
        || (_passwordCheck?.IsBusy ?? false)
        || (_gameMode?.IsBusy ?? false)
        || (_shredder?.IsBusy ?? false);

    [RelayCommand]
    private void Navigate(NavItemViewModel item)
    {
        // Exactly the item passed, compared by reference, becomes selected and every other item is
        // cleared. An item that was never registered leaves nothing selected.
        foreach (var nav in _itemsByKey.Values)
            nav.IsSelected = ReferenceEquals(nav, item);

        // The module type checks run in order and the first match returns. A module of one of
        // these types therefore never reaches the generic care-page branch below.
        if (item.Module is DnsModule dns)
        {
            _dnsViewModel ??= new DnsViewModel(dns, _dialogs, _engine);
            CurrentPage = _dnsViewModel;
            _dnsViewModel.OnNavigatedToAsync();
            return;
        }
        if (item.Module is SystemInfoModule sysInfo)
        {
            _systemInfo ??= new SystemInfoViewModel(sysInfo, _dialogs, _platform.Services.Trends);
            CurrentPage = _systemInfo;
            _systemInfo.OnNavigatedToAsync();
            return;
        }
        if (item.Module is ProgramMigrationModule migration)
        {
            _migration ??= new ProgramMigrationViewModel(migration, _dialogs, _engine);
            CurrentPage = _migration;
            return;
        }
        if (item.Module is PasswordCheckModule pwCheck)
        {
            _passwordCheck ??= new PasswordCheckViewModel(pwCheck);
            CurrentPage = _passwordCheck;
            return;
        }
        if (item.Module is FileShredderModule fileShredder)
        {
            _shredder ??= new FileShredderViewModel(fileShredder, _dialogs, _engine);
            CurrentPage = _shredder;
            return;
        }
        if (item.Module is PhonesModule phones)
        {
            _phones ??= new PhonesViewModel(phones, _dialogs, _engine, () => Navigate(SettingsItem));
            CurrentPage = _phones;
            _phones.OnNavigatedToAsync();
            return;
        }
        if (item.Module is GameModeModule gameMode)
        {
            _gameMode ??= new GameModeViewModel(gameMode, _engine);
            CurrentPage = _gameMode;
            _gameMode.OnNavigatedToAsync();
            return;
        }
        if (item.Module is CrashHistoryModule crashHistory)
        {
            _crashHistory ??= new CrashHistoryViewModel(crashHistory);
            CurrentPage = _crashHistory;
            _crashHistory.OnNavigatedToAsync();
            return;
        }
        // The disk page is matched by module id rather than by type. It sits before the generic
        // branch so that module gets the disk map instead of a ModuleViewModel.
        if (item.Module is { } diskModule && string.Equals(diskModule.Id, "disk", System.StringComparison.OrdinalIgnoreCase))
        {
            _diskMap ??= DiskMapViewModel.Create(_platform, _dialogs, _engine);
            CurrentPage = _diskMap;
            _diskMap.OnNavigatedTo();
            return;
        }
        // Any other module gets its cached generic care page.
        if (item.Module is { } carePage)
        {
            var viewModel = GetModuleViewModel(carePage);
            CurrentPage = viewModel;
            viewModel.OnNavigatedTo();
            return;
        }
        // Fixed items are checked only after every module branch, since their Module is null. The
        // dashboard item and any unmatched item fall to the final else.
        if (item == DownloadsItem)
        {
            CurrentPage = Downloads;
            Downloads.OnNavigatedTo();
            return;
        }
        if (item == ChangesItem)
        {
            _changes ??= new ChangesViewModel(_engine, _dialogs);
            CurrentPage = _changes;
            _changes.OnNavigatedTo();
            return;
        }
        if (item == SettingsItem)
        {
            _settingsViewModel ??= new SettingsViewModel(_settings, _theme, _dialogs, _platform, Updates, AutoCare);
            CurrentPage = _settingsViewModel;
            return;
        }
        else
        {
            CurrentPage = Dashboard;
            // Not awaited here; ActivateDashboardAsync turns any failure into GlobalError instead
            // of letting it escape.
            _ = ActivateDashboardAsync();
        }
    }

    private async Task ActivateDashboardAsync()
    {
        // GetBaseException gives the innermost exception, so the message shown is the root cause
        // rather than a wrapper's message.
        try { await Dashboard.OnNavigatedToAsync(); }
        catch (System.Exception ex) { GlobalError = L.T($"Pano yüklenemedi: {ex.GetBaseException().Message}"); }
    }

    [RelayCommand]
    private void DismissGlobalError() => GlobalError = null;

    /// <summary>
    /// Invoked once for each newly created generic care page, so it can be configured before it is
    /// shown.
    /// </summary>
    public System.Action<ModuleViewModel>? ConfigureModulePage { get; set; }

    private ModuleViewModel GetModuleViewModel(ICareModule module)
    {
        if (!_moduleViewModels.TryGetValue(module.Id, out var viewModel))
        {
            // The key callback lets a care page jump to any registered item or to a removal wizard
            // page through NavigateToKey.
            viewModel = new ModuleViewModel(module, _engine, _results, _settings, _dialogs, key => NavigateToKey(key));
            _moduleViewModels[module.Id] = viewModel;
            ConfigureModulePage?.Invoke(viewModel);
        }
        return viewModel;
    }

    /// <summary>
    /// Expected to return true when the wizard opened. A null delegate counts as failure in
    /// NavigateToKey and in HandleDroppedPaths.
    /// </summary>
    public System.Func<string, bool>? OpenRemovalWizard { get; set; }

    public ModuleViewModel? NavigateToModule(string moduleId)
    {
        // Only module items qualify, so fixed keys such as the settings key return null without
        // navigating.
        if (!_itemsByKey.TryGetValue(moduleId, out var item) || item.Module is null) return null;
        Navigate(item);
        // Null when the module is routed to a specialized page.
        return CurrentPage as ModuleViewModel;
    }

    public bool NavigateToKey(string key)
    {
        // Wizard keys are tested before navigation keys, so a key that parses as a wizard page
        // never selects a sidebar item.
        if (RemovalArguments.TryParseWizardPage(key, out var page))
            return OpenRemovalWizard?.Invoke(page) ?? false;

        if (!_itemsByKey.TryGetValue(key, out var item)) return false;
        Navigate(item);
        return true;
    }

    public void HandleDroppedPaths(IReadOnlyList<string> paths)
    {
        // An empty drop is ignored.
        if (paths.Count == 0) return;
        // While the shredder page is open it takes every drop itself, and the removal wizard is
        // not consulted.
        if (CurrentPage is FileShredderViewModel fileShredder) { fileShredder.AddPaths(paths); return; }

        // RemovalDrop.Choose receives Directory.Exists as a predicate; when it returns no page,
        // its error text is shown instead.
        var (page, error) = RemovalDrop.Choose(paths, System.IO.Directory.Exists);
        if (page is null) { GlobalError = error; return; }
        // A false result or a null delegate both lead to the message that the wizard works only on
        // Windows.
        if (OpenRemovalWizard?.Invoke(page) != true)
            GlobalError = L.T("Kaldırma sihirbazı yalnızca Windows'ta çalışır.");
    }

    public void ReportError(System.Exception ex) => GlobalError = L.T($"Beklenmeyen hata: {ex.GetBaseException().Message}");

    private readonly Dictionary<string, NavItemViewModel> _itemsByKey = new(System.StringComparer.OrdinalIgnoreCase);

    private NavItemViewModel Register(NavItemViewModel item)
    {
        // A later item with the same key, ignoring case, replaces the earlier one in the map.
        _itemsByKey[item.Key] = item;
        return item;
    }

    private void UpdateBadge(string moduleId)
    {
        // Only module items get scan badges; unknown ids and fixed items are ignored.
        if (!_itemsByKey.TryGetValue(moduleId, out var item) || item.Module is null) return;
        var result = _results.Get(moduleId);
        if (result is null)
        {
            item.Badge = null;
            item.BadgeDescription = null;
            item.BadgeIsError = false;
            item.BadgeIsClean = false;
            return;
        }
        if (result.Failed)
        {
            item.Badge = "!";
            item.BadgeDescription = L.T("Tarama başarısız");
            item.BadgeIsError = true;
            item.BadgeIsClean = false;
            return;
        }
        var count = result.Findings.Count;
        item.BadgeIsError = false;
        item.BadgeIsClean = count == 0;
        // With 0 findings the badge is a check mark. With 5 findings totalling 2048 bytes it shows
        // SizeFormatter's text for 2048. With 5 findings and 0 bytes it shows "5".
        item.Badge = count == 0 ? "✓" : result.TotalBytes > 0 ? SizeFormatter.Format(result.TotalBytes) : count.ToString(L.Culture);
        item.BadgeDescription = count == 0
            ? L.T("Sorun bulunamadı")
            : result.TotalBytes > 0 ? L.T($"{count} bulgu · {SizeFormatter.Format(result.TotalBytes)}") : L.T($"{count} bulgu");
    }

    /// <summary>
    /// The confirmation dialog is marshalled onto the Avalonia UI thread, and the cancellation
    /// token is ignored.
    /// </summary>
    private Task<bool> ConfirmPairingAsync(string name, CancellationToken _) =>
        Dispatcher.UIThread.InvokeAsync(() => _dialogs.ConfirmAsync(
            L.T("Bu telefon eklensin mi?"),
            L.T($"{name} bu bilgisayarla eşlenmek istiyor.") + "\n\n"
                + L.T("Kodu siz verdiyseniz ve telefonun ekranındaki parmak izi Telefonlarım sayfasındakiyle aynıysa Ekle'ye basın. Eklenen telefon yalnızca sağlık özetini bu bilgisayara gönderebilir; 2 dakika içinde yanıt verilmezse eklenmez."),
            L.T("Ekle"), destructive: false));

    public void StartPhoneLink()
    {
        // Does nothing when the platform has no phones module.
        var phones = _platform.Modules.OfType<PhonesModule>().FirstOrDefault();
        if (phones is null) return;
        // The confirmation callback is assigned before Watch and ApplyAsync are called.
        phones.Link.ConfirmPairing = ConfirmPairingAsync;
        phones.Link.Watch();
        phones.Link.ApplyAsync();
    }

    /// <summary>
    /// Unsubscribing from the results store stops further badge updates. Pages that were never
    /// created are skipped through the null checks, while the monitor always exists and is always
    /// disposed.
    /// </summary>
    public void Dispose()
    {
        _results.Changed -= UpdateBadge;
        _phones?.Dispose();
        _downloads?.Dispose();
        Monitor.Dispose();
    }
}
