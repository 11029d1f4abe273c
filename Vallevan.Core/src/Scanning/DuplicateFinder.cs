using System.Security.Cryptography;

namespace Vallevan.Core.Scanning;

/// <summary>
/// A set of files that are byte-for-byte identical, proven by SHA-256.
/// </summary>
public sealed record DuplicateGroup(long FileSize, string Sha256, IReadOnlyList<FileEntry> Files)
{
    /// <summary>How much disk the group occupies beyond its one real copy.</summary>
    public long WastedBytes => FileSize * (Files.Count - 1);
}

/// <summary>
/// Finds exact byte-for-byte duplicates.
///
/// The input is assumed to have been deduplicated on <b>(volume serial, file index)</b>
/// already by <see cref="DirectoryWalker.EnumerateFiles"/> — two <i>paths</i> to the
/// same inode are the same file, and counting them as duplicates would invite
/// deleting the one remaining copy and destroying the data.
///
/// Pipeline, elimination at each stage:
/// <list type="number">
/// <item><b>Size</b> — no locality with content, one index pass, eliminates the vast majority.</item>
/// <item><b>Hash of the first 64 KiB</b> — catches most of what size missed and lets
///   the expensive pass below run over a fraction of the bytes.</item>
/// <item><b>Full SHA-256</b> — only for files larger than 64 KiB. Files of 64 KiB or
///   less are already fully hashed by the partial pass; rehashing them doubles the IO
///   for nothing.</item>
/// </list>
/// </summary>
public static class DuplicateFinder
{
    /// <summary>
    /// Chunk size for the partial pass, and also the read buffer and FileStream buffer size used by
    /// HashAsync for every pass.
    /// </summary>
    private const int PartialBytes = 64 * 1024;

    /// <param name="minSize">Files smaller than this are never considered.</param>
    /// <param name="progress">Called with (done, total) as the file-content work proceeds.</param>
    public static async Task<IReadOnlyList<DuplicateGroup>> FindAsync(
        IEnumerable<FileEntry> files,
        long minSize,
        IProgress<(int done, int total)>? progress = null,
        CancellationToken ct = default,
        int parallelism = 4)
    {
        // Stage 1. A minimum of 1 keeps empty files out even when minSize is zero or negative,
        // since every empty file matches every other. Only sizes shared by two or more files
        // survive.
        var candidates = files
            .Where(f => f.Length >= Math.Max(1, minSize))
            .GroupBy(f => f.Length)
            .Where(g => g.Count() > 1)
            .SelectMany(g => g)
            .ToList();

        // Progress reports against total * 2 because each candidate can be counted once per stage.
        // Files eliminated after the partial pass are never counted again, so done can finish
        // below the reported total.
        int total = candidates.Count;
        int done = 0;
        if (total == 0)
            return Array.Empty<DuplicateGroup>();

        // ---- stage 2: partial hash ------------------------------------------
        var partial = new Dictionary<FileEntry, string>();
        await Parallel.ForEachAsync(candidates,
            new ParallelOptions { MaxDegreeOfParallelism = parallelism, CancellationToken = ct },
            async (f, token) =>
            {
                // A null hash means the file could not be read; it is left out of the dictionary
                // and so drops out of every later stage.
                var h = await HashAsync(f.Path, PartialBytes, token).ConfigureAwait(false);
                lock (partial)
                { if (h is not null) partial[f] = h; }
                progress?.Report((Interlocked.Increment(ref done), total * 2));
            }).ConfigureAwait(false);

        // Groups on length as well as hash, so two files with equal first 64 KiB but different
        // sizes never meet in the full pass.
        var full = partial
            .GroupBy(kv => (kv.Key.Length, kv.Value))
            .Where(g => g.Count() > 1)
            .Select(g => g.Select(kv => kv.Key).ToList())
            .ToList();

        // ---- stage 3: full hash, only for files the partial hash could not settle
        var result = new List<DuplicateGroup>();
        foreach (var group in full)
        {
            // Cancellation is checked between groups; the parallel loops below observe the token
            // within a group.
            ct.ThrowIfCancellationRequested();
            long size = group[0].Length;

            // Example: a 40,000-byte file was read to the end by the partial pass, so its partial
            // hash is already the full SHA-256.
            if (size <= PartialBytes)
            {
                // The partial hash already covered every byte of it.
                result.Add(new DuplicateGroup(size, partial[group[0]], group.OrderBy(f => f.LastWriteUtc).ToList()));
                // Advances done without reporting, keeping the count in step for the next report
                // from a later group.
                Interlocked.Add(ref done, group.Count);
                continue;
            }

            // A fresh dictionary per group, so hashes from other sizes cannot mix into this
            // group's buckets.
            var hashed = new Dictionary<FileEntry, string>();
            await Parallel.ForEachAsync(group,
                new ParallelOptions { MaxDegreeOfParallelism = parallelism, CancellationToken = ct },
                async (f, token) =>
                {
                    // long.MaxValue reads until end of file, so the whole content is hashed.
                    var h = await HashAsync(f.Path, long.MaxValue, token).ConfigureAwait(false);
                    lock (hashed)
                    { if (h is not null) hashed[f] = h; }
                    progress?.Report((Interlocked.Increment(ref done), total * 2));
                }).ConfigureAwait(false);

            // Within one partial group, files can still split into several full-hash groups or
            // none. Each group's files are ordered oldest write first.
            result.AddRange(hashed
                .GroupBy(kv => kv.Value)
                .Where(g => g.Count() > 1)
                .Select(g => new DuplicateGroup(size, g.Key,
                    g.Select(kv => kv.Key).OrderBy(f => f.LastWriteUtc).ToList())));
        }

        // Largest reclaimable space first.
        return result.OrderByDescending(g => g.WastedBytes).ToList();
    }

    /// <summary>
    /// Lowercase hex SHA-256 of up to <paramref name="maxBytes"/> from the start of the
    /// file. <c>long.MaxValue</c> hashes the whole file. <c>null</c> if unreadable.
    /// </summary>
    public static async Task<string?> HashAsync(string path, long maxBytes, CancellationToken ct)
    {
        try
        {
            await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, PartialBytes,
                FileOptions.SequentialScan | FileOptions.Asynchronous);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[PartialBytes];

            long remaining = maxBytes;
            // Stops on reaching maxBytes or end of file. A file shorter than maxBytes hashes only
            // what it holds.
            while (remaining > 0)
            {
                // The cast is safe because the value never exceeds the buffer length.
                int want = (int)Math.Min(buffer.Length, remaining);
                int n = await fs.ReadAsync(buffer.AsMemory(0, want), ct).ConfigureAwait(false);
                if (n == 0) break;
                hash.AppendData(buffer, 0, n);
                remaining -= n;
            }

            // Hex string is lowercase, matching the documented format.
            return Convert.ToHexStringLower(hash.GetHashAndReset());
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
