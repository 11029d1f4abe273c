/*
 * Turns one HealthProbe snapshot into an ordered list of HealthCheck findings grouped under
 * storage, system and battery headings. Evaluate calls each private builder in a fixed order, and
 * that order is the order of the report. Each builder reads its slice of the probe, picks a
 * severity, an optional HealthFix and optional HealthActions, and builds its text through L.T.
 * Many builders turn a null probe field into an Info row saying the value could not be read, but
 * Hiberfil and BlueScreens return null instead and Evaluate leaves them out. The class keeps no
 * state beyond its constants, so each call depends only on the probe passed in.
 */
using Vallevan.Core.Diagnostics;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Platform;
using Vallevan.Core.Trends;
using Vallevan.Core.Util;
using Vallevan.Windows.Parsing;

namespace Vallevan.Windows.Rules;

/// <summary>
/// Depolama (sabit diskler), sistem bütünlüğü, olay günlüğü, mavi ekranlar, çalışma süresi ve pil:
/// <see cref="HealthProbe"/>'daki düz ölçümlerden plandaki bulgu listesini üretir.
/// </summary>
public static class HealthRules
{
    /// <summary>
    /// Group names are expression-bodied properties rather than constants, so every read goes
    /// through L.T again instead of holding one translation.
    /// </summary>
    public static string GroupStorage => L.T("Depolama");
    public static string GroupSystem => L.T("Sistem");
    public static string GroupBattery => L.T("Pil");
    /// <summary>
    /// A volume that is not an SSD and has a readable percentage counts as fragmented at or above
    /// this value: 9 stays Info, 10 becomes Low.
    /// </summary>
    public const int FragmentationLowPercent = 10;
    /// <summary>
    /// Uptime must be strictly greater than this many days to warn. 14.0 days does not warn and
    /// 14.5 does. The warning is passed UptimeAcknowledgeDays as its acknowledge period.
    /// </summary>
    public const int UptimeWarningDays = 14;
    public const int UptimeAcknowledgeDays = 7;
    /// <summary>
    /// Battery bands are checked on the rounded percentage: below 50 is Medium, 50 to 69 is Low and
    /// 70 or more is Info. For example, 49.6 rounds to 50 and lands in Low.
    /// </summary>
    public const int BatteryLowPercent = 70;
    public const int BatteryMediumPercent = 50;
    /// <summary>
    /// Action identifiers matched by whatever executes HealthActions; SystemFiles also uses
    /// ActionSfc as its own subject string.
    /// </summary>
    public const string ActionSfc = "sfc";
    public const string ActionDismRestore = "dism-restore";
    public const string ActionDismAnalyze = "dism-analyze";
    public const string ActionDefragAnalyze = "defrag-analyze";
    /// <summary>
    /// Launch target for every "optimize-drives" action built in Volumes and DefragSchedule.
    /// </summary>
    public const string OptimizeDrivesTarget = "dfrgui.exe";
    /// <summary>
    /// Two or more bug-check records inside the 30-day window give Medium with manual steps, and
    /// one gives Info. The Medium row carries the 14-day acknowledge period.
    /// </summary>
    public const int BlueScreenMediumCount = 2;
    public const int BlueScreenWindowDays = 30;
    public const int BlueScreenAcknowledgeDays = 14;

    /// <summary>
    /// Only EnableTrim and EnableDefragSchedule return true. Every other value, including any not
    /// listed, falls to false through the explicit arms or the discard.
    /// </summary>
    public static bool IsSafeToAutoApply(HealthFix fix) => fix switch
    {
        HealthFix.EnableTrim => true,
        HealthFix.EnableDefragSchedule => true,
        HealthFix.ComponentCleanup => false,
        HealthFix.HibernateOff => false,
        HealthFix.OptimizeVolume => false,
        _ => false,
    };

    /// <summary>
    /// Disks, Volumes and Batteries can add several rows each, while the other builders add at most
    /// one. Hiberfil and BlueScreens are null-checked so that unknown data leaves no row at all.
    /// </summary>
    public static IReadOnlyList<HealthCheck> Evaluate(HealthProbe p)
    {
        var checks = new List<HealthCheck>();
        checks.AddRange(Disks(p));
        checks.Add(Trim(p));
        checks.AddRange(Volumes(p));
        checks.Add(DefragSchedule(p));
        checks.Add(ComponentStore(p));
        var hiber = Hiberfil(p);
        if (hiber != null) checks.Add(hiber);
        checks.Add(StorageSense(p));
        checks.Add(SystemFiles());
        checks.Add(EventLog(p));
        var bsod = BlueScreens(p);
        if (bsod != null) checks.Add(bsod);
        checks.Add(Uptime(p));
        checks.Add(FastStartup(p));
        checks.Add(MemoryDiagnostic());
        checks.AddRange(Batteries(p));
        // The charge-limit check needs at least one battery and a non-null ChargeTools. A null or
        // empty battery list, or missing tool data, skips it entirely.
        if (p.Batteries is { Count: > 0 } && p.ChargeTools is { } tools)
        {
            checks.Add(ChargeLimitVendors.Check(tools));
        }
        return checks;
    }

