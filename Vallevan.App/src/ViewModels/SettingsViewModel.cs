/*
 * Backs the settings page: each property reads the current settings, and each change saves a
 * modified clone through the settings provider at once. The constructor builds one quick-care
 * toggle per eligible module, wires each toggle to save, then fills the bound lists. The commands
 * for scan roots, exclusions and kept cookies all follow the same order: save the change first,
 * then rebuild the observable lists from the saved settings with ReloadLists. Cookie suggestions
 * are read from the browsers' stores on a worker thread and shown in the same lists.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Vallevan.App.Services;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Platform;
using Vallevan.Core.Privacy;
using Vallevan.Core.Settings;
using Vallevan.Hosting;

namespace Vallevan.App.ViewModels;

/// <summary>
/// Ayarlar: every change is saved at once through <see cref="ISettingsProvider"/> (a clone of the
/// current settings with the one field changed), so the rest of the app sees it immediately.
/// </summary>
public partial class SettingsViewModel : ViewModelBase
{
    private readonly ISettingsProvider _settings;
    private readonly IThemeService _theme;
    private readonly IDialogService _dialogs;
    private readonly IPlatform _platform;

    public SettingsViewModel(ISettingsProvider settings, IThemeService theme, IDialogService dialogs, IPlatform platform,
        UpdateViewModel updates, AutoCareViewModel autoCare)
    {
        _settings = settings;
        _theme = theme;
        _dialogs = dialogs;
        _platform = platform;
        Updates = updates;
        AutoCare = autoCare;
        // As at start-up (BrowserIntegrationStartup), design mode registers nothing: its home is the real one.
        BrowserIntegration = new BrowserIntegrationViewModel(BrowserIntegrationFactory.IsSupported && !AppServices.IsDesign
            ? BrowserIntegrationFactory.Create(platform.Services.Paths) : null, dialogs);
        // Only modules that can fix or already belong to quick care get a toggle; each starts
        // checked per IsQuickCare.
        QuickCareModules = platform.Modules.Where(m => m.SupportsFix || m.IncludedInQuickCare)
            .Select(m => new ModuleToggleViewModel(m.Id, m.Name, m.Category.DisplayName(), m.IncludedInQuickCare,
                IsQuickCare(m)))
            .ToList();
        // Subscribed after every toggle has its start value, so building the list saves nothing;
        // each later tick saves the whole checked set.
        foreach (var toggle in QuickCareModules)
            toggle.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(toggle.IsChecked)) SaveQuickCare(); };
        // Fills scan roots, exclusions and cookie rows from the saved settings before the view
        // binds.
        ReloadLists();
    }

    public UpdateViewModel Updates { get; }
    public AutoCareViewModel AutoCare { get; }
    /// <summary>The browser-extension card (BrowserIntegrationCard).</summary>
    public BrowserIntegrationViewModel BrowserIntegration { get; }
    public string Title => L.T("Ayarlar");

    private VallevanSettings Current => _settings.Current;

    /// <summary>Saves a clone with one change and announces the bound property.</summary>
    private void Change(Action<VallevanSettings> change, [CallerMemberName] string? property = null)
    {
        // The live settings are never mutated: the clone takes the change and Save replaces them.
        // The name raised defaults to the calling property; list commands pass their own name.
        var next = Current.Clone();
        change(next);
        _settings.Save(next);
        OnPropertyChanged(property);
    }

    // ---- Appearance and language -------------------------------------------------------------

    public IReadOnlyList<string> ThemeOptions { get; } = ["Sistem", "Açık", "Koyu"];

    public string Theme
    {
        get => Current.Theme;
        // Null or unchanged values are ignored; otherwise the value is saved first and then
        // applied to the running theme.
        set { if (value is null || value == Current.Theme) return; Change(s => s.Theme = value); _theme.Apply(value); }
    }

    public IReadOnlyList<string> LanguageOptions => LanguageSelection.SettingValues;

    /// <summary>Takes effect at the next start (texts are resolved when views are built).</summary>
    public string Language
    {
        // A stored value that doesn't normalize falls back to the first option, so the picker
        // always has a selection.
        get => LanguageSelection.Normalize(Current.Language) ?? LanguageOptions[0];
        // Compares against the normalized getter, so re-picking the shown value does not save
        // again.
        set { if (value is null || value == Language) return; Change(s => s.Language = value); }
    }

    // ---- Behaviour ----------------------------------------------------------------------------

    public bool ConfirmBeforeFix { get => Current.ConfirmBeforeFix; set => Change(s => s.ConfirmBeforeFix = value); }
    /// <summary>
    /// These setters save on every set, even when the value is unchanged.
    /// </summary>
    public bool SnapshotBeforeChange { get => Current.SnapshotBeforeChange; set => Change(s => s.SnapshotBeforeChange = value); }
    public bool LiveMonitor { get => Current.LiveMonitor; set => Change(s => s.LiveMonitor = value); }
    public bool IncludeDeveloperCaches { get => Current.IncludeDeveloperCaches; set => Change(s => s.IncludeDeveloperCaches = value); }
    public bool NotifyAfterMaintenance { get => Current.NotifyAfterMaintenance; set => Change(s => s.NotifyAfterMaintenance = value); }
    public bool AutoCareEnabled { get => Current.AutoCareEnabled; set => Change(s => s.AutoCareEnabled = value); }
    public bool AutoCareBackground { get => Current.AutoCareBackground; set => Change(s => s.AutoCareBackground = value); }
    public bool AutoFixAfterScan { get => Current.AutoFixAfterScan; set => Change(s => s.AutoFixAfterScan = value); }
    public bool AutoUpdateCheck { get => Current.AutoUpdateCheck; set => Change(s => s.AutoUpdateCheck = value); }
    public bool PhoneLinkEnabled { get => Current.PhoneLinkEnabled; set => Change(s => s.PhoneLinkEnabled = value); }
    public bool ExplorerUninstallVerb { get => Current.ExplorerUninstallVerb; set => Change(s => s.ExplorerUninstallVerb = value); }
    public bool ShowExplorerVerb => RemovalFlow.ExplorerVerbSupported;

    // ---- Thresholds (NumericUpDown gives decimals) ----------------------------------------

    public decimal LargeFileThresholdMb { get => Current.LargeFileThresholdMb; set => Change(s => s.LargeFileThresholdMb = (int)value); }
    /// <summary>
    /// The cast truncates toward zero: a bound 12.7 is stored as 12.
    /// </summary>
    public decimal DuplicateMinSizeKb { get => Current.DuplicateMinSizeKb; set => Change(s => s.DuplicateMinSizeKb = (int)value); }
    public decimal TempFileAgeDays { get => Current.TempFileAgeDays; set => Change(s => s.TempFileAgeDays = (int)value); }
    public decimal OldDownloadDays { get => Current.OldDownloadDays; set => Change(s => s.OldDownloadDays = (int)value); }
    public decimal JournalKeepDays { get => Current.JournalKeepDays; set => Change(s => s.JournalKeepDays = (int)value); }

    // ---- Quick care ---------------------------------------------------------------------------

    public IReadOnlyList<ModuleToggleViewModel> QuickCareModules { get; }

    /// <summary>
    /// An empty saved list means no choice was made yet, so each module's own default decides;
    /// otherwise membership is checked by id, ignoring case. Unchecking every toggle saves an empty
    /// list, which reads back as the defaults.
    /// </summary>
    private bool IsQuickCare(ICareModule module) => Current.QuickCareModules.Count == 0
        ? module.IncludedInQuickCare
        : Current.QuickCareModules.Contains(module.Id, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Stores the ids of all checked toggles in list order, replacing the previous saved set.
    /// </summary>
    private void SaveQuickCare() =>
        Change(s => s.QuickCareModules = QuickCareModules.Where(t => t.IsChecked).Select(t => t.Id).ToList(), nameof(QuickCareModules));

    // ---- Scan roots and exclusions ----------------------------------------------------------

    public ObservableCollection<string> ScanRoots { get; } = [];
    public ObservableCollection<string> ExcludedPaths { get; } = [];

    [RelayCommand]
    private async Task AddScanRootAsync()
    {
        // A cancelled picker gives null and nothing changes.
        if (await _dialogs.PickFolderAsync(L.T("Taranacak klasörü seçin")) is not { } folder) return;
        // A folder already in the list is skipped; the check uses plain string equality, so a
        // different letter case counts as new.
        if (Current.ScanRoots.Contains(folder)) return;
        Change(s => s.ScanRoots.Add(folder), nameof(ScanRoots));
        ReloadLists();
    }

    [RelayCommand]
    private void RemoveScanRoot(string? path)
    {
        if (path is null) return;
        // Removing a path not in the list still saves an unchanged clone.
        Change(s => s.ScanRoots.Remove(path), nameof(ScanRoots));
        ReloadLists();
    }

    [RelayCommand]
    private async Task AddExcludedAsync()
    {
        if (await _dialogs.PickFolderAsync(L.T("Hariç tutulacak klasörü seçin")) is not { } folder) return;
        if (Current.ExcludedPaths.Contains(folder)) return;
        Change(s => s.ExcludedPaths.Add(folder), nameof(ExcludedPaths));
        ReloadLists();
    }

    [RelayCommand]
    private void RemoveExcluded(string? path)
    {
        if (path is null) return;
        Change(s => s.ExcludedPaths.Remove(path), nameof(ExcludedPaths));
        ReloadLists();
    }

    // ---- Cookies to keep ------------------------------------------------------------------------

    public ObservableCollection<CookieKeepRowViewModel> CookieKeepRows { get; } = [];
    public ObservableCollection<CookieSiteViewModel> CookieSuggestions { get; } = [];
    public bool HasCookieKeepRows => CookieKeepRows.Count > 0;

    [ObservableProperty] public partial string? NewCookieDomain { get; set; }

    /// <summary>
    /// Rebuilds the three lists from the saved settings and marks which suggestions are already
    /// kept, so every command ends with the view matching what was stored.
    /// </summary>
    private void ReloadLists()
    {
        Reset(ScanRoots, Current.ScanRoots);
        Reset(ExcludedPaths, Current.ExcludedPaths);
        // A null browser becomes an empty string, the same form Remove compares with.
        Reset(CookieKeepRows, Current.CookieKeepList.Select(e => new CookieKeepRowViewModel(e.Domain, e.Browser ?? "")));
        foreach (var site in CookieSuggestions)
            site.IsAdded = Current.CookieKeepList.Any(e => CookieFilter.Matches(site.Domain, e.Domain));
        OnPropertyChanged(nameof(HasCookieKeepRows));
    }

    /// <summary>
    /// Clears and refills the same collection instance, so bindings to it stay attached.
    /// </summary>
    private static void Reset<T>(ObservableCollection<T> list, IEnumerable<T> items)
    {
        list.Clear();
        foreach (var item in items) list.Add(item);
    }

    /// <summary>Adds a suggested site (the suggestion buttons) or the typed domain (null) to the keep list.</summary>
    [RelayCommand]
    private void Add(CookieSiteViewModel? site)
    {
        // A clicked suggestion wins over the typed text; NormalizeDomain gives null when neither
        // yields a domain, and then nothing happens.
        var domain = CookieFilter.NormalizeDomain(site?.Domain ?? NewCookieDomain);
        if (domain is null) return;
        // Only an entry for the domain with no browser counts as a duplicate; a browser-specific
        // entry for the same domain does not block adding the general one.
        if (!Current.CookieKeepList.Any(e => e.Domain == domain && string.IsNullOrEmpty(e.Browser)))
            Change(s => s.CookieKeepList.Add(new CookieKeepEntry { Domain = domain }), nameof(CookieKeepRows));
        // The typed text is cleared even when a suggestion was clicked or the domain was already
        // kept.
        NewCookieDomain = null;
        ReloadLists();
    }

    [RelayCommand]
    private void Remove(CookieKeepRowViewModel? row)
    {
        if (row is null) return;
        // Removes every entry matching both domain and browser, treating a null browser as empty
        // like the rows do.
        Change(s => s.CookieKeepList.RemoveAll(e => e.Domain == row.Domain && (e.Browser ?? "") == row.Browser), nameof(CookieKeepRows));
        ReloadLists();
    }

    /// <summary>Reads the browsers' cookie stores (read-only) and proposes the busiest sites not kept yet.</summary>
    [RelayCommand]
    private async Task LoadCookieSuggestionsAsync()
    {
        // Sources and kept domains are captured before the worker thread starts, so it never reads
        // the view model.
        var sources = _platform.Modules.OfType<ICookieSource>().ToList();
        var kept = Current.CookieKeepList.Select(e => e.Domain).ToList();
        var sites = await Task.Run(() =>
        {
            var hosts = new List<(string, CookieHostCount)>();
            foreach (var db in sources.SelectMany(s => s.FindCookieDatabases()))
            {
                // Each host count is tagged with the browser key of the store it came from, for
                // grouping by site.
                try { hosts.AddRange(CookieStore.ReadHosts(db.Path, db.Kind).Select(h => (db.BrowserKey, h))); }
                catch (Exception ex) when (ex is not OperationCanceledException) { /* a locked or odd store is skipped */ }
            }
            // Grouped sites are filtered against the kept domains captured above.
            return CookieFilter.Suggestions(CookieFilter.GroupSites(hosts), kept);
        });
        // After the new suggestions replace the old ones, ReloadLists sets each one's added mark.
        Reset(CookieSuggestions, sites.Select(s => new CookieSiteViewModel(s, true)));
        ReloadLists();
    }
}
