/*
 * Turns one LinuxHealthProbe snapshot into the list of findings for the "health" module. The
 * checks run in a fixed order: systemd units and boot timing, search indexers, journal errors,
 * memory, disk fullness and inodes, SMART drives and forecasts, TRIM, clock sync, batteries,
 * charge limits, power managers, uptime, dpkg state, firmware and broken desktop entries. Evaluate
 * reads the probe directly, hands boot delays to BootCulprits and indexers to IndexerFinding, and
 * relies on the shared SmartRules, TrendFindings, ChargeLimitRules and PowerManagerRules for their
 * parts. Most findings go through Make, which fixes the module id and stores any HealthFix as the
 * payload. No state is kept between calls.
 */
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Trends;
using Vallevan.Core.Util;

namespace Vallevan.Linux.Modules;

/// <summary>The thresholds and rules behind the health findings.</summary>
public static class LinuxHealthRules
{
    /// <summary>
    /// Compared with &gt;=, so a volume at exactly 90% used is reported, at Medium severity.
    /// </summary>
    public const double DiskFullWarn = 0.90;

    /// <summary>
    /// At or above this fraction the disk-full finding becomes High; for example 0.93 gives Medium
    /// and 0.95 gives High.
    /// </summary>
    public const double DiskFullCritical = 0.95;

    /// <summary>
    /// Uptime must be strictly greater than this; 30.5 days is reported, exactly 30.0 is not.
    /// </summary>
    public const int UptimeWarnDays = 30;

    /// <summary>Under this much RAM a missing swap area is reported.</summary>
    public const long SmallRamBytes = 8L * 1024 * 1024 * 1024;

    /// <summary>How long an acknowledged finding of each kind stays hidden.</summary>
    public const int UptimeAcknowledgeDays = 7;

    /// <summary>
    /// Shared by both the disk-full and the inode findings.
    /// </summary>
    public const int DiskFullAcknowledgeDays = 30;

    /// <summary>
    /// Applies to the firmware-update finding only.
    /// </summary>
    public const int FirmwareAcknowledgeDays = 30;

