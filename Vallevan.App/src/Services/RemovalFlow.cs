/*
 * Opens the removal wizard and install monitor windows, either as the process's main window when
 * the command line asks for a removal or as extra windows from inside the app. Each wizard entry
 * point first builds a RemovalSession through CreateSession, which gives a design-time session, a
 * Windows session, or null on other platforms; callers turn null into a false return or an error
 * dialog. Windows-only calls sit in small methods marked SupportedOSPlatform and are reached only
 * behind an OperatingSystem.IsWindows check.
 */
using System.Runtime.Versioning;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Vallevan.App.Design;
using Vallevan.App.Resources;
using Vallevan.App.ViewModels;
using Vallevan.App.Views;
using Vallevan.Core.Engine;
using Vallevan.Core.Journal;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Windows.Removal;
using Vallevan.Windows.Scanning;

namespace Vallevan.App.Services;

/// Kaldırma sihirbazının sağ tık → "Vallevan ile Kaldır" menüsüyle (komut satırından) ya da
/// uygulama içinden açılması.
public static class RemovalFlow
{
    /// Kaldırmayı dene: hedef türleri Windows'a özel katmandan gelir (Vallevan.Core hedefi tanımaz).
    public static bool IsSupported => AppServices.IsDesign || OperatingSystem.IsWindows();

    /// "Vallevan ile Kaldır" sağ tık menüsü Windows'a özgü kayıt defterine yazılır.
    public static bool ExplorerVerbSupported => OperatingSystem.IsWindows() && !AppServices.IsDesign;

    /// Komut satırı bir kaldırmayı istediyse: tray simgeleri gizlenir ve kaldırma penceresi
    /// ana pencere olarak kurulur.
    public static bool TryHandleCommandLine(Application app, IClassicDesktopStyleApplicationLifetime desktop, EnvFlags env)
    {
        // Args can be null, and an empty array lets IsRequested decide without a separate null
        // check.
        var args = desktop.Args ?? [];
        if (!RemovalArguments.IsRequested(args)) return false;

        // Süreç kaldırma penceresi kapanınca biter; tray simgeleri gizlenir.
        desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
        // GetIcons may return null when no tray icons are declared; hiding any that exist keeps a
        // wizard-only process from showing the usual tray entry.
        var trayIcons = TrayIcon.GetIcons(app) ?? [];
        foreach (var tray in trayIcons) tray.IsVisible = false;

        var request = RemovalArguments.Parse(args);
        // A parsed request still fails when no session can be built, which outside design mode
        // means a non-Windows system; the dialog below tells these two cases apart by checking
        // request again.
        var session = request is null ? null : CreateSession(request.Profile);
        if (request is null || session is null)
        {
            // The dialog becomes the main window, so closing it ends the process under
            // OnMainWindowClose.
            desktop.MainWindow = new MessageDialog(L.T("Kaldırma sihirbazı"),
                request is null ? L.T("Kaldırılacak bir şey verilmedi.") : L.T("Kaldırma sihirbazı yalnızca Windows'ta çalışır."),
                wide: true)
            { WindowStartupLocation = WindowStartupLocation.CenterScreen, ShowInTaskbar = true };
            return true;
        }

        var vm = new RemovalWizardViewModel(session, request.Target, Relauncher());
        // Confirmed requests start the wizard at once; others wait for the user.
        var window = new RemovalWizardWindow(vm, autoStart: request.Confirmed);
        AutomationHooks.AttachRemovalWizard(window, vm, desktop, env);
        desktop.MainWindow = window;
        return true;
    }

    /// Düz bir pencere (modül sayfasına ya da temizleme sonucuna).
    public static bool OpenWizard(string target, Window owner)
    {
        var session = CreateSession();
        if (session is null) return false;
        var wizard = new RemovalWizardWindow(new RemovalWizardViewModel(session, target, Relauncher()), autoStart: false)
        { WindowStartupLocation = owner is not null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen };
        if (owner is not null) wizard.Show(owner); else wizard.Show();
        return true;
    }

