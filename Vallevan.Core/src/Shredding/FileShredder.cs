using System.Security.Cryptography;
using Vallevan.Core.Localization;
using Vallevan.Core.Util;

namespace Vallevan.Core.Shredding;

/// <summary>
/// Path-based shredder: each file's content is overwritten (1 pass random data, or zeros, ones,
/// random), flushed to disk, cut to zero length, renamed and deleted; folders are emptied that way
/// and removed. Links are removed, never followed. The guard is asked for every target and for
/// everything found inside a folder.
/// </summary>
public sealed class FileShredder
{
    /// <summary>
    /// At most 1 MiB is written per call. OverwriteAsync shrinks the buffer for smaller files.
    /// </summary>
    private const int BufferSize = 1 << 20;

    /// <summary>
    /// Not recursive, because FolderAsync recurses itself so that every entry passes the guard and
    /// directory links are not entered. IgnoreInaccessible is false, so an unreadable folder raises
    /// an error and gets reported instead of being silently left.
    /// </summary>
    private static readonly EnumerationOptions AllEntries = new()
    {
        RecurseSubdirectories = false,
        IgnoreInaccessible = false,
        AttributesToSkip = 0, // hidden and system files are shredded too
    };

    private readonly IShredGuard _guard;
    private readonly IShredPlatform? _platform;

    public FileShredder(IShredGuard guard, IShredPlatform? platform = null)
    {
        _guard = guard;
        _platform = platform;
    }

    /// <summary>Measures the given paths; missing and guarded ones go to <see cref="ShredPlan.Refused"/>.</summary>
    public ShredPlan Plan(IEnumerable<string> paths)
    {
        var targets = new List<ShredTarget>();
        var refused = new List<ShredRefusal>();
        // Case-insensitive on Windows, so "C:\A" and "c:\a" count once.
        var seen = new HashSet<string>(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        foreach (var raw in paths)
        {
            var text = raw.Trim().Trim('"');
            if (text.Length == 0) continue;
            string full;
            try { full = Normalize(text); }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                refused.Add(new(text, L.T("Geçerli bir yol değil.")));
                continue;
            }
            if (!seen.Add(full)) continue;

            // Links are checked before Directory.Exists, so a link to a folder is planned as one
            // entry and its target is never measured.
            var isLink = IsLink(full);
            var isDir = !isLink && Directory.Exists(full);
            if (!isDir && !isLink && !File.Exists(full)) { refused.Add(new(full, L.T("Bulunamadı."))); continue; }
            if (_guard.Refuse(full, isDir) is { } reason) { refused.Add(new(full, reason)); continue; }
            // A link counts as one file of zero bytes, since only the link is removed.
            if (!isDir) { targets.Add(new(full, false, 1, isLink ? 0 : new FileInfo(full).Length)); continue; }
            try
            {
                // IgnoreInaccessible is true here, so unreadable subfolders are missing from the
                // count. The walk still reports them.
                var files = new DirectoryInfo(full).EnumerateFiles("*", new EnumerationOptions
                {
                    RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint,
                }).Select(f => f.Length).ToList();
                targets.Add(new(full, true, files.Count, files.Sum()));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                refused.Add(new(full, ex.Message));
            }
        }
        // A path inside a listed folder is shredded with that folder.
        targets.RemoveAll(t => targets.Any(d => d.IsDirectory && !ReferenceEquals(d, t) && PathUtil.IsUnder(t.Path, d.Path)));
        return new ShredPlan(targets, refused);
    }

