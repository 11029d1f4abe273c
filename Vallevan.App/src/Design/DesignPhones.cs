/*
 * Builds a PhonesModule over a temporary directory and fills its store with sample data, so the
 * phone screens have something to show without a device. CreateModule first deletes any leftover
 * store file, then constructs the module and seeds it. IO failures in either step are swallowed,
 * which leaves an empty or partly seeded store rather than throwing. Seed adds two phones, records
 * seven snapshots for the first and one for the second.
 */
using Vallevan.Core.Localization;
using Vallevan.Core.Modules.Common;
using Vallevan.Core.PhoneLink;
using Vallevan.Core.Settings;

namespace Vallevan.App.Design;

/// <summary>
/// The phone module as the design harness shows it: two paired phones with
/// plausible snapshots. Instead of waiting for a phone to appear (the harness has
/// no device), it builds the same <see cref="PhonesModule"/>, seeds its store, and
/// hands it back.
/// </summary>
public static class DesignPhones
{
    public static PhonesModule CreateModule(ISettingsProvider settings)
    {
        var directory = Path.Combine(DesignPlatform.TempDir, "telefonlar");
        try
        {
            Directory.CreateDirectory(directory);
            var file = Path.Combine(directory, "telefonlar.json");
            // The file is deleted so each run seeds into a fresh file instead of one left by an
            // earlier run.
            if (File.Exists(file)) File.Delete(file);
        }
        catch (IOException) { }

        var module = new PhonesModule(directory, settings, null);
        try { Seed(module.Store); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return module;
    }

    private static void Seed(PhoneStore store)
    {
        var now = DateTimeOffset.Now;

        var pixel = store.Add("Google Pixel 8", PhoneTokens.New());
        var galaxy = store.Add("Samsung SM-A546B", PhoneTokens.New());

        // A week of readings for the first phone, so the history is populated.
        for (var day = 6; day >= 0; day--)
        {
            // Day counts down from 6 to 0, so readings for older days are recorded first. From day
            // 2 on, the score rises to 85 and the patch warning drops. Storage grows by 400 MB per
            // step, and the battery level falls 3 points per step, from 82 down to 64.
            store.Record(pixel.Id, new PhoneSnapshot
            {
                Model = "Google Pixel 8", AndroidVersion = "16", SecurityPatch = "2026-09-05",
                VallevanVersion = "1.1.0", HealthScore = day > 2 ? 75 : 85, HealthBand = "fair",
                WarningCount = day > 2 ? 2 : 1, SuggestionCount = 1,
                Findings = day <= 2
                    ? [new PhoneFinding { Kind = "warning", Title = L.T("USB hata ayıklama açık") },
                       new PhoneFinding { Kind = "suggestion", Title = L.T("Geliştirici seçenekleri açık") }]
                    : [new PhoneFinding { Kind = "warning", Title = L.T("USB hata ayıklama açık") },
                       new PhoneFinding { Kind = "warning", Title = L.T("Güvenlik yaması eski") },
                       new PhoneFinding { Kind = "suggestion", Title = L.T("Geliştirici seçenekleri açık") }],
                StorageUsedBytes = 96_000_000_000L + (6 - day) * 400_000_000L,
                StorageTotalBytes = 128_000_000_000L,
                BatteryLevel = 64 + day * 3, BatteryHealth = "good", BatteryTemperatureC = 30.5 + day * 0.3,
                BatteryCycleCount = 212, BatteryCapacityMah = 4290,
                LastScanAt = now.AddHours(-20),
                ReclaimableBytes = 1_450_000_000L, UnusedAppCount = 4,
            });
        }

        // The second phone gets one clean snapshot, with no findings and a full score, last
        // scanned three days earlier.
        store.Record(galaxy.Id, new PhoneSnapshot
        {
            Model = "Samsung SM-A546B", AndroidVersion = "15", SecurityPatch = "2026-08-01",
            VallevanVersion = "1.1.0", HealthScore = 100, HealthBand = "good",
            WarningCount = 0, SuggestionCount = 0,
            Findings = [],
            StorageUsedBytes = 41_000_000_000, StorageTotalBytes = 128_000_000_000,
            BatteryLevel = 91, BatteryHealth = "good", BatteryTemperatureC = 27.8,
            LastScanAt = now.AddDays(-3),
            ReclaimableBytes = 180_000_000, UnusedAppCount = 0,
        });
    }
}
