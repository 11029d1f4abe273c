using System.Security;

namespace Vallevan.Core.Scanning;

public sealed class WalkOptions
{
    public bool SkipHiddenDirectories { get; set; }
    /// <summary>
    /// Bare names, matched exactly and case-sensitively on every platform.
    /// </summary>
    public HashSet<string> ExcludedDirectoryNames { get; } = new(StringComparer.Ordinal);
    /// <summary>Excluded directory paths, normalized with a trailing separator. Comparison
    /// follows the host filesystem's case rule (OrdinalIgnoreCase on Windows, Ordinal elsewhere).</summary>
    public List<string> ExcludedPaths { get; } = [];
    public bool FollowSymlinks { get; set; }
    /// <summary>A filter rejects the whole subtree from being walked, not merely from the result.</summary>
    public Func<string, bool>? DirectoryFilter { get; set; }
    public Action<string, Exception>? OnError { get; set; }
    public Action<string>? OnDirectory { get; set; }
    /// <summary>
    /// The root is depth 0 and a subdirectory is entered only while depth &lt; MaxDepth: 0 lists
    /// only the root's files, 1 adds its direct children.
    /// </summary>
    public int MaxDepth { get; set; } = int.MaxValue;

    /// <summary>Directories whose name matches (exact, ordinal) are never descended.</summary>
    public WalkOptions ExcludeNames(params string[] names)
    {
        foreach (string n in names)
        {
            ExcludedDirectoryNames.Add(n);
        }
        return this;
    }

    public WalkOptions ExcludePaths(IEnumerable<string> paths)
    {
        foreach (string p in paths)
        {
            // Stored normalized so IsPathExcluded can use a plain prefix test.
            ExcludedPaths.Add(NormalizePrefix(p));
        }
        return this;
    }

    /// <summary>True if the path lies inside or is one of the excluded directories.</summary>
    internal bool IsPathExcluded(string fullPath)
    {
        if (ExcludedPaths.Count == 0)
        {
            return false;
        }
        // Trailing-separator match: excluding "...\Temp" must not swallow "...\TempApp".
        string probe = NormalizePrefix(fullPath);
        foreach (string e in ExcludedPaths)
        {
            // Because the probe is normalized too, the excluded directory itself matches: "X\"
            // starts with "X\".
            if (probe.StartsWith(e, PathComparison))
            {
                return true;
            }
        }
        return false;
    }

    internal static StringComparison PathComparison =>
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    internal static string NormalizePrefix(string path)
    {
        // Trimming then appending exactly one separator makes "X", "X\" and "X/" compare equal.
        string full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return full + Path.DirectorySeparatorChar;
    }
}

/// <summary>
/// Enumerates a directory tree without following links, going past unreadable
/// entries and reporting them instead of aborting.
/// Iterative, so deep trees cannot overflow the stack.
/// </summary>
public static class DirectoryWalker
{
    /// <summary>
    /// Each directory is listed on its own; recursion is done by the explicit stack below.
    /// </summary>
    static readonly EnumerationOptions EnumOptions = new()
    {
        IgnoreInaccessible = true,
        RecurseSubdirectories = false,
        ReturnSpecialDirectories = false,
        AttributesToSkip = FileAttributes.None, // reparse points must be seen, not skipped: IsLink filters them
    };