    /// <summary>
    /// A null probe value skips its check entirely. An empty collection adds nothing, except failed
    /// units and dpkg problems, which then produce a healthy Info finding. Findings appear in the
    /// order the checks run.
    /// </summary>
    public static IReadOnlyList<Finding> Evaluate(LinuxHealthProbe p)
    {
        var found = new List<Finding>();

        if (p.SystemdAvailable)
        {
            // User units get a "user:" part in the id, so a system unit and a user unit with the
            // same name stay separate findings. Only system units need elevation for the
            // reset-failed fix.
            foreach (var (unit, user) in p.FailedUnits)
            {
                var scope = user ? $"journalctl --user -u {unit.Name}" : $"journalctl -u {unit.Name}";
                found.Add(Make($"failed:{(user ? "user:" : "")}{unit.Name}", L.T("Servisler"),
                    user ? L.T($"Başarısız servis: {unit.Name} (kullanıcı)")
                          : L.T($"Başarısız servis: {unit.Name}"),
                    L.T($"{unit.Description} · durum {unit.Active}/{unit.Sub}. Onar, birimin \"başarısız\" kaydını temizler; birim yine düşerse yeniden listelenir. Sürekli düşüyorsa günlüğüne bakın ({scope})."),
                    Severity.Medium, new HealthFix("reset-failed", unit.Name, user, null, null), canFix: true, safe: true,
                    elevation: !user, manual: L.T($"{scope} ile nedenine bakın; gerekmiyorsa devre dışı bırakın.")));
            }
            // This healthy-state finding is only possible when systemd is available, because the
            // whole block depends on it.
            if (p.FailedUnits.Count == 0)
                found.Add(Make("failed", L.T("Servisler"), L.T("Başarısız servis yok"),
                    L.T("Tüm systemd birimleri sağlıklı."), Severity.Info));

            // Boot timing is reported only when the total is known. A null userspace time counts
            // as not slow; slow means more than 60 seconds of userspace.
            if (p.BootTotal is { } total)
            {
                var slow = p.BootUserspace is { TotalSeconds: > 60 };
                found.Add(Make("boot", L.T("Açılış"), L.T($"Açılış süresi {TimeFormatter.Duration(total)}"),
                    (slow ? L.T("Kullanıcı alanı 1 dakikadan uzun sürüyor; en yavaş servisler aşağıda.") : L.T("Normal.")) +
                        " " + L.T($"En yavaş: {string.Join(", ", p.BootSlowest.Take(3))}"),
                    Severity.Info, items: p.BootSlowest));
            }
            // Boot culprits are only looked for when systemd is present.
            found.AddRange(BootCulprits(p));
        }

        foreach (var ix in p.Indexers)
            found.Add(IndexerFinding(ix));

        // The journal viewer value travels in the HealthFix with action "none", while canFix stays
        // false, so there is nothing to apply.
        if (p.JournalErrorCount is { } errors)
        {
            // Each pair is rendered as "Item1 (Item2)" and joined with commas; for example
            // ("kernel", 12) becomes "kernel (12)".
            var sources = string.Join(", ", p.JournalTopSources.Select(t => $"{t.Item1} ({t.Item2})"));
            found.Add(Make("journal-errors", L.T("Günlükler"),
                errors == 0 ? L.T("Bu açılışta günlük hatası yok") : L.T($"Bu açılışta {errors} hata kaydı"),
                errors == 0 ? L.T("journalctl -p err temiz.")
                             : L.T($"En çok hata üreten: {sources}. Çoğu zararsız olabilir; tekrar edenlere bakın."),
                Severity.Info, new HealthFix("none", null, false, null, p.JournalViewer),
                items: p.JournalSample));
        }

        // The title gives the full event count, but only the first 10 events are listed as items.
        if (p.OomEvents.Count > 0)
            found.Add(Make("oom", L.T("Bellek"),
                L.T($"Bu açılışta {p.OomEvents.Count} bellek tükenmesi (OOM) olayı"),
                L.T("Çekirdek bellek bittiği için süreç öldürdü. RAM artırımı, takas alanı ya da daha az eşzamanlı uygulama gerekebilir."),
                Severity.Info, items: p.OomEvents.Take(10).ToList()));

        // Wording switches above 10 (10.0 still reads as low), but severity is Info either way.
        if (p.MemoryPressure is { } pressure)
            found.Add(Make("pressure", L.T("Bellek"),
                pressure > 10 ? L.T($"Bellek baskısı yüksek (%{pressure:0.#})") : L.T("Bellek baskısı düşük"),
                pressure > 10
                    ? L.T("Son bir dakikada süreçler zamanlarının önemli bölümünü bellek beklerken geçirdi. Açık uygulamaları azaltın.")
                    : L.T($"Son bir dakikada %{pressure:0.#} (PSI some avg60)."),
                Severity.Info));

        // Requires no swap at all and a known RAM size above zero and below 8 GiB. A null or zero
        // RAM size skips the check.
        if (p.SwapTotalBytes == 0 && p.MemTotalBytes is > 0 and < SmallRamBytes)
            found.Add(Make("swap", L.T("Bellek"), L.T("Takas alanı yok"),
                L.T("8 GB'tan az RAM ve takas alanı yok; bellek dolduğunda uygulamalar öldürülür. Bir takas dosyası ya da zram önerilir."),
                Severity.Low, manual: L.T("Takas alanı ekleyin: en kolayı 'sudo apt install zram-tools' ile sıkıştırılmış bellek takası (zram) kurmak; ya da bir takas dosyası oluşturup /etc/fstab'a ekleyin.")));

        // The id includes the mount point, so each volume is acknowledged on its own.
        foreach (var v in p.Volumes.Where(v => v.UsedFraction >= DiskFullWarn))
            found.Add(Make($"full:{v.MountPoint}", L.T("Diskler"),
                L.T($"{v.Name} ({v.MountPoint}) {SizeFormatter.Percent(v.UsedFraction)} dolu"),
                L.T($"{SizeFormatter.Format(v.FreeBytes)} boş kaldı. Disk dolunca güncellemeler ve uygulamalar hata verir; Gereksiz Dosyalar ve Büyük Dosyalar bölümlerine bakın."),
                v.UsedFraction >= DiskFullCritical ? Severity.High : Severity.Medium,
                manual: L.T("Gereksiz Dosyalar ve Büyük Dosyalar bölümleriyle yer açın; diskin en az %10'unu boş bırakın."),
                ackDays: DiskFullAcknowledgeDays));

        // The 90% inode threshold is inclusive and shares the disk-full acknowledge period.
        foreach (var (mount, percent) in p.InodeUsage.Where(x => x.Item2 >= 90))
            found.Add(Make($"inode:{mount}", L.T("Diskler"),
                L.T($"{mount} inode tablosu %{percent} dolu"),
                L.T("Yer olsa da yeni dosya oluşturulamayabilir; çok sayıda küçük dosya (önbellek, node_modules) temizlenmeli."),
                Severity.Medium, manual: L.T("Gereksiz Dosyalar'ı çalıştırın; yetmezse çok sayıda küçük dosya barındıran klasörleri " +
                    "(önbellekler, eski node_modules) silin."), ackDays: DiskFullAcknowledgeDays));

        // Drives without SMART data are skipped. The trend is computed only when a DiskCritical
        // record has the same model-and-size key as the drive.
        foreach (var drive in p.Drives.Where(d => d.HasSmart))
        {
            var key = TrendMetrics.DiskKey(drive.Model, drive.SizeBytes);
            var critical = p.DiskCritical.FirstOrDefault(c => c.Key == key);
            var trend = critical is null ? null : SmartRules.Evaluate(critical, p.History, p.Today);

            // First match wins: failing or any NVMe critical-warning bit gives High, any bad
            // sector gives Medium, and 90% or more wear gives Low. For example, 0 bad sectors and
            // 95% used gives Low.
            var severity = drive.Failing is true || drive.CriticalWarningBits is > 0 ? Severity.High
                         : drive.BadSectors is > 0 ? Severity.Medium
                         : drive.PercentUsed >= 90 ? Severity.Low
                         : Severity.Info;
            // The trend can raise the severity but never lower it.
            if (trend is not null && trend.Severity > severity)
                severity = trend.Severity;

            // Null and empty parts are dropped before joining. Wear is shown here only when the
            // matching critical record has no PercentageUsed.
            var detail = string.Join(" · ", new[]
            {
                drive.TemperatureC is { } t ? $"{t:0}°C" : null,
                drive.PowerOnHours is { } h ? L.T($"{h:N0} saat çalışmış") : null,
                drive.PercentUsed is { } used && critical?.PercentageUsed is null ? L.T($"aşınma %{used}") : null,
                drive.BadSectors is { } bad ? L.T($"{bad} bozuk sektör") : null,
                drive.CriticalWarningBits is > 0 and var bits ? L.T($"NVMe uyarısı: {string.Join(", ", SmartAttributes.DescribeCriticalWarning(bits))}") : null,
                drive.Failing is true ? L.T("SMART: ARIZA bekleniyor — verilerinizi hemen yedekleyin") : null,
                trend?.Summary
            }.Where(x => !string.IsNullOrEmpty(x)));

            // Manual steps follow the final severity, and Info has none. The items list the
            // attributes the trend saw increase, or is empty when there is no trend.
            found.Add(Make($"smart:{drive.Model}", L.T("Diskler"),
                severity == Severity.Info ? L.T($"{drive.Model} ({SizeFormatter.Format(drive.SizeBytes)}) sağlıklı")
                                         : L.T($"{drive.Model} ({SizeFormatter.Format(drive.SizeBytes)}) dikkat"),
                detail, severity,
                manual: severity switch
                {
                    Severity.High => SmartRules.ManualHigh,
                    Severity.Medium => SmartRules.ManualMedium,
                    Severity.Low => SmartRules.ManualLow,
                    _ => null
                },
                items: trend?.Increases.Select(i => L.T($"Son ölçümden bu yana arttı: {i}")).ToList()));
        }

        // Disk-fill forecasts follow the SMART findings and use the same volumes and history.
        found.AddRange(TrendFindings.Forecasts("health", L.T("Diskler"), p.Volumes, p.History, p.Today));

        // When TRIM is off, the fix is offered, preselected and auto-appliable. When it is on,
        // canFix is false, so Make also clears SafeToAutoApply.
        if (p.TrimTimerEnabled is { } trim)
            found.Add(Make("trim", L.T("Diskler"), trim ? L.T("SSD TRIM zamanlayıcısı etkin") : L.T("SSD TRIM zamanlayıcısı kapalı"),
                trim ? L.T("fstrim.timer haftalık çalışıyor; SSD performansı korunur.") : L.T("Haftalık TRIM olmadan SSD zamanla yavaşlar. fstrim.timer etkinleştirilmeli."),
                trim ? Severity.Info : Severity.Medium, trim ? null : new HealthFix("fstrim", null, false, null, null),
                canFix: !trim, selected: !trim, safe: !trim, elevation: true));

        // Without NTP the clock drifts and everything HTTPS depends on it.
        if (p.NtpSynchronized is { } synced)
            found.Add(Make("ntp", L.T("Sistem"), synced ? L.T("Saat ağdan eşitleniyor") : L.T("Saat ağdan eşitlenmiyor"),
                synced ? L.T("NTP eşitlemesi açık.")
                        : L.T("Yanlış saat TLS bağlantılarını ve güncellemeleri bozar. Eşitlemeyi açın."),
                synced ? Severity.Info : Severity.Low, synced ? null : new HealthFix("ntp", null, false, null, null),
                canFix: !synced, selected: !synced, safe: !synced, elevation: true));

        // Health below 50 gives Medium with replacement steps. Below 70 only adds a note, so a
        // battery at 60% stays Info with the note.
        foreach (var battery in p.Batteries)
        {
            var low = battery.HealthPercent < 50;
            // The trend is built from the stored full-charge and design-capacity history for this
            // battery name.
            var trend = TrendAnalysis.Battery(battery.Name,
                p.History.Get("battery-full", battery.Name),
                p.History.Get("battery-design", battery.Name), p.Today);
            found.Add(Make($"battery:{battery.Name}", L.T("Sistem"),
                L.T($"Pil sağlığı %{battery.HealthPercent} ({battery.Name})"),
                L.T($"Tam şarj kapasitesi tasarım kapasitesinin %{battery.HealthPercent}'i.")
                    + (battery.Cycles is { } cy ? " " + L.T($"{cy} döngü.") : "")
                    + (battery.HealthPercent < 70 ? " " + L.T("Pil ömrü belirgin azalmış; değişim düşünülebilir.") : "")
                    + (trend is { } ? " " + L.T($"Eğilim: {TrendAnalysis.BatteryText(trend)}.") : ""),
                low ? Severity.Medium : Severity.Info,
                manual: low ? L.T("Pili değiştirin (yetkili servis ya da üreticinin yedek parçası); o zamana kadar cihazı prize takılı kullanın.") : null));
        }

        // A null result from ChargeLimitRules means no finding for that limit.
        foreach (var limit in p.ChargeLimits)
            if (ChargeLimitRules.ToFinding(limit, "health") is { } fd)
                found.Add(fd);

        if (PowerManagerRules.Evaluate(p.PowerManagers, "health") is { } pm)
            found.Add(pm);

        // The (int) cast truncates the shown day count; 45.9 days displays as 45.
        if (p.Uptime is { } up && up.TotalDays > UptimeWarnDays)
            found.Add(Make("uptime", L.T("Sistem"), L.T($"{(int)up.TotalDays} gündür yeniden başlatılmadı"),
                L.T("Çekirdek ve kitaplık güncellemeleri ancak yeniden başlatınca tam etkin olur."),
                Severity.Low, manual: L.T("Bilgisayarı yeniden başlatın."), ackDays: UptimeAcknowledgeDays));

        // Null means the audit result is unknown and nothing is reported. An empty list reports a
        // consistent package database.
        if (p.DpkgAuditProblems is { } dpkgProblems)
        {
            // The dpkg fix is neither preselected nor marked safe, so it is never auto-applied.
            if (dpkgProblems.Count > 0)
                found.Add(Make("dpkg-audit", L.T("Sistem"), L.T("Yarım kalmış paket işlemi var"),
                    L.T("dpkg --audit sorun bildiriyor; 'apt-get -f install' ile tamamlanır. Bu işlem bağımlılıkları çözmek için paket kaldırabileceğinden önce onay istenir."),
                    Severity.High, new HealthFix("dpkg-fix", null, false, null, null), canFix: true, elevation: true,
                    items: dpkgProblems));
            else
                found.Add(Make("dpkg-audit", L.T("Sistem"), L.T("Paket veritabanı tutarlı"), L.T("dpkg --audit temiz."), Severity.Info));
        }

        // The pattern excludes both null and zero.
        if (p.FirmwareUpdates is > 0)
            found.Add(Make("fwupd", L.T("Sistem"), L.T($"{p.FirmwareUpdates} aygıt yazılımı güncellemesi var"),
                L.T("fwupd güncelleme buldu (BIOS/UEFI, SSD, dock...). 'fwupdmgr update' ile kurulur; dizüstünde fişe takılı olun."),
                Severity.Medium, new HealthFix("none", null, false, null, "fwupdmgr update"),
                manual: L.T("Sürücüler ve Aygıt Yazılımı bölümünden kurun ya da terminalde 'fwupdmgr update' çalıştırın; dizüstündeyseniz fişe takılı olun."), ackDays: FirmwareAcknowledgeDays));

        // Each broken entry gets its own delete fix carrying the file. Because safe is false, it
        // is never auto-applied.
        foreach (var entry in p.BrokenDesktopEntries)
            found.Add(Make($"desktop:{entry.File}", L.T("Menü girdileri"),
                L.T($"Bozuk menü girdisi: {entry.Name}"),
                L.T($"{entry.Exec} bulunamıyor; girdi silinebilir."),
                Severity.Low, new HealthFix("delete-desktop", null, false, entry.File, null), canFix: true,
                safe: false));

        return found;
    }

