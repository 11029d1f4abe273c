using Vallevan.Windows.Removal;

namespace Vallevan.Windows.InstallMonitor;

/// <summary>
/// The difference between two snapshots, expressed as the chores it represents.
/// </summary>
/// <remarks>
/// A new directory is reported once, not once per file in it. "This install made a hundred
/// files" is not something anyone read - "this install made this directory" is. Everything
/// under such a directory is accounted for that way, and its size is still added to
/// <see cref="InstallChanges.AddedBytes"/> so the total stays honest.
/// </remarks>
public static class InstallDiffer
{
    public static InstallChanges Compare(InstallSnapshot before, InstallSnapshot after)
    {
        // Path keys here must match the file loop below, or a new directory's files would also be
        // listed one by one.
        var dirs = TopMost(
            from kv in after.Files where kv.Value.IsDirectory && !before.Files.ContainsKey(kv.Key)
            select kv.Value.Path,
            p => p,
            (child, parent) => RemovalSafety.IsInside(child, parent));

        var addedFiles = new List<AddedFile>();
        var modified = new List<string>();
        var addedBytes = 0L;
        var addedCount = 0;

        foreach (var (id, entry) in after.Files)
        {
            if (entry.IsDirectory)
            {
                continue;
            }

            if (before.Files.TryGetValue(id, out var was))
            {
                // A path that was a directory before and is a file now is neither added nor
                // modified.
                if (!was.IsDirectory && (was.Size != entry.Size || was.LastWriteUtc != entry.LastWriteUtc))
                {
                    modified.Add(entry.Path);
                }

                continue;
            }

            // Counted before the directory check so bytes inside new directories still reach the
            // total.
            addedBytes += entry.Size;
            addedCount++;

            // Inside a new directory, it is reported by the directory.
            if (dirs.Any(d => RemovalSafety.IsInside(entry.Path, d)))
            {
                continue;
            }

            addedFiles.Add(new AddedFile(entry.Path, entry.Size));
        }

        // A child of a reported key is covered by the parent.
        var keys = TopMost(
            from kv in after.Keys where !before.Keys.ContainsKey(kv.Key) select kv.Value,
            k => k.Key,
            (child, parent) => child.Root == parent.Root &&
                               child.Key.StartsWith(parent.Key + "\\", StringComparison.OrdinalIgnoreCase));

        var addedValues = new List<SnapshotValue>();
        var changedValues = new List<SnapshotValue>();

        // Values are matched by id, so a value whose data changed is reported only as changed,
        // never as added.
        foreach (var (id, value) in after.Values)
        {
            if (before.Values.TryGetValue(id, out var was))
            {
                if (!string.Equals(was.Data, value.Data, StringComparison.Ordinal))
                {
                    changedValues.Add(value);
                }

                continue;
            }

            // Inside a key the installer created, it is covered by that key.
            if (keys.Any(k => k.Root == value.Root &&
                              (value.Key.Equals(k.Key, StringComparison.OrdinalIgnoreCase) ||
                               value.Key.StartsWith(k.Key + "\\", StringComparison.OrdinalIgnoreCase))))
            {
                continue;
            }

            addedValues.Add(value);
        }

        // Every list is sorted so repeated runs on the same snapshots give the same order.
        return new InstallChanges
        {
            AddedDirectories = dirs.OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList(),
            AddedFiles = addedFiles.OrderBy(f => f.Path, StringComparer.OrdinalIgnoreCase).ToList(),
            ModifiedFiles = modified.OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList(),
            AddedKeys = keys.OrderBy(k => k.Display, StringComparer.OrdinalIgnoreCase).ToList(),
            AddedValues = addedValues.OrderBy(v => v.Id, StringComparer.Ordinal).ToList(),
            ChangedValues = changedValues.OrderBy(v => v.Id, StringComparer.Ordinal).ToList(),
            AddedServices = (from kv in after.Services where !before.Services.ContainsKey(kv.Key) select kv.Value)
                .OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ToList(),
            AddedTasks = (from kv in after.Tasks where !before.Tasks.ContainsKey(kv.Key) select kv.Value)
                .OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ToList(),
            AddedFirewallRules = (from kv in after.FirewallRules where !before.FirewallRules.ContainsKey(kv.Key)
                                  select kv.Value)
                .OrderBy(r => r.Id, StringComparer.OrdinalIgnoreCase).ToList(),
            AddedBytes = addedBytes,
            AddedFileCount = addedCount
        };
    }

    /// <remarks>
    /// Items are taken in order of the length of their <paramref name="path"/>, shortest first,
    /// so a parent is always kept before any of its children and those are then skipped.
    /// </remarks>
    private static List<T> TopMost<T>(IEnumerable<T> items, Func<T, string> path, Func<T, T, bool> inside)
    {
        var kept = new List<T>();

        // A child path is longer than its parent, so sorting by length puts parents first; equal
        // lengths keep input order.
        foreach (var item in items.OrderBy(i => path(i).Length))
        {
            // Each item is checked against all kept items, so this is quadratic in the number of
            // new entries.
            if (kept.Any(r => inside(item, r)))
            {
                continue; // already covered by something at least as high
            }

            kept.Add(item);
        }

        return kept;
    }
}
