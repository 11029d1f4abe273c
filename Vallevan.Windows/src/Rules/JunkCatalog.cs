using Vallevan.Core.Scanning;
using Vallevan.Core.Settings;
using Vallevan.Windows.Platform;

namespace Vallevan.Windows.Rules;

/// <summary>A directory to read, optionally keeping only entries matching a pattern.</summary>
public sealed record JunkSource(string Directory, string? Pattern = null)
{
    /// <summary>Without a pattern the entire tree is counted, so emptied subfolders are not left
    /// behind. With one, only matching files are removed and directories never are.</summary>
    public bool Recursive => Pattern is null;
}

/// <summary>
/// Data, not code: one entry here becomes a cleanable item in the UI's category list.
/// </summary>
public sealed record JunkGroupSpec(
    string Id,                                  // demo table + search (internet-cache, shader-cache, ...)
    string Group,                               // tooltip grouping (Browser, Shell, System, Windows, Apps)
    string Title,                               // UI list item
    string Detail,                              // tooltip
    IReadOnlyList<JunkSource> Sources,
    bool SelectedByDefault = true,
    bool RequiresElevation = false,
    int? MinAgeDays = null,
    JunkKind Kind = JunkKind.Files,
    bool RemoveEmptyDirectories = true);

/// <summary>Everything a catalog entry needs: the resolved folders, the saved settings, and the
/// two environment seams (file metadata and directory listing).</summary>
public sealed record JunkCatalogContext(
    KnownFolders Folders,
    VallevanSettings Settings,
    FileProbe Files,
    Func<string, IEnumerable<string>>? ListDirectories,
    IReadOnlyList<string>? SteamLibraries)
{
    /// <summary>Production context over the real filesystem.</summary>
    public static JunkCatalogContext Real(KnownFolders folders, VallevanSettings settings,
        IReadOnlyList<string>? steamLibraries = null) =>
        new(folders, settings, FileProbe.Real(),
            RealListDirectories,
            steamLibraries ?? Array.Empty<string>());

    /// <summary>
    /// Lists only the immediate subdirectories of dir, as full paths. ToList reads them all when
    /// this method is called, so callers get a fixed snapshot instead of a lazy sequence that would
    /// read the disk again on every enumeration. Folders added or removed afterwards do not show up
    /// in the list.
    /// </summary>
    private static IEnumerable<string> RealListDirectories(string dir) =>
        DirectoryWalker.TopLevelDirectories(dir).Select(d => d.FullName).ToList();
}
