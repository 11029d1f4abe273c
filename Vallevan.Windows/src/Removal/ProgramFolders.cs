using Vallevan.Windows.Parsing;
using Vallevan.Windows.Platform;
using Vallevan.Windows.Rules;
using Vallevan.Windows.Scanning;

namespace Vallevan.Windows.Removal;

/// <summary>
/// Turns an <see cref="InstalledProgram"/> into the folders and files it owns
/// on disk: the install folder, the uninstallers' folders and the icon's
/// folder, each with a weight.
/// </summary>
public static class ProgramFolders
{
    public static IReadOnlyList<(string Folder, int Weight)> Of(
        InstalledProgram p, FileProbe files, bool strict)
    {
        string? install = Clean(p.InstallLocation, files);
        var found = new List<(string Folder, int Weight)>();

        // The install folder gets weight 3, above uninstaller folders (2) and the icon folder (1).
        if (install != null) found.Add((install, 3));

        void Add(string folder, int weight)
        {
            string? clean = Clean(folder, files);
            if (clean is null)
                return;
            // In strict mode a folder outside the install folder is dropped; without an install
            // folder, strict has no effect.
            if (strict && install != null && !RemovalSafety.IsSameOrInside(clean, install))
                return;
            // Folders are compared by normalized path, so the first entry, with the higher weight,
            // wins a duplicate.
            if (found.Any(x => LeftoverMatcher.NormalizePath(x.Folder) == LeftoverMatcher.NormalizePath(clean)))
                return;
            found.Add((clean, weight));
        }

        foreach (string file in Uninstallers(p, files))
        {
            Add(WinPath.DirectoryName(file), 2);
        }

        string? icon = Icon(p, files);
        if (icon != null) Add(WinPath.DirectoryName(icon), 1);

        return found;
    }

    public static IReadOnlyList<string> Files(InstalledProgram p, FileProbe files)
    {
        string? install = Clean(p.InstallLocation, files);

        var candidates = new List<string>();

        // The icon only counts when it is an executable.
        string? icon = Icon(p, files);
        if (icon != null && WinPath.Extension(icon) == ".exe")
            candidates.Add(icon);

        candidates.AddRange(Uninstallers(p, files));

        // Keep only files under the install folder, when there is one.
        return candidates
            .Where(f => install is null || RemovalSafety.IsSameOrInside(f, install))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// The uninstaller executables named by both uninstall strings, as rooted
    /// paths. MSI commands and interpreters such as rundll32 or cmd are skipped.
    /// </summary>
    private static IEnumerable<string> Uninstallers(InstalledProgram p, FileProbe files)
    {
        // Both strings are read, so one uninstaller may be returned twice; callers deduplicate.
        foreach (string? value in new[] { p.UninstallString, p.QuietUninstallString })
        {
            UninstallCommand? command = UninstallStringParser.Parse(value, files.Expand, files.FileExists);

            // An interpreter's folder is a system folder, not the program's, so it must not become
            // a removal target.
            if (command is { IsMsi: false } && WinPath.IsRooted(command.File)
                && !IsInterpreter(command.File))
            {
                yield return WinPath.Clean(command.File).Replace('/', '\\');
            }
        }
    }

    /// <summary>
    /// The file part of DisplayIcon (before any ",index"), expanded and
    /// cleaned; null unless it is rooted and an .exe, .ico or .dll.
    /// </summary>
    private static string? Icon(InstalledProgram p, FileProbe files)
    {
        if (string.IsNullOrWhiteSpace(p.DisplayIcon))
            return null;

        // DisplayIcon may carry an icon index, as in "C:\App\app.exe,0"; only the part before the
        // first comma is kept.
        string file = WinPath.Clean(files.Expand(p.DisplayIcon.Split(',')[0])).Replace('/', '\\');

        bool rooted = WinPath.IsRooted(file)
                      && WinPath.Extension(file) is ".exe" or ".ico" or ".dll";

        return rooted ? file : null;
    }

    /// <summary>
    /// Expands and cleans a folder path; null when it is empty, not rooted,
    /// or a volume root.
    /// </summary>
    private static string? Clean(string? dir, FileProbe files)
    {
        if (string.IsNullOrWhiteSpace(dir))
            return null;

        // Trailing separators are trimmed so "C:\App\" and "C:\App" compare equal, and "C:\"
        // becomes "C:" and is rejected.
        string clean = WinPath.Clean(files.Expand(dir)).Replace('/', '\\').TrimEnd('\\');

        // A length of 3 or less is a bare volume root such as "C:\", which must never be a removal
        // target.
        return WinPath.IsRooted(clean) && clean.Length > 3 ? clean : null;
    }

    private static bool IsInterpreter(string file) =>
        WinPath.FileName(file).ToLowerInvariant() is
            "rundll32.exe" or "explorer.exe" or "cmd.exe" or "powershell.exe" or "pwsh.exe"
                or "wscript.exe" or "cscript.exe" or "msiexec.exe";
}
