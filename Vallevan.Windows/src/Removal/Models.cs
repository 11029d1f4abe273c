using Vallevan.Windows.Platform;

namespace Vallevan.Windows.Removal;

/// One concrete thing that removal will act on.
public sealed record RemovalItem
{
    /// <summary>
    /// Kind decides which of the optional fields below are meaningful and how Id is built.
    /// </summary>
    public required RemovalItemKind Kind { get; init; }

    /// Human-readable label for the item (a family name, product name, path…).
    public required string Location { get; init; }

    /// Why this item is part of the removal.
    public required string Reason { get; init; }

    /// True when the item needs elevation.
    public bool RequiresElevation { get; init; }

    /// True when removal is per-user rather than machine-wide.
    public bool PerUser { get; init; }

    /// Filesystem path, for File items.
    public string? Path { get; init; }

    /// Registry root, for RegistryKey / RegistryValue items.
    public RegistryRoot? Root { get; init; }

    /// Registry key, for RegistryKey / RegistryValue items.
    public string? Key { get; init; }

    /// Registry value name, for RegistryValue items.
    public string? ValueName { get; init; }

    /// Package or product name, for Registration / ProvisionedPackage / Package items.
    public string? Name { get; init; }

    /// Process id, for RunningProcess items.
    public int ProcessId { get; init; }

    /// Approximate size of the item's files, for File items. Zero when unknown.
    public long SizeBytes { get; init; }

    /// Number of files the item covers, for File items.
    public int FileCount { get; init; }

    /// Stable identifier, used to key the user's per-item selection.
    public string Id => Kind switch
    {
        RemovalItemKind.Process => $"{Kind}:{ProcessId}:{Location}",
        RemovalItemKind.RegistryValue => $"{Kind}:{Location}→{ValueName}",
        _ => $"{Kind}:{Location}",
    };

    /// The registry deletion this item maps to, if any.
    public RegistryDeletion? Deletion =>
        Kind is RemovalItemKind.RegistryKey or RemovalItemKind.RegistryValue
            && Root is { } root && Key is not null
                ? new RegistryDeletion(
                    root,
                    Key,
                    Kind == RemovalItemKind.RegistryValue ? ValueName ?? "" : null)
                : null;
}

/// The full set of things uninstalling will touch for one target.
public sealed record RemovalPlan(
    IReadOnlyList<RemovalItem> Items,
    IReadOnlyList<SkippedItem> Skipped)
{
    /// <summary>
    /// Shared instance; records are immutable, so reusing it across callers is fine.
    /// </summary>
    public static readonly RemovalPlan Empty = new([], []);

    /// A short, non-technical summary.
    public string? Note { get; init; }

    /// <summary>
    /// An empty plan can still carry Skipped items and a Note; only Items decide emptiness.
    /// </summary>
    public bool IsEmpty => Items.Count == 0;

    /// <summary>
    /// A single elevated item makes the whole plan need elevation; an empty plan never does.
    /// </summary>
    public bool RequiresElevation => Items.Any(i => i.RequiresElevation);

    /// <summary>
    /// Items with unknown size count as zero, so this is a lower bound when any size is unknown.
    /// </summary>
    public long TotalBytes => Items.Sum(i => i.SizeBytes);
}

/// An item the plan did not include.
public sealed record SkippedItem(string Location, string Reason);

/// The plan for a set of uninstall targets, with each item's owner.
public sealed record BatchRemovalPlan(
    RemovalPlan Plan,
    IReadOnlyList<RemovalTarget> Targets,
    IReadOnlyDictionary<string, RemovalTarget> Owners)
{
    /// The target a plan item was discovered for.
    public RemovalTarget? OwnerOf(RemovalItem item) =>
        Owners.TryGetValue(item.Id, out var target) ? target : null;
}

/// What one package-manager uninstall achieved.
public sealed record UninstallStep(
    UninstallStatus Status,
    int? ExitCode,
    bool RebootRequired,
    string Message);
