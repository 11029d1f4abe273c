/*
 * Builds fixed sample crash-history data for designer previews and seeds a sample startup-watch
 * state on disk. CreateModule wraps DesignCrashHistoryProvider in a CrashHistoryModule, so the
 * module reads canned records instead of a live source. ReadAsync waits briefly, then returns a
 * report whose timestamps are computed relative to the current local time, so the sample always
 * looks recent. SeedStartupWatch is separate: it writes one startup-watch state through
 * StartupWatchStore into the given directory.
 */
using Vallevan.Core.Diagnostics;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules.Common;
using Vallevan.Core.Startup;

namespace Vallevan.App.Design;

/// <summary>
/// Tasarımcı önizlemesi için çökme geçmişi verisi; gerçek olay günlüğüne dokunmaz.
/// </summary>
internal static class DesignCrashHistory
{
    /// <summary>
    /// Each call creates a fresh provider, so no sample state is shared between modules.
    /// </summary>
    public static CrashHistoryModule CreateModule() =>
        new(new DesignCrashHistoryProvider());

    /// <summary>
    /// AppPaths receives configDir for both of its arguments. IO and access-denied errors are
    /// swallowed, so the preview still opens without the seeded state. Any other exception
    /// propagates to the caller.
    /// </summary>
    public static void SeedStartupWatch(string configDir)
    {
        try
        {
            // Captured once, so the pending entry and the state share the same timestamp of 42
            // minutes ago.
            DateTimeOffset now = DateTimeOffset.Now;
            // The state lists three watched entries, and one pending Slack entry whose id also
            // appears in that list.
            new StartupWatchStore(new Vallevan.Core.Platform.AppPaths(configDir, configDir)).Save(
                new StartupWatchState(
                    ["folder:user:discord.desktop", "folder:user:slack.desktop", "folder:user:steam.desktop"],
                    [
                        new StartupWatchPending(
                            "folder:user:slack.desktop", "Slack", "Slack Technologies", L.T("Kullanıcı otomatik başlatma (~/.config/autostart)"),
                            "/usr/bin/slack --startup %U", now.AddMinutes(-42))
                    ],
                    now.AddMinutes(-42)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}

internal sealed class DesignCrashHistoryProvider : ICrashHistoryProvider
{
    /// <summary>
    /// Byte multipliers for the dump sizes below. For example, 1 * MB + 160 * KB = 1,048,576 +
    /// 163,840 = 1,212,416.
    /// </summary>
    private const long KB = 1024;
    private const long MB = 1024 * KB;

    public async Task<CrashHistoryReport> ReadAsync(CancellationToken ct)
    {
        // Honors ct, so a cancelled token throws before any report is built, and the call never
        // completes instantly.
        await Task.Delay(350, ct).ConfigureAwait(false);
        // Taken once so every At call computes from the same base instant.
        DateTimeOffset now = DateTimeOffset.Now;

        // The codes, names and dump paths of both records match the first two Dumps entries, so
        // the sample data stays consistent across the lists.
        IReadOnlyList<BlueScreenRecord> blueScreens =
        [
            new(At(days: 3, hour: 21, now: now), 278, "0x00000116", "VIDEO_TDR_FAILURE",
                L.T("Ekran kartı yanıt vermeyi bıraktı ve sürücüsü yeniden başlatılamadı."),
                L.T("Ekran kartı sürücüsünü üreticinin (NVIDIA, AMD, Intel) sitesinden güncelleyin; olmazsa bir önceki sürüme dönün. Hız aşırtma ve aşırı ısınmayı da denetleyin."),
                L.T("ekran kartı sürücüsü"),
                ["0xFFFFB30F2E6B8010", "0xFFFFF8054A21E4B0", "0xFFFFFFFFC000009A", "0x0000000000000004"],
                @"C:\Windows\Minidump\092526-8421-01.dmp", "WER 1001 + Kernel-Power 41"),
            new(At(days: 17, hour: 8, now: now), 159, "0x0000009F", "DRIVER_POWER_STATE_FAILURE",
                L.T("Bilgisayar uykuya geçerken ya da uyanırken bir sürücü zamanında yanıt vermedi. Çoğunlukla ağ, Wi-Fi, ekran kartı ya da USB sürücüsüdür."),
                L.T("Ağ / Wi-Fi, ekran kartı ve USB sürücülerini güncelleyin; sorun uykudan uyanırken oluyorsa Aygıt Yöneticisi'nde ilgili aygıtın 'Güç tasarrufu için kapatılmasına izin ver' seçeneğini kaldırmayı deneyin."),
                L.T("uyku / uyanmada yanıt vermeyen bir sürücü (çoğunlukla ağ, ekran kartı ya da USB)"),
                ["0x0000000000000003", "0xFFFFC1864C2E7060", "0xFFFFF80563C8F750", "0xFFFFC1864D6A1AA0"],
                @"C:\Windows\Minidump\091126-7015-01.dmp", "WER 1001 + Kernel-Power 41"),
        ];

        // In each BootRecord row, the first number equals the sum of the next two; for example,
        // 52300 = 21400 + 30900. The EXCEL.EXE crash passes null for its last two values.
        return new CrashHistoryReport
        {
            ReadAt = now,
            BlueScreens = blueScreens,
            UnexpectedShutdowns =
            [
                new UnexpectedShutdownRecord(At(days: 9, hour: 23, now: now), DuringSleep: false, PowerButtonPressed: false)
            ],
            Dumps =
            [
                new DumpFileRecord(@"C:\Windows\Minidump\092526-8421-01.dmp", At(days: 3, hour: 21, now: now), 1 * MB + 160 * KB, "0x00000116", "VIDEO_TDR_FAILURE", true),
                new DumpFileRecord(@"C:\Windows\Minidump\091126-7015-01.dmp", At(days: 17, hour: 8, now: now), 948 * KB, "0x0000009F", "DRIVER_POWER_STATE_FAILURE", false),
                new DumpFileRecord(@"C:\Windows\MEMORY.DMP", At(days: 17, hour: 8, now: now), 1620 * MB, "0x0000009F", "DRIVER_POWER_STATE_FAILURE", false),
            ],
            AppCrashes =
            [
                new AppCrashSummary("Discord.exe", @"C:\Users\ornek\AppData\Local\Discord\app-1.0.9163\Discord.exe", "1.0.9163.0", 6, 1, At(days: 1, hour: 22, now: now), "nvwgf2umx.dll", "0xc0000005"),
                new AppCrashSummary("explorer.exe", @"C:\Windows\explorer.exe", "10.0.26100.4061", 2, 3, At(days: 4, hour: 11, now: now), "ExplorerExtensions.dll", "0xc0000409"),
                new AppCrashSummary("EXCEL.EXE", @"C:\Program Files\Microsoft Office\root\Office16\EXCEL.EXE", "16.0.18925.20158", 0, 2, At(days: 12, hour: 15, now: now), null, null),
            ],
            AppCrashSource = L.T("Uygulama olay günlüğü (Application Error 1000, Application Hang 1002)"),
            Boots =
            [
                new BootRecord(At(days: 0, hour: 8, now: now), 52300, 21400, 30900, true),
                new BootRecord(At(days: 1, hour: 8, now: now), 49800, 20100, 29700, true),
                new BootRecord(At(days: 2, hour: 9, now: now), 47200, 19800, 27400, false),
                new BootRecord(At(days: 4, hour: 8, now: now), 44900, 18600, 26300, false),
                new BootRecord(At(days: 6, hour: 8, now: now), 33100, 15200, 17900, false),
                new BootRecord(At(days: 8, hour: 9, now: now), 31800, 14900, 16900, false),
                new BootRecord(At(days: 10, hour: 8, now: now), 34400, 15800, 18600, false),
                new BootRecord(At(days: 13, hour: 8, now: now), 30900, 14300, 16600, false),
            ],
            SlowBootItems =
            [
                new SlowBootItem(L.T("Uygulama"), "OneDrive.exe", "Microsoft OneDrive", 4, 9800, 6200, At(days: 0, hour: 8, now: now)),
                new SlowBootItem(L.T("Servis"), "AdobeARMservice", "Adobe Acrobat Update Service", 3, 7400, 4100, At(days: 1, hour: 8, now: now)),
                new SlowBootItem(L.T("Sürücü"), "nvlddmkm.sys", "NVIDIA Windows Kernel Mode Driver", 1, 3900, 1700, At(days: 4, hour: 8, now: now)),
            ],
            Notes = [L.T("Örnek veri: gerçek olay günlüğü okunmadı.")]
        };
    }

    /// <summary>
    /// now.Date drops the time of day, and the result is then moved back by whole or fractional
    /// days and forward by hour hours. For example, with now at 14:30, At(days: 3, hour: 21) gives
    /// 21:00 three days earlier. Every call here passes now; with the default value, any positive
    /// days would step below DateTime.MinValue and throw.
    /// </summary>
    private static DateTimeOffset At(double days, int hour = 9, DateTimeOffset now = default) =>
        now.Date.AddDays(-days).AddHours(hour);
}
