using Vallevan.Windows.Platform;

namespace Vallevan.Windows.Rules;

/// <summary>
/// What an uninstall will clean up for one program, decided before any of it is done: the leftover
/// folder to delete, the folder that was judged and skipped, the shortcuts and registry keys to
/// remove, and whether the program's uninstaller was missing.
/// </summary>
public sealed record UninstallPlan(
    string? LeftoverFolder,
    string? SkippedFolder,
    IReadOnlyList<string> Shortcuts,
    IReadOnlyList<RegistryDeletion> RegistryKeys,
    bool UninstallerMissing)
{
    /// <summary>
    /// SkippedFolder and UninstallerMissing are not considered, so a plan that only records a skip
    /// still counts as empty.
    /// </summary>
    public bool IsEmpty => LeftoverFolder is null && Shortcuts.Count == 0 && RegistryKeys.Count == 0;
}
