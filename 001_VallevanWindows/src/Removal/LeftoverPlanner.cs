using System.Runtime.Versioning;
using Vallevan.Windows.Parsing;
using Vallevan.Windows.Platform;
using Vallevan.Windows.Rules;
using Vallevan.Windows.Scanning;

namespace Vallevan.Windows.Removal;

/// <summary>
/// The program list's "remove with leftovers" plan for one program, made after its uninstaller ran: the
/// uninstall keys still there, the install folder (when it is safe to delete), and the Start menu and desktop
/// shortcuts that point into it. Reads only; the uninstall module does the deleting.
/// </summary>
public sealed class LeftoverPlanner(IRemovalEnvironment env)
{
    private readonly RemovalSafety _safety = new(env.Locations);

    [SupportedOSPlatform("windows")]
    public static LeftoverPlanner Real(IRegistry registry, KnownFolders folders) =>
        new(new WindowsRemovalEnvironment(registry, folders));

    /// <summary>
    /// True when the entry names an uninstaller file that is no longer on disk (the program was deleted by
    /// hand). An MSI entry always has msiexec, and an entry without any uninstall command is not "missing".
    /// </summary>
    public static bool IsUninstallerMissing(InstalledProgram p, FileProbe files)
    {
        if (p.WindowsInstaller && UninstallCommandSelector.ProductCode(p) is not null) return false;
        var commands = new[] { p.UninstallString, p.QuietUninstallString }
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => UninstallStringParser.Parse(s, files.Expand, files.FileExists))
            .ToList();
        if (commands.Count == 0 || commands.Any(c => c is { IsMsi: true })) return false;
        // An unparsable command names no file; only a rooted, absent file is proof the uninstaller is gone.
        var files2 = commands.Where(c => c is not null).Select(c => c!.File).ToList();
        return files2.Count > 0 && files2.All(f => WinPath.IsRooted(f) && !files.FileExists(files.Expand(f)));
    }

    /// <param name="p">The program being removed.</param>
    /// <param name="live">The uninstall entries read after its uninstaller ran.</param>
    public UninstallPlan Plan(InstalledProgram p, IReadOnlyList<InstalledProgram> live)
    {
        var keys = live.Where(e => e.Id.Equals(p.Id, StringComparison.OrdinalIgnoreCase)
                || (e.Root == p.Root && string.Equals(e.ParentKeyName, p.KeyName, StringComparison.OrdinalIgnoreCase)))
            .Select(e => new RegistryDeletion(e.Root, e.Key, null))
            .ToList();

        var others = LeftoverScanner.Others(RemovalTarget.ForProgram(p), live);
        var owned = new LeftoverScanner(env, _safety).OwnedFolders(others);
        string? leftover = null, skipped = null;
        var folder = ProgramFolders.Of(p, env.Files, strict: true).FirstOrDefault(f => f.Weight == 3).Folder;
        if (folder is not null && env.Files.DirectoryExists(folder))
        {
            if (_safety.CheckFolder(folder, FolderOrigin.InstallLocation, NameForms.For(p, folder), owned) is null)
                leftover = folder;
            else
                skipped = folder;
        }

        var files = ProgramFolders.Files(p, env.Files);
        var shortcuts = new List<string>();
        foreach (var root in _safety.Locations.ShortcutRoots.Where(r => !string.IsNullOrWhiteSpace(r)).Distinct(StringComparer.OrdinalIgnoreCase))
            foreach (var link in env.ListShortcuts(root))
            {
                if (!_safety.IsRemovableShortcut(link)) continue;
                ShellLinkInfo? info;
                try { info = env.ReadShortcut(link); }
                catch (Exception) { continue; }
                var target = info?.ResolveTarget(WinPath.DirectoryName(link), env.Files.Expand);
                if (string.IsNullOrWhiteSpace(target)) continue;
                if ((leftover ?? folder) is { } dir && RemovalSafety.IsSameOrInside(target, dir)
                    || files.Any(f => LeftoverMatcher.NormalizePath(f) == LeftoverMatcher.NormalizePath(target)))
                    shortcuts.Add(link);
            }

        return new UninstallPlan(leftover, skipped, shortcuts, keys, IsUninstallerMissing(p, env.Files));
    }
}
