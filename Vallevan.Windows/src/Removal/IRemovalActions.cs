using Vallevan.Windows.Parsing;
using Vallevan.Windows.Platform;

namespace Vallevan.Windows.Removal;

// The things the removal module does that change something on the system.
//
// Environment
//
// Windows. Stopping a service, a task or a firewall rule have no equivalent
// in the shared half.
//
// ```cs
// IRemovalActions actions = new WindowsRemovalActions();
// ```
//
// Custom models
//
// None.
public interface IRemovalActions
{
    /// <summary>
    /// Each call reports its own result, so one failing item does not stop the rest.
    /// </summary>
    Task<ItemResult> StopProcessAsync(RemovalItem item, CancellationToken ct);

    Task<ItemResult> DeleteServiceAsync(RemovalItem item, CancellationToken ct);

    Task<ItemResult> DeleteScheduledTaskAsync(RemovalItem item, CancellationToken ct);

    /// <summary>
    /// Takes the whole batch and returns one result per item.
    /// </summary>
    Task<IReadOnlyList<ItemResult>> DeleteFirewallRulesAsync(
        IReadOnlyList<RemovalItem> items,
        CancellationToken ct);

    // Exports the key and returns the path of the export, or null.
    Task<string?> ExportRegistryKeyAsync(RegistryRoot root, string key, CancellationToken ct);

    /// <summary>
    /// Callers can export a key first, which gives a copy to restore from before it is deleted.
    /// </summary>
    Task<RegistryEditOutcome> DeleteRegistryAsync(
        IReadOnlyList<RegistryDeletion> deletions,
        CancellationToken ct);

    // The Recycle Bin rather than a delete, so a folder that turns out to be
    // wanted can be restored.
    Task<bool> MoveToRecycleBinAsync(string path, CancellationToken ct);

    // Deletes a directory only where it is empty.
    bool DeleteEmptyDirectory(string path);
}
