/*
 * Builds canned data for the System Health screen. CreateTrends fills a fresh trend store with 40
 * dated samples of disk, SMART, optional battery and boot-time readings. CreateModule wraps a
 * module whose findings combine fixed text with results that SmartRules, TrendFindings and
 * TrendAnalysis compute from that history. CreateTrends must run first, and its HealthTrends must
 * be passed to CreateModule, because findings read trends.History() and trends.Today on each call.
 * The Volumes array and the Nvme and Hdd builders feed both the recorded history and the current
 * findings, so the two stay consistent, and IsLaptop gates battery data in both.
 */
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Platform;
using Vallevan.Core.Trends;
using Vallevan.Core.Util;

namespace Vallevan.App.Design;

/// <summary>
/// Sistem Sağlığı ekranının görsel testi için sabit veri. Geçmiş, modüldeki <c>Today</c> değerine göre
/// hizalı 90 günlük bir örneklem dizisidir. Sahte dizüstü bayrağı pil ve şarj başlıklarını test için açar.
/// </summary>
internal static class DesignHealth
{
    /// <summary>
    /// One binary gigabyte, 1,073,741,824 bytes; volume sizes and daily growth rates below are
    /// multiples of it.
    /// </summary>
    private const long GB = 1024L * 1024 * 1024;

    /// <summary>Dizüstü kartları bu bayrakla denenir.</summary>
    public const string LaptopFlag = "VALLEVAN_SAHTE_DIZUSTU";

    private const string ModuleId = "health";

    /// <summary>
    /// Reads the environment on every access, so CreateTrends and Findings each see the current
    /// value. Only the exact, case-sensitive strings "1", "true" or "evet" count, and an unset
    /// variable yields false.
    /// </summary>
    public static bool IsLaptop
    {
        get
        {
            var value = Environment.GetEnvironmentVariable(LaptopFlag);
            return value is "1" or "true" or "evet";
        }
    }

    public static HealthTrends CreateTrends()
    {
        // Deleting any earlier file makes every call start from an empty history instead of adding
        // to samples from a previous run. Failures to create the folder or delete the file are
        // ignored, and the store opens on whatever is there.
        var file = Path.Combine(DesignPlatform.TempDir, "saglik-gecmisi.json");
        try
        {
            Directory.CreateDirectory(DesignPlatform.TempDir);
            if (File.Exists(file)) File.Delete(file);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }

        var store = new TrendStore(file);
        var trends = new HealthTrends(store);
        // Sample dates come from the trends object's own Today, so the newest sample falls on the
        // day the findings are evaluated against.
        var today = trends.Today;

        // Age counts down from 89 days, in steps of 3 while above 14 (89, 86, … 17, 14) and then
        // daily (13 down to 0). That gives 25 sparse and 15 daily samples, 40 in all.
        for (var age = 90 - 1; age >= 0; age -= age > 14 ? 3 : 1)
        {
            var d = today.AddDays(-age);
            // A shared wobble of at most ±0.6 GB, the same for every volume on a given day.
            var sin = Math.Sin(age * 1.7) * 0.6 * GB;
            var readings = new List<TrendReading>();

            foreach (var v in Volumes)
            {
                // Daily growth rate chosen by mount point; any mount other than "/" and "/home"
                // takes the largest rate.
                var full = v.MountPoint switch
                {
                    "/" => 0.7,
                    "/home" => 2.4,
                    _ => 6.1,
                } * GB;
                // Usage rises linearly to the volume's current UsedBytes at age 0, where the sine
                // term is zero. For "/" at age 89 this is 118 − 0.7×89 = 55.7 GB plus the wobble.
                // For "/mnt/veri", 296 − 6.1×89 is negative, so the older points are clamped to 0.
                var used = v.UsedBytes - full * age + sin;
                readings.Add(new TrendReading("disk-used", v.MountPoint, Math.Max(0d, used), v.Name));
                readings.Add(new TrendReading("disk-total", v.MountPoint, v.TotalBytes, v.Name));
            }

            // NVMe wear steps from 2 to 3 once the sample is 45 days old or newer, so the history
            // holds one increase.
            readings.AddRange(Nvme(age > 45 ? 2 : 3).ToReadings());
            // HDD counters stay 0 until yesterday (reallocated 4) and today (reallocated 8,
            // pending 2). These match the Hdd(8, 2) values evaluated in Findings, so the latest
            // samples differ from earlier ones.
            readings.AddRange(Hdd(age == 0 ? 8 : age == 1 ? 4 : 0, age == 0 ? 2 : 0).ToReadings());
            // The first value drops by 21.5 per day with a ±60 ripple, reaching about 50,386 today
            // against the fixed 57,000, roughly 88%. The count reaches 212 + 89/2 = 256 at age 0
            // under integer division. Both agree with the fixed battery finding text.
            if (IsLaptop)
                readings.AddRange(TrendMetrics.BatteryReadings("BAT0", (long)(52300 - 21.5 * (89 - age) + Math.Sin(age) * 60), 57000, 212 + (89 - age) / 2, "5B10W13930"));
            readings.Add(new TrendReading("boot-seconds", "toplam", 24.0 + Math.Sin(age * 0.9) * 3.0, L.T("Açılış süresi")));

            store.Record(readings, d);
        }

        return trends;
    }