    /// <summary>
    /// Yields a single "defrag" row when there is no analysis or no drive letter. Otherwise it
    /// yields one "defrag:&lt;letter&gt;" row per letter, so each volume has its own subject.
    /// </summary>
    private static IEnumerable<HealthCheck> Volumes(HealthProbe p)
    {
        var optimizeAction = new HealthAction("optimize-drives", L.T("Sürücüleri İyileştir'i aç"), OptimizeDrivesTarget);
        var analyzeAction = new HealthAction(ActionDefragAnalyze, L.T("Çözümle (yönetici)"), null, ProvidesResult: true);
        // A non-elevated run gets the analyze action first; it can request elevation and store a
        // result for the next scan. An elevated run only gets the launcher, because the analysis
        // was expected to run already.
        IReadOnlyList<HealthAction> actions = p.IsElevated ? [optimizeAction] : [analyzeAction, optimizeAction];
        // A null list means the analysis produced nothing, which differs from an empty list. The
        // wording of the single row depends on elevation.
        if (p.VolumeAnalyses == null)
        {
            var note = p.IsElevated
                ? L.T("Çözümleme yanıt vermedi (defrag /A). Sürücüleri İyileştir'den elle bakılabilir.")
                : L.T("Parçalanma çözümlemesi yönetici yetkisi ister; 'Çözümle' eylemi yetki isteyip sonucu kaydeder, bir sonraki taramada birim birim görünür. Windows'un zamanlanmış görevi açıksa bu zaten haftalık yapılır.");
            yield return new HealthCheck(
                "defrag", GroupStorage, L.T("Sürücü iyileştirme"), note,
                Severity.Info, false, HealthFix.None, 0, Actions: actions, IsObserved: true);
            yield break;
        }
        // Letters come from fixed volumes first, then from analyses whose letters are not yet
        // listed, so order follows first sight and there are no duplicates. Volumes C and D with
        // analyses D and E give C, D, E.
        var letters = new List<string>();
        foreach (var fixedVolume in p.Volumes ?? Array.Empty<FixedVolume>())
        {
            if (!letters.Contains(fixedVolume.DriveLetter)) letters.Add(fixedVolume.DriveLetter);
        }
        foreach (var volumeAnalysis in p.VolumeAnalyses)
        {
            if (volumeAnalysis.DriveLetter is { } analyzedLetter && !letters.Contains(analyzedLetter))
                letters.Add(analyzedLetter);
        }
        // This is reached when there are no fixed volumes and every analysis is unlettered. The
        // row uses the same subject as the null-analysis case.
        if (letters.Count == 0)
        {
            yield return new HealthCheck(
                "defrag", GroupStorage, L.T("Sürücü iyileştirme"), L.T("Çözümlenecek sabit birim bulunamadı."),
                Severity.Info, false, HealthFix.None, 0, Actions: actions, IsObserved: true);
            yield break;
        }
        // The relative-time suffix is computed once and appended to every per-volume message; it
        // is empty when no timestamp was recorded.
        var analyzed = p.VolumesAnalyzedAt is { } at
            ? " " + L.T($"Çözümleme {TimeFormatter.Relative(at, p.Now)} yapıldı.")
            : "";
        foreach (var letter in letters)
        {
            // Volumes may be null even though analyses exist. Then volume is null, the name falls
            // back to "X:" and media relies only on the analysis hint.
            var volume = p.Volumes?.FirstOrDefault(v => v.DriveLetter == letter);
            var analysis = p.VolumeAnalyses.FirstOrDefault(a => a.DriveLetter == letter);
            // Tek birimli makinede harfsiz tek çözümleme o birime aittir.
            if (analysis == null && letters.Count == 1 &&
                p.VolumeAnalyses.Count == 1 && p.VolumeAnalyses[0].DriveLetter == null)
                analysis = p.VolumeAnalyses[0];
            var subject = "defrag:" + letter;
            var name = volume?.DisplayName ?? (letter + ":");
            var title = L.T($"Sürücü iyileştirme — {name}");
            // SSD wins when either source says SSD. HDD needs both no SSD and an HDD signal from
            // either source. A volume marked HDD whose analysis hints SSD is treated as an SSD.
            var ssd = volume is { IsSsd: true } || analysis?.MediaHint == VolumeMediaHint.Ssd;
            var hdd = !ssd && (volume is { IsHdd: true } || analysis?.MediaHint == VolumeMediaHint.Hdd);
            var media = ssd ? "SSD" : hdd ? L.T("sabit disk (HDD)") : L.T("ortam türü belirlenemedi");
            // Both a missing analysis and one with HasData false give an Info row. That row keeps
            // the full action set, so analysis can be requested again.
            if (analysis is not { HasData: true })
            {
                yield return new HealthCheck(
                    subject, GroupStorage, title,
                    L.T($"{media} · çözümleme sonucu yok (defrag {letter}: /A yanıt vermedi ya da birim atlandı).{analyzed}"),
                    Severity.Info, false, HealthFix.None, 0,
                    null, actions, true, letter);
                continue;
            }
            var pct = analysis.FragmentedPercent;
            // The percentage is nullable even when HasData is true, so the phrase has a wording
            // for an unreadable ratio.
            var pctPhrase = pct is { } v ? L.T($"%{v} parçalanmış") : L.T("parçalanma oranı okunamadı");
            // SSD rows are Info whatever the percentage and offer OptimizeVolume, but only with
            // the launcher action. Fragmentation is never raised to a warning for SSDs.
            if (ssd)
            {
                yield return new HealthCheck(
                    subject, GroupStorage, title,
                    L.T($"SSD: TRIM ile iyileştirilir. {Capitalize(pctPhrase)}; SSD'de parçalanma hız kaybı yaratmaz ve birleştirme aşındırır. Windows haftalık görevle yeniden kırpma (retrim) yapar; onarım 'defrag {letter}: /O' ile aynı işlemi şimdi yapar, gerekli değildir.{analyzed}"),
                    Severity.Info, true, HealthFix.OptimizeVolume, 0,
                    null, [optimizeAction], false, letter);
                continue;
            }
            // With a percentage, the 10% threshold decides. Without one, OptimizationRecommended
            // decides and null counts as false. A figure of 12 gives Low; a null figure with a
            // recommendation of true also gives Low.
            var fragmented = pct is { } vv ? vv >= FragmentationLowPercent : (analysis.OptimizationRecommended ?? false);
            // This branch is only reached for non-SSDs, so !hdd here means the media type is
            // unknown, and only then is the hint about defrag picking the right operation added.
            var hint = !hdd
                ? " " + L.T("Ortam türü belirlenemedi; 'defrag /O' ortama uygun işlemi kendisi seçer (HDD'de birleştirme, SSD'de retrim).")
                : "";
            if (fragmented)
            {
                yield return new HealthCheck(
                    subject, GroupStorage, title,
                    L.T($"{Capitalize(pctPhrase)} ({media}). Sabit diskte parçalanma dosya okuma hızını düşürür; onarım 'defrag {letter}: /O' ile birleştirir (yönetici yetkisi, 30 dakikaya kadar sürebilir, bu sırada bilgisayar kullanılabilir).{hint}{analyzed}"),
                    Severity.Low, false, HealthFix.OptimizeVolume, 0,
                    null, [optimizeAction], true, letter);
                continue;
            }
            yield return new HealthCheck(
                subject, GroupStorage, title,
                L.T($"{Capitalize(pctPhrase)} ({media}); birleştirme gerekmiyor.{hint}{analyzed}"),
                Severity.Info, true, HealthFix.None, 0,
                null, [optimizeAction], true, letter);
        }
    }

