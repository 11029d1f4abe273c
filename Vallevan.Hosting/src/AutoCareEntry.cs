using Vallevan.Core.AutoCare;
using Vallevan.Core.Engine;
using Vallevan.Core.Journal;
using Vallevan.Core.Licensing;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules.Common;
using Vallevan.Core.Platform;
using Vallevan.Core.Settings;

namespace Vallevan.Hosting;

/// <summary>
/// Otonom bakımın çalıştırılabilir girdisi: ana program <c>--otonom-bakim</c> bayrağıyla çağrıldığında çalışır
/// ve <see cref="AutoCareRunner"/>'ı kullanır. Parola sormaz; sürecin yönetici yetkisi çalıştırıcıya iletilir.
/// </summary>
public static class AutoCareEntry
{
    /// <summary>Otonom bakımı isteyen komut satırı bayrağı.</summary>
    public const string Flag = "--otonom-bakim";

    /// <summary>Argümanlardan biri tam olarak <see cref="Flag"/> ise (büyük/küçük harf duyarlı) <c>true</c>.</summary>
    public static bool IsRequested(IReadOnlyList<string> args) => args.Contains(Flag, StringComparer.Ordinal);

    /// <returns>Süreç çıkış kodu: 0 (çalıştı ya da atlandı) / 1 (iptal edildi ya da en az bir adım başarısız).</returns>
    public static async Task<int> RunAsync(CancellationToken ct = default)
    {
        // Settings are loaded before anything else so the saved language applies to every later
        // text, including the notification.
        var paths = AppPaths.Default();
        var settings = new SettingsStore(paths);
        LanguageSelection.ApplyToProcess(settings.Current.Language);
        // When auto care is turned off the process still exits with 0, so a scheduler never treats
        // a disabled run as a failure.
        if (!settings.Current.AutoCareEnabled) return 0;
        // Lisans çevrimdışı denetlenir; izin yoksa bakım sessizce atlanır.
        if (!LicenseGate.CheckOffline(paths).IsAllowed) return 0;

        var platform = PlatformFactory.Create(paths, settings);
        var engine = new CareEngine(platform, new CareHistoryStore(paths), new ChangeJournal(paths));
        var state = new AutoCareStateStore(paths);
        var runner = new AutoCareRunner(engine, state);

        AutoCareRunSummary summary;
        try
        {
            // Idle time is null when the platform has no auto-care service; the runner receives
            // that null as it is.
            var idle = platform.Services.AutoCare?.GetIdleTime();
            var pausedByGameMode = new Vallevan.Core.GameMode.GameModeStore(paths).PausesAutoCare(DateTimeOffset.Now);
            // Elevation is taken from the current process and passed on, so the runner never
            // prompts for a password.
            summary = await runner.RunScheduledAsync(Environment.IsPrivilegedProcess, ct: ct, idle: idle, gameModePaused: pausedByGameMode).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { return 1; }

        // A notice is shown only when the user enabled it and the summary is worth reporting; a
        // cancelled run never reaches this point.
        if (settings.Current.NotifyAfterMaintenance && AutoCareTexts.ShouldNotify(summary))
        {
            await DesktopNotifier.NotifyAsync(AutoCareTexts.NotificationTitle, AutoCareTexts.Body(summary), ct).ConfigureAwait(false);
        }
        // Exit code 1 means at least one step failed; skipped steps alone still give 0.
        return summary.Failed > 0 ? 1 : 0;
    }
}
