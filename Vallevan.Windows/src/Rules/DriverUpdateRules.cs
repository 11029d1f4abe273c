/*
 * Turns Windows Update driver offers, each already matched to a local device, into report rows.
 * Evaluate runs Plan on every match only when the search succeeded, renders each plan through Row,
 * puts a Summary row first and appends a reboot row when the shared state reports a pending
 * restart. Plan gathers readable reasons, and any reason at all turns off automatic install.
 * Summary reads the plans back from each row's Update property, so Row must always set it. The
 * input's State object supplies rollback history, earlier guard failures and reboot status to both
 * planning and reporting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Util;
using Vallevan.Windows.Parsing;

namespace Vallevan.Windows.Rules;

/// <summary>
/// Plans Windows Update driver offers before anything is installed. Each offer is judged
/// against the installed driver. Offers that need a decision are not installed without
/// asking. The target device's current driver is exported before it is replaced.
/// </summary>
public static class DriverUpdateRules
{
    public const string SummaryId = "driver-updates";
    public const string RebootId = "driver-reboot";
    /// <summary>
    /// Finding ids are this prefix joined to the update id, so update id "abc" becomes finding
    /// "wu:abc"; Row uses the same form through FindingId.
    /// </summary>
    public const string FindingPrefix = "wu:";
    public const string ActionUpdate = "update-driver";
    public const string ActionUpdateAll = "update-all";
    public const string ActionOpenUpdateBackups = "open-update-backups";
    public const string WindowsUpdateTarget = "ms-settings:windowsupdate";

    /// <summary>
    /// A property rather than a field, so the text is translated again on each read and follows the
    /// current language.
    /// </summary>
    public static string GroupUpdates => L.T("Sürücü güncellemeleri");

    /// <summary>
    /// Matching ignores case. An offer in one of these classes gets a reason in Plan, so it is
    /// never auto-applied, and IsRecommended always rejects it.
    /// </summary>
    public static readonly IReadOnlySet<string> BootCriticalClasses = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "SCSIAdapter", "HDC", "DiskDrive", "Volume", "VolumeSnapshot",
    };

    /// <summary>
    /// Appended to every Summary body so the source of the offers is stated whatever the search
    /// outcome.
    /// </summary>
    public static string SourceNote => L.T("Kaynak Windows Update: Microsoft'un kataloğu, üreticilerin (Intel, AMD, NVIDIA, Realtek…) Microsoft'a verdiği sürücüleri de içerir. Vallevan'ın IObit Driver Booster gibi kendi sürücü veritabanı yoktur; üreticinin sitesinde daha yeni bir sürüm olabilir.");

    /// <summary>
    /// Whether a restore-point attempt produced a usable point: a created point or one
    /// the user chose to skip counts as usable, anything else does not.
    /// </summary>
    public static bool RestorePointUsable(Vallevan.Core.Journal.SnapshotResult? r) => r?.Status switch
    {
        Vallevan.Core.Journal.SnapshotStatus.Created or Vallevan.Core.Journal.SnapshotStatus.Skipped
            or Vallevan.Core.Journal.SnapshotStatus.SkippedRecent => true,
        _ => false,
    };

    public static string FindingId(string updateId) => FindingPrefix + updateId;

    // ------------------------------------------------------------------ plan

    public static DriverUpdatePlan Plan(DriverUpdateMatch m, DriverUpdateInput input)
    {
        var offer = m.Offer;
        var reasons = new List<string>();
        var block = false;
        var backupMissing = false;

        // Checked in order: a missing device wins over everything, and an extension offer exports
        // extensions even when OEM INFs exist. A found device with no OEM INF, for example one on
        // an inbox driver, needs no backup.
        var backup = !m.DeviceFound ? DriverBackupKind.NotPossible
                     : offer.IsExtension ? DriverBackupKind.ExportExtensions
                     : m.CurrentOemInfs.Count > 0 ? DriverBackupKind.ExportCurrent
                     : DriverBackupKind.NotNeeded;

        // Every reason added from here on blocks automatic install, because autoApply requires the
        // reason list to be empty.
        if (offer.IsOptional)
            reasons.Add(L.T("isteğe bağlı güncelleme (Windows da kendiliğinden kurmaz; yalnızca bir sorun varsa önerilir)"));
        if (offer.IsFirmware)
            reasons.Add(L.T("aygıt yazılımı (BIOS / UEFI): yeniden başlatmada yazılır ve geri alınamaz"));
        if (BootCriticalClasses.Contains(offer.DriverClass))
            reasons.Add(L.T("açılış için gerekli bir disk denetleyicisi; sorunsuz çalışıyorsa değiştirmek gerekmez"));
        if (offer.CanRequestUserInput)
            reasons.Add(L.T("kurulum sırasında soru sorabilir"));

        // A missing device both adds a reason and marks the backup as missing, matching the
        // NotPossible backup kind chosen above.
        if (!m.DeviceFound)
        {
            reasons.Add(L.T("Vallevan bu güncellemenin hangi aygıta ait olduğunu bulamadı; şu anki sürücü yedeklenemez"));
            backupMissing = true;
        }

        // Newer, NoDriver and Extension add no reason. Unknown adds one only for a found device,
        // since a missing device already has its own reason.
        switch (m.Comparison)
        {
            case DriverComparison.Same:
                reasons.Add(L.T("aynı sürüm zaten kurulu"));
                break;
            case DriverComparison.Older:
                reasons.Add(L.T("kurulu sürümden daha eski (Windows Update aygıta daha iyi uyan bir paket öneriyor)"));
                break;
            case DriverComparison.Unknown:
                if (m.DeviceFound) reasons.Add(L.T("kurulu sürümle karşılaştırılamadı"));
                break;
        }

        // A rolled-back update gets a reason here, and IsRecommended also checks RolledBack, so it
        // is neither auto-applied nor counted as recommended.
        var rolledBack = input.State.WasRolledBack(offer.UpdateId);
        if (rolledBack) reasons.Add(L.T("bu güncellemeyi daha önce geri aldınız"));

        // The explicit comparison with false means an unknown protection state (null) neither
        // blocks nor adds a reason.
        if (input.SystemProtectionOn == false)
        {
            reasons.Add(L.T("sistem koruması kapalı, geri yükleme noktası oluşturulamaz (yalnızca sürücü yedeği alınır)"));
            block = true;
        }

        // A guard failure from the previous attempt: a Backup failure marks the backup missing,
        // and any other kind sets block instead.
        var guard = input.State.GuardFailureFor(offer.UpdateId);
        if (guard is not null)
        {
            if (guard.Kind == DriverGuardKind.Backup)
            {
                reasons.Add(L.T($"son denemede şu anki sürücü yedeklenemedi ({guard.Message}); onaylarsanız yedeksiz kurulur"));
                backupMissing = true;
            }
            else
            {
                reasons.Add(L.T($"son denemede geri yükleme noktası oluşturulamadı ({guard.Message}); onaylarsanız yalnızca sürücü yedeğiyle kurulur"));
                block = true;
            }
        }

        // For example, a newer non-optional driver for a found device with no guard failure and an
        // accepted licence has no reasons and is auto-applied.
        var autoApply = reasons.Count == 0 && offer.EulaAccepted;
        // Previous INFs are passed only for ExportCurrent. Empty INF names or versions become
        // null, so Row treats them as unknown rather than printing blanks.
        return new DriverUpdatePlan(
            offer, m.DeviceName,
            m.Devices.Select(d => d.DeviceId).ToList(),
            backup == DriverBackupKind.ExportCurrent ? m.CurrentOemInfs : Array.Empty<string>(),
            m.Current?.InfName is { Length: > 0 } ? m.Current.InfName : null,
            m.Current?.DriverVersion is { Length: > 0 } ? m.Current.DriverVersion : null,
            m.Current?.DriverDay,
            backup, m.Comparison, block, backupMissing, autoApply, rolledBack, reasons);
    }

    /// <summary>A driver that helps the computer run, offered by Microsoft, newer than what is installed.</summary>
    public static bool IsRecommended(DriverUpdatePlan p)
        => !p.Offer.IsOptional && !p.Offer.IsFirmware && !BootCriticalClasses.Contains(p.Offer.DriverClass)
           && p.Comparison is DriverComparison.NoDriver or DriverComparison.Newer or DriverComparison.Extension
           && !p.RolledBack;

    // ------------------------------------------------------------------ findings

    /// <summary>
    /// extraFixIds adds ids chosen by the user on top of the recommended fixes.
    /// </summary>
    public static IReadOnlyList<DriverCheck> Evaluate(DriverUpdateInput input,
                                                      IReadOnlyList<string>? extraFixIds = null)
    {
        var rows = new List<DriverCheck>();
        var drivers = new List<DriverCheck>();
        // When the search failed, no driver rows are built and Summary reports the error instead.
        if (input.Search.Succeeded)
            foreach (var m in input.Matches) drivers.Add(Row(Plan(m, input), input));

        // The summary row is always first, before the per-driver rows.
        rows.Add(Summary(input, drivers, extraFixIds ?? []));
        rows.AddRange(drivers);

        if (input.State.RebootPending(input.BootTime))
        {
            // The body prints the full count but lists at most five titles, e.g. seven pending
            // changes show "7" and the first five names.
            var pending = input.State.RebootPendingTitles;
            rows.Add(new DriverCheck(RebootId, GroupUpdates,
                L.T("Sürücü kurulumunun tamamlanması için yeniden başlatın"),
                L.T($"{pending.Count} sürücü değişikliği yeniden başlatmadan sonra tamamlanır: {string.Join("; ", pending.Take(5))}."),
                Severity.Info, false, DriverFix.None, null, null, null, false,
                ManualSteps: L.T("Çalışmalarınızı kaydedip bilgisayarı yeniden başlatın.")));
        }
        return rows;
    }

    private static DriverCheck Summary(DriverUpdateInput input, IReadOnlyList<DriverCheck> rows,
                                       IReadOnlyList<string> extraFixIds)
    {
        var open = new DriverAction("open-windows-update", L.T("Windows Update'i aç"), WindowsUpdateTarget);
        var optional = new DriverAction("optional-updates", L.T("İsteğe bağlı güncellemeleri aç"), "ms-settings:windowsupdate-optionalupdates");
        var backups = new DriverAction(ActionOpenUpdateBackups, L.T("Güncelleme yedeklerini aç"), null);

        // Failure takes precedence: the error text comes from the HRESULT and message, and the
        // actions let the user open Settings or search again.
        if (!input.Search.Succeeded)
        {
            return new DriverCheck(SummaryId, GroupUpdates, L.T("Windows Update'te sürücü aranamadı"),
                WindowsUpdateErrors.Describe(input.Search.HResult, input.Search.Error) + " " + SourceNote,
                Severity.Info, false, DriverFix.None,
                new[] { open, new DriverAction("scan-updates", L.T("Şimdi ara"), null, true) });
        }

        if (rows.Count == 0)
        {
            return new DriverCheck(SummaryId, GroupUpdates, L.T("Sürücüler güncel (Windows Update)"),
                L.T($"Windows Update bu bilgisayar için yeni sürücü önermiyor. {SourceNote}"),
                Severity.Info, true, DriverFix.None, new[] { optional, backups });
        }

        // Every row passed in came from Row, which always sets Update, so the null-forgiving
        // access holds.
        var plans = rows.Select(r => r.Update!).ToList();
        var recommended = plans.Count(IsRecommended);
        var optionalCount = plans.Count(p => p.Offer.IsOptional);
        var download = plans.Sum(p => p.Offer.DownloadBytes);

        // Fixable driver rows are merged with the caller's extra ids and duplicates are removed,
        // so an id chosen by the user and also fixable appears once.
        var fixIds = rows.Where(r => r.CanFix).Select(r => r.Id)
            .Concat(extraFixIds).Distinct().ToList();
        var actions = new List<DriverAction>();
        // The update-all action appears only when at least one id is fixable; the backups and
        // Settings actions are always added.
        if (fixIds.Count > 0)
            actions.Add(new DriverAction(ActionUpdateAll, L.T("Hepsini güncelle"), null) { FixFindingIds = fixIds });
        actions.Add(backups);
        actions.Add(open);

        // The size suffix is left out when the offers report no download bytes in total.
        var size = download > 0 ? $" · {L.T($"{SizeFormatter.Format(download)} indirme")}" : "";
        return new DriverCheck(SummaryId, GroupUpdates, L.T($"Windows Update'te {plans.Count} sürücü güncellemesi var{size}"), L.T($"{recommended} önerilen, {optionalCount} isteğe bağlı. Kurmadan önce geri yükleme noktası oluşturulur ve her aygıtın şu anki sürücüsü yedeklenir (pnputil /export-driver); her güncelleme Değişiklikler sayfasından ayrı ayrı geri alınabilir. {SourceNote}"),
            Severity.Info, false, DriverFix.None, actions, null, input.BackupRoot);
    }

    private static DriverCheck Row(DriverUpdatePlan p, DriverUpdateInput input)
    {
        var offer = p.Offer;
        var offered = VersionText(offer.Version, offer.DriverDate);
        var installed = VersionText(p.PreviousVersion, p.PreviousDate);

        // NoDriver and Extension have fixed forms. Otherwise "installed → offered" is shown when
        // either the previous version or date is known, else only the offered version.
        var title = p.Comparison switch
        {
            DriverComparison.NoDriver => L.T($"{p.DeviceName}: sürücüsü yok → {offered}"),
            DriverComparison.Extension => L.T($"{p.DeviceName}: uzantı sürücüsü {offered}"),
            _ when p.PreviousVersion is not null || p.PreviousDate.HasValue => $"{p.DeviceName}: {installed} → {offered}",
            _ => $"{p.DeviceName}: {offered}",
        };
        var recommended = IsRecommended(p);
        // Rows that are not recommended are always informational.
        var severity = !recommended ? Severity.Info
                       : p.Comparison == DriverComparison.NoDriver || offer.DeviceProblem != 0 ? Severity.Medium
                       : Severity.Medium;
        var kind = offer.IsOptional ? L.T("İsteğe bağlı güncelleme") : L.T("Windows Update'in önerdiği güncelleme");
        var download = offer.DownloadBytes > 0 ? L.T($"{SizeFormatter.Format(offer.DownloadBytes)} indirme") + " · " : "";

        var summary = p.Comparison switch
        {
            DriverComparison.NoDriver => L.T($"Aygıtın sürücüsü yok; Windows Update {offered} sürümünü öneriyor."),
            DriverComparison.Extension => L.T($"Ana sürücünün yanına eklenen uzantı paketi ({offered}); ana sürücü değişmez."),
            _ when p.PreviousVersion is not null || p.PreviousDate.HasValue => L.T($"Kurulu: {installed} → Windows Update: {offered}."),
            _ => L.T($"Windows Update: {offered}."),
        };
        // The licence check comes first: Vallevan never accepts a licence itself, so such offers
        // point to Settings even when the plan would otherwise install automatically.
        var stepsText = !offer.EulaAccepted
            ? L.T("Bu güncellemenin bir lisans sözleşmesi var; Vallevan sözleşmeyi sizin yerinize kabul etmez. Ayarlar › Windows Update'ten kurun.")
            : p.AutoApply
                ? L.T("Kurmadan önce geri yükleme noktası oluşturulur ve şu anki sürücü yedeklenir; Değişiklikler sayfasından geri alınabilir.")
                : L.T($"Sormadan kurulmaz: {string.Join("; ", p.Reasons)}.");

        var lines = new List<string>
        {
            L.T($"Aygıt: {p.DeviceName}"),
        };
        // The installed line appears when any one of version, date or INF label is known, and the
        // label is added only when present.
        if (p.PreviousVersion is not null || p.PreviousDate.HasValue || p.PreviousInfLabel is not null)
            lines.Add(L.T($"Kurulu sürücü: {installed}{(p.PreviousInfLabel is null ? "" : " · " + p.PreviousInfLabel)}"));
        lines.Add(L.T($"Yeni sürücü: {offered}{(offer.Vendor.Length > 0 ? " · " + offer.Vendor : "")}"));
        lines.Add(L.T($"Windows Update başlığı: {offer.Title}"));
        if (offer.DriverClass.Length > 0) lines.Add(L.T($"Sınıf: {offer.DriverClass}"));
        if (offer.HardwareId.Length > 0) lines.Add(L.T($"Donanım kimliği: {offer.HardwareId}"));
        if (offer.DownloadBytes > 0) lines.Add(L.T($"İndirme boyutu: {SizeFormatter.Format(offer.DownloadBytes)}"));
        lines.Add(BackupText(p));

        var actions = new List<DriverAction>();
        // Install is offered only for an accepted licence. A confirmation is attached whenever the
        // plan is not auto-applied, and it repeats the reasons through stepsText.
        if (offer.EulaAccepted)
        {
            actions.Add(new DriverAction(ActionUpdate, L.T("Güncelle"), null, Primary: true)
            {
                Confirmation = p.AutoApply ? null : L.T($"\"{p.DeviceName}\" için {offered} kurulacak. {stepsText}"),
            });
        }
        else
        {
            actions.Add(new DriverAction("open-windows-update", L.T("Windows Update'i aç"), WindowsUpdateTarget));
        }
        actions.Add(new DriverAction("device-manager", L.T("Aygıt Yöneticisi'ni aç"), "devmgmt.msc"));

        // The fix kind and the manual steps follow the licence: InstallUpdate with no steps when
        // accepted, no fix with Settings steps otherwise.
        return new DriverCheck(FindingId(offer.UpdateId), GroupUpdates, title, $"{download}{kind}. {summary} {stepsText}",
            severity, false,
            offer.EulaAccepted ? DriverFix.InstallUpdate : DriverFix.None,
            actions, lines, null, recommended,
            offer.EulaAccepted ? null : L.T("Ayarlar › Windows Update › Gelişmiş seçenekler › İsteğe bağlı güncellemeler'den kurun."))
        {
            Update = p,
            AutoApply = p.AutoApply,
        };
    }

    /// <summary>
    /// The default arm covers NotPossible, which Plan chooses only when no device was found.
    /// </summary>
    private static string BackupText(DriverUpdatePlan p) => p.Backup switch
    {
        DriverBackupKind.ExportCurrent => L.T($"Yedek: {string.Join(", ", p.PreviousInfs)} (pnputil /export-driver)"),
        DriverBackupKind.ExportExtensions => L.T("Yedek: aynı donanım için kurulu uzantı paketleri (varsa)"),
        DriverBackupKind.NotNeeded => L.T("Yedek gerekmez: aygıt Windows'un yerleşik sürücüsünü kullanıyor ya da sürücüsü yok"),
        _ => L.T("Yedek alınamaz: aygıt bulunamadı"),
    };

    /// <summary>Handles an unknown date or version without hiding the other half.</summary>
    public static string VersionText(string? version, DateOnly? date)
    {
        // Either half may be missing: version "1.2" with a date gives "1.2 (date)", a version
        // alone gives "1.2", a date alone gives the date, and neither gives the localized
        // unknown-version text.
        var d = date is { } dd ? DateText(dd) : null;
        return version is not null && d is not null ? $"{version} ({d})"
            : version ?? d ?? L.T("bilinmeyen sürüm");
    }

    /// <summary>
    /// The pattern follows the interface language, month name first for English and day.month.year
    /// otherwise, and formatting uses the localization culture.
    /// </summary>
    public static string DateText(DateOnly date) =>
        date.ToString(L.IsEnglish ? "MMM d, yyyy" : "dd.MM.yyyy", L.Culture);
}