    /// <summary>Shreds the planned targets; cancelling leaves the file in progress in place and skips the rest.</summary>
    public async Task<ShredReport> ShredAsync(ShredPlan plan, ShredOptions options,
        IProgress<ShredProgress>? progress, CancellationToken ct)
    {
        // Passes below 1 become 1. Work is bytes times passes plus one unit per file. A 4 MB file
        // at 3 passes is 12 MB of byte units plus 1 unit at deletion.
        var run = new Run(this, Math.Max(1, options.Passes), progress, ct,
            plan.Targets.Sum(t => t.Bytes * Math.Max(1, options.Passes) + t.Files));
        var items = new List<ShredItem>();
        foreach (var target in plan.Targets)
        {
            if (run.Cancelled || ct.IsCancellationRequested)
            {
                run.Cancelled = true;
                var skipped = new ShredItem(target.Path, ShredItemStatus.Skipped, L.T("İptal edildi."));
                items.Add(skipped);
                run.Problems.Add(skipped);
                continue;
            }
            var before = run.Problems.Count;
            if (target.IsDirectory) await run.FolderAsync(target.Path).ConfigureAwait(false);
            else await run.FileAsync(target.Path).ConfigureAwait(false);
            var mine = run.Problems.Count - before;
            // A failed file target reuses its first problem under the planned path. A folder
            // reports how many entries inside were not shredded.
            items.Add(mine == 0 ? new(target.Path, ShredItemStatus.Shredded)
                : target.IsDirectory
                    ? new(target.Path, run.Cancelled ? ShredItemStatus.Skipped : ShredItemStatus.Failed, L.T($"İçinde {mine} öğe parçalanmadı."))
                    : run.Problems[before] with { Path = target.Path });
        }
        return new ShredReport
        {
            ShreddedFiles = run.Files,
            ShreddedFolders = run.Folders,
            BytesOverwritten = run.Bytes,
            Passes = run.Passes,
            Cancelled = run.Cancelled,
            Items = items,
            Problems = run.Problems,
            Warnings = run.Warnings,
        };
    }

    /// <summary>
    /// Trailing separators are removed so "C:\Temp\" and "C:\Temp" dedupe. A root such as "C:\"
    /// would shrink to "C:", so the root is kept.
    /// </summary>
    private static string Normalize(string path)
    {
        var full = Path.GetFullPath(path);
        var root = Path.GetPathRoot(full) ?? "";
        var trimmed = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return trimmed.Length < root.Length ? root : trimmed;
    }