    /// <summary>
    /// Upper-cases the first character with L.Culture, so casing follows that culture's rules
    /// rather than invariant ones. An empty string is returned unchanged, which avoids indexing
    /// s[0].
    /// </summary>
    private static string Capitalize(string s) => s.Length == 0 ? s : char.ToUpper(s[0], L.Culture) + s[1..];

    /// <summary>
    /// Has three outcomes. An unreadable task gives Info. A disabled task gives Low with the
    /// EnableDefragSchedule fix, which is one of the two auto-applied fixes. An enabled task gives
    /// Info with the cadence and the next run.
    /// </summary>
    private static HealthCheck DefragSchedule(HealthProbe p)
    {
        var title = L.T("Zamanlanmış iyileştirme (Sürücüleri İyileştir)");
        var optimizeAction = new HealthAction("optimize-drives", L.T("Sürücüleri İyileştir'i aç"), OptimizeDrivesTarget);
        if (p.DefragSchedule is not { } sched)
        {
            return new HealthCheck(
                "defrag-schedule", GroupStorage, title,
                L.T("Görev okunamadı (schtasks ScheduledDefrag). Durum Sürücüleri İyileştir penceresinde görünür."),
                Severity.Info, false, HealthFix.None, 0, Actions: [optimizeAction], IsObserved: true);
        }
        if (!sched.Enabled)
        {
            return new HealthCheck(
                "defrag-schedule", GroupStorage, title,
                L.T("Zamanlanmış iyileştirme kapalı: Windows sürücüleri kendiliğinden iyileştirmiyor; sabit disklerde parçalanma birikir, SSD'lerde retrim yapılmaz. Onarım Windows'un kendi görevini yeniden etkinleştirir (yönetici yetkisi); Sürücüleri İyileştir › Ayarları değiştir'den de açılabilir."),
                Severity.Low, false, HealthFix.EnableDefragSchedule, 0,
                Actions: [optimizeAction], IsObserved: true);
        }
        // Interval values other than Daily and Weekly get a generic phrase instead of failing.
        var cadence = sched.Interval switch
        {
            ScheduleInterval.Daily => L.T("günlük"),
            ScheduleInterval.Weekly => L.T("haftalık"),
            _ => L.T("zamanlanmış aralıkla"),
        };
        // The next-run sentence is left out completely when the schedule reports no next run time.
        var nextPhrase = sched.NextRun is { } next
            ? " " + L.T($"Sonraki çalışma: {next:d MMMM yyyy HH:mm}.")
            : "";
        return new HealthCheck(
            "defrag-schedule", GroupStorage, title,
            L.T($"Haftalık iyileştirme zamanlanmış: Windows sürücüleri {cadence} kendisi iyileştiriyor (HDD'de birleştirme, SSD'de retrim).{nextPhrase}"),
            Severity.Info, true, HealthFix.None, 0,
            Actions: [optimizeAction], IsObserved: true);
    }

