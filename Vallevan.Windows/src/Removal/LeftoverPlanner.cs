using Vallevan.Windows.Platform;
using Vallevan.Windows.Rules;
using Vallevan.Windows.Scanning;

namespace Vallevan.Windows.Removal;

/// <summary>
/// What stays behind after a program's own uninstaller (or with it gone): its install folder, the
/// shortcuts pointing into it and its uninstall entry. Folders go through <see cref="RemovalSafety"/>;
/// one that is refused is named in <see cref="UninstallPlan.SkippedFolder"/> instead.
/// </summary>
public sealed class LeftoverPlanner(RemovalSafety safety, FileProbe files, Func<string, IEnumerable<string>> listShortcuts,
    Func<string, string?> shortcutTarget)
{
    public static LeftoverPlanner Real(IRegistry registry, KnownFolders folders)
    {
        static string Special(Environment.SpecialFolder f) => Environment.GetFolderPath(f);
        var locations = new RemovalLocations(folders,
            [Special(Environment.SpecialFolder.MyDocuments), Special(Environment.SpecialFolder.MyPictures),
                Special(Environment.SpecialFolder.MyMusic), Special(Environment.SpecialFolder.MyVideos)],
            [Special(Environment.SpecialFolder.DesktopDirectory), Special(Environment.SpecialFolder.CommonDesktopDirectory)],
            WinPath.Combine(folders.UserProfile, "Downloads"), [AppContext.BaseDirectory.TrimEnd('\\', '/')]);
        return new LeftoverPlanner(new RemovalSafety(locations), FileProbe.Real(),
            dir =>
            {
                try { return Directory.Exists(dir) ? Directory.EnumerateFiles(dir, "*.lnk", SearchOption.AllDirectories).ToList() : []; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
            },
            path =>
            {
                try { return Vallevan.Windows.Parsing.ShellLinkParser.Parse(File.ReadAllBytes(path))?.TargetPath; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
            });
    }

    /// <summary>The uninstall command names a program file that no longer exists (msiexec entries never count).</summary>
    public static bool IsUninstallerMissing(InstalledProgram p, FileProbe files)
        => UninstallCommandSelector.Choose(p, files) is { IsMsi: false } c && WinPath.IsRooted(c.File) && !files.FileExists(c.File);

    /// <param name="liveKeys">The uninstall entries as they are now; another program's folder is never planned.</param>
    public UninstallPlan Plan(InstalledProgram p, IReadOnlyList<InstalledProgram> liveKeys)
    {
        string? folder = null, skipped = null;
        if (p.InstallLocation is { Length: > 0 } raw && WinPath.Clean(files.Expand(raw)).TrimEnd('\\', '/') is { Length: > 3 } install
            && files.DirectoryExists(install))
        {
            var others = liveKeys.Where(o => !o.Id.Equals(p.Id, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(o.InstallLocation))
                .Select(o => new OwnedFolder(WinPath.Clean(o.InstallLocation).TrimEnd('\\', '/'), o.DisplayName, o.Id)).ToList();
            if (safety.CheckFolder(install, FolderOrigin.InstallLocation, null, others) is null) folder = install;
            else skipped = install;
        }

        var shortcuts = folder is null ? [] : safety.Locations.ShortcutRoots
            .Where(r => !string.IsNullOrWhiteSpace(r)).SelectMany(listShortcuts)
            .Where(s => safety.IsRemovableShortcut(s) && shortcutTarget(s) is { } t
                && RemovalSafety.IsSameOrInside(WinPath.Clean(files.Expand(t)), folder))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        var missing = IsUninstallerMissing(p, files);
        // The uninstall entry is only removed once nothing of the program is left to run it.
        var stillListed = liveKeys.Any(k => k.Id.Equals(p.Id, StringComparison.OrdinalIgnoreCase));
        IReadOnlyList<RegistryDeletion> keys = stillListed && (missing || folder is null && skipped is null)
            ? [new RegistryDeletion(p.Root, p.Key, null)] : [];
        return new UninstallPlan(folder, skipped, shortcuts, keys, missing);
    }
}
