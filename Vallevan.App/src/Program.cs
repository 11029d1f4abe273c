using Avalonia;
using Vallevan.Core.Platform;
using Vallevan.App.Services;
using Vallevan.Core.Journal;
using Vallevan.Core.Localization;
using Vallevan.Core.Settings;
using Vallevan.Hosting;
using Vallevan.Linux;

namespace Vallevan.App;

internal sealed class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // İçlenmiş Linux yüksekliği (ayrıcalıklı sunucu süreci) arayüz açılmadan
        // çözümlenir; normal Avalonia başlangıcı gerekmez.
        if (OperatingSystem.IsLinux() && HelperMode.IsRequested(args))
        {
            // Helper mode returns before single-instance handling and service setup, so the
            // privileged process never opens a window or signals the running shell.
            return HelperMode.RunAsync(args, CancellationToken.None).GetAwaiter().GetResult();
        }

        // Otomatik bakım arayüz açılmadan çalışır.
        if (AutoCareEntry.IsRequested(args))
        {
            // Scheduled care also exits here with its own code, so it never starts the shell.
            return AutoCareEntry.RunAsync(CancellationToken.None).GetAwaiter().GetResult();
        }

        // İndirme isteği (özel protokol) tek örnek denetiminden önce işlenir.
        if (DownloadRequestEntry.IsRequested(args))
        {
            // A non-null result ends the process with that code; null means the request is pending
            // and the shell must stay up to serve it.
            var handled = DownloadRequestEntry.Handle(args);
            if (handled is int code)
            {
                return code;
            }

            // The original arguments are replaced, so any other flags passed with the download
            // request are dropped.
            args = [SingleInstance.BackgroundFlag]; // Beklerken kabuk saklıdır
        }

        // İkinci örnek varsa isteği ona devret ve çık.
        if (SingleInstance.AppliesTo(args) && !EnvFlags.Read().IsAutomation
            && SingleInstance.TrySignalExisting(!args.Contains(SingleInstance.BackgroundFlag)))
        {
            return DownloadRequestEntry.ForwardPendingToRunning();
        }

        // Tanılama (VALLEVAN_GUNLUK=1): izleme çıktısı stderr'e yazılır.
        if (Environment.GetEnvironmentVariable("VALLEVAN_GUNLUK") == "1")
        {
            System.Diagnostics.Trace.Listeners.Add(
                new System.Diagnostics.TextWriterTraceListener(Console.Error));
        }

        var paths = AppPaths.Default();
        var settings = new SettingsStore(paths);
        // Language must be applied before any view or localized text is created, or the first
        // strings would use the default culture.
        LanguageSelection.ApplyToProcess(settings.Current.Language); // arayüzden önce
        try
        {
            // If the platform is unsupported, nothing is initialized and the first service access
            // falls back to the design platform.
            var history = new CareHistoryStore(paths);
            AppServices.Initialize(
                PlatformFactory.Create(paths, settings),
                settings,
                history,
                new ChangeJournal(paths));
        }
        catch (PlatformNotSupportedException ex)
        {
            // Desteklenmeyen ortamda sahte platformla açılır (otomasyon/önizleme).
            Console.Error.WriteLine($"[vallevan] {ex.Message} Sahte platformla açılıyor.");
        }

        return BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    // Avalonia tasarımcısı için
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
