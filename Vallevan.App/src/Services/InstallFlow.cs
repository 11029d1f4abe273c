using System.Runtime.Versioning;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform;
using Avalonia.Threading;
using AppServices = Vallevan.App.AppServices;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Vallevan.App.Views;
using Vallevan.Core;
using Vallevan.Core.Localization;
using Vallevan.Core.Platform;
using Vallevan.Core.Update;
using Vallevan.Windows.Install;
using OperatingSystem = System.OperatingSystem;

namespace Vallevan.App.Services;

/// <summary>
/// Vallevan kur/güncelle/kaldır akışı: parametresiz açılışta kurulu değilse kurulum
/// sorulur, kurulu olan daha eski sürümse güncelleme sorulur; <c>--kaldir</c> ile
/// programdan kaldırma yapılır.
///
/// Kurulum mantığının tamamı Vallevan.Windows.Install.SelfInstaller'da — burada yalnız
/// ekran akışı (soru / mesaj kutuları) ve kaldırmada bakım görevlerinin silinmesi kalır.
/// </summary>
public static class InstallFlow
{
    /// <summary>"Şimdilik değil" denenmiş sürüm: aynı sürüm bir daha sorulmaz,
    /// daha yeni sürüm çıkınca yeniden sorulur.</summary>
    public const string DeclinedFileName = "kurulum-sorma";

    private const string IconResource = "avares://vallevan/Assets/vallevan.ico";

    public static IInstallService? Service { get; private set; }

    public static void Initialize(EnvFlags env)
    {
        // Reset first so that every early return leaves the flows below disabled.
        Service = null;
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        // Otomasyon ve tasarım modunda kurulum hizmeti hazırlanmaz.
        if (IsAutomation(env) || AppServices.IsDesign)
        {
            return;
        }

        try
        {
            // If SelfInstaller cannot be prepared, Service stays null. Uninstall handling and
            // install offers are then skipped and startup continues normally.
            Service = new WindowsInstallService(CurrentVersion());
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[vallevan] kurulum hizmeti hazırlanamadı: " + ex.Message);
        }
    }

    public static bool IsAutomation(EnvFlags env)
    {
        return env.IsAutomation;
    }

    public static string CurrentVersion()
    {
        return AppVersion.Of(typeof(InstallFlow).Assembly);
    }

    /// <summary><c>--kaldir</c> (+ isteğe bağlı <c>--sessiz</c>): TrayIcon'lar kapatılır,
    /// kaldır yapılır, sonuç bildirilir. Dönüş true ise normal açılış yapılmaz.</summary>
    public static bool TryHandleUninstall(Avalonia.Application app,
        IClassicDesktopStyleApplicationLifetime desktop)
    {
        // Args can be null when the lifetime was started without arguments. An empty array keeps
        // the Contains checks simple.
        var args = desktop.Args ?? Array.Empty<string>();
        var service = Service;
        // Without a service (non-Windows, automation, design mode or an init failure), --kaldir is
        // ignored and normal startup proceeds.
        if (service is null || !args.Contains("--kaldir", StringComparer.OrdinalIgnoreCase))
        {
            return false;
        }

        var silent = args.Contains("--sessiz", StringComparer.OrdinalIgnoreCase);
        // Closing the confirmation dialog must not end the app before the uninstall has run.
        // Shutdown is called explicitly on every path below.
        desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // GetIcons may return null when no tray icons were declared. The empty collection keeps
        // the loop uniform.
        foreach (var icon in TrayIcon.GetIcons(app) ?? new TrayIcons())
        {
            icon.IsVisible = false;
        }

        if (silent)
        {
            // Sessiz çalıştırma — mesaj kutusu yok.
            Dispatcher.UIThread.Post(async () =>
            {
                var outcome = await service.UninstallAsync();
                Report(outcome);
                desktop.Shutdown(outcome.Success ? 0 : 1);
            });
            return true;
        }

        // Sormadan silmek yanlış tıklamayı felakete çevirebilir.
        var title = L.T("Vallevan'ı kaldır");
        var message = L.T($"Vallevan bu bilgisayardan kaldırılacak: kısayollar, sağ tık menüsü girdisi, Yüklü uygulamalar girdisi, PATH kaydı, otonom bakım görevleri ve kurulum klasörü ({service.InstallRoot}) silinir. Ayarlar ve bakım geçmişi (%APPDATA%\\Vallevan) kalır.");
        var dialog = new ConfirmDialog(title, message, L.C("program", "Kaldır"), true)
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            ShowInTaskbar = true
        };
        // Only the OK button sets this. Closing with the title-bar X, Esc or Cancel leaves it
        // false, so those count as "do not uninstall".
        var confirmed = false;
        var ok = dialog.FindControl<Button>("OkButton");
        if (ok is not null)
        {
            ok.Click += (_, _) => confirmed = true;
        }

