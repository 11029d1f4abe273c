/*
 * Coordinates checking for and applying updates. CheckAsync fetches releases and lets
 * UpdateSelector pick a candidate for the target's asset kind, and InstallAsync downloads that
 * candidate into DownloadDirectory and hands the result to the installer. Both methods turn the
 * failures they catch into result objects with localized reasons rather than throwing, and only
 * caller-requested cancellation escapes from CheckAsync. The download directory is wiped before
 * each download, after a failed download and after every install attempt, but only when its path
 * has the expected shape.
 */
using Vallevan.Core.Localization;

namespace Vallevan.Core.Update;

public sealed class Updater
{
    private readonly IUpdateService _service;
    private readonly IUpdateInstaller? _installer;

    /// <summary>
    /// installedVersion is normalized once here, so every CheckAsync compares against the same
    /// form.
    /// </summary>
    public Updater(IUpdateService service, UpdateTarget target, IUpdateInstaller? installer,
                   string installedVersion, string downloadDirectory)
    {
        _service = service;
        _installer = installer;
        Target = target;
        InstalledVersion = AppVersion.Normalize(installedVersion);
        DownloadDirectory = downloadDirectory;
    }

    public string InstalledVersion { get; }

    public UpdateTarget Target { get; }

    public string DownloadDirectory { get; }

    /// <summary>
    /// Needs both an installer and a target that reports it can apply updates; InstallAsync refuses
    /// otherwise.
    /// </summary>
    public bool CanInstall => _installer is not null && Target.CanApply;

    public async Task<UpdateCheckResult> CheckAsync(CancellationToken ct)
    {
        try
        {
            var releases = await _service.GetReleasesAsync(ct).ConfigureAwait(false);
            var candidate = UpdateSelector.Select(releases, InstalledVersion, Target.Asset);
            return candidate is null
                ? new UpdateCheckResult(UpdateCheckStatus.UpToDate)
                : new UpdateCheckResult(UpdateCheckStatus.Available, candidate);
        }
        catch (UpdateException ex)
        {
            return new UpdateCheckResult(UpdateCheckStatus.Failed, Reason: ex.Message);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // An OperationCanceledException while ct is not cancelled is reported as a failure,
            // while caller cancellation propagates.
            return new UpdateCheckResult(UpdateCheckStatus.Failed,
                Reason: L.T($"beklenmeyen hata ({ex.Message})."));
        }
    }

    public async Task<UpdateInstallResult> InstallAsync(UpdateCandidate candidate,
                                                        IProgress<UpdateProgress>? progress,
                                                        CancellationToken ct)
    {
        if (!CanInstall || _installer is null)
            return UpdateInstallResult.Fail(L.T(
                $"Bu kopya kendini güncelleyemiyor ({Target.Reason}); " +
                $"yeni sürümü {"https://indir.evvozo.com/"} adresinden indirebilirsiniz."));

        // Guards against a candidate picked for another asset kind, e.g. a WindowsSetup asset
        // offered to a LinuxDeb target.
        if (candidate.Kind != Target.Asset)
            return UpdateInstallResult.Fail(L.T("Seçilen paket bu kuruluma uymuyor; güncellemeleri yeniden denetleyin."));

        DownloadedUpdate downloaded;
        try
        {
            // Clearing first keeps leftovers from an earlier attempt out of the new download.
            ResetDownloadDirectory();
            downloaded = await _service
                .DownloadAsync(candidate, DownloadDirectory, progress, ct)
                .ConfigureAwait(false);
        }
        catch (UpdateIntegrityException ex)
        {
            ResetDownloadDirectory();
            return UpdateInstallResult.Fail(L.T($"Güncelleme doğrulanamadı: {ex.Message}"));
        }
        catch (Exception ex) when (ex is UpdateException or IOException or UnauthorizedAccessException)
        {
            ResetDownloadDirectory();
            return UpdateInstallResult.Fail(L.T($"Güncelleme indirilemedi: {ex.Message}"));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            ResetDownloadDirectory();
            return UpdateInstallResult.Fail(L.T("Güncelleme iptal edildi."));
        }
        catch (Exception ex)
        {
            ResetDownloadDirectory();
            return UpdateInstallResult.Fail(
                L.T($"Güncelleme indirilemedi: beklenmeyen hata ({ex.Message})."));
        }

        try
        {
            // Zero counts mark the install stage, which reports no byte progress here.
            progress?.Report(new UpdateProgress(UpdateStage.Installing, 0, 0));
            await _installer.InstallAsync(downloaded, Target, DownloadDirectory, ct).ConfigureAwait(false);
        }
        catch (UpdateException ex)
        {
            return UpdateInstallResult.Fail(L.T($"Güncelleme kurulamadı: {ex.Message}"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return UpdateInstallResult.Fail(L.T($"Güncelleme kurulamadı: {ex.Message}"));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return UpdateInstallResult.Fail(L.T("Güncelleme iptal edildi; kurulu sürüm değişmedi."));
        }
        catch (Exception ex)
        {
            return UpdateInstallResult.Fail(
                L.T($"Güncelleme kurulamadı: beklenmeyen hata ({ex.Message})."));
        }
        finally
        {
            // Runs after success and after every failure, so the downloaded package is removed
            // either way.
            ResetDownloadDirectory();
        }

        // A deb install reports no restart; other kinds ask the caller to relaunch AppExecutable.
        var restart = Target.Kind != InstallKind.LinuxDeb;
        return new UpdateInstallResult(
            true,
            L.T($"Vallevan {candidate.VersionText} kuruldu."),
            Target.AppExecutable,
            restart);
    }

    public int CleanupLeftovers()
    {
        // Returns 0 without touching the disk for deb installs, targets that cannot apply updates,
        // or a missing directory.
        if (!Target.CanApply || Target.Kind == InstallKind.LinuxDeb || Target.Directory is null)
            return 0;
        return FileSwap.CleanupLeftovers(Target.Directory,
            [.. Target.BinaryNames, .. Target.CompanionNames]);
    }

    private void ResetDownloadDirectory()
    {
        try
        {
            // E.g. "/tmp/Vallevan/guncelleme/" trims to leaf "guncelleme" and parent "Vallevan",
            // which passes because the parent is compared ignoring case, while
            // "/tmp/vallevan/Guncelleme" fails the case-sensitive leaf check.
            var full = Path.GetFullPath(DownloadDirectory);
            var leaf = Path.GetFileName(full.TrimEnd(Path.DirectorySeparatorChar));
            var parent = Path.GetFileName(Path.GetDirectoryName(full.TrimEnd(Path.DirectorySeparatorChar)));
            // Deletes only when the path ends in "guncelleme" under a "vallevan" parent, so a
            // misconfigured path cannot wipe an unrelated folder.
            if (!string.Equals(leaf, "guncelleme", StringComparison.Ordinal)
                || !string.Equals(parent, "vallevan", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            // IO and access errors are swallowed and leave the folder in place, so the next reset
            // tries again.
            if (Directory.Exists(full))
                Directory.Delete(full, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
