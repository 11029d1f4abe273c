using Vallevan.Core.Localization;
using Vallevan.Windows.Platform;

namespace Vallevan.Windows.Scanning;

/// <summary>
/// One program started at sign-in: a Run/RunOnce value (<see cref="IsRegistry"/>) or a file in a
/// Startup folder. The on/off state lives in the StartupApproved value
/// (<see cref="ApprovedRoot"/>/<see cref="ApprovedKey"/>, named like the entry); RunOnce has none.
/// </summary>
public sealed record StartupEntry(
    StartupSource Source,
    string Name,
    string Command,
    string? FilePath,
    string? TargetPath,
    bool Enabled,
    DateTimeOffset? DisabledAt,
    RegistryRoot Root,
    string RegistryKey,
    RegistryRoot ApprovedRoot,
    string? ApprovedKey)
{
    public string Id => $"{Source}:{Name}";

    public bool IsRegistry => Source is not (StartupSource.UserFolder or StartupSource.CommonFolder);

    public bool IsMachineWide => Source is not (StartupSource.UserRun or StartupSource.UserRunOnce or StartupSource.UserFolder);

    public bool CanToggle => ApprovedKey is not null;

    public string GroupLabel => IsMachineWide ? L.T("Tüm kullanıcılar için") : L.T("Bu kullanıcı için");

    public string SourceLabel => Source switch
    {
        StartupSource.UserFolder => L.T("Başlangıç klasörü"),
        StartupSource.CommonFolder => L.T("Ortak Başlangıç klasörü"),
        _ => RegistryRootNames.Display(Root, RegistryKey),
    };
}
