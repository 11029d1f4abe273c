using Vallevan.Core.Localization;
using Vallevan.Core.Platform;
using Vallevan.Core.Startup;

namespace Vallevan.Cli;

internal static partial class Program
{
    /// <summary>
    /// `temizle --bildir`: on platforms with a startup inventory (Windows), checks the startup
    /// entries against the last check and raises a desktop notification for new ones, as the app
    /// does. Elsewhere it does nothing.
    /// </summary>
    private static async Task NotifyNewStartupEntriesAsync(IPlatform platform, CancellationToken ct)
    {
        if (platform.Modules.OfType<IStartupInventory>().FirstOrDefault() is not { } inventory)
            return;
        var result = await new StartupWatcher(inventory, new StartupWatchStore(platform.Services.Paths)).CheckAsync(ct);
        var items = result.NewlyDetected;
        if (items.Count == 0)
            return;
        var title = items.Count == 1 ? StartupWatchRules.NotificationTitle : StartupWatchRules.NotificationText(items);
        var body = (items.Count == 1 ? StartupWatchRules.Describe(items[0]) + "\n" : "") +
                   L.T($"{items[0].Source}. Ayrıntı: vallevan-cli baslangic-izle");
        await DesktopNotifier.NotifyAsync(title, body, ct);
    }
}