    private static bool IsLink(string path)
    {
        // Symbolic links and junctions have a LinkTarget. If it cannot be read, the path is
        // handled as an ordinary entry.
        try { return new FileInfo(path).LinkTarget is not null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>Renames the entry to a random name in its folder, then deletes it.</summary>
    private static void RenameAndDelete(string path, bool directory)
    {
        // The random name stays in the same folder, so the move is a rename there.
        var renamed = Path.Combine(Path.GetDirectoryName(path) ?? "", Path.GetRandomFileName());
        try
        {
            // Only IOException is tolerated here. Other exceptions reach the caller's handler.
            if (directory) Directory.Move(path, renamed); else File.Move(path, renamed);
            path = renamed;
        }
        catch (IOException) { } // the old name stays; deletion still goes ahead
        if (directory) Directory.Delete(path); else File.Delete(path);
    }

    /// <summary>One shred run's counters and its walk.</summary>
    private sealed class Run(FileShredder owner, int passes, IProgress<ShredProgress>? progress, CancellationToken ct, long totalWork)
    {
        public int Passes => passes;
        public int Files, Folders;
        public long Bytes;
        public bool Cancelled;
        public List<ShredItem> Problems { get; } = [];
        public List<string> Warnings { get; } = [];
        private long _work;

        public async Task FolderAsync(string dir)
        {
            // Subfolders are not in the plan, so the guard is asked again for each one reached.
            if (owner._guard.Refuse(dir, true) is { } reason) { Problems.Add(new(dir, ShredItemStatus.Refused, reason)); return; }
            var before = Problems.Count;
            List<FileSystemInfo> entries;
            try { entries = [.. new DirectoryInfo(dir).EnumerateFileSystemInfos("*", AllEntries)]; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Problems.Add(new(dir, ShredItemStatus.Failed, ex.Message));
                return;
            }
            foreach (var entry in entries)
            {
                if (Cancelled) return;
                // A folder that is a link goes to FileAsync, which removes just the link.
                if (entry is DirectoryInfo && entry.LinkTarget is null) await FolderAsync(entry.FullName).ConfigureAwait(false);
                else await FileAsync(entry.FullName).ConfigureAwait(false);
            }
            // A folder that still holds something it could not shred stays.
            if (Cancelled || Problems.Count > before) return;
            try
            {
                RenameAndDelete(dir, directory: true);
                Folders++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Problems.Add(new(dir, ShredItemStatus.Failed, ex.Message));
            }
        }

        public async Task FileAsync(string path)
        {
            if (owner._guard.Refuse(path, false) is { } reason) { Problems.Add(new(path, ShredItemStatus.Refused, reason)); return; }
            try
            {
                if (IsLink(path))
                {
                    // Only the link goes; what it points to is not ours to destroy.
                    if (OperatingSystem.IsWindows() && Directory.Exists(path)) Directory.Delete(path); else File.Delete(path);
                    Files++;
                    return;
                }
                // Hard links share content, so overwriting changes every other name too. The run
                // continues but records a warning.
                if (owner._platform?.HardLinkCount(path) is > 1)
                    Warnings.Add(L.T($"{path}: bu dosyanın başka adları da vardı (sabit bağ); ortak içerik onlar için de üzerine yazıldı."));
                var attributes = File.GetAttributes(path);
                // Opening for write fails on a read-only file, so the flag is cleared first.
                if ((attributes & FileAttributes.ReadOnly) != 0) File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
                await OverwriteAsync(path).ConfigureAwait(false);
                RenameAndDelete(path, directory: false);
                Files++;
                Report(1, path);
            }
            catch (OperationCanceledException)
            {
                // Setting Cancelled stops the rest of the walk. This file may be partly
                // overwritten but keeps its name.
                Cancelled = true;
                Problems.Add(new(path, ShredItemStatus.Skipped, L.T("İptal edildi; içeriği kısmen değişmiş olabilir, silinmedi.")));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Problems.Add(new(path, ShredItemStatus.Failed, ex.Message));
            }
        }

        private async Task OverwriteAsync(string path)
        {
            // FileShare.None blocks other opens while writing. A buffer size of 1 turns off
            // FileStream's own buffering.
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None, 1);
            var length = stream.Length;
            // At least 1 so an empty file still gets a buffer, and at most 1 MiB, which keeps the
            // int cast exact. For example, a 300 KB file gets a 300 KB buffer.
            var buffer = new byte[(int)Math.Clamp(length, 1, BufferSize)];
            for (var pass = 0; pass < passes; pass++)
            {
                // The last pass is random; before it, zeros and ones take turns.
                var random = pass == passes - 1;
                // Filled once per pass. With 3 passes the order is zeros, 0xFF, random; with 1
                // pass it is random only.
                if (!random) Array.Fill(buffer, pass % 2 == 0 ? (byte)0x00 : (byte)0xFF);
                stream.Position = 0;
                for (long done = 0; done < length;)
                {
                    ct.ThrowIfCancellationRequested();
                    var n = (int)Math.Min(buffer.Length, length - done);
                    if (random) RandomNumberGenerator.Fill(buffer.AsSpan(0, n));
                    await stream.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
                    done += n;
                    Bytes += n;
                    Report(n, path);
                }
                // Every pass is flushed to disk, so each pattern reaches the device and not only
                // the last.
                stream.Flush(flushToDisk: true);
            }
            // No length is left behind to hint at what the file held.
            stream.SetLength(0);
        }

        private void Report(long work, string path)
        {
            _work += work;
            // Capped at 1. A run with no work reports 1.
            progress?.Report(new ShredProgress(totalWork > 0 ? Math.Min(1, (double)_work / totalWork) : 1, path));
        }
    }
}