    /// <summary>What held up the boot; see <see cref="BootAnalysis"/>.</summary>
    public static IReadOnlyList<Finding> BootCulprits(LinuxHealthProbe p)
    {
        var found = new List<Finding>();

        // Takes at most 8 slow services from the blame list.
        var slow = BootAnalysis.SlowServices(p.BootBlame, 8);

        // The chain overlaps services started in parallel, so only units that
        // really waited count.
        var holding = p.BootChain
            .Where(c => c.Unit.EndsWith(".service", StringComparison.Ordinal) && c.Took is { } t && t >= TimeSpan.FromMilliseconds(100))
            .OrderByDescending(c => c.Took)
            .Take(5)
            .ToList();

        // The summary finding appears only if at least one of the two lists has entries.
        if (slow.Count > 0 || holding.Count > 0)
        {
            // Took is known to be non-null here because the filter above required it.
            var chain = string.Join(", ", holding.Select(c => $"{c.Unit} ({BootAnalysis.Format(c.Took!.Value)})"));
            found.Add(Make("boot-culprits", L.T("Açılış"), L.T("Açılışı geciktirenler"),
                (holding.Count > 0 ? L.T($"Açılışı gerçekten bekleten zincir: {chain}.") + " " : "")
                    + L.T("Paralel ya da arka planda başlayan servisler (zamanlayıcıyla çalışan fstrim gibi) uzun sürse de açılışı bekletmez.")
                    + (p.NetworkMounts && p.WaitOnlineEnabled.Count > 0
                        ? " " + L.T("Ağ klasörü bağlı olduğu için ağ bekleme servisinin kapatılması önerilmez.") : ""),
                Severity.Info, items: BootAnalysis.Describe(slow, p.BootChain)));
        }

        // With a network folder mounted the wait for the network is needed,
        // so turning it off is not offered.
        if (p.NetworkMounts)
            return found;

        // Only units that are enabled and also in BootAnalysis.WaitOnlineUnits are considered.
        foreach (var unit in p.WaitOnlineEnabled.Where(u => BootAnalysis.WaitOnlineUnits.Contains(u)))
        {
            var wait = BootAnalysis.WaitTime(unit, p.BootBlame, p.BootChain);
            // A unit is skipped when its wait cannot be measured or is below WaitOnlineThreshold.
            if (wait is not { } k || k < BootAnalysis.WaitOnlineThreshold)
                continue;

            // The disable-unit fix is offered but not preselected or marked safe, so the user must
            // choose it.
            found.Add(Make($"wait-online:{unit}", L.T("Açılış"),
                L.T($"{unit} açılışı {BootAnalysis.Format(k)} bekletiyor"),
                L.T("Ağ bağlantısı tam kurulana kadar açılışı bekletir. Ağ klasörü (NFS / SMB / sshfs) bağlamıyorsanız masaüstünde gerekmez; kapatılınca ağa ihtiyaç duyan servisler (ör. docker) yine başlar, yalnızca ağın hazır olmasını beklemez. Açılışta ağa bağlanıp bir şey yapan kendi betikleriniz varsa açık bırakın. Onar açılıştan kaldırır (systemctl disable); Değişiklikler'den geri alınabilir."),
                Severity.Info, new HealthFix("disable-unit", unit, false, null, null), canFix: true, elevation: true));
        }

        return found;
    }

