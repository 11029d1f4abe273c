using Vallevan.Core.Platform;
using Vallevan.Core.Scanning;
using Vallevan.Core.Settings;
using Vallevan.Core.Util;

namespace Vallevan.Core.Modules.Common;

/// <summary>
/// The directories an "everything else" walk starts from, and how it is allowed to go about it.
/// <para>
/// One list, so every module that walks the disk looks at the same folders and refuses the same ones. A cleaner
/// and an organiser that each invent their own list disagree about where your home directory ends.
/// </para>
/// </summary>
public static class ScanRoots
{
    /// <summary>
    /// Where a walk starts: the user's configured list, minus anything that is not there, or just the home
    /// directory when they have not said otherwise.
    /// </summary>
    public static IReadOnlyList<string> Resolve(PlatformServices services)
    {
        VallevanSettings settings = services.Settings.Current;
        // An empty configured list falls back to the home directory; configured entries are
        // expanded first.
        List<string> roots = settings.ScanRoots.Count == 0
            ? new() { services.Paths.Home }
            : settings.ScanRoots.Select(services.Paths.Expand).ToList();
        // Missing folders are dropped and duplicates removed, so the result can be empty when none
        // exists.
        return roots.Where(Directory.Exists).Distinct().ToList();
    }

    /// <summary>
    /// The rules every directory sweep obeys: symlinks are never followed, and the directories that are not the
    /// user's own to delete from — a repository, an installed dependency set, a build's throw-away output — are
    /// not entered at all, because removing one of them corrupts something the user did not ask about.
    /// </summary>
    public static WalkOptions Options(PlatformServices services, Action<string>? onDirectory = null)
    {
        WalkOptions options = new()
        {
            FollowSymlinks = false,
            OnDirectory = onDirectory,
        };
        // Names are skipped wherever they occur; user-set exclusions and the fixed paths below are
        // skipped by full path.
        options.ExcludeNames(SkippedDirectoryNames);
        options.ExcludePaths(services.Settings.Current.ExcludedPaths.Select(services.Paths.Expand));
        options.ExcludePaths(
        [
            // The desktop trash.
            Path.Combine(services.Paths.Home, ".local", "share", "Trash"),
            // A game library's install directory is a game the user did not ask to have cleaned.
            Path.Combine(services.Paths.Home, ".local", "share", "Steam"),
            // Flatpak keeps each program's data here; a generic sweep must not treat it as junk.
            Path.Combine(services.Paths.Home, ".var"),
            // Installed snaps, whose data directories live under ~/snap.
            Path.Combine(services.Paths.Home, "snap"),
        ]);
        return options;
    }

    /// <summary>
    /// The group an "everything else" finding is filed under: the top-level folder beneath the scan root it came
    /// from, so a ten-thousand-row list is browsable by the place the files are. A file that sits directly in a
    /// root groups under the root itself, shortened.
    /// </summary>
    public static string GroupFor(string filePath, IReadOnlyList<string> roots, AppPaths paths)
    {
        // The first matching root wins, so with nested roots the order of the list decides the
        // group.
        foreach (string root in roots)
        {
            if (PathUtil.IsUnder(filePath, root))
            {
                // The first segment of the path relative to the root, e.g. root /home/a and file
                // /home/a/Music/x/y.mp3 give "Music".
                string first = Path.GetRelativePath(root, filePath).Split(Path.DirectorySeparatorChar, 2)[0];
                string? parent = Path.GetDirectoryName(filePath);
                // Separators are trimmed before comparing so a root given with a trailing slash
                // still matches; the comparison is case-sensitive.
                bool directChild = parent is null ||
                    string.Equals(parent.TrimEnd(Path.DirectorySeparatorChar), root.TrimEnd(Path.DirectorySeparatorChar), StringComparison.Ordinal);
                return directChild
                    ? paths.Shorten(root)
                    : paths.Shorten(Path.Combine(root, first));
            }
        }

        // A file under no root groups by its own folder, or by itself when it has none.
        return Path.GetDirectoryName(filePath) ?? filePath;
    }

    /// <summary>
    /// Directory names an "everything else" sweep never descends into. Deleting a matching directory would
    /// destroy source control, vendored dependencies or a build that is asked to do nothing of the sort.
    /// </summary>
    public static readonly string[] SkippedDirectoryNames =
    [
        ".git", ".svn", ".hg",
        "node_modules",
        ".cache", ".gvfs",
        "__pycache__", ".dart_tool", ".gradle", ".nuget", ".npm", ".m2", ".cargo", ".rustup", ".pub-cache",
        ".Trash", "Trash", "lost+found",
    ];
}