    /// <summary>
    /// Streams every file under <paramref name="root"/> with its size and last-write
    /// time. A directory below <see cref="WalkOptions.MaxDepth"/> is never opened.
    /// </summary>
    public static IEnumerable<FileEntry> EnumerateFiles(string root, WalkOptions? options = null, CancellationToken ct = default)
    {
        options ??= new WalkOptions();
        // A missing root yields an empty sequence, and OnError is not called.
        if (!Directory.Exists(root))
        {
            yield break;
        }

        Stack<(string Dir, int Depth)> pending = new();
        // Depth-first: the last subdirectory pushed is walked next, so order follows the stack,
        // not the listing.
        pending.Push((root, 0));

        while (pending.Count > 0)
        {
            // Checked once per directory, so cancellation takes effect between directories, not
            // mid-listing.
            ct.ThrowIfCancellationRequested();
            (string dir, int depth) = pending.Pop();
            // Called before the directory is opened, so it also fires for directories that then
            // fail.
            options.OnDirectory?.Invoke(dir);

            IEnumerable<FileSystemInfo> entries;
            try
            {
                entries = new DirectoryInfo(dir).EnumerateFileSystemInfos("*", EnumOptions);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or SecurityException)
            {
                options.OnError?.Invoke(dir, e); // DirectoryNotFound is an IOException
                continue;
            }

            using IEnumerator<FileSystemInfo> it = entries.GetEnumerator();
            while (true)
            {
                FileSystemInfo entry;
                try
                {
                    if (!it.MoveNext())
                    {
                        break;
                    }
                    entry = it.Current;
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    options.OnError?.Invoke(dir, e);
                    // An error mid-listing abandons the rest of this directory; entries already
                    // yielded stand.
                    break;
                }

                // Links are dropped before the directory test, so a linked directory is neither
                // entered nor listed, and a linked file is not yielded.
                if (!options.FollowSymlinks && IsLink(entry))
                {
                    continue; // never follow links; a cyclic one would never end
                }

                if (entry is DirectoryInfo subDir)
                {
                    // The caller's filter runs last, so it sees only directories that passed every
                    // other rule.
                    if (depth >= options.MaxDepth || options.ExcludedDirectoryNames.Contains(subDir.Name))
                    {
                        continue;
                    }
                    // Dot-names count as hidden on every platform, alongside the Hidden attribute.
                    if (options.SkipHiddenDirectories && (subDir.Name.StartsWith('.') || (subDir.Attributes & FileAttributes.Hidden) != 0))
                    {
                        continue;
                    }
                    if (options.IsPathExcluded(subDir.FullName))
                    {
                        continue;
                    }
                    if (options.DirectoryFilter is not null && !options.DirectoryFilter(subDir.FullName))
                    {
                        continue;
                    }
                    pending.Push((subDir.FullName, depth + 1));
                }
                else if (entry is FileInfo file)
                {
                    long size;
                    DateTime lastWrite;
                    try
                    {
                        // Read here, after listing: a file removed since then is reported to
                        // OnError and skipped.
                        size = file.Length;
                        lastWrite = file.LastWriteTimeUtc;
                    }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                    {
                        options.OnError?.Invoke(file.FullName, e);
                        continue;
                    }
                    yield return new FileEntry(file.FullName, size, lastWrite);
                }
            }
        }
    }

    /// <summary>
    /// Immediate child directories of <paramref name="root"/>, links excluded.
    /// An unreadable root yields nothing.
    /// </summary>
    public static IEnumerable<DirectoryInfo> TopLevelDirectories(string root)
    {
        if (!Directory.Exists(root))
        {
            yield break;
        }
        {
            IEnumerable<DirectoryInfo> children;
            try
            {
                children = new DirectoryInfo(root).EnumerateDirectories("*", EnumOptions);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // An unreadable root gets no error callback, just an empty result.
                yield break;
            }
            foreach (DirectoryInfo d in children)
            {
                if (!IsLink(d))
                {
                    yield return d;
                }
            }
        }
    }

    /// <summary>
    /// True for any reparse point (junctions included) or symbolic link. An entry whose
    /// attributes cannot be read counts as a link.
    /// </summary>
    public static bool IsLink(FileSystemInfo info)
    {
        try
        {
            return (info.Attributes & FileAttributes.ReparsePoint) != 0 || info.LinkTarget is not null;
        }
        catch
        {
            // An entry of unknown kind is treated as a link and so is never followed.
            return true;
        }
    }
}
