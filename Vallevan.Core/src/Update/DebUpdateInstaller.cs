/*
 * Installs a downloaded .deb update by passing its file path and SHA-256 to the privileged runner.
 * It returns quietly on success and otherwise throws an UpdateException whose localized message
 * depends on the runner's exit code.
 */
using Vallevan.Core.Localization;
using Vallevan.Core.Platform;

namespace Vallevan.Core.Update;

/// <summary>
/// Deb paketini, indirilen dosyanın yolu ve sağlama toplamıyla yetkili çalıştırıcı üzerinden kurar.
/// </summary>
public sealed class DebUpdateInstaller : IUpdateInstaller
{
    private readonly IPrivilegedRunner _privileged;

    public DebUpdateInstaller(IPrivilegedRunner privileged)
    {
        _privileged = privileged;
    }

    public async Task InstallAsync(DownloadedUpdate update, UpdateTarget target, string workDirectory, CancellationToken ct)
    {
        var result = await _privileged
            .InstallPackageFileAsync(update.FilePath, update.Sha256, ct)
            .ConfigureAwait(false);
        if (result.Success)
            return;
        // Exit code 126 selects the message that authorization was refused and the installed
        // version is unchanged; any other failure embeds the runner's ErrorSummary.
        var message = result.ExitCode == 126
            ? L.T("yetki verilmedi; kurulu sürüm değişmedi.")
            : L.T($"paket kurulamadı ({result.ErrorSummary}).");
        throw new UpdateException(message);
    }
}
