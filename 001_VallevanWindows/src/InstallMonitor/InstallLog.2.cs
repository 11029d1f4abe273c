using System.Text.Json.Serialization;
using Vallevan.Windows.Platform;

namespace Vallevan.Windows.InstallMonitor;

/// <summary>One file or directory an install created or changed.</summary>
public sealed record FsEntry(string Path, bool IsDirectory, long Size, DateTime LastWriteUtc);

/// <summary>One file system entry as listed in a snapshot, with its link flag.</summary>
public sealed record FsListing(string Path, bool IsDirectory, bool IsLink, long Size, DateTime LastWriteUtc);

/// <summary>
/// A registry key named by its hive and path; only Root and Key are stored, the rest is derived on
/// read.
/// </summary>
public sealed record RegistryKeyRef(RegistryRoot Root, string Key)
{
    [JsonIgnore]
    public string Display => RegistryRootNames.Display(Root, Key);

    /// <summary>
    /// Lower-cased so keys that differ only in case compare as one; Windows registry names are
    /// case-insensitive.
    /// </summary>
    [JsonIgnore]
    public string Id => Display.ToLowerInvariant();
}

/// <summary>The diff between the state before and after an install.</summary>
public sealed record InstallChanges(
    IReadOnlyList<FsEntry> Files,
    IReadOnlyList<FsEntry> Dirs,
    IReadOnlyList<RegistryKeyRef> RegKeys,
    IReadOnlyList<RegistryDeletedValue>? RegValues,
    IReadOnlyList<ServiceRecord> Services)
{
    /// <summary>
    /// RegValues may be null, and a null list counts the same as an empty one.
    /// </summary>
    public bool IsEmpty => Files.Count == 0 && Dirs.Count == 0
        && RegKeys.Count == 0 && (RegValues is null || RegValues.Count == 0) && Services.Count == 0;
}

/// <summary>A program that appeared in the Programs list after an install.</summary>
public sealed record LoggedProgram(string Id, string DisplayName, string UninstallCommand, bool Quiet = false)
{
    /// <summary>
    /// Defaults to empty rather than null so a log without these fields still reads cleanly.
    /// </summary>
    public string Publisher { get; init; } = "";
    public string Version { get; init; } = "";

    /// <summary>True when this program existed before (an in-place update).</summary>
    public bool Updated { get; init; }
}

/// <summary>Everything Vallevan knows about one monitored install.</summary>
public sealed record InstallLog
{
    public required string Id { get; init; }
    public required string Installer { get; init; }
    public DateTimeOffset StartedAt { get; init; }
    public DateTimeOffset FinishedAt { get; init; }
    /// <summary>
    /// Order matters: the first entry is the Primary program and the rest are bundled extras.
    /// </summary>
    public required IReadOnlyList<LoggedProgram> Programs { get; init; }
    public required InstallChanges Changes { get; init; }
    /// <summary>
    /// Set when either snapshot hit its limit, so the change list may be incomplete.
    /// </summary>
    public bool Truncated { get; init; }
    /// <summary>
    /// Null when the runner reported no exit code.
    /// </summary>
    public int? ExitCode { get; init; }

    /// <summary>The program the uninstall list shows. Bundled extras ride along.</summary>
    [JsonIgnore]
    public LoggedProgram? Primary => Programs.FirstOrDefault();

    /// <summary>What removing this install would free.</summary>
    [JsonIgnore]
    public (int Files, long Bytes, IReadOnlyList<RegistryKeyRef> Registry) Footprint => InstallLogPlanner.Footprint(this);
}
