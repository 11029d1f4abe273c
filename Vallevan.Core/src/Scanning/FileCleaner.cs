namespace Vallevan.Core.Scanning;

/// <param name="BytesFreed">Bytes released by deleted files. A link counts nothing.</param>
/// <param name="FilesDeleted">Files removed.</param>
/// <param name="DirectoriesDeleted">Directories removed.</param>
/// <param name="Errors">Items that could not be removed and why. Never fatal — a locked file is skipped and the rest proceeds, because the alternative is aborting a cleanup half way.</param>
public sealed record CleanupOutcome(long BytesFreed, int FilesDeleted, int DirectoriesDeleted, IReadOnlyList<string> Errors)
{
    public CleanupOutcome Plus(CleanupOutcome other) => new(
        BytesFreed + other.BytesFreed,
        FilesDeleted + other.FilesDeleted,
        DirectoriesDeleted + other.DirectoriesDeleted,
        [.. Errors, .. other.Errors]);

    /// <summary>
    /// True only when no item failed, whatever was freed.
    /// </summary>
    public bool Success => Errors.Count == 0;

    /// <summary>
    /// Identity for Plus: adding it changes no totals.
    /// </summary>
    public static readonly CleanupOutcome Nothing = new(0, 0, 0, []);
}

/// <summary>
/// Deletions for the cleanup callers.
///
/// <para>
/// <b>Nothing here follows links.</b> Deleting "the contents of a temp folder" is the
/// classic mistake: the folder is a junction to somewhere that actually matters, and the
/// removal walks in and takes the real data out. <see cref="DirectoryWalker"/> reports
/// reparse points as <c>IsLink</c> and <see cref="FileCleaner.DeleteDirectoryContents"/>
/// refuses to descend into them — and a link that is *itself* selected gets unlinked,
/// never recursed through.
/// </para>
/// </summary>
public static class FileCleaner
{
    /// <summary>
    /// Deletes the given files. A path that does not exist is skipped silently — by the
    /// time a cleanup caller gets here, "already gone" is the state it wanted.
    /// </summary>
    public static CleanupOutcome DeleteFiles(IEnumerable<string> paths, CancellationToken ct = default)
    {
        long freed = 0;
        int count = 0;
        var errors = new List<string>();

        foreach (var path in paths)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                var fi = new FileInfo(path);
                // A missing path is neither counted nor reported as an error.
                if (!fi.Exists) continue;
                // A link's own length is not counted as freed, since deleting it releases no
                // target data.
                long size = DirectoryWalker.IsLink(fi) ? 0 : fi.Length;
                fi.Delete();
                freed += size;
                count++;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // The failure is recorded and the loop moves on, so one locked file never stops
                // the rest.
                errors.Add($"{path}: {e.Message}");
            }
        }

        return new CleanupOutcome(freed, count, 0, errors);
    }

    /// <summary>
    /// Empties a directory by deleting every file directly and indirectly inside it, and
    /// removes now-empty directories under it.
    ///
    /// <para>
    /// <paramref name="filter"/> decides *whether a file is deleted at all* — a file that
    /// fails it is left in place and its directory is not removed. It is not a selector
    /// for what "counts" inside the folder.
    /// </para>
    /// </summary>
    public static CleanupOutcome DeleteDirectoryContents(
        string dir,
        Func<FileEntry, bool>? filter = null,
        bool removeEmptySubdirectories = true,
        CancellationToken ct = default)
    {
        if (!Directory.Exists(dir)) return CleanupOutcome.Nothing;

        // The list is materialised before any deletion, so removing files never alters the
        // enumeration being walked.
        var files = DirectoryWalker.EnumerateFiles(dir, new WalkOptions(), ct)
            .Where(f => filter is null || filter(f))
            .Select(f => f.Path)
            .ToList();

        var outcome = DeleteFiles(files, ct);

        if (!removeEmptySubdirectories) return outcome;

        // Runs after file deletion, so directories emptied by it can be removed. A directory still
        // holding a filtered-out file is never empty and stays.
        int removed = RemoveEmptySubdirectories(dir, ct);
        return outcome with { DirectoriesDeleted = outcome.DirectoriesDeleted + removed };
    }

    /// <summary>
    /// Deletes a directory and everything in it. Deliberately takes an explicit top-level
    /// directory and never a pattern.
    /// </summary>
    public static CleanupOutcome DeleteDirectory(string dir, CancellationToken ct = default)
    {
        if (!Directory.Exists(dir)) return CleanupOutcome.Nothing;

        var di = new DirectoryInfo(dir);
        // Checked before any recursion so that a selected link is only unlinked and never walked
        // through.
        if (DirectoryWalker.IsLink(di))
        {
            // Unlink it. Recursing into a junction removes its *target*, which is the
            // opposite of what "delete this folder" means here.
            try { di.Delete(); return new CleanupOutcome(0, 0, 1, Array.Empty<string>()); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            { return new CleanupOutcome(0, 0, 0, [$"{dir}: {e.Message}"]); }
        }

        // Files are removed one by one first so locked ones land in Errors individually. The
        // recursive delete then handles whatever is left.
        var outcome = DeleteDirectoryContents(dir, ct: ct);
        try
        {
            Directory.Delete(dir, recursive: true);
            return outcome with { DirectoriesDeleted = outcome.DirectoriesDeleted + 1 };
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // The per-file results are kept even when the final directory delete fails.
            return outcome with { Errors = [.. outcome.Errors, $"{dir}: {e.Message}"] };
        }
    }

    /// <summary>
    /// Removes every empty directory under <paramref name="root"/>, children before
    /// parents, never <paramref name="root"/> itself. Links are never entered.
    /// </summary>
    public static int RemoveEmptySubdirectories(string root, CancellationToken ct = default)
    {
        int removed = 0;
        // Recurses before testing emptiness, so children are removed first and a parent emptied by
        // that is removed in the same pass.
        foreach (var child in DirectoryWalker.TopLevelDirectories(root))
        {
            ct.ThrowIfCancellationRequested();
            removed += RemoveEmptySubdirectories(child.FullName, ct);
            try
            {
                // Any failure, including a race where the directory filled or vanished, just
                // leaves the directory in place and is not counted.
                if (!child.EnumerateFileSystemInfos().Any())
                { child.Delete(); removed++; }
            }
            catch (Exception) { /* locked or gone — not this caller's problem */ }
        }
        return removed;
    }
}
