using System.Text.Json.Serialization;

namespace Vallevan.Windows.InstallMonitor;

/// <summary>Everything an install left behind, as seen by diffing snapshots.</summary>
public sealed record InstallChanges
{
    /// <summary>
    /// Only the highest new directories are listed; anything beneath one is covered by it and not
    /// listed again.
    /// </summary>
    public List<string> AddedDirectories { get; init; } = [];
    public List<AddedFile> AddedFiles { get; init; } = [];

    /// <summary>Files that exist in both snapshots but whose size or modified time changed.</summary>
    public List<string> ModifiedFiles { get; init; } = [];

    public List<RegistryKeyRef> AddedKeys { get; init; } = [];
    public List<SnapshotValue> AddedValues { get; init; } = [];
    public List<SnapshotValue> ChangedValues { get; init; } = [];

    public List<SnapshotService> AddedServices { get; init; } = [];
    public List<SnapshotTask> AddedTasks { get; init; } = [];
    public List<SnapshotFirewallRule> AddedFirewallRules { get; init; } = [];

    /// <summary>
    /// Counts every new file, including those folded under an added directory, so it exceeds the
    /// sum of AddedFiles sizes.
    /// </summary>
    public long AddedBytes { get; init; }
    public int AddedFileCount { get; init; }

    /// <summary>
    /// Modified files and changed values do not count here, so an install that only edits existing
    /// items reads as empty.
    /// </summary>
    [JsonIgnore]
    public bool IsEmpty =>
        AddedDirectories.Count == 0 && AddedFiles.Count == 0 && AddedKeys.Count == 0 &&
        AddedValues.Count == 0 && AddedServices.Count == 0 && AddedTasks.Count == 0 &&
        AddedFirewallRules.Count == 0;
}