    /// <summary>
    /// Actions are routed by finding: trend payloads go to TrendFindings.Actions, and the
    /// charge-limit and indexer ids that Findings produces get their own action pairs. Every other
    /// finding gets none.
    /// </summary>
    public static DesignModule CreateModule(HealthTrends trends) => new(new DesignModuleSpec
    {
        Id = ModuleId,
        Name = L.T("Sistem Sağlığı"),
        Description = L.T("Başarısız servisler, günlük hataları, açılış süresi, disk sağlığı (SMART) ve eğilimleri, TRIM, pil ve şarj sınırı."),
        Category = ModuleCategory.Protection,
        FixVerb = L.T("Onar"),
        ProgressMessages = [L.T("Başarısız servisler"), L.T("Açılış süresi"), L.T("Disk sağlığı"), L.T("Saat ve pil")],
        Findings = () => Findings(trends.History(), trends.Today),
        Actions = f => f.Payload is TrendFindingPayload ? TrendFindings.Actions(f)
            : f.Id == "charge-limit:BAT0" ? ChargeLimitActions
            : f.Id == "indexer:localsearch" ? [new FindingAction("indexer-reset", L.T("Dizini sıfırla"), true, false), new FindingAction("indexer-disable", L.T("Dizinlemeyi kapat"), true, false)]
            : [],
    });

    /// <summary>
    /// Each finding built here defaults to Info severity, is not fixable and is not preselected;
    /// null items become an empty list.
    /// </summary>
    private static Finding F(string id, string group, string title, string detail, Severity severity = Severity.Info,
        string? manual = null, IReadOnlyList<string>? items = null)
        => new()
        {
            Id = id, ModuleId = ModuleId, Group = group, Title = title, Detail = detail,
            Severity = severity, CanFix = false, SelectedByDefault = false, ManualSteps = manual,
            Items = items ?? [],
        };

    private static readonly VolumeInfo[] Volumes =
    [
        new(L.T("Sistem"), "/", "ext4", 512L * GB, 118L * GB),
        new(L.T("Ev"), "/home", "ext4", 1024L * GB, 397L * GB),
        new(L.T("Veri"), "/mnt/veri", "ntfs", 2048L * GB, 296L * GB),
    ];

    /// <summary>
    /// Serves the history (wear 2 or 3) and the current SMART finding (wear 3).
    /// </summary>
    private static DiskCriticalValues Nvme(int used) => new()
    {
        Model = "Samsung SSD 980 PRO 1TB",
        SizeBytes = 1_000_204_886_016,
        IsNvme = true,
        MediaErrors = 0,
        PercentageUsed = used,
        AvailableSpare = 100,
        SpareThreshold = 10,
        CriticalWarning = 0,
    };

    /// <summary>
    /// The reallocated count is stored under key 5 and the pending count under key 197; the other
    /// three keys stay 0.
    /// </summary>
    private static DiskCriticalValues Hdd(long reallocated, long pending) => new()
    {
        Model = "ST2000DM008-2FR102",
        SizeBytes = 2_000_398_934_016,
        Ata = new Dictionary<int, long>
        {
            [5] = reallocated,
            [187] = 0,
            [188] = 0,
            [197] = pending,
            [198] = 0,
        },
    };

    private static readonly IReadOnlyList<FindingAction> ChargeLimitActions =
    [
        new("charge-limit:80", L.T("%80'de durdur"), false, true) { Confirmation = L.T("BAT0 için şarj %80'de duracak. Pil daha yavaş yıpranır ama tam şarjla kullanım süresi yaklaşık %20 kısalır. Önceki değer (%100) saklanır, Değişiklikler sayfasından geri alınabilir. Yönetici parolası sorulur.") },
        new("charge-limit:90", L.T("%90'da durdur"), false, true) { Confirmation = L.T("BAT0 için şarj %90'da duracak. Pil daha yavaş yıpranır ama tam şarjla kullanım süresi yaklaşık %10 kısalır. Önceki değer (%100) saklanır, Değişiklikler sayfasından geri alınabilir. Yönetici parolası sorulur.") },
    ];

