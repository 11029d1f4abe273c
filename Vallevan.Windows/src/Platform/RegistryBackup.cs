using Vallevan.Core.Platform;

namespace Vallevan.Windows.Platform;

/// <summary>
/// Exports registry keys (recursively) to <c>.reg</c> files in the backup
/// directory before they are modified or deleted; this is the rollback path for
/// registry changes.
/// </summary>
public sealed class RegistryBackup
{
    private readonly CommandRunner _commands;
    private int _counter;
    private readonly object _lock = new();
    /// <summary>
    /// Keyed case-insensitively by display name, this dictionary maps each key to its latest export
    /// and when it was taken.
    /// </summary>
    private readonly Dictionary<string, (string Path, DateTimeOffset Taken)> _recent = new(StringComparer.OrdinalIgnoreCase);

    public RegistryBackup(string directory, CommandRunner commands)
    {
        Directory = directory;
        _commands = commands;
    }

    public string Directory { get; }
    public string ManifestFile => Path.Combine(Directory, "manifest.txt");

    public static string DefaultDirectory(AppPaths paths) => Path.Combine(paths.ConfigDir, "kayit-yedek");

    /// <summary>
    /// Returns the most recent backup of <paramref name="key"/> if one was taken and
    /// its file still exists; otherwise null. Used so that editing several values
    /// in the same key does not spawn a pile of near-duplicate backup files.
    /// </summary>
    public string? RecentBackupFor(RegistryRoot root, string key)
    {
        lock (_lock)
        {
            // A recorded path is returned only while its file still exists; a deleted backup gives
            // null.
            return _recent.TryGetValue(RegistryRootNames.Display(root, key), out var entry)
                && File.Exists(entry.Path)
                ? entry.Path
                : null;
        }
    }

    public static readonly TimeSpan ReuseWindow = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Exports <paramref name="key"/> under <paramref name="root"/> to a timestamped
    /// .reg file, returning its path (null when the key does not exist).
    /// </summary>
    public async Task<string?> ExportAsync(RegistryRoot root, string key, CancellationToken ct)
    {
        // Millisecond timestamps together with sanitised names keep file names distinct; every
        // character outside letters, digits, '-', '_' and '.' becomes '_', so HKLM\A B gives
        // ..._A_B.
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff");
        var safe = string.Concat((root + "-" + key.Trim('\\')).Select(c =>
            char.IsLetterOrDigit(c) || c is '-' or '_' or '.' ? c : '_'));
        var file = Path.Combine(Directory, $"{stamp}_{safe}.reg");
        var result = await _commands.RunAsync("reg", ["export", RegistryRootNames.Long(root) + @"\" + key.Trim('\\'), file], ct)
            .ConfigureAwait(false);
        // A failed export, including a missing key, records nothing and returns null.
        if (!result.Success) return null;
        // The lock covers only bookkeeping, so concurrent exports run outside it and the later one
        // overwrites the recorded entry.
        lock (_lock)
        {
            _counter++;
            var display = RegistryRootNames.Display(root, key);
            _recent[display] = (file, DateTimeOffset.Now);
        }
        return file;
    }
}
