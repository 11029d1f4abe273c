namespace Vallevan.Windows.Modules;

using System.Text.Json;
using Vallevan.Core.Journal;
using Vallevan.Core.Localization;
using Vallevan.Windows.Parsing;
using Vallevan.Windows.Rules;

/// <summary>
/// Driver updates from Windows Update. Presentation and bookkeeping only: the
/// verdicts come from the <see cref="DriverUpdateRules"/>/
/// <see cref="DriverBackupRules"/> layer over observed facts; this class only
/// executes and reports.
///
/// Two safety rules shared by install and rollback: a backup folder is only
/// deleted when Windows gave a definite answer, and the rollback only removes
/// packages that still match what the record names.
/// </summary>
public sealed class DriverUpdater
{
    private readonly IDriverUpdateBackend _backend;
    private readonly System.TimeProvider _time;

    /// <summary>The ceiling on installing one driver: generous for a real
    /// driver download, but finite, so a stuck download cannot hold a
    /// confirmed install request open forever while the view stays busy.</summary>
    public static readonly System.TimeSpan InstallTimeout =
        System.TimeSpan.FromMinutes(45);

    private static readonly JsonSerializerOptions ManifestJson =
        new(JournalJson.Options) { WriteIndented = true };

    public DriverUpdater(IDriverUpdateBackend backend, System.TimeProvider? time = null)
    {
        _backend = backend;
        _time = time ?? System.TimeProvider.System;
    }

