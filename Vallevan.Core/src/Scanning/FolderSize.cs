namespace Vallevan.Core.Scanning;

/// <summary>A folder's aggregate size, file count and newest mtime (UTC).</summary>
public readonly record struct FolderSize(long Bytes, int Files, DateTime NewestWriteUtc = default);

public static class FolderSizer
{
    /// <summary>
    /// Total size of a folder tree, walked through DirectoryWalker.
    /// </summary>
    public static FolderSize Measure(string dir, WalkOptions? options = null,
                                     CancellationToken ct = default)
    {
        long total = 0;
        int files = 0;
        // Stays default when the tree has no files, so an empty folder measures as (0, 0,
        // default).
        DateTime newest = default;
        foreach (var e in DirectoryWalker.EnumerateFiles(dir, options, ct))
        {
            total += e.Length;
            files++;
            if (e.LastWriteUtc > newest) newest = e.LastWriteUtc;
        }
        return new FolderSize(total, files, newest);
    }

    /// <summary>
    /// Each immediate sub-directory of <paramref name="root"/> with its
    /// FULL recursive size, largest first.
    /// </summary>
    public static IReadOnlyList<(DirectoryInfo Dir, FolderSize Size)> MeasureChildren(
        string root, WalkOptions? options = null, CancellationToken ct = default)
    {
        var list = new List<(DirectoryInfo, FolderSize)>();
        foreach (var d in DirectoryWalker.TopLevelDirectories(root))
        {
            // Checked between children as well, so a cancel lands before the next sub-tree is
            // started even if the walker yields nothing.
            ct.ThrowIfCancellationRequested();
            list.Add((d, Measure(d.FullName, options, ct)));
        }
        // OrderByDescending is stable, so equal-sized folders keep the order TopLevelDirectories
        // returned them in.
        return list.OrderByDescending(r => r.Item2.Bytes).ToList();
    }
}
