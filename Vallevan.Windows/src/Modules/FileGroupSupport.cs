using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Scanning;
using Vallevan.Core.Util;
using Vallevan.Windows.Rules;
using Microsoft.Win32;

namespace Vallevan.Windows.Modules;

/// <summary>
/// Shared plumbing for the scan-and-delete modules (browser cache, Adobe, shell leftovers,
/// wallpaper cache, notification database...): expands the rule engine's named sources into
/// actual files on disk and builds the corresponding findings.
/// </summary>
internal static class FileGroupSupport
{
    /// <summary>
    /// Upper bound on the number of paths we keep per finding (only a preview is shown anyway —
    /// a user can easily have tens of thousands of cache files). The full delete list lives
    /// in the serialized Payload.
    /// </summary>
    private const int ItemsCap = 5000;

    /// <summary>
    /// Enumerates every regular file described by <paramref name="sources" /> (reparse points
    /// skipped, per-directory enumeration errors tolerated). When <paramref name="minAgeDays" /> is
    /// set, only files whose modification time is at least that old (UTC, matching
    /// <see cref="FileEntry.LastWriteUtc" />) are kept — for the modules that must not touch recent
    /// caches.
    /// </summary>
    public static List<FileEntry> Collect(IReadOnlyList<JunkSource> sources, int? minAgeDays, CancellationToken ct, out int inaccessibleDirectories)
    {
        var result = new List<FileEntry>();
        var errors = 0;
        // Cutoff is computed once per call so every source is judged against the same instant;
        // with minAgeDays = 7 at 12:00 UTC, a file written six days ago is kept out and one
        // written eight days ago is kept.
        DateTime? cutoff = minAgeDays is int d ? DateTime.UtcNow.AddDays(-d) : null;
        foreach (var source in sources)
        {
            ct.ThrowIfCancellationRequested();
            // Sources whose directory is null, empty or absent are skipped silently and do not
            // count toward inaccessibleDirectories.
            if (string.IsNullOrEmpty(source.Directory) || !Directory.Exists(source.Directory))
            {
                continue;
            }

            if (source.Pattern is null)
            {
                var opts = new WalkOptions
                {
                    OnError = (_, _) => errors++
                };
                foreach (var file in DirectoryWalker.EnumerateFiles(source.Directory, opts, ct))
                {
                    // Strictly newer than the cutoff is excluded, so a file exactly minAgeDays old
                    // is still collected.
                    if (cutoff is { } c && file.LastWriteUtc > c)
                    {
                        continue;
                    }
                    result.Add(file);
                }
                continue;
            }

            // Pattern sources are single-level: no recursion, and AttributesToSkip is cleared so
            // hidden and system files match too; links are filtered separately below.
            var enumOptions = new EnumerationOptions
            {
                IgnoreInaccessible = true,
                AttributesToSkip = FileAttributes.None,
                RecurseSubdirectories = false
            };
            try
            {
                foreach (var path in Directory.EnumerateFiles(source.Directory, source.Pattern, enumOptions))
                {
                    ct.ThrowIfCancellationRequested();
                    // A file that vanishes or is locked between listing and FileInfo counts as one
                    // error but does not stop the rest of the directory.
                    try
                    {
                        var info = new FileInfo(path);
                        if (DirectoryWalker.IsLink(info))
                        {
                            continue;
                        }
                        var entry = new FileEntry(info.FullName, info.Length, info.LastWriteTimeUtc);
                        if (cutoff is { } cut && entry.LastWriteUtc > cut)
                        {
                            continue;
                        }
                        result.Add(entry);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        errors++;
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                errors++;
            }
        }
        // Directory-walk errors and per-file failures are summed into this one count, so it can
        // exceed the number of directories.
        inaccessibleDirectories = errors;
        return result;
    }

    /// <summary>
    /// Items and Payload are built from the same list, so the preview is always the first ItemsCap
    /// paths of what Apply will delete.
    /// </summary>
    public static Finding ToFinding(
        string moduleId,
        string id,
        string group,
        string title,
        string detail,
        List<FileEntry> files,
        bool selectedByDefault,
        bool requiresElevation,
        IEnumerable<string> directoriesForEmptyCleanup,
        string? lockingProcess,
        string? path = null)
    {
        // Materialised once so Items and Payload share the same ordering and no second projection
        // is needed.
        var allPaths = files.Select(f => f.Path).ToList();

        // Items (display only, capped) and Payload (full list, used by Apply) are kept separate
        // so a 48,000-file browser cache doesn't blow up an IPC message into tens of megabytes.
        return new Finding
        {
            Id = id,
            ModuleId = moduleId,
            Group = group,
            Title = title,
            Detail = detail,
            Path = path,
            SizeBytes = files.Sum(f => f.Length),
            ItemCount = files.Count,
            Items = allPaths.Count <= ItemsCap ? allPaths : allPaths.Take(ItemsCap).ToList(),
            Severity = Severity.Low,
            SelectedByDefault = selectedByDefault,
            RequiresElevation = requiresElevation,
            CanFix = true,
            Timestamp = files.Count == 0 ? null : new DateTimeOffset(DateTime.SpecifyKind(files.Max(f => f.LastWriteUtc), DateTimeKind.Utc)),
            Payload = new FileGroupPayload(allPaths, directoriesForEmptyCleanup.ToList(), lockingProcess)
        };
    }

    public static FixOutcome Delete(Finding finding, FileGroupPayload payload, CancellationToken ct)
    {
        // Files are deleted before the empty-directory pass, otherwise those directories would
        // still hold files and nothing would be removed.
        var result = FileCleaner.DeleteFiles(payload.Files, ct);

        // Remove directories that ended up empty after files were deleted — but only the ones the
        // module asked about.
        foreach (var dir in payload.DirectoriesForEmptyCleanup)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                if (Directory.Exists(dir))
                {
                    FileCleaner.RemoveEmptySubdirectories(dir, ct);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Can't remove the directory itself — leave it, there's nothing else to do here.
            }
        }

        // Any skipped file marks the outcome as unsuccessful even though the freed bytes are still
        // reported.
        if (result.Errors.Count == 0)
        {
            return new FixOutcome(finding, true, result.BytesFreed, null);
        }

        // Only the first error path is shown, shortened to 120 characters, to keep the message
        // short.
        var first = result.Errors[0];
        var detail = L.T($"{result.Errors.Count} dosya atlandı (kilitli ya da erişilemez); {result.FilesDeleted} dosya silindi, {SizeFormatter.Format(result.BytesFreed)} açıldı. Örnek: {PathUtil.Ellipsize(first, 120)}");
        return new FixOutcome(finding, false, result.BytesFreed, detail);
    }
}
