using Vallevan.Core.Engine;

namespace Vallevan.Windows.Removal;

/// <summary>
/// The structured result of running a removal plan against one target.
/// </summary>
/// <param name="Target">
/// The target this removal ran against.
/// </param>
/// <param name="Uninstall">
/// The primary uninstaller's own outcome, or <c>null</c> when nothing
/// was delegated to an uninstaller.
/// </param>
/// <param name="Results">
/// One <see cref="ItemResult"/> per attempted item, successful or not.
/// </param>
/// <param name="Skipped">
/// Every item the plan held back from deleting.
/// </param>
/// <param name="PrunedFolders">
/// The install folders pruned after cleanup.
/// </param>
public sealed record RemovalOutcome(
    RemovalTarget Target,
    UninstallStep? Uninstall,
    IReadOnlyList<ItemResult> Results,
    IReadOnlyList<SkippedItem> Skipped,
    IReadOnlyList<string> PrunedFolders)
{
    /// <summary>
    /// The successfully removed results.
    /// </summary>
    public IReadOnlyList<ItemResult> Succeeded => Results.Where(r => r.Success).ToList();

    /// <summary>
    /// The failed results.
    /// </summary>
    public IReadOnlyList<ItemResult> Failed => Results.Where(r => !r.Success).ToList();

    /// <summary>
    /// The bytes freed by successfully removed files and pruned folders.
    /// </summary>
    public long BytesFreed => Succeeded
        .Where(r => r.Item.Kind is RemovalItemKind.File or RemovalItemKind.Folder)
        .Sum(r => r.Item.SizeBytes);

    /// <summary>
    /// True only when nothing failed and the primary uninstall, if any,
    /// succeeded or was skipped.
    /// </summary>
    public bool Success => Failed.Count == 0 &&
        (Uninstall?.Status is null or UninstallStatus.Completed or UninstallStatus.Skipped);

    /// <summary>
    /// How many successfully removed results are of any of these kinds.
    /// </summary>
    public int Count(params RemovalItemKind[] kinds)
    {
        // Succeeded is rebuilt from Results on every call, so a count taken after Results changes
        // reflects the change. An empty kinds array matches nothing and yields 0, and a kind
        // passed twice is still counted once per result. Only succeeded results count, so failed
        // items of the same kind are never included; BytesFreed likewise sums sizes only for
        // succeeded File and Folder items.
        return Succeeded.Count(r => kinds.Contains(r.Item.Kind));
    }
}