    /// <summary>
    /// Builds its Finding directly instead of through Make, so it can set Path and SizeBytes and
    /// carry the indexer status itself as the payload. CanFix is false.
    /// </summary>
    public static Finding IndexerFinding(SearchIndexerStatus ix)
    {
        // Precedence: a disabled indexer wins, then a known file count, then the plain name.
        var title = (ix.Disabled ? L.T($"Arama dizinleyici ({ix.DisplayName}) kapalı")
                    : ix.Files is { } files ? L.T($"Arama dizinleyici ({ix.DisplayName}): {files:N0} dosya")
                    : L.T($"Arama dizinleyici ({ix.DisplayName})"));

        var parts = new List<string>();
        // Index size is mentioned only when positive.
        if (ix.IndexBytes > 0)
            parts.Add(L.T($"Dizin {SizeFormatter.Format(ix.IndexBytes)} yer kaplıyor"));
        if (ix.Folders is { } folders)
            parts.Add(L.T($"{folders:N0} klasör"));
        // The state is shown only while indexing is enabled, and the state string is itself passed
        // through L.T.
        if (ix.State is not null and var indexerState && !ix.Disabled)
            parts.Add(L.T($"durum: {L.T(indexerState)}"));

        // The parts end with ". " only when there are any, followed by text that differs for
        // disabled and enabled indexers.
        var detail = (parts.Count > 0 ? string.Join(" · ", parts) + ". " : "")
                   + (ix.Disabled ? L.T("Dosya araması içerik dizini olmadan çalışır (yalnızca adlarda arar). \"Dizinlemeyi aç\" yeniden başlatır.")
                                  : L.T("Dizinleyici dosya aramasını hızlandırır; ilk dizinlemede ve çok dosya değişince işlemci ve disk kullanır. \"Dizini sıfırla\" dizini silip yeniden kurar (dosyalarınıza dokunmaz); \"Dizinlemeyi kapat\" içerik dizinlemesini durdurur, geri alınabilir."));

        // Informational, with the indexer status as payload.
        return new Finding
        {
            Id = $"indexer:{ix.Kind.ToString().ToLowerInvariant()}",
            ModuleId = "health",
            Group = L.T("Arama dizinleyici"),
            Title = title,
            Detail = detail,
            Path = ix.IndexPath,
            SizeBytes = ix.IndexBytes,
            Severity = Severity.Info,
            CanFix = false,
            SelectedByDefault = false,
            Payload = ix
        };
    }

    /// <summary>
    /// SafeToAutoApply is true only when both canFix and safe are set. A null items list becomes
    /// empty, and the HealthFix, possibly null, is stored as Payload.
    /// </summary>
    static Finding Make(string id, string group, string title, string detail, Severity severity,
        HealthFix? fix = null, bool canFix = false, bool selected = false, bool safe = false, bool elevation = false,
        IReadOnlyList<string>? items = null, string? manual = null, int? ackDays = null) => new()
    {
        Id = id,
        ModuleId = "health",
        Group = group,
        Title = title,
        Detail = detail,
        Severity = severity,
        CanFix = canFix,
        SelectedByDefault = selected,
        SafeToAutoApply = canFix && safe,
        ManualSteps = manual,
        AcknowledgeForDays = ackDays,
        RequiresElevation = elevation,
        Items = items ?? [],
        Payload = fix
    };
}