    /// <summary>
    /// Assembles the fixed service, boot, indexer and TRIM entries, then one SMART finding per
    /// disk, then forecasts for Volumes, then the laptop items when the flag is set.
    /// </summary>
    private static IReadOnlyList<Finding> Findings(TrendHistory history, DateOnly today)
    {
        List<Finding> findings =
        [
            F("failed", L.T("Servisler"), L.T("Başarısız servis yok"), L.T("Tüm systemd birimleri sağlıklı.")),
            F("boot", L.T("Açılış"), L.T("Açılış süresi 24 sn"), L.T("Normal. En yavaş: 6.1s NetworkManager-wait-online.service, 3.4s snapd.service, 1.2s docker.service")),
            F("boot-culprits", L.T("Açılış"), L.T("Açılışı geciktirenler"), L.T("Açılışı gerçekten bekleten zincir: NetworkManager-wait-online.service (6,1 sn), snapd.service (3,4 sn). Paralel ya da arka planda başlayan servisler (zamanlayıcıyla çalışan fstrim gibi) uzun sürse de açılışı bekletmez."),
                items: [L.T("NetworkManager-wait-online.service — 6,1 sn · açılışı bekletiyor (kritik zincir)"), L.T("fstrim.service — 9,2 sn · paralel / arka planda"), L.T("snapd.service — 3,4 sn · açılışı bekletiyor (kritik zincir)"), L.T("docker.service — 1,2 sn · paralel / arka planda")]),
            F("indexer:localsearch", L.T("Arama dizinleyici"), L.T("Arama dizinleyici (GNOME LocalSearch): 257.673 dosya"), L.T("Dizin 673 MB yer kaplıyor · 36.895 klasör · durum: boşta (dizin güncel). \"Dizini sıfırla\" dizini silip yeniden kurar (dosyalarınıza dokunmaz); \"Dizinlemeyi kapat\" içerik dizinlemesini durdurur, geri alınabilir.")),
            F("trim", L.T("Diskler"), L.T("SSD TRIM zamanlayıcısı etkin"), L.T("fstrim.timer haftalık çalışıyor; SSD performansı korunur.")),
        ];

        // These disk values equal the age-0 samples recorded by CreateTrends, so SmartRules
        // compares today's reading against a history that ends with the same values.
        foreach (var (d, model) in new[]
                 {
                     (Nvme(3), L.T("41°C · 6.200 saat çalışmış")),
                     (Hdd(8, 2), L.T("34°C · 18.400 saat çalışmış")),
                 })
        {
            var smart = SmartRules.Evaluate(d, history, today);
            var size = SizeFormatter.Format(d.SizeBytes);
            findings.Add(F(
                "smart:" + d.Model,
                L.T("Diskler"),
                smart.Severity == Severity.Info ? L.T($"{d.Model} ({size}) sağlıklı") : L.T($"{d.Model} ({size}) dikkat"),
                $"{model} · {smart.Summary}",
                smart.Severity,
                smart.ManualSteps,
                [.. smart.Increases.Select(i => L.T($"Son ölçümden bu yana arttı: {i}"))]));
        }

        findings.AddRange(TrendFindings.Forecasts(ModuleId, L.T("Diskler"), Volumes, history, today));

        if (IsLaptop)
        {
            // When Battery returns null, the detail gets no trend sentence.
            var bat = TrendAnalysis.Battery("BAT0", history.Get("battery-full", "BAT0"), history.Get("battery-design", "BAT0"), today);
            findings.Add(F("battery:BAT0", L.T("Sistem"), L.T("Pil sağlığı %88 (BAT0)"), L.T("Tam şarj kapasitesi tasarım kapasitesinin %88'i. 256 döngü.") + (bat == null ? "" : L.T($" Eğilim: {TrendAnalysis.BatteryText(bat)}."))));
            findings.Add(F("charge-limit:BAT0", L.T("Pil"), L.T("Pil şarj sınırı yok (BAT0, %100'e kadar dolar)"), L.T("Pili sürekli %100'de tutmak yıpranmayı hızlandırır; %80–90'da durdurmak ömrü uzatır ama tam şarjla kullanım süresi kısalır. Vallevan değeri çekirdeğin şarj sınırı dosyasına yazar (yönetici parolası sorulur). Bazı dizüstüler değeri yeniden başlatınca unutur; o zaman yeniden ayarlayın.")));
            findings.Add(F("power-managers", L.T("Sistem"), L.T("Birden çok güç yöneticisi etkin: TLP, power-profiles-daemon"),
                L.T("Aynı ayarları (işlemci hız kipi, USB / PCIe güç tasarrufu, şarj eşikleri) yönetirler ve birbirinin ayarını ezer: " +
                    "pil süresi ve performans tutarsızlaşır. Yalnızca biri etkin kalmalı; Vallevan hangisini tercih ettiğinizi " +
                    "bilemeyeceği için kendisi kapatmaz."),
                Severity.Info,
                L.T("Birini seçin: masaüstünün güç kipi düğmesini (Dengeli / Güç tasarrufu) kullanıyorsanız TLP'yi kapatın " +
                    "('sudo systemctl disable --now tlp'); TLP'nin ayrıntılı ayarlarını istiyorsanız power-profiles-daemon'u " +
                    "maskeleyin ('sudo systemctl mask --now power-profiles-daemon'). Sonra yeniden başlatın."),
                items: ["tlp.service (enabled)", "power-profiles-daemon.service (enabled)"]));
        }

        return findings;
    }
}