    /// <summary>
    /// A null disk list and an empty one produce separate single rows with the same "disks"
    /// subject. Only a non-empty list yields one row per disk.
    /// </summary>
    private static IEnumerable<HealthCheck> Disks(HealthProbe p)
    {
        if (p.Disks == null)
        {
            yield return new HealthCheck(
                "disks", GroupStorage, L.T("Disk sağlığı"),
                L.T("Okunamadı (Get-PhysicalDisk yanıt vermedi). Sanal makinelerde ve bazı denetleyicilerde bu bilgi olmayabilir."),
                Severity.Info, false, HealthFix.None, 0, IsObserved: true);
            yield break;
        }
        if (p.Disks.Count == 0)
        {
            yield return new HealthCheck(
                "disks", GroupStorage, L.T("Disk sağlığı"), L.T("Fiziksel disk listelenmedi."),
                Severity.Info, false, HealthFix.None, 0, IsObserved: true);
            yield break;
        }
        var index = 0;
        foreach (var disk in p.Disks)
        {
            // When DeviceId is empty, the subject uses the running index. The index counts every
            // disk, so the second disk with an empty ID becomes "disk:1" whatever the first disk's
            // ID is.
            var subject = "disk:" + (disk.DeviceId.Length > 0
                ? disk.DeviceId
                : index.ToString(System.Globalization.CultureInfo.InvariantCulture));
            index++;
            // DiskCounters is read without a null check, so the probe must supply a list, possibly
            // empty, whenever Disks is non-null. A disk with no matching entry gets a null c, and
            // Extras returns "".
            var c = p.DiskCounters.FirstOrDefault(x => x.DeviceId == disk.DeviceId);
            var extras = Extras(c);
            var summary = $"{disk.TypeLabel} · {SizeFormatter.Format(disk.SizeBytes)}";
            // ToCritical gives null when there is nothing SMART-relevant, and then SmartRules is
            // skipped. Otherwise SmartRules compares the figures with stored history for the
            // current day.
            var critical = PhysicalDiskParser.ToCritical(disk, c);
            var smart = critical == null ? null : SmartRules.Evaluate(critical, p.History, p.Today);
            // SMART findings only override the row when Windows says healthy or unknown. A disk
            // Windows reports as unhealthy always goes to the High branch, whatever SMART says.
            if ((disk.IsHealthy || disk.IsUnknownHealth) && smart is { Severity: > Severity.Info })
            {
                var state = disk.IsHealthy ? L.T("sağlıklı") : L.T("sağlık durumu bilinmiyor");
                // The note is added only when SmartRules reports at least one counter that rose
                // since the previous stored measurement.
                var deltaNote = smart.Increases.Count > 0
                    ? " " + L.T("(son ölçümden bu yana arttı)") : "";
                yield return new HealthCheck(
                    subject,
                    GroupStorage, disk.FriendlyName,
                    $"{summary} · Windows: {state}{extras} · {smart.Summary}{deltaNote}.",
                    smart.Severity, false, HealthFix.None, 0,
                    Actions: null, IsObserved: true, ManualSteps: smart.ManualSteps);
                continue;
            }
            if (disk.IsHealthy)
            {
                yield return new HealthCheck(
                    subject, GroupStorage, disk.FriendlyName,
                    L.T($"{summary} · sağlıklı{extras}"),
                    Severity.Info, true, HealthFix.None, 0,
                    Actions: null, IsObserved: true);
            }
            else if (disk.IsUnknownHealth)
            {
                yield return new HealthCheck(
                    subject, GroupStorage, disk.FriendlyName,
                    L.T($"{summary} · sağlık durumu bilinmiyor{extras}"),
                    Severity.Info, false, HealthFix.None, 0,
                    Actions: null, IsObserved: true);
            }
            else
            {
                // The operational status is shown in parentheses only when it is non-empty, after
                // the translated health label.
                var opStatus = disk.OperationalStatus.Length > 0
                    ? $" ({disk.OperationalStatus})" : "";
                yield return new HealthCheck(
                    subject, GroupStorage, disk.FriendlyName,
                    L.T($"{summary} · durum: {HealthLabel(disk.HealthStatus)}{opStatus}{extras}. Windows diskin sağlığını sorunlu bildiriyor: önemli dosyalarınızın güncel bir yedeği olduğundan emin olun ve diski üreticinin tanılama aracıyla denetleyin. Vallevan bunu onaramaz."),
                    Severity.High, false, HealthFix.None, 0,
                    Actions: null, IsObserved: true, ManualSteps: L.T("Önemli dosyalarınızı hemen yedekleyin ve diski üreticinin tanılama aracıyla denetleyip gerekirse değiştirin."));
            }
        }
    }

    /// <summary>
    /// Builds a " · "-separated suffix. Temperature appears whenever present, even 0, but wear and
    /// read errors only when above zero. Temperature 41, wear 0 and errors 3 give the temperature
    /// and read-error parts with no wear part.
    /// </summary>
    private static string Extras(DiskReliability? c)
    {
        if (c == null) return "";
        var sb = new System.Text.StringBuilder();
        if (c.TemperatureCelsius is { } t) sb.Append(" · ").Append(t).Append(" °C");
        if (c.WearPercent is { } w and > 0) sb.Append(" · ").Append(L.T($"aşınma %{w}"));
        if (c.ReadErrorsTotal is { } r and > 0) sb.Append(" · ").Append(L.T($"toplam okuma hatası {r}"));
        return sb.ToString();
    }

    /// <summary>
    /// Matches regardless of case, so "Warning" and "WARNING" are both translated. Any other status
    /// string is shown exactly as reported.
    /// </summary>
    private static string HealthLabel(string status) => status.ToLowerInvariant() switch
    {
        "warning" => L.T("Uyarı"),
        "unhealthy" => L.T("Sağlıksız"),
        _ => status,
    };

