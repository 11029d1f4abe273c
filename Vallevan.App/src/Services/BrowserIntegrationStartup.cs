using Vallevan.Core.Localization;
using Vallevan.Hosting;

namespace Vallevan.App.Services;

/// <summary>
/// Keeps the browser extension's native-host registration in place at start-up (off the UI
/// thread) and removes it on uninstall.
/// </summary>
public static class BrowserIntegrationStartup
{
    public static void Start()
    {
        if (!BrowserIntegrationFactory.IsSupported) return;
        var paths = AppServices.Platform.Services.Paths;
        Task.Run(() =>
        {
            try
            {
                var report = BrowserIntegrationFactory.Create(paths).EnsureRegistered();
                foreach (var error in report?.Errors ?? [])
                    Console.Error.WriteLine("[vallevan] tarayıcı entegrasyonu: " + error);
            }
            catch (Exception ex) { Console.Error.WriteLine("[vallevan] tarayıcı entegrasyonu: " + ex.Message); }
        });
    }

    /// <summary>Removes the registration; returns what could not be removed.</summary>
    public static IReadOnlyList<string> Unregister()
    {
        if (!BrowserIntegrationFactory.IsSupported) return [];
        try { return BrowserIntegrationFactory.Create(AppServices.Platform.Services.Paths).Unregister().Errors; }
        catch (Exception ex) { return [L.T($"Tarayıcı entegrasyonu kaldırılamadı: {ex.Message}")]; }
    }
}
