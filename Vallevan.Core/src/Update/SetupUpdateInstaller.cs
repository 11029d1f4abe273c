using Vallevan.Core.Localization;

namespace Vallevan.Core.Update;

/// <summary>
/// Windows: runs the downloaded setup program quietly over the installed copy, then checks that the
/// installed version is the one the update carried.
/// </summary>
public sealed class SetupUpdateInstaller : IUpdateInstaller
{
    /// <summary>The setup program's argument for a run without its progress window.</summary>
    public const string QuietArgument = "--sessiz";

    /// <summary>Exit code Windows gives when the user declines the elevation prompt.</summary>
    private const int ElevationCancelled = 1223;

    private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(10);

    private readonly ISetupLauncher _launcher;
    private readonly Func<string?> _installedVersion;

    public SetupUpdateInstaller(ISetupLauncher launcher, Func<string?> installedVersion)
    {
        _launcher = launcher;
        _installedVersion = installedVersion;
    }

    public async Task InstallAsync(DownloadedUpdate update, UpdateTarget target, string workDirectory, CancellationToken ct)
    {
        var exit = await _launcher.RunAsync(update.FilePath, QuietArgument, Timeout, ct).ConfigureAwait(false);
        if (exit == ElevationCancelled)
            throw new UpdateException(L.T("yetki verilmedi; kurulu sürüm değişmedi."));
        if (exit != 0)
            throw new UpdateException(L.T($"kurulum programı {exit} koduyla bitti."));
        var installed = _installedVersion();
        if (ReleaseVersion.Parse(installed) != update.Candidate.Version)
            throw new UpdateException(L.T($"kurulum bitti ama kurulu sürüm {installed ?? "?"}, beklenen {update.Candidate.VersionText}."));
    }
}