    private static HealthCheck Trim(HealthProbe p)
    {
        // An unknown or empty disk list counts as SSD-present, so the Medium finding is kept
        // unless a non-empty list proves there are no SSDs.
        var ssdPresent = p.Disks == null || p.Disks.Count == 0 || p.Disks.Any(d => d.IsSsd);
        if (p.TrimDisabled is null)
        {
            return new HealthCheck(
                "trim", GroupStorage, "TRIM (SSD)",
                L.T("Durum okunamadı (fsutil behavior query DisableDeleteNotify)."),
                Severity.Info, false, HealthFix.None, 0, IsObserved: true);
        }
        // TrimDisabled false means DisableDeleteNotify is off, so TRIM is on and the row is Info
        // with no fix.
        if (!p.TrimDisabled.Value)
        {
            return new HealthCheck(
                "trim", GroupStorage, "TRIM (SSD)",
                L.T("Açık: SSD silinen blokları öğrenir; yazma hızı ve ömür korunur."),
                Severity.Info, true, HealthFix.None, 0, IsObserved: true);
        }
        if (ssdPresent)
        {
            return new HealthCheck(
                "trim", GroupStorage, "TRIM (SSD)",
                L.T("Kapalı (DisableDeleteNotify = 1). SSD'lerde açık olması yazma hızını ve ömrü korur; onarım fsutil ile açar (yönetici yetkisi)."),
                Severity.Medium, false, HealthFix.EnableTrim, 0, IsObserved: true);
        }
        // Without SSDs, the EnableTrim fix is still offered, but the row stays Info and is marked
        // not observed.
        return new HealthCheck(
            "trim", GroupStorage, "TRIM (SSD)",
            L.T("Kapalı, ancak bu makinede SSD görünmüyor; sabit disklerde etkisi yoktur. İsterseniz onarımla açabilirsiniz."),
            Severity.Info, false, HealthFix.EnableTrim, 0, IsObserved: false);
    }

    /// <summary>
    /// Has four outcomes: no analysis, cleanup recommended, cleanup not recommended, and a
    /// recommendation that could not be read. All except the "not recommended" case offer
    /// ComponentCleanup.
    /// </summary>
    private static HealthCheck ComponentStore(HealthProbe p)
    {
        var title = L.T("Bileşen deposu (WinSxS)");
        var analyzeAction = new HealthAction(ActionDismAnalyze, L.T("Çözümle (yönetici)"), null, ProvidesResult: true);
        // Elevated runs pass null Actions, since analysis is then expected to run during the scan
        // and the extra action would add nothing.
        var deferredAnalyze = p.IsElevated ? null : new[] { analyzeAction };
        if (p.ComponentStore is not { } store)
        {
            var note = p.IsElevated
                ? L.T("Çözümleme yanıt vermedi (DISM /AnalyzeComponentStore). Temizlik yine de çalıştırılabilir: eski güncelleme bileşenlerini kaldırır; sonrasında o güncellemeler geri alınamaz.")
                : L.T("Çözümleme yönetici yetkisi ister; 'Çözümle' eylemi yetki isteyip sonucu kaydeder, bir sonraki taramada boyut ve öneri görünür. Temizlik (StartComponentCleanup) her durumda güvenlidir: eski güncelleme bileşenlerini kaldırır; sonrasında o güncellemeler geri alınamaz.");
            return new HealthCheck(
                "winsxs", GroupStorage, title,
                note, Severity.Info, false, HealthFix.ComponentCleanup, 0,
                Actions: deferredAnalyze, IsObserved: false);
        }
        // Each figure is optional. The backups and cache details go inside parentheses only when
        // at least one of them is known.
        var size = store.ActualSizeBytes is { } s ? L.T($"Depo {SizeFormatter.Format(s)}") : L.T("Depo boyutu okunamadı");
        var parts = new List<string>();
        if (store.BackupsBytes is { } b) parts.Add(L.T($"yedekler ve devre dışı özellikler {SizeFormatter.Format(b)}"));
        if (store.CacheBytes is { } c) parts.Add(L.T($"önbellek {SizeFormatter.Format(c)}"));
        var detail = parts.Count > 0 ? " (" + string.Join(", ", parts) + ")" : "";
        var analyzed = p.ComponentStoreAnalyzedAt is { } at
            ? " " + L.T($"Çözümleme {TimeFormatter.Relative(at, p.Now)} yapıldı.")
            : "";
        // CleanupRecommended has three states, true, false and null, and each state gets its own
        // branch below.
        if (store.CleanupRecommended is { } recommended)
        {
            if (recommended)
            {
                // The package count phrase is left out when unknown. This row passes
                // store.EstimatedReclaimableBytes where every other ComponentStore row passes 0.
                var reclaimPhrase = store.ReclaimablePackages is { } n
                    ? L.T($"{n} geri kazanılabilir paket; ") : "";
                return new HealthCheck(
                    "winsxs", GroupStorage, title,
                    L.T($"{size}{detail}; DISM temizlik öneriyor ({reclaimPhrase}kesin kazanç temizlik sonunda belli olur). Temizlik eski güncelleme bileşenlerini kaldırır; sonrasında o güncellemeler geri alınamaz. 10–30 dakika sürebilir.{analyzed}"),
                    Severity.Low, false, HealthFix.ComponentCleanup, store.EstimatedReclaimableBytes,
                    null, deferredAnalyze, true, store);
            }
            // The last-cleanup time is shown only in the "not recommended" row.
            var clAt = store.LastCleanup is { } cl
                ? " " + L.T($"Son temizlik {TimeFormatter.Relative(cl, p.Now)}.") : "";
            return new HealthCheck(
                "winsxs", GroupStorage, title,
                L.T($"{size}{detail}; DISM temizlik önermiyor.{clAt}{analyzed}"),
                Severity.Info, true, HealthFix.None, 0,
                null, deferredAnalyze, true, store);
        }
        return new HealthCheck(
            "winsxs", GroupStorage, title,
            L.T($"{size}{detail}; öneri satırı okunamadı. Temizlik yine de güvenle çalıştırılabilir.{analyzed}"),
            Severity.Info, false, HealthFix.ComponentCleanup, 0,
            null, deferredAnalyze, false, store);
    }

