using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Vallevan.Core.Licensing;
using Vallevan.App.ViewModels;
using Vallevan.App.Views;

namespace Vallevan.App.Services;

/// <summary>
/// Consumer of the VALLEVAN_OTOMATIK_* / VALLEVAN_EKRAN_GORUNTUSU* flags (<see cref="EnvFlags"/>):
/// opens the requested page, scans and fixes on start, saves a screenshot of the window and
/// closes the app after the given seconds. Nothing happens when no flag is set.
/// </summary>
public static partial class AutomationHooks
{
    public static void Attach(MainWindow window, MainViewModel viewModel, IClassicDesktopStyleApplicationLifetime desktop, EnvFlags env)
    {
        if (!env.IsAutomation && env.Page is null) return;
        window.Opened += async (_, _) =>
        {
            if (env.Page is { } page && !viewModel.NavigateToKey(page))
                Console.Error.WriteLine($"[vallevan] otomasyon: sayfa yok: {page}");
            // Scans and fixes run only behind the licence gate.
            if ((env.AutoScan || env.AutoFix) && LicenseGate.CheckOffline(AppServices.Platform.Services.Paths).IsAllowed)
                await ScanAndFixAsync(viewModel, env.AutoFix);
            await FinishAsync(window, desktop, env);
        };
    }

    /// <summary>Runs the current page's scan (the dashboard's or a module's) and, when asked, its fix.</summary>
    private static async Task ScanAndFixAsync(MainViewModel viewModel, bool fix)
    {
        switch (viewModel.CurrentPage)
        {
            case ModuleViewModel module:
                await RunAsync(module.ScanCommand);
                if (fix) await RunAsync(module.FixCommand);
                break;
            default:
                await RunAsync(viewModel.Dashboard.ScanCommand);
                if (fix) await RunAsync(viewModel.Dashboard.FixCommand);
                break;
        }
    }

    private static async Task RunAsync(System.Windows.Input.ICommand command)
    {
        if (!command.CanExecute(null)) return;
        if (command is CommunityToolkit.Mvvm.Input.IAsyncRelayCommand async) await async.ExecuteAsync(null);
        else command.Execute(null);
    }

    private static async Task FinishAsync(Window window, IClassicDesktopStyleApplicationLifetime desktop, EnvFlags env)
    {
        if (env.ScreenshotPath is { } path)
        {
            // Let layout and the first bindings settle before rendering.
            await Task.Delay(TimeSpan.FromSeconds(1.5));
            await Dispatcher.UIThread.InvokeAsync(() => SaveScreenshot(window, path));
        }
        if (env.AutoExitSeconds is { } seconds)
        {
            await Task.Delay(TimeSpan.FromSeconds(seconds));
            Dispatcher.UIThread.Post(() => desktop.Shutdown());
        }
    }

    public static void SaveScreenshot(Control control, string path)
    {
        var size = new PixelSize(Math.Max(1, (int)control.Bounds.Width), Math.Max(1, (int)control.Bounds.Height));
        using var bitmap = new RenderTargetBitmap(size);
        bitmap.Render(control);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        bitmap.Save(path);
        Console.Error.WriteLine($"[vallevan] ekran görüntüsü: {path}");
    }
}
