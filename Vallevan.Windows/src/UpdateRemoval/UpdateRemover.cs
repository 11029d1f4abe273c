/*
 * Removes an installed Windows update through an injected backend, reporting progress and
 * returning a result with a status, a restart flag, a message and the tool that decided it. wusa
 * runs first and its exit code is mapped to a status. Removed, NotInstalled and Cancelled end the
 * call there, while any other status falls through to DISM. DISM lists the packages, picks an
 * exact candidate or otherwise reads each similar package's details until one names the same KB,
 * and then removes it. Every outcome goes through Result, which appends a restart instruction
 * whenever a restart is needed.
 */
using Vallevan.Core.Localization;
using Vallevan.Core.Platform;
using Vallevan.Windows.Rules;

namespace Vallevan.Windows.UpdateRemoval;

/// <summary>
/// Kaldırma paketi. Önce wusa denenir; reddedilince DISM'in paket listesinde
/// güncelleştirmenin karşılığı aranır ve DISM ile kaldırılır.
/// </summary>
public sealed class UpdateRemover
{
    private readonly IUpdateRemovalBackend _backend;

    public UpdateRemover(IUpdateRemovalBackend backend)
    {
        _backend = backend;
    }

    public async Task<UpdateRemovalResult> RemoveAsync(
        InstalledUpdate update, IProgress<string>? progress, CancellationToken ct)
    {
        progress?.Report(L.T($"{update.Kb}: wusa ile kaldırılıyor…"));
        var wusa = await _backend.RunWusaAsync(UpdateRemovalRules.WusaArgs(update), ct)
            .ConfigureAwait(false);

        // On a timeout the exit code is not judged; the call is reported as refused, with advice
        // to restart and refresh.
        if (wusa.TimedOut)
        {
            return Result(update, UpdateRemovalStatus.Refused, false,
                L.T("wusa zaman aşımına uğradı; kaldırma sürüyor olabilir. Bilgisayarı yeniden başlatıp listeyi yenileyin."),
                "wusa");
        }

        var (status, reboot) = UpdateRemovalRules.JudgeWusa(wusa.ExitCode);
        // There is no default branch, so statuses other than these three, such as a refusal,
        // continue to the DISM path.
        switch (status)
        {
            case UpdateRemovalStatus.Removed:
                // A restart is flagged if wusa's exit code calls for one or if the backend reports
                // one already pending.
                return Result(update, status, reboot || _backend.RebootPending(),
                    L.T($"{update.Kb} kaldırıldı (wusa)."), "wusa");
            case UpdateRemovalStatus.NotInstalled:
                return Result(update, status, false,
                    L.T($"{update.Kb} bu bilgisayarda kurulu görünmüyor (zaten kaldırılmış olabilir)."),
                    "wusa");
            case UpdateRemovalStatus.Cancelled:
                return Result(update, status, false, L.T("Kaldırma iptal edildi."), "wusa");
        }

        progress?.Report(L.T(
            $"{update.Kb}: wusa kaldıramadı ({WindowsUpdateErrors.Hex(wusa.ExitCode)}); DISM paketleri aranıyor…"));
        var list = await _backend.RunDismAsync(UpdateRemovalRules.DismListArgs(), ct)
            .ConfigureAwait(false);

        var packages = UpdateRemovalRules.ParsePackages(list.StdOut);
        // The call stops here only when nothing parsed and the list command failed. A failed
        // command with some parsed packages still carries on, and an empty successful list ends at
        // the "not found" refusal below. A null method means neither tool removed anything.
        if (packages.Count == 0 && !list.Success)
        {
            return Result(update, UpdateRemovalStatus.Refused, false,
                L.T($"{update.Kb} kaldırılamadı: wusa reddetti ({WindowsUpdateErrors.Hex(wusa.ExitCode)}) ve DISM paket listesi okunamadı: {list.ErrorSummary}"),
                null);
        }

        var (exact, similar) = UpdateRemovalRules.Candidates(packages, update);
        // The first exact match wins, and the similar packages are only queried when there is
        // none.
        var cand = exact.FirstOrDefault();

        // KB daima paketin Description'ındadır; CBS paket adının içindeki yama
        // numarası farklı bir sayı olabilir. Aday paketleri tek tek okuyup KB'i
        // tutanı bul.
        if (cand is null)
        {
            foreach (var p in similar)
            {
                // Cancellation between per-package queries throws rather than returning a
                // Cancelled result.
                ct.ThrowIfCancellationRequested();
                var info = await _backend.RunDismAsync(
                    UpdateRemovalRules.DismInfoArgs(p.Identity), ct).ConfigureAwait(false);
                // The comparison ignores case, so "kb123" in the package details matches an update
                // whose Kb is "KB123".
                if (string.Equals(UpdateRemovalRules.KbOf(info.StdOut), update.Kb, StringComparison.OrdinalIgnoreCase))
                {
                    cand = p;
                    break;
                }
            }
        }

        if (cand is null)
        {
            return Result(update, UpdateRemovalStatus.Refused, false,
                L.T($"{update.Kb} kaldırılamadı: wusa reddetti ({WindowsUpdateErrors.Hex(wusa.ExitCode)}) ve DISM'de karşılığı bulunamadı. " +
                    $"Hizmet yığınıyla birleşik gelen bazı toplu güncelleştirmeler kaldırılamaz; " +
                    $"Ayarlar › Windows Update › Güncelleştirme geçmişi › Güncelleştirmeleri kaldır'ı " +
                    $"ya da Windows Kurtarma'daki \"En son kalite güncelleştirmesini kaldır\"ı deneyin."),
                null);
        }

        // Checked before any removal command, so servicing-stack packages are never sent to DISM
        // removal.
        if (cand.IsServicingStack)
        {
            // SSU kaldırılmaz: Windows bunları kalıcı kurar.
            return Result(update, UpdateRemovalStatus.Permanent, false,
                L.T($"{update.Kb} bir hizmet yığını güncelleştirmesi (SSU): Windows bunları kalıcı kurar, kaldırılamaz."),
                "DISM");
        }

        progress?.Report(L.T($"{update.Kb}: DISM ile kaldırılıyor ({cand.Identity})…"));
        var dism = await _backend.RunDismAsync(UpdateRemovalRules.DismRemoveArgs(cand.Identity), ct)
            .ConfigureAwait(false);

        if (dism.TimedOut)
        {
            return Result(update, UpdateRemovalStatus.Refused, false,
                L.T("DISM zaman aşımına uğradı; kaldırma sürüyor olabilir. Bilgisayarı yeniden başlatıp listeyi yenileyin."),
                "DISM");
        }

        var (dStatus, dReboot) = UpdateRemovalRules.JudgeDism(dism.ExitCode);
        // The default arm covers every remaining status and includes the hex exit code and DISM's
        // error summary.
        return dStatus switch
        {
            UpdateRemovalStatus.Removed => Result(update, dStatus,
                dReboot || _backend.RebootPending(),
                L.T($"{update.Kb} kaldırıldı (DISM, {cand.Identity})."), "DISM"),
            UpdateRemovalStatus.Cancelled => Result(update, dStatus, false,
                L.T("Kaldırma iptal edildi."), "DISM"),
            UpdateRemovalStatus.Permanent => Result(update, dStatus, false,
                L.T($"{update.Kb} kalıcı olarak işaretli bir paket: Windows kaldırılmasına izin vermiyor."),
                "DISM"),
            _ => Result(update, dStatus, false,
                L.T($"{update.Kb} kaldırılamadı: DISM {WindowsUpdateErrors.Hex(dism.ExitCode)} koduyla bitti. {dism.ErrorSummary}"),
                "DISM"),
        };
    }

    /// <summary>
    /// When reboot is true the restart sentence is appended to the message, so "KB123 removed
    /// (wusa)." gains a trailing instruction to restart.
    /// </summary>
    private static UpdateRemovalResult Result(
        InstalledUpdate update, UpdateRemovalStatus status, bool reboot, string message, string? method)
        => new(update, status, reboot,
            reboot ? $"{message} {L.T("Kaldırmayı tamamlamak için bilgisayarı yeniden başlatın.")}" : message,
            method);
}