    /// <summary>
    /// Returns null when the probe has no size, so Evaluate leaves the row out. Otherwise the size
    /// goes in the same slot ComponentStore uses for reclaimable bytes, and the file path is passed
    /// as Target.
    /// </summary>
    private static HealthCheck? Hiberfil(HealthProbe p)
    {
        if (p.HiberfilBytes is not { } bytes) return null;
        return new HealthCheck(
            "hiberfil", GroupStorage, L.T("Hazırda bekletme dosyası (hiberfil.sys)"),
            L.T($"{SizeFormatter.Format(bytes)} yer kaplıyor. Hazırda bekletme ve hızlı başlatma bu dosyayı kullanır. Kapatmak (powercfg /h off) alanı boşaltır ama hazırda bekletme ve hızlı başlatma devre dışı kalır; dizüstünde genellikle açık kalması daha iyidir. İsteğe bağlıdır, varsayılan olarak işaretli değildir."),
            Severity.Info, true, HealthFix.HibernateOff, bytes,
            Target: p.HiberfilPath, IsObserved: false);
    }

    private static HealthCheck StorageSense(HealthProbe p)
    {
        var title = L.T("Depolama Algısı");
        var openAction = new HealthAction("settings", L.T("Ayarları aç"), "ms-settings:storagepolicies");
        // Only an explicit true counts as enabled. A null (unread) value is reported the same way
        // as off, and both rows carry the settings action.
        if (p.StorageSenseEnabled != true)
        {
            return new HealthCheck(
                "storage-sense", GroupStorage, title,
                L.T("Kapalı. Açarsanız Windows geçici dosyaları ve Geri Dönüşüm Kutusu'nu düzenli olarak kendisi temizler; Vallevan'la birlikte kullanılabilir."),
                Severity.Info, false, HealthFix.None, 0, Actions: [openAction], IsObserved: true);
        }
        return new HealthCheck(
            "storage-sense", GroupStorage, title,
            L.T("Açık: Windows geçici dosyaları ve Geri Dönüşüm Kutusu'nu belirli aralıklarla kendisi temizliyor."),
            Severity.Info, true, HealthFix.None, 0, Actions: [openAction], IsObserved: true);
    }

    /// <summary>
    /// Reads nothing from the probe and always yields the same Info row. Its two actions both set
    /// ProvidesResult, so their outcome can be reported back; its subject equals ActionSfc.
    /// </summary>
    private static HealthCheck SystemFiles() => new(
        ActionSfc, GroupSystem, L.T("Sistem dosyası denetimi"),
        L.T("Tarama sırasında çalıştırılmaz (uzun sürer). Açıklanamayan hatalar yaşıyorsanız 'sfc /scannow' korunan sistem dosyalarını denetleyip onarır; başarısız olursa 'DISM /RestoreHealth' bileşen deposunu Windows Update'ten onarır. İkisi de yönetici yetkisi ister ve 5–20 dakika sürebilir; sonuç burada özetlenir."),
        Severity.Info, true, HealthFix.None, 0,
        Actions: [new HealthAction(ActionSfc, L.T("sfc /scannow çalıştır"), null, ProvidesResult: true), new HealthAction(ActionDismRestore, L.T("DISM /RestoreHealth çalıştır"), null, ProvidesResult: true)], IsObserved: true);

    /// <summary>
    /// Every row this method returns is Info. Errors are only counted and listed, never raised as
    /// warnings, and all three rows carry the Event Viewer action.
    /// </summary>
    private static HealthCheck EventLog(HealthProbe p)
    {
        var title = L.T("Olay günlüğü hataları (son 24 saat)");
        var openAction = new HealthAction("event-viewer", L.T("Olay Görüntüleyici'yi aç"), "eventvwr.msc");
        if (p.EventErrors is not { } summary)
        {
            return new HealthCheck(
                "events", GroupSystem, title,
                L.T("Sistem günlüğü okunamadı (wevtutil)."),
                Severity.Info, false, HealthFix.None, 0, Actions: [openAction], IsObserved: true);
        }
        if (summary.Count == 0)
        {
            return new HealthCheck(
                "events", GroupSystem, title,
                L.T("Sistem günlüğünde hata ya da kritik düzeyde olay yok."),
                Severity.Info, true, HealthFix.None, 0, Actions: [openAction], IsObserved: true);
        }
        // MaybeMore turns the count into an "at least N" phrase. The providers join as "A (5), B
        // (2)", and the sentence is dropped when TopProviders is empty.
        var count = summary.MaybeMore ? L.T($"en az {summary.Count}") : summary.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var providers = string.Join(", ", summary.TopProviders.Select(t => $"{t.Provider} ({t.Count})"));
        var providersPhrase = summary.TopProviders.Count > 0 ? " " + L.T($"En sık: {providers}.") : "";
        return new HealthCheck(
            "events", GroupSystem, title,
            L.T($"Sistem günlüğünde {count} hata/kritik olay.{providersPhrase} Her hata bir sorun değildir (ör. geç başlayan bir servis); tekrarlayanlar için Olay Görüntüleyici'ye bakın."),
            Severity.Info, false, HealthFix.None, 0, IsObserved: true,
            Actions: [openAction]);
    }

