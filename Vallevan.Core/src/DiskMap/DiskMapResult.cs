namespace Vallevan.Core.DiskMap;

/// <summary>
/// A finished scan: the folder tree with its totals and the largest files. After a move to the
/// trash the page updates it in place (<see cref="RemoveFolder"/>, <see cref="RemoveFile"/>).
/// </summary>
public sealed class DiskMapResult
{
    private readonly List<DiskMapFile> _largest;

    public DiskMapResult(DiskMapNode root, IEnumerable<DiskMapFile> largestFiles,
        IReadOnlyList<string> unreadableSamples, IReadOnlyList<string> skippedMounts, TimeSpan duration)
    {
        // Scanners fill only the nodes' own sizes; the totals are built once here.
        root.ComputeTotals();
        Root = root;
        _largest = [.. largestFiles];
        UnreadableSamples = unreadableSamples;
        SkippedMounts = skippedMounts;
        Duration = duration;
    }

    public DiskMapNode Root { get; }
    public IReadOnlyList<DiskMapFile> LargestFiles => _largest;
    public IReadOnlyList<string> UnreadableSamples { get; }
    public IReadOnlyList<string> SkippedMounts { get; }
    public TimeSpan Duration { get; }

    public long TotalBytes => Root.Bytes;
    public long TotalFiles => Root.FileCount;
    public int TotalFolders => Root.FolderCount;
    public int UnreadableCount => Root.UnreadableCount;

    /// <summary>The node of a folder path inside this tree, or null.</summary>
    public DiskMapNode? FindFolder(string path)
    {
        var rootPath = Root.FullPath;
        var target = DiskPath.TrimEnd(path);
        if (string.Equals(target, rootPath, DiskPath.Comparison)) return Root;
        var prefix = rootPath[^1] is '/' or '\\' ? rootPath : rootPath + (rootPath.Contains('\\') ? '\\' : '/');
        if (!target.StartsWith(prefix, DiskPath.Comparison)) return null;
        DiskMapNode? node = Root;
        foreach (var part in target[prefix.Length..].Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries))
            if ((node = node.FindChild(part)) is null) return null;
        return node;
    }

    /// <summary>Takes a folder out of the tree and its files out of the largest-files list.</summary>
    public void RemoveFolder(DiskMapNode folder)
    {
        var path = folder.FullPath; // read before the node loses its parent
        folder.Parent?.RemoveChild(folder);
        var prefix = path[^1] is '/' or '\\' ? path : path + (path.Contains('\\') ? '\\' : '/');
        _largest.RemoveAll(f => f.Path.StartsWith(prefix, DiskPath.Comparison));
    }

    /// <summary>Takes one file out; <paramref name="bytes"/> is what its folder's totals lose (0 for a hard link).</summary>
    public void RemoveFile(string path, long bytes)
    {
        var cut = path.LastIndexOfAny(['/', '\\']);
        var folder = cut < 0 ? "" : path[..cut];
        // "/x" and "C:\x" live in the root itself, whose path keeps its separator.
        if (folder.IndexOfAny(['/', '\\']) < 0) folder = path[..(cut + 1)];
        FindFolder(folder)?.RemoveOwnFile(bytes);
        _largest.RemoveAll(f => string.Equals(f.Path, path, DiskPath.Comparison));
    }
}
