using Vallevan.Windows.Platform;
using Vallevan.Windows.Rules;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Vallevan.Windows.InstallMonitor;

/// <summary>
/// Serializable record of a single registry value for snapshotting purposes.
/// </summary>
/// <param name="Root">Registry hive containing the key.</param>
/// <param name="Key">Registry subkey path.</param>
/// <param name="Name">Value name (empty string for the default value).</param>
/// <param name="Data">String representation of the value data.</param>
public sealed record SnapshotValue(RegistryRoot Root, string Key, string Name, string Data)
{
    /// <summary>
    /// Excluded from JSON because it is computed from Root, Key and Name; serializing it would only
    /// duplicate them. The whole id is lowercased, so values differing only by case in key path or
    /// name share one entry, and the later one wins.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Id => $"{RegistryRootNames.Display(Root, Key)}\u2192{Name}".ToLowerInvariant();
}

/// <summary>
/// Serializable record of a Windows service for snapshotting purposes.
/// </summary>
/// <param name="Name">Short service name (e.g. "wuauserv").</param>
/// <param name="ImagePath">Service executable path.</param>
/// <param name="DisplayName">Human-readable service display name.</param>
public sealed record SnapshotService(string Name, string ImagePath, string DisplayName);

/// <summary>
/// Serializable record of a scheduled task for snapshotting purposes.
/// </summary>
/// <param name="Name">Task name or path.</param>
/// <param name="Command">Normalized task action command string.</param>
public sealed record SnapshotTask(string Name, string Command);

/// <summary>
/// Serializable record of a firewall rule for snapshotting purposes.
/// </summary>
/// <param name="Id">Unique rule identifier.</param>
/// <param name="Name">Human-readable rule name.</param>
/// <param name="Application">Normalized application path bound to the rule.</param>
public sealed record SnapshotFirewallRule(string Id, string Name, string Application);

/// <summary>
/// An in-memory baseline of the system state that can be serialized to JSON for diffing after
/// an install flow. Captures files, keys, values, services, tasks, and firewall rules.
/// </summary>
public sealed class InstallSnapshot
{
    /// <summary>UTC timestamp at which this snapshot was taken.</summary>
    public DateTimeOffset TakenAt { init; get; }

    /// <summary>Indexed file entries keyed by normalized lowercase path.</summary>
    public Dictionary<string, FsEntry> Files { get; } = new(StringComparer.Ordinal);

    /// <summary>Indexed registry key references keyed by display path.</summary>
    public Dictionary<string, RegistryKeyRef> Keys { get; } = new(StringComparer.Ordinal);

    /// <summary>Indexed registry values keyed by snapshot ID (key path → value name).</summary>
    public Dictionary<string, SnapshotValue> Values { get; } = new(StringComparer.Ordinal);

    /// <summary>Indexed service records keyed by service name (case-insensitive).</summary>
    public Dictionary<string, SnapshotService> Services { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Indexed task records keyed by task name.</summary>
    public Dictionary<string, SnapshotTask> Tasks { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Indexed firewall rule records keyed by rule ID.</summary>
    public Dictionary<string, SnapshotFirewallRule> FirewallRules { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Whether the snapshot was truncated.</summary>
    public bool Truncated { set; get; }

    /// <summary>Adds a file entry to the snapshot, keyed by normalized path.</summary>
    /// <param name="entry">The file system entry to add.</param>
    public void AddFile(FsEntry entry)
    {
        // Keyed by the normalized path so the same file reached through paths that differ in form
        // maps to one entry; a repeat add replaces the earlier entry instead of throwing.
        Files[LeftoverMatcher.NormalizePath(entry.Path)] = entry;
    }

    /// <summary>Adds a registry key reference to the snapshot.</summary>
    /// <param name="root">Registry hive.</param>
    /// <param name="key">Registry subkey path.</param>
    public void AddKey(RegistryRoot root, string key)
    {
        // The key is stored as a RegistryKeyRef so its Id can serve as the dictionary key.
        var keyRef = new RegistryKeyRef(root, key);
        // Indexer assignment makes re-adding a key a no-op overwrite, so overlapping watches that
        // reach the same key are tolerated. Keys share one entry exactly when their Id values are
        // equal under ordinal comparison.
        Keys[keyRef.Id] = keyRef;
    }

    /// <summary>Adds a registry value record to the snapshot.</summary>
    /// <param name="value">The value to add.</param>
    public void AddValue(SnapshotValue value)
    {
        // Keyed by the already-lowercased Id, which is why Values uses ordinal comparison rather
        // than an ignore-case comparer. A duplicate id overwrites the earlier value, so only the
        // last Data seen is kept.
        Values[value.Id] = value;
    }
}