    private static HealthCheck Uptime(HealthProbe p)
    {
        var title = L.T("Çalışma süresi");
        // TotalDays is fractional and compared strictly, but the message shows it cast to int, so
        // 14.9 days warns and displays 14.
        if (p.Uptime.TotalDays > UptimeWarningDays)
        {
            return new HealthCheck(
                "uptime", GroupSystem, title,
                L.T($"Bilgisayar {(int)p.Uptime.TotalDays} gündür yeniden başlatılmadı. Bekleyen güncellemeler ve biriken bellek için 'Yeniden başlat' kullanın; hızlı başlatma açıkken 'Kapat' çalışma süresini sıfırlamaz."),
                Severity.Low, false, HealthFix.None, 0, IsObserved: true,
                ManualSteps: L.T("Bilgisayarı yeniden başlatın (Başlat › Güç › Yeniden başlat; 'Kapat' yetmez)."),
                AcknowledgeForDays: UptimeAcknowledgeDays);
        }
        return new HealthCheck(
            "uptime", GroupSystem, title,
            L.T($"Son başlangıçtan bu yana {TimeFormatter.Duration(p.Uptime)}."),
            Severity.Info, true, HealthFix.None, 0, IsObserved: true);
    }

    // Fast Startup is reported, never changed: on, 'Shut down' hibernates the kernel instead of
    // a full shutdown, which is why uptime keeps growing.
    private static HealthCheck FastStartup(HealthProbe p)
    {
        // Both known states are Info with the power options action. Only the unread null case is
        // marked not observed.
        var title = L.T("Hızlı başlatma");
        var open = new HealthAction("power-options", L.T("Güç seçeneklerini aç"), "powercfg.cpl");
        return p.FastStartupEnabled switch
        {
            true => new HealthCheck("fast-startup", GroupSystem, title,
                L.T("Açık: 'Kapat' tam kapanma yapmaz, çekirdek hazırda bekletilir. Sürücü ya da güncelleme sorunlarında 'Yeniden başlat' kullanın."),
                Severity.Info, true, HealthFix.None, 0, Actions: [open]),
            false => new HealthCheck("fast-startup", GroupSystem, title,
                L.T("Kapalı: her kapatma tam kapanmadır; açılış biraz daha uzun sürebilir."),
                Severity.Info, true, HealthFix.None, 0, Actions: [open]),
            null => new HealthCheck("fast-startup", GroupSystem, title,
                L.T("Durumu okunamadı."), Severity.Info, true, HealthFix.None, 0, Actions: [open], IsObserved: false),
        };
    }

    /// <summary>
    /// Static Info row that does not read the probe. Its action id and target match the memory
    /// action in BlueScreens.
    /// </summary>
    private static HealthCheck MemoryDiagnostic() => new(
        "memory", GroupSystem, L.T("Bellek tanılama"),
        L.T("Rastgele mavi ekran ya da çökmeler yaşıyorsanız Windows Bellek Tanılama aracı bir sonraki yeniden başlatmada RAM'i sınar (birkaç dakika sürer; bilgisayar bu sırada kullanılamaz)."),
        Severity.Info, true, HealthFix.None, 0, IsObserved: true,
        Actions: [new HealthAction("memory-diagnostic", L.T("Bellek tanılamayı başlat"), "mdsched.exe")]);

    private static IEnumerable<HealthCheck> Batteries(HealthProbe p)
    {
        // A null battery list yields nothing, just like an empty one, so desktops get no battery
        // rows at all.
        if (p.Batteries == null) yield break;
        var i = 0;
        foreach (var b in p.Batteries)
        {
            var subject = "battery:" + i.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Both subjects are computed before i is incremented, so the row subject and the
            // history key refer to the same battery index.
            var batterySubject = HealthProbe.BatterySubject(i);
            i++;
            // The battery Id is added to the title only when there is more than one battery.
            var title = p.Batteries.Count == 1 ? L.T("Pil sağlığı") : L.T($"Pil sağlığı — {b.Id}");
            if (b.HealthPercent is not { } pct)
            {
                yield return new HealthCheck(
                    subject, GroupBattery, title,
                    L.T("Kapasite bilgisi okunamadı (tasarım kapasitesi 0)."),
                    Severity.Info, false, HealthFix.None, 0, IsObserved: true);
                continue;
            }
            var pctInt = (int)Math.Round(pct);
            // CycleCount is shown only when it is above zero; a null count fails the pattern and
            // is omitted.
            var cycles = b.CycleCount is > 0 ? ", " + L.T($"{b.CycleCount} döngü") : "";
            // The trend uses the stored full-charge and design-capacity history series for this
            // battery. A null result adds no trend phrase.
            var trend = TrendAnalysis.Battery(batterySubject, p.History.Get("battery-full", batterySubject), p.History.Get("battery-design", batterySubject), p.Today);
            if (trend != null) cycles += "; " + L.T($"eğilim: {TrendAnalysis.BatteryText(trend)}");
            // Capacities use N0 grouping and the cycle and trend text is appended after them.
            var facts = L.T($"tam şarj {b.FullChargeCapacity:N0} mWh / tasarım {b.DesignCapacity:N0} mWh{cycles}");
            if (pctInt < BatteryMediumPercent)
            {
                yield return new HealthCheck(
                    subject, GroupBattery, title,
                    L.T($"%{pctInt}: {facts}. Pil belirgin biçimde yıpranmış; şarj süresi kısalır. Değiştirmeyi düşünüyorsanız üreticinin servisine başvurun."),
                    Severity.Medium, false, HealthFix.None, 0, IsObserved: true,
                    ManualSteps: L.T("Pili üreticinin yetkili servisinde değiştirin; o zamana kadar cihazı prize takılı kullanmak veri kaybını önler."));
            }
            else if (pctInt < BatteryLowPercent)
            {
                yield return new HealthCheck(
                    subject, GroupBattery, title,
                    L.T($"%{pctInt}: {facts}. Yıpranma normalin ötesine geçmeye başladı; pil süresi eskisinden kısadır."),
                    Severity.Low, false, HealthFix.None, 0, IsObserved: true,
                    ManualSteps: L.T("Pil süresi artık yetmiyorsa pili üreticinin yetkili servisinde değiştirin."));
            }
            else
            {
                yield return new HealthCheck(
                    subject, GroupBattery, title,
                    L.T($"%{pctInt}: {facts}. Normal yıpranma."),
                    Severity.Info, true, HealthFix.None, 0, IsObserved: true);
            }
        }
    }