    /// <summary>Installs one driver update through Windows Update after the
    /// same safety chain as tweaks: real elevation, plan, restore point or an
    /// explicit waiver, then the backup.</summary>
    /// <param name="ct">Cancellation forwarded to the download/install so a
    /// dismissed confirmation can stop Windows Update instead of leaving it
    /// running invisibly behind the view.</param>
    public async Task<DriverInstallResult> InstallAsync(
        DriverUpdatePlan plan, Core.Journal.SnapshotResult? restorePoint,
        CancellationToken ct)
    {
        WuDriverOffer offer = plan.Offer;
        if (!_backend.IsElevated)
        {
            return DriverInstallResult.Fail(
                L.T("Sürücü kurmak için Vallevan yönetici olarak çalışmalı."));
        }
        if (!offer.EulaAccepted)
        {
            return DriverInstallResult.Fail(L.T("Bu güncellemenin lisans sözleşmesi kabul edilmemiş; Vallevan sizin yerinize kabul etmez. Ayarlar › Windows Update'ten kurun."));
        }

        string? restoreNote;
        if (DriverUpdateRules.RestorePointUsable(restorePoint))
        {
            restoreNote = restorePoint!.Message;
        }
        else if (plan.WaiveRestorePoint)
        {
            // Reached only because the caller chose to continue without a
            // restore point. The driver backup below is still taken.
            restoreNote = L.T("Geri yükleme noktası yok (onayınızla; yalnızca sürücü yedeği).");
        }
        else
        {
            var reason = restorePoint?.Message is { Length: > 0 }
                ? restorePoint.Message
                : L.T("geri yükleme noktası hizmeti yok");
            return Guarded(plan, DriverGuardKind.RestorePoint, reason,
                L.T($"Geri yükleme noktası oluşturulamadığı için sürücü kurulmadı ({reason}). Bir sonraki taramada onayınız istenir."));
        }

        var backup = await BackupAsync(plan, ct).ConfigureAwait(false);
        // A failed backup blocks the install unless the plan explicitly waives it; the waived
        // failure is still named in the success message.
        if (backup.Failure is not null && !plan.WaiveBackup)
        {
            return Guarded(plan, DriverGuardKind.Backup, backup.Failure,
                L.T($"Şu anki sürücü yedeklenemediği için güncelleme kurulmadı ({backup.Failure}). Bir sonraki taramada onayınız istenir."));
        }

        // The store listing is taken before the install so the packages it adds can be told apart
        // by a set difference afterwards.
        var before = _backend.ListOemInfs();
        WuInstallOutcome outcome;
        try
        {
            outcome = await _backend.InstallAsync(offer.UpdateId, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            outcome = WuInstallOutcome.Failure(offer.UpdateId, ex.Message);
        }
        if (!outcome.Installed)
        {
            // The backup is kept whenever an exception or HRESULT was recorded, because then it is
            // unknown whether Windows changed anything. Only a clean negative answer from Windows
            // lets it go.
            if (backup.Folder is not null && outcome.Error is null
                && outcome.HResult is null)
            {
                // Windows reported a definite negative result, so the backup
                // taken seconds ago is not needed and the folder is removed.
                // A failure with no definite answer keeps it.
                TryDelete(backup.Folder);
            }
            return DriverInstallResult.Fail(DescribeFailure(outcome));
        }

        // Most driver updates apply to the live device without a restart, so
        // the resulting version is read rather than assumed, using the ids
        // under which this device was listed in the plan.
        var states = plan.DeviceIds.Count > 0
            ? await SafeStatesAsync(plan.DeviceIds, ct).ConfigureAwait(false)
            : Array.Empty<DeviceDriverState>();
        var newInfs = FindNewPackages(plan, before, _backend.ListOemInfs(), states);
        var undo = new DriverUndo(
            offer.UpdateId, offer.Title, plan.DeviceName, plan.DeviceIds.ToList(),
            offer.HardwareId, offer.DriverClass, plan.PreviousInfs.ToList(),
            plan.PreviousVersion, plan.PreviousDate, backup.Folder, newInfs,
            offer.Version, offer.DriverDate, _time.GetUtcNow());

        if (backup.Folder is not null)
        {
            TryWriteManifest(backup.Folder, undo);
        }

        bool reboot = outcome.RebootRequired;
        var current = states.FirstOrDefault(s => s.Version.Length > 0);
        var target = DriverUpdateRules.VersionText(offer.Version, offer.DriverDate);
        // The plain "installed" message is used when the live version cannot be compared, already
        // matches, or a reboot is pending anyway; only a visible mismatch without a pending reboot
        // gets the longer text.
        var message = current is null || offer.Version is null
                      || string.Equals(current.Version, offer.Version,
                          StringComparison.OrdinalIgnoreCase)
                      || reboot
            ? L.T($"{plan.DeviceName}: {target} kuruldu.")
            // The updated build is installed but the device still reports the
            // previous version, which may change after the next start.
            : L.T($"{plan.DeviceName}: {target} kuruldu; aygıt şu an {current.Version} kullanıyor (yeniden başlatınca değişebilir).");
        // Install result code 3 still counts as installed but adds a warning; DescribeFailure
        // treats 2 and 3 the same way for downloads.
        if (outcome.InstallCode == 3)
        {
            message += " " + L.T("Windows Update bazı hatalar bildirdi.");
        }
        if (reboot)
        {
            message += " " + L.T("Tamamlanması için yeniden başlatın.");
        }
        if (backup.Failure is not null)
        {
            message += " " + L.T($"Yedek alınamadı ({backup.Failure}); onayınızla yedeksiz kuruldu.");
        }
        return new DriverInstallResult(true, message, undo, null, reboot, restoreNote);
    }

    private DriverInstallResult Guarded(DriverUpdatePlan plan,
        DriverGuardKind kind, string why, string message) => new(
        false, message, Undo: null,
        Guard: new DriverGuardFailure(plan.UpdateId, kind, why, _time.GetUtcNow()));

    private async Task<(string? Folder, string? Failure)> BackupAsync(
        DriverUpdatePlan plan, CancellationToken ct)
    {
        IReadOnlyList<string> sources;
        switch (plan.Backup)
        {
            case DriverBackupKind.NotNeeded:
                return (null, null);
            case DriverBackupKind.NotPossible:
                return (null,
                    L.T("aygıt bulunamadığı için şu anki sürücü bilinmiyor"));
            case DriverBackupKind.ExportExtensions:
                sources = InstalledExtensionsFor(plan.Offer);
                // No installed extensions for this hardware id means there is nothing to back up,
                // which is not an error.
                if (sources.Count == 0)
                {
                    return (null, null);
                }
                break;
            default:
                // Only names that pass the store-package check are exported; if none do, the
                // backup fails rather than silently succeeding empty.
                sources = plan.PreviousInfs.Where(DriverBackupRules.IsOemInf).ToList();
                if (sources.Count == 0)
                {
                    return (null, L.T("yedeklenecek paket adı geçersiz"));
                }
                break;
        }

        var name = DriverBackupRules.FolderName(_time.GetLocalNow(), sources[0]);
        var folder = _backend.CreateBackupFolder(name, out string? error);
        if (folder is null)
        {
            return (null, L.T($"yedek klasörü oluşturulamadı: {error}"));
        }
        foreach (var inf in sources)
        {
            string sub = Path.Combine(folder, Path.GetFileNameWithoutExtension(inf));
            var result = await _backend.PnpUtilAsync(
                DriverBackupRules.ExportArgs(inf, sub),
                DriverBackupRules.ExportTimeout, ct).ConfigureAwait(false);
            // Any failed export discards the whole folder, so a backup is either complete for
            // every source or absent.
            if (DriverBackupRules.Interpret(result.ExitCode, result.TimedOut)
                    == PnpUtilOutcome.Failed
                // An export that produced no .inf could never be restored,
                // so it counts as a failed backup.
                || _backend.FindInfFiles(sub).Count == 0)
            {
                TryDelete(folder);
                return (null, L.T($"pnputil /export-driver {inf} başarısız ({(result.TimedOut ? L.T("zaman aşımı") : DriverBackupRules.Describe(result.ExitCode))})"));
            }
        }
        return (folder, null);
    }

    /// <summary>Every installed driver extension paired with the updated
    /// device's hardware id.</summary>
    private List<string> InstalledExtensionsFor(WuDriverOffer offer)
    {
        var extensions = new List<string>();
        foreach (string inf in _backend.ListOemInfs())
        {
            string text = _backend.ReadInf(inf);
            InfVersion? parsed = InfVersionParser.Parse(text);
            if (parsed is not null
                    && parsed.Class.Equals("Extension", StringComparison.OrdinalIgnoreCase)
                    && InfVersionParser.ContainsHardwareId(text, offer.HardwareId))
            {
                extensions.Add(inf);
            }
        }
        return extensions;
    }

    /// <summary>Store packages that are new in this install and match the
    /// accepted offer's date and version; the last fallback also requires the
    /// offer's hardware id.</summary>
    public List<InstalledInf> FindNewPackages(
        DriverUpdatePlan plan, IReadOnlyList<string> before,
        IReadOnlyList<string> after, IReadOnlyList<DeviceDriverState> states)
    {
        var offer = plan.Offer;
        var previous = new HashSet<string>(plan.PreviousInfs, StringComparer.OrdinalIgnoreCase);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var found = new List<InstalledInf>();

        // Each package is considered at most once across all three passes through the shared seen
        // set, and packages that were already present before the install are never taken as new.
        bool Consider(string inf, bool requireHardwareId)
        {
            if (!DriverBackupRules.IsOemInf(inf) || previous.Contains(inf) || !seen.Add(inf))
            {
                return false;
            }
            string text = _backend.ReadInf(inf);
            var parsed = InfVersionParser.Parse(text);
            if (parsed is null || !parsed.MatchesOffer(offer.DriverDate, offer.Version))
            {
                return false;
            }
            if (requireHardwareId && !InfVersionParser.ContainsHardwareId(text, offer.HardwareId))
            {
                return false;
            }
            // Names are stored lowercased so later comparisons and pnputil calls do not depend on
            // the casing Windows returned.
            found.Add(new InstalledInf(inf.ToLowerInvariant(),
                parsed.DriverVersion, parsed.DriverDate));
            return true;
        }

        var beforeSet = new HashSet<string>(before, StringComparer.OrdinalIgnoreCase);
        // First pass: packages that appeared during the install. Second: the packages the device
        // reports now, covering a package that existed before under a name the listing missed.
        // Third, only with a hardware id: any store package matching date, version and that id.
        foreach (string inf in after.Where(a => !beforeSet.Contains(a)))
        {
            Consider(inf, requireHardwareId: false);
        }
        if (found.Count == 0)
        {
            foreach (var state in states)
            {
                Consider(state.InfName, requireHardwareId: false);
            }
        }
        if (found.Count == 0 && offer.HardwareId.Length > 0)
        {
            foreach (string inf in after)
            {
                Consider(inf, requireHardwareId: true);
            }
        }
        return found;
    }

    private static string DescribeFailure(WuInstallOutcome o)
    {
        if (o.EulaBlocked)
        {
            return L.T("Bu güncellemenin lisans sözleşmesi kabul edilmemiş; Vallevan sizin yerinize kabul etmez. Ayarlar › Windows Update'ten kurun.");
        }
        if (o.Error is not null || o.HResult is not null)
        {
            return L.T($"Sürücü kurulamadı: {WindowsUpdateErrors.Describe(o.HResult, o.Error)}");
        }
        if (!o.Found)
        {
            return L.T("Güncelleme Windows Update'te artık bulunamadı (bu arada kurulmuş ya da geri çekilmiş olabilir); yeniden tarayın.");
        }
        // A download code other than 2 or 3 is reported as the download step's failure; otherwise
        // the failure is put on the install step.
        if (o.DownloadCode is { } download and not (2 or 3))
        {
            return L.T($"İndirme {WindowsUpdateErrors.ResultName(download)}: {WindowsUpdateErrors.Describe(o.DownloadHResult)}");
        }
        return L.T($"Kurulum {WindowsUpdateErrors.ResultName(o.InstallCode)}: {WindowsUpdateErrors.Describe(o.InstallHResult)}");
    }

    private async Task<IReadOnlyList<DeviceDriverState>> SafeStatesAsync(
        IReadOnlyList<string> ids, CancellationToken ct)
    {
        try
        {
            return await _backend.ReadDeviceDriversAsync(ids, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            // Any failure to read device states other than cancellation yields an empty list, so
            // reporting never turns a completed install or rollback into an error.
            return Array.Empty<DeviceDriverState>();
        }
    }

    private void TryWriteManifest(string folder, DriverUndo undo)
    {
        try
        {
            // A manifest that cannot be written is tolerated; the undo record returned to the
            // caller still carries the same data.
            _backend.WriteText(Path.Combine(folder, "vallevan-yedek.json"),
                JsonSerializer.Serialize(undo, ManifestJson));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private void TryDelete(string folder)
    {
        try
        {
            _backend.DeleteFolder(folder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>The static half of the rollback safety chain (shape and
    /// backup folder location), runnable without a device.</summary>
    public string? Validate(DriverUndo u)
    {
        // Without recorded new packages there is nothing Vallevan can remove by name, so the user is
        // pointed to Device Manager rather than guessing a package.
        if (u.NewInfs is null || u.NewInfs.Count == 0)
        {
            return L.T("Vallevan bu kurulumla gelen paketi belirleyemedi; Aygıt Yöneticisi'nde aygıta sağ tıklayıp Özellikler › Sürücü › Sürücüyü Geri Al'ı kullanın.");
        }
        if (u.NewInfs.Any(i => !DriverBackupRules.IsOemInf(i.Name))
            || (u.PreviousInfs ?? []).Any(i => !DriverBackupRules.IsOemInf(i)))
        {
            return L.T("Geri alma kaydı geçersiz (paket adları beklenen biçimde değil).");
        }
        if (u.BackupFolder is { } folder)
        {
            // The folder must lie under the backup root before it is trusted or read, so an edited
            // record cannot point pnputil at an arbitrary folder.
            if (!DriverBackupRules.IsBackupFolderUnder(_backend.BackupRoot, folder))
            {
                return L.T("Geri alma kaydındaki yedek klasörü Vallevan'ın yedek klasöründe değil; kullanılmadı.");
            }
            // An empty or missing folder is caught here rather than after the
            // removal step, so a hand-moved record cannot cause a packageless
            // add to update an unrelated installed device.
            if (!_backend.IsTrustedBackupFolder(folder))
            {
                return L.T($"Yedek klasörü bulunamadı ya da güvenilir değil: {folder}. Aygıt Yöneticisi › Sürücüyü Geri Al'ı kullanın.");
            }
            if (_backend.FindInfFiles(folder).Count == 0)
            {
                return L.T($"Yedek klasöründe sürücü paketi yok: {folder}.");
            }
        }
        return null;
    }

    /// <summary>
    /// Undoes one recorded driver install: the backed-up driver is added to
    /// the store, the packages Vallevan recorded are removed while they still
    /// match the record, the backed-up driver is installed on the device, and
    /// only then the update is hidden so Automatic Updates cannot silently
    /// put it back. The message reports the device's version as observed
    /// afterwards.
    /// </summary>
    public async Task<DriverRollbackResult> RollbackAsync(
        DriverUndo u, CancellationToken ct)
    {
        if (!_backend.IsElevated)
        {
            return new DriverRollbackResult(
                Vallevan.Core.Journal.UndoResult.Fail(L.T("Sürücüyü geri almak için Vallevan yönetici olarak çalışmalı.")),
                false, false);
        }

        string? error = Validate(u);
        if (error is not null)
        {
            return new DriverRollbackResult(Vallevan.Core.Journal.UndoResult.Fail(error),
                false, false);
        }

        // Confirmed removal: only packages Vallevan recorded as its own. There is
        // no fallback that takes whatever package is installed now.
        var verified = new List<string>();
        int alreadyGone = 0;
        // A package whose text can no longer be read counts as already removed, not as a mismatch,
        // so a partly finished earlier rollback can still run to completion.
        foreach (var ours in u.NewInfs)
        {
            string? text = _backend.ReadInf(ours.Name);
            if (text is null)
            {
                // The package is already gone.
                alreadyGone++;
                continue;
            }
            var parsed = InfVersionParser.Parse(text);
            // Class/date/version names only Vallevan's update: the device-bound
            // half was enforced when the package was found after the update.
            if (parsed is not null && parsed.MatchesOffer(ours.Date, ours.Version))
            {
                verified.Add(ours.Name);
            }
        }
        // Nothing verified and nothing already gone means every recorded package now holds a
        // different driver; the rollback stops before touching the store.
        if (verified.Count == 0 && alreadyGone == 0)
        {
            // Shape was already checked by Validate above.
            return new DriverRollbackResult(Vallevan.Core.Journal.UndoResult.Fail(L.T("Vallevan'ın kurduğu paket artık depoda farklı bir sürücü; hiçbir şey silinmedi. Aygıt Yöneticisi › Sürücüyü Geri Al'ı kullanın.")),
                false, false);
        }

        bool rebootRequired = false;

        if (u.BackupFolder is { } folder)
        {
            var add = await _backend.PnpUtilAsync(
                DriverBackupRules.AddArgs(folder, install: false),
                DriverBackupRules.AddTimeout, ct).ConfigureAwait(false);
            if (DriverBackupRules.Interpret(add.ExitCode, add.TimedOut)
                == PnpUtilOutcome.Failed)
            {
                return new DriverRollbackResult(Vallevan.Core.Journal.UndoResult.Fail(L.T($"Yedekteki sürücü depoya eklenemedi ({DriverBackupRules.Describe(add.ExitCode)}); hiçbir şey değiştirilmedi.")),
                    false, false);
            }
        }

        // Removal runs only after the backup is staged; a failure stops the rollback at once, so
        // the later install and hide steps never run on a half-removed state, and the reboot flag
        // gathered so far is still reported.
        foreach (var inf in verified)
        {
            var delete = await _backend.PnpUtilAsync(DriverBackupRules.DeleteArgs(inf),
                DriverBackupRules.DeleteTimeout, ct).ConfigureAwait(false);
            var outcome = DriverBackupRules.Interpret(delete.ExitCode, delete.TimedOut);
            if (outcome == PnpUtilOutcome.Failed)
            {
                return new DriverRollbackResult(Vallevan.Core.Journal.UndoResult.Fail(L.T($"Yeni sürücü paketi kaldırılamadı: {inf} ({(delete.TimedOut ? L.T("zaman aşımı") : DriverBackupRules.Describe(delete.ExitCode))}).")),
                    rebootRequired, false);
            }
            // A reboot-required exit is not a failure, but it is remembered.
            rebootRequired |= outcome == PnpUtilOutcome.OkRebootRequired;
        }
        string installerNote = "";
        // The second add with install: true runs after removal, so the backed-up driver is bound
        // to the device only once the newer package no longer outranks it in the store. A failed
        // install here is reported but is not fatal.
        if (u.BackupFolder is { } restoreFolder)
        {
            var install = await _backend.PnpUtilAsync(
                DriverBackupRules.AddArgs(restoreFolder, install: true),
                DriverBackupRules.AddTimeout, ct).ConfigureAwait(false);
            var installOutcome = DriverBackupRules.Interpret(install.ExitCode, install.TimedOut);
            rebootRequired |= installOutcome == PnpUtilOutcome.OkRebootRequired;
            if (installOutcome == PnpUtilOutcome.Failed)
            {
                installerNote = " " + L.T($"Yedekteki sürücü aygıta kurulamadı ({DriverBackupRules.Describe(install.ExitCode)}); Windows depodaki en uygun sürücüyü kullanır.");
            }
        }
        // The rescan's own result is ignored; it only asks Windows to re-enumerate devices so the
        // version read below reflects the removal and reinstall.
        await _backend.PnpUtilAsync(DriverBackupRules.ScanArgs,
            DriverBackupRules.ScanTimeout, ct).ConfigureAwait(false);

        bool hidden;
        // Hiding comes last, after the driver change succeeded. A failure to hide is swallowed to
        // false because the rollback itself already took effect; cancellation still propagates.
        try
        {
            hidden = await _backend.HideAsync(u.UpdateId, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            hidden = false;
        }

        var states = u.DeviceIds is { Count: > 0 }
            ? await SafeStatesAsync(u.DeviceIds, ct).ConfigureAwait(false)
            : Array.Empty<DeviceDriverState>();
        var after = states.FirstOrDefault(s => s.Version.Length > 0);

        string message;
        // The observed version wins over the reboot flag: if the device already reports the
        // previous version, no restart hint is given.
        if (after is not null && u.PreviousVersion is not null
            && string.Equals(after.Version, u.PreviousVersion, StringComparison.OrdinalIgnoreCase))
        {
            message = L.T($"{u.DeviceName} yeniden {u.PreviousVersion} sürümünü kullanıyor.");
        }
        else if (rebootRequired)
        {
            message = L.T($"{u.DeviceName}: değişiklik yeniden başlatınca tamamlanır.");
        }
        else if (after is not null)
        {
            message = L.T($"{u.DeviceName} şu an {after.Version} kullanıyor; yeniden başlatın, düzelmezse Aygıt Yöneticisi › Sürücüyü Geri Al.");
        }
        else if (u.PreviousInfs is { Count: 0 } && u.BackupFolder is null)
        {
            // The device had no recorded driver and no backup was taken, so
            // Windows falls back to the best driver in its own store.
            message = L.T($"{u.DeviceName}: yeni paket kaldırıldı; Windows depodaki en uygun (yerleşik) sürücüyü kullanır.");
        }
        else
        {
            message = L.T($"{u.DeviceName}: yeni paket kaldırıldı, önceki sürücü geri yüklendi.");
        }
        string hiddenNote = hidden ? " " + L.T("Güncelleme Windows Update'te gizlendi; kendiliğinden yeniden kurulmaz.") : "";
        return new DriverRollbackResult(Vallevan.Core.Journal.UndoResult.Ok(message + installerNote + hiddenNote), rebootRequired, hidden);
    }
}