    /// Toplu kaldırmadan sonra arta kalanlar için tek bir kaldırma penceresi.
    public static bool OpenBatchLeftovers(IReadOnlyList<InstalledProgram> uninstalled, Window owner)
    {
        // An empty list opens nothing and reports false before any session is created.
        if (uninstalled.Count == 0) return false;
        var session = CreateSession();
        if (session is null) return false;
        // Each uninstalled program becomes one target, so all leftovers share a single wizard and
        // session.
        var targets = uninstalled.Select(RemovalTarget.ForProgram).ToList();
        var wizard = new RemovalWizardWindow(new RemovalWizardViewModel(session, targets), autoStart: false)
        { WindowStartupLocation = owner is not null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen };
        if (owner is not null) wizard.Show(owner); else wizard.Show();
        return true;
    }

    public static bool InstallMonitorSupported => OperatingSystem.IsWindows() && !AppServices.IsDesign;

    /// Kurulum izleyici: hedef yerine bir kurulum dosyası alır ve kendi penceresinde açılır.
    public static bool OpenInstallMonitor(string installer, Window owner)
    {
        // The property already checks for Windows; the second IsWindows check is what lets the
        // platform analyzer accept the Windows-only call below.
        if (!InstallMonitorSupported || !OperatingSystem.IsWindows()) return false;
        var window = new InstallMonitorWindow(new InstallMonitorViewModel(CreateInstallMonitor(), installer))
        { WindowStartupLocation = owner is not null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen };
        if (owner is not null) window.Show(owner); else window.Show();
        return true;
    }

    [SupportedOSPlatform("windows")]
    private static Vallevan.Windows.InstallMonitor.InstallMonitorSession CreateInstallMonitor()
    {
        // The uninstall module's name labels the session, with a localized default when the engine
        // has no module by that id.
        var service = AppServices.Engine.FindModule("uninstall")?.Name ?? L.T("Program Kaldırıcı");
        return Vallevan.Windows.InstallMonitor.WindowsInstallMonitor.CreateSession(AppServices.Platform.Services, AppServices.Journal, service);
    }

    /// "Vallevan ile Kaldır" sağ tık menüsünü etkinleştirir ya da kaldırır (HKCU, yönetici gerekmez).
    public static string? SyncExplorerVerb(bool enabled)
    {
        if (!ExplorerVerbSupported || !OperatingSystem.IsWindows()) return null;
        return WindowsSync(enabled);
    }

    [SupportedOSPlatform("windows")]
    private static string? WindowsSync(bool enabled) => WindowsRemoval.SyncExplorerVerb(enabled);

    private static RemovalSession? CreateSession(string? profile = null)
    {
        // Design mode is checked first so previews get a session on any OS, and the profile is
        // ignored there.
        if (AppServices.IsDesign) return DesignRemoval.CreateSession();
        if (!OperatingSystem.IsWindows()) return null;
        return CreateWindowsSession(profile);
    }

    [SupportedOSPlatform("windows")]
    private static RemovalSession CreateWindowsSession(string? profile)
    {
        var engine = AppServices.Engine;
        var service = engine.FindModule("uninstall")?.Name ?? L.T("Program Kaldırıcı");
        // Local function handed to the session so it can take engine snapshots under a batch name,
        // always passing true as the second argument.
        Task<SnapshotResult> Take(string batch, CancellationToken ct) => engine.TakeSnapshotAsync(batch, true, ct);
        return WindowsRemoval.CreateSession(AppServices.Platform.Services, AppServices.Journal, service, Take, profile);
    }

    /// Bağlantıyla en üst haklarda yeniden açmayı dener (yalnız Windows'ta).
    private static Func<string, string?>? Relauncher()
    {
        // Null is handed to the view model in design mode or off Windows; otherwise the function
        // relaunches elevated with the given link, passing along the user profile folder.
        if (!OperatingSystem.IsWindows() || AppServices.IsDesign) return null;
        return WindowsRelauncher();
    }

    [SupportedOSPlatform("windows")]
    private static Func<string, string?> WindowsRelauncher()
        => link => Vallevan.Windows.Removal.WindowsRemoval.RelaunchElevated(link, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
}