        dialog.Closed += (_, _) =>
        {
            // The uninstall is posted to the UI thread so it starts after the Closed handler
            // returns. The desktop lifetime then has no MainWindow until the result dialog is
            // assigned.
            Dispatcher.UIThread.Post(async () =>
            {
                if (!confirmed)
                {
                    desktop.Shutdown(0);
                    return;
                }

                var outcome = await service.UninstallAsync();
                Report(outcome);
                if (outcome.Warnings.Count == 0 && outcome.Success)
                {
                    desktop.Shutdown(0);
                }
                else
                {
                    var retry = new MessageDialog(
                        outcome.Success ? L.T("Vallevan kaldırıldı") : L.T("Kaldırma tamamlanamadı"),
                        outcome.Message + (outcome.Warnings.Count > 0
                            ? "\n\n" + string.Join("\n", outcome.Warnings.Select(w => "• " + w))
                            : ""),
                        !outcome.Success)
                    {
                        WindowStartupLocation = WindowStartupLocation.CenterScreen,
                        ShowInTaskbar = true
                    };
                    // The process exit code mirrors the result: 0 on success (even with warnings),
                    // 1 on failure. The silent path uses the same codes.
                    retry.Closed += (_, _) => desktop.Shutdown(outcome.Success ? 0 : 1);
                    desktop.MainWindow = retry;
                    retry.Show();
                }
            });
        };
        // At startup, assigning MainWindow is what shows the dialog. Nothing else calls Show for
        // it.
        desktop.MainWindow = dialog;
        return true;
    }

    /// <summary>Açılışta kur/güncelle akışı: kurulu değilse kurulum, daha eski sürüm
    /// kuruluysa güncelleme sorulur; başarıda kurulu kopya başlatılıp bu süreç kapanır.</summary>
    public static async Task OfferInstallAsync(Window owner, IDialogService dialogs,
        IClassicDesktopStyleApplicationLifetime desktop)
    {
        var service = Service;
        if (service is null)
        {
            return;
        }

        // A copy started from the install root is never offered installation. It only tidies the
        // leftover aside files.
        if (service.IsRunningFromInstallRoot)
        {
            // Güncellemeden kalan *.old-* dosyaları silinebildikçe toplanır — sessiz, bildirim yok.
            service.CleanupAsideFiles();
            return;
        }

        // Sürüm yöneticisi (winget) kurulumu: kurulum ve güncelleme onun işi — sorma yok.
        if (UpdateTarget.IsWingetManaged(Path.GetDirectoryName(Environment.ProcessPath)))
        {
            return;
        }

        var offer = InstallPlan.DecideOffer(
            runningFromInstallRoot: false, service.IsInstalled,
            service.InstalledVersion, service.CurrentVersion, ReadDeclinedVersion());
        if (offer == InstallOffer.None)
        {
            return;
        }

        var source = service.RunningFrom ?? L.T("bu klasörden");
        var installedTag = service.InstalledVersion ?? L.T("(eski sürüm)");
        string title, body, okText;
        // Every offer other than Install takes the update wording here.
        if (offer != InstallOffer.Install)
        {
            title = L.T("Vallevan'ı güncelle");
            body = L.T($"Bu bilgisayarda Vallevan {installedTag} kurulu. Kurulu kopya bu sürümle ({service.CurrentVersion}) güncellensin mi? Ayarlarınız ve bakım geçmişiniz korunur.");
            okText = L.T("Güncelle");
        }
        else
        {
            title = L.T("Vallevan'ı kur");
            body = L.T($"Vallevan'ı bu bilgisayara kurmak ister misiniz?\n\nVallevan şu an kurulmadan, {source} çalışıyor. Kurulunca {service.InstallRoot} klasörüne kopyalanır, Başlat menüsüne ve masaüstüne kısayol eklenir, Ayarlar › Uygulamalar'da görünür ve oradan kaldırılabilir. Yönetici yetkisi ya da ek bir kurulum aracı gerekmez.");
            okText = L.T("Kur");
        }

        if (!await AskAsync(owner, title, body, okText, L.T("Şimdilik değil")))
        {
            // Only the current version is recorded. DecideOffer gets it back on the next launch
            // through ReadDeclinedVersion.
            WriteDeclinedVersion(service.CurrentVersion);
            return;
        }

        // Install touches the file system and registry. It runs on a worker thread so the owner
        // window stays responsive.
        var outcome = await Task.Run(service.Install);
        Report(outcome);
        if (!outcome.Success)
        {
            await dialogs.ShowMessageAsync(
                L.T("Kurulum yapılamadı"),
                outcome.Message,
                isError: true);
            return;
        }

        // Warnings are shown before the installed copy is launched, because this process shuts
        // down right after a successful launch.
        if (outcome.Warnings.Count > 0)
        {
            await dialogs.ShowMessageAsync(
                L.T("Vallevan kuruldu"),
                outcome.Message + "\n\n" + string.Join("\n", outcome.Warnings.Select(w => "• " + w)),
                isError: false);
        }

        // A non-null result is an error text. In that case this process stays open and the user is
        // pointed to the Start menu instead.
        var launchError = service.LaunchInstalled();
        if (launchError is not null)
        {
            await dialogs.ShowMessageAsync(
                L.T("Vallevan kuruldu"),
                L.T($"{outcome.Message}\n\n{launchError} Başlat menüsünden açabilirsiniz."),
                isError: false);
            return;
        }

        // Reached only after a successful install and launch, so the installed copy takes over.
        desktop.Shutdown(0);
    }

    /// <summary>Kur/güncelle sorusu: varsayılan (Enter) olumlu düğme, ESC/İptal "şimdilik değil".</summary>
    private static async Task<bool> AskAsync(Window owner, string title, string message,
        string okText, string cancelText)
    {
        var dialog = new ConfirmDialog(title, message, okText, false);
        var cancel = dialog.FindControl<Button>("CancelButton");
        if (cancel is not null)
        {
            cancel.Content = cancelText;
        }

        return await dialog.ShowDialog<bool>(owner);
    }

    /// <summary>
    /// The declined-version file lives in the config directory, which uninstall leaves in place, so
    /// the answer persists across reinstalls.
    /// </summary>
    private static string DeclinedFile => Path.Combine(AppServices.Platform.Services.Paths.ConfigDir, DeclinedFileName);

    private static string? ReadDeclinedVersion()
    {
        try
        {
            // Read failures are treated as "nothing declined", which only means the offer may
            // reappear.
            if (!File.Exists(DeclinedFile))
            {
                return null;
            }

            var version = File.ReadAllText(DeclinedFile).Trim();
            // An existing but empty file still returns a non-null version, so it is not treated as
            // "never declined".
            return version.Length > 0 ? version : "0.0.0";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static void WriteDeclinedVersion(string version)
    {
        try
        {
            // The config directory may not exist yet on first run. IO and permission failures are
            // ignored, so the question may simply be asked again.
            Directory.CreateDirectory(Path.GetDirectoryName(DeclinedFile)!);
            File.WriteAllText(DeclinedFile, version);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static void Report(InstallOutcome outcome)
    {
        Console.Error.WriteLine("[vallevan] " + outcome.Message);
        foreach (var warning in outcome.Warnings)
        {
            Console.Error.WriteLine("[vallevan]   ! " + warning);
        }
    }

    /// <summary>
    /// Kurulum hizmetini Vallevan.Windows'un SelfInstaller'ına bağlayan Windows uygulaması.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private sealed class WindowsInstallService : IInstallService
    {
        private readonly SelfInstaller _installer;

        public WindowsInstallService(string version)
        {
            _installer = SelfInstaller.ForCurrentUser(version);
        }

        public bool IsInstalled => _installer.IsInstalled;
        public bool IsRunningFromInstallRoot => _installer.IsRunningFromInstallRoot;
        public string InstallRoot => _installer.Plan.InstallRoot;
        public string? InstalledVersion => _installer.InstalledVersion;
        public string CurrentVersion => _installer.CurrentVersion;
        public string? RunningFrom => _installer.SourceDirectory;

        public InstallOutcome Install()
        {
            return _installer.Install(
                () => AssetLoader.Open(new Uri(IconResource)),
                true,
                AppServices.Settings.Current.ExplorerUninstallVerb);
        }

        public async Task<InstallOutcome> UninstallAsync()
        {
            // Files and registry are removed first. Scheduled-task and browser-integration cleanup
            // follows, and its failures only add warnings. outcome.Success reflects the
            // SelfInstaller result alone.
            var outcome = await Task.Run(_installer.Uninstall);
            // Copied into a new list so the original outcome's warnings are not modified.
            var warnings = new List<string>(outcome.Warnings);
            try
            {
                var removed = await AppServices.Platform.Scheduler.RemoveAsync(CancellationToken.None);
                if (!removed.Success)
                {
                    warnings.Add(L.T($"Otomatik bakım görevi silinemedi: {removed.ErrorSummary}"));
                }
            }
            catch (Exception ex)
            {
                warnings.Add(L.T($"Otomatik bakım görevi silinemedi: {ex.Message}"));
            }

            var autoCare = AppServices.Platform.Services.AutoCare;
            // AutoCare is optional per platform. Removal is attempted only when it exists and
            // reports support.
            if (autoCare is not null && autoCare.IsSupported)
            {
                try
                {
                    var removed = await autoCare.RemoveAsync(CancellationToken.None);
                    if (!removed.Success)
                    {
                        warnings.Add(L.T($"Otonom bakım görevi silinemedi: {removed.ErrorSummary}"));
                    }
                }
                catch (Exception ex)
                {
                    warnings.Add(L.T($"Otonom bakım görevi silinemedi: {ex.Message}"));
                }
            }

            // Unregister returns its own warnings instead of throwing, so they are appended as-is.
            warnings.AddRange(BrowserIntegrationStartup.Unregister());
            // The with-expression keeps Success and Message from SelfInstaller and replaces only
            // the warning list.
            return outcome with { Warnings = warnings };
        }

        public string? LaunchInstalled() => _installer.LaunchInstalled();

        public void CleanupAsideFiles() => _installer.CleanupAsideFiles();
    }
}