    /// <summary>
    /// Returns null when bug-check records were not read, so Evaluate leaves the row out. An empty
    /// record list still gives the "none in 30 days" row.
    /// </summary>
    private static HealthCheck? BlueScreens(HealthProbe p)
    {
        if (p.BlueScreens is not { } records) return null;
        var title = L.T("Mavi ekranlar (son 30 gün)");
        var memoryAction = new HealthAction("memory-diagnostic", L.T("Bellek tanılamayı başlat"), "mdsched.exe");
        var openAction = new HealthAction("event-viewer", L.T("Olay Görüntüleyici'yi aç"), "eventvwr.msc");
        // Keeps records at or after Now minus 30 days, so one exactly 30 days old counts. Newest
        // first makes recent[0] the latest crash.
        var recent = records.Where(b => b.At >= p.Now.AddDays(-BlueScreenWindowDays))
            .OrderByDescending(b => b.At).ToList();
        if (recent.Count == 0)
        {
            return new HealthCheck(
                "bluescreens", GroupSystem, title,
                L.T("Son 30 günde mavi ekran (hata denetimi) kaydı yok."),
                Severity.Info, true, HealthFix.None, 0,
                Actions: [openAction], IsObserved: true);
        }
        // Groups by CodeName, falling back to CodeText, with the most frequent group first. Counts
        // are shown only above one, so three of one code and one of another give "A ×3, B".
        var codes = string.Join(", ", recent.GroupBy(b => b.CodeName ?? b.CodeText)
            .OrderByDescending(g => g.Count())
            .Select(g => g.Count() > 1 ? $"{g.Key} ×{g.Count()}" : g.Key));
        // Converted to local time for display in the count sentence.
        var last = recent[0].At.ToLocalTime();
        var countFmt = L.T($"{recent.Count} mavi ekran; en sonuncusu {last:d MMMM yyyy HH:mm}. Kodlar: {codes}.");
        // Null components are dropped and duplicates removed. The same list feeds both the culprit
        // sentence and the manual steps.
        var components = recent.Select(b => b.Component).OfType<string>().Distinct().ToList();
        var culpritPhrase = components.Count > 0
            ? " " + L.T($"Koddan anlaşılan olası kaynak: {string.Join("; ", components)}.") : "";
        var detailsPhrase = " " + L.T("Ayrıntılar ve döküm dosyaları: Araçlar › Çökme ve Açılış Geçmişi.");
        // A single crash in the window gives Info with no manual steps and no acknowledge period.
        if (recent.Count < BlueScreenMediumCount)
        {
            return new HealthCheck(
                "bluescreens", GroupSystem, title,
                countFmt + culpritPhrase + " " + L.T("Tek bir çökme rastlantı olabilir; tekrarlarsa bu satır uyarıya döner.") + detailsPhrase,
                Severity.Info, false, HealthFix.None, 0, IsObserved: true,
                Actions: [memoryAction, openAction]);
        }
        // Component names are joined with the translated word for "and". With no components, a
        // generic driver list is named instead.
        var culpritList = string.Join(" " + L.T("ve") + " ", components);
        var culpritFix = components.Count > 0
            ? L.T($"özellikle {culpritList}") : L.T("özellikle ekran kartı, yonga seti ve ağ sürücülerini");
        return new HealthCheck(
            "bluescreens", GroupSystem, title,
            countFmt + culpritPhrase + " " + L.T("Tekrarlayan mavi ekran çoğunlukla bir sürücüden ya da bellekten (RAM) kaynaklanır. Vallevan bunu onaramaz.") + detailsPhrase,
            Severity.Medium, false, HealthFix.None, 0, IsObserved: true,
            Actions: [memoryAction, openAction],
            ManualSteps: L.T($"Sürücüleri güncelleyin ({culpritFix} için üreticinin sitesine ya da Windows Update'in isteğe bağlı " +
                $"güncellemelerine bakın), Windows Bellek Tanılama'yı çalıştırın (mdsched) ve sorun yeni bir program ya da " +
                $"sürücüden sonra başladıysa onu kaldırın."),
            AcknowledgeForDays: BlueScreenAcknowledgeDays);
    }
}
