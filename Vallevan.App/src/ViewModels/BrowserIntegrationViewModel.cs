/*
 * Backs the browser integration tab. It keeps the saved on/off state in step with the registration
 * on disk, shows a status and last-connection summary, and lists the installed browsers whose
 * extensions page can be opened. The constructor reads the enabled state, builds the two extension
 * folder paths and starts a first refresh. Toggling Enabled applies the registration on a pool
 * thread and then refreshes. The prepare, copy and open commands each run PrepareExtension first,
 * then reveal, copy or open, and report the outcome through SetAction. When no integration is
 * supplied, IsSupported is false and every command returns at once.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Vallevan.Core.BrowserIntegration;
using Vallevan.Core.Localization;
using Vallevan.Core.Platform;
using Vallevan.Core.Util;
using Vallevan.App.Services;
namespace Vallevan.App.ViewModels;

/// <summary>
/// Browser integration tab: connect installed browsers to Vallevan, or prepare the unpacked
/// extension folder for ones that need the user to load it.
/// </summary>
public partial class BrowserIntegrationViewModel : ViewModelBase
{
    /// <summary>
    /// A null value means the feature is unavailable; every method below checks it before touching
    /// the integration.
    /// </summary>
    private readonly BrowserIntegration? _integration;
    private readonly IDialogService _dialogs;

    /// <summary>Guards the toggle handler so loading the saved state does not write it back.</summary>
    private bool _loading;

    /// <summary>
    /// Both folder paths stay empty unless an integration exists, because they can only be set in
    /// the constructor.
    /// </summary>
    public string ChromiumFolder { get; } = "";
    public string FirefoxFolder { get; } = "";
    /// <summary>
    /// Cleared and rebuilt on each refresh; every button carries OpenBrowserPageCommand, so
    /// clicking it runs OpenBrowserPageAsync for that browser.
    /// </summary>
    public ObservableCollection<BrowserPageButton> Browsers { get; } = new();

    public BrowserIntegrationViewModel(BrowserIntegration? integration, IDialogService dialogs)
    {
        _integration = integration;
        _dialogs = dialogs;

        // Assigning Enabled raises OnEnabledChanged, so the flag makes the handler return instead
        // of re-applying the state that was just read.
        _loading = true;
        Enabled = integration?.State.Enabled == true;
        _loading = false;

        if (integration is not null)
        {
            ChromiumFolder = Path.Combine(integration.ExtensionRoot,
                ExtensionBundle.FolderName(ExtensionVariant.Chromium));
            FirefoxFolder = Path.Combine(integration.ExtensionRoot,
                ExtensionBundle.FolderName(ExtensionVariant.Firefox));

            // A constructor cannot await, so this refresh runs on its own; the status and browser
            // list fill in once it completes.
            _ = RefreshAsync();
        }
    }

    public bool IsSupported => _integration is not null;

    public bool IsWindows => OperatingSystem.IsWindows();

    [ObservableProperty] public partial bool Enabled { get; set; }
    [ObservableProperty] public partial bool Busy { get; private set; }
    [ObservableProperty] public partial string StatusText { get; private set; } = "";
    [ObservableProperty] public partial bool StatusIsError { get; private set; }
    [ObservableProperty] public partial string ConnectionText { get; private set; } = "";
    [ObservableProperty] public partial string ActionText { get; private set; }
    [ObservableProperty] public partial bool ActionIsError { get; private set; }

    public string Intro => L.T(
        "Tarayıcıda başlayan indirmeleri, sağ tık › \"Vallevan ile indir\"i ve sayfadaki DRM'siz " +
        "videoları Vallevan'a aktaran eklenti. Vallevan, eklentinin konuştuğu küçük yerel aracı " +
        "(vallevan-nativehost) tarayıcılara kendisi tanıtır; eklentiyi tarayıcıya siz eklersiniz. " +
        "Eklenti internete hiçbir şey göndermez, yalnızca bu bilgisayardaki Vallevan'la konuşur.");

    public string ChromiumSteps => L.T(
        "Chrome, Edge, Brave, Vivaldi, Opera: bu tarayıcılar eklentiyi kalıcı olarak yalnızca " +
        "kendi mağazalarından kurar ve Vallevan eklentisi henüz mağazada değil. O zamana kadar " +
        "geliştirici moduyla yüklenir: aşağıdan klasörü hazırlayın, tarayıcının eklentiler " +
        "sayfasında Geliştirici modu'nu açın, \"Paketlenmemiş öğe yükle\"ye basıp bu klasörü " +
        "seçin. Eklenti siz kaldırana kadar kalır; tarayıcı geliştirici modundaki eklentiler " +
        "için zaman zaman uyarı gösterebilir. Vallevan güncellenince klasör de güncellenir; " +
        "tarayıcı yeni sürümü yeniden başlatınca ya da eklentiler sayfasında \"Yeniden " +
        "yükle\"ye basınca alır.");

    public string FirefoxSteps => L.T(
        "Firefox: yalnızca Mozilla'nın imzaladığı eklentiler kalıcı kurulur; imza için " +
        "Vallevan'ın Mozilla geliştirici hesabıyla gönderilmesi gerekir. O zamana kadar " +
        "about:debugging › \"Bu Firefox\" › \"Geçici eklenti yükle\" ile klasördeki " +
        "manifest.json seçilir; geçici eklenti Firefox kapanınca kaldırılır.");

    public string ZegroniSteps => L.T(
        "Zegroni Tarayıcı: Eklentiler sayfasında \"Paketlenmemiş eklenti yükle\" ile Chromium " +
        "klasörünü seçin. Sağ tık menüsü ve medya algılama çalışır; tarayıcının kendi indirme " +
        "yöneticisi olduğu için indirmeleri otomatik aktarma orada çalışmaz.");

    public string WindowsNote => L.T(
        "Windows: Vallevan yönetici olarak çalışır; eklentiler sayfası açılırken tarayıcı " +
        "kapalıysa o da yönetici olarak başlayabilir. Bunu istemezseniz tarayıcıyı önce " +
        "kendiniz açın ya da adresi elle yazın.");

    /// <summary>
    /// This is the toolkit's change hook and runs after each change to Enabled; the apply task is
    /// discarded, so its outcome shows only through Busy, ActionText and the refresh that follows.
    /// </summary>
    partial void OnEnabledChanged(bool value)
    {
        if (_loading || _integration is null) return;
        _ = ApplyEnabledAsync(value);
    }

    private async Task ApplyEnabledAsync(bool enabled)
    {
        if (_integration is null) return;

        Busy = true;
        try
        {
            // Keep registration off the UI thread.
            var report = await Task.Run(() => _integration.SetEnabled(enabled));

            // A null report counts as success, and the success message depends on which way the
            // toggle went.
            if (report is not null && !report.Success)
                SetAction(L.T($"Bazı kayıtlar yazılamadı: {string.Join("; ", report.Errors)}"), true);
            else
                SetAction(enabled ? L.T("Tarayıcılara kaydedildi.") : L.T("Tarayıcı kayıtları silindi; eklenti Vallevan'a ulaşamaz."), false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SetAction(L.T($"Uygulanamadı: {ex.Message}"), true);
        }
        finally
        {
            Busy = false;
            // Refreshing in finally makes the status text reflect what is actually on disk, even
            // when applying failed part-way.
            await RefreshAsync();
        }
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        // The field is copied into a local so the background lambda holds a non-null reference
        // after the check.
        var integration = _integration;
        if (integration is null) return;

        // The status probe, the browser discovery and the text building all run on a pool thread;
        // the properties and the collection are set only after the await returns.
        var (status, isError, connection, found) = await Task.Run(() =>
        {
            var targets = integration.Status();
            // When Pages is null, the browser list is left empty and no open-page buttons appear.
            IReadOnlyList<InstalledBrowser> browsers = integration.Pages?.FindBrowsers() ?? Array.Empty<InstalledBrowser>();
            return (
                Describe(integration, targets, out var failed),
                failed,
                DescribeConnection(integration.LastConnection),
                browsers);
        });

        StatusText = status;
        StatusIsError = isError;
        ConnectionText = connection;

        Browsers.Clear();
        foreach (var browser in found)
            Browsers.Add(new BrowserPageButton(browser, OpenBrowserPageCommand));
    }

    /// <summary>
    /// Checks run in a fixed order: missing host, disabled, any Failed target, any Outdated or
    /// Missing target, nothing Registered, and otherwise the registered list. For example, one
    /// target Registered for A and B plus one Outdated for B returns the outdated message naming
    /// only B. Only the first and third cases set isError.
    /// </summary>
    private static string Describe(BrowserIntegration integration,
        IReadOnlyList<RegistrationTargetStatus> targets, out bool isError)
    {
        isError = false;

        if (integration.HostPath is null)
        {
            isError = true;
            return integration.HostProblem ?? L.T("Tarayıcı eklentisinin yerel aracı bulunamadı.");
        }

        if (!integration.State.Enabled)
            return L.T("Kapalı: yerel araç hiçbir tarayıcıya kayıtlı değil.");

        var failed = targets.Where(t => t.State == RegistrationState.Failed).ToList();
        if (failed.Count > 0)
        {
            isError = true;
            return L.T($"Kayıt yazılamadı: {string.Join("; ", failed.Select(f => f.Location + " (" + f.Detail + ")"))}");
        }

        // Distinct is needed because the same browser name can come from several targets.
        var registered = targets.Where(t => t.State == RegistrationState.Registered).SelectMany(t => t.Browsers).Distinct().ToList();
        var outdated = targets.Where(t => t.State is RegistrationState.Outdated or RegistrationState.Missing)
            .SelectMany(t => t.Browsers).Distinct().ToList();

        if (outdated.Count > 0)
            return L.T($"Kayıt eksik ya da eski: {string.Join(", ", outdated)}. Yenile'ye ya da anahtarı kapatıp açmaya basın.");

        if (registered.Count == 0)
            return L.T("Bu bilgisayarda desteklenen bir tarayıcı bulunamadı (Chrome, Chromium, Edge, Brave, Vivaldi, Opera, Firefox, Zegroni Tarayıcı).");

        return L.T($"Kayıtlı: {string.Join(", ", registered)}. Araç: {integration.HostPath}");
    }

    private static string DescribeConnection(ExtensionConnection? connection)
    {
        if (connection is null)
            return L.T("Eklenti henüz bu Vallevan'a bağlanmadı.");

        var when = TimeFormatter.Relative(connection.Time);

        // Only the Firefox and Chromium families get a named suffix; any other family value falls
        // to the plain sentence.
        return connection.Family switch
        {
            BrowserFamily.Firefox => L.T($"Eklenti en son {when} bağlandı (Firefox)."),
            BrowserFamily.Chromium => L.T($"Eklenti en son {when} bağlandı (Chromium tabanlı tarayıcı)."),
            _ => L.T($"Eklenti en son {when} bağlandı.")
        };
    }

    [RelayCommand]
    private Task PrepareChromiumAsync() => PrepareAsync(ExtensionVariant.Chromium);

    [RelayCommand]
    private Task PrepareFirefoxAsync() => PrepareAsync(ExtensionVariant.Firefox);

    private async Task PrepareAsync(ExtensionVariant variant)
    {
        if (_integration is null) return;

        try
        {
            var folder = await Task.Run(() => _integration.PrepareExtension(variant));

            // For Firefox the manifest.json file is revealed, because the temporary load step asks
            // for that file. For Chromium the folder itself is revealed.
            ShellOpener.RevealInFolder(variant == ExtensionVariant.Firefox
                ? Path.Combine(folder, "manifest.json")
                : folder);

            SetAction(L.T($"Eklenti klasörü hazır: {folder}"), false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            SetAction(L.T($"Eklenti klasörü hazırlanamadı: {ex.Message}"), true);
        }
    }

    [RelayCommand]
    private async Task CopyChromiumPathAsync() => await CopyAsync(ExtensionVariant.Chromium, ChromiumFolder);

    [RelayCommand]
    private async Task CopyFirefoxPathAsync() => await CopyAsync(ExtensionVariant.Firefox,
        Path.Combine(FirefoxFolder, "manifest.json"));

    /// <summary>
    /// The folder is prepared before copying, so the copied path points at current files; if
    /// preparing fails, nothing is copied.
    /// </summary>
    private async Task CopyAsync(ExtensionVariant variant, string path)
    {
        if (_integration is null) return;

        try
        {
            await Task.Run(() => _integration.PrepareExtension(variant));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            SetAction(L.T($"Eklenti klasörü hazırlanamadı: {ex.Message}"), true);
            return;
        }

        var copied = await _dialogs.CopyTextAsync(path);

        // A failed clipboard copy is not flagged as an error; the message shows the path so the
        // user can still copy it by hand.
        SetAction(copied
            ? L.T($"Yol kopyalandı: {path}")
            : L.T($"Pano kullanılamadı; yol: {path}"), false);
    }

    [RelayCommand]
    private async Task OpenBrowserPageAsync(InstalledBrowser browser)
    {
        // The property pattern captures Pages into pages and exits when the browser, the
        // integration or Pages is null.
        if (browser is null || _integration?.Pages is not { } pages) return;

        // This prepares and reveals the matching variant first. A failure there is only reported
        // and does not stop the page from opening.
        await PrepareAsync(browser.Family == BrowserFamily.Firefox ? ExtensionVariant.Firefox : ExtensionVariant.Chromium);

        // Open returns null on success or an error text, and the error text is shown together with
        // the extensions address to type by hand.
        var error = await Task.Run(() => pages.Open(browser));
        if (error is not null)
            SetAction(error + " " + L.T($"Adresi tarayıcıya elle yazın: {browser.ExtensionsUrl}"), true);
    }

    private void SetAction(string text, bool error)
    {
        // The flag is set before the text, so anything reacting to the text change already sees
        // the matching error state.
        ActionIsError = error;
        ActionText = text;
    }
}
