using Vallevan.Core.Localization;

namespace Vallevan.Core.Startup;

/// <summary>
/// Compares the autostart entries with what was seen before. The first check only records a
/// baseline; later checks report entries whose key is new. Entries that are gone are forgotten
/// (and reported again if they come back), except those of a source that could not be read this
/// time, so an unreadable source never looks like removed and re-added entries.
/// </summary>
public sealed class StartupWatcher(IStartupInventory inventory, StartupWatchStore store, TimeProvider? time = null)
{
    public async Task<StartupWatchResult> CheckAsync(CancellationToken ct)
    {
        var state = store.Load();
        StartupInventory current;
        try
        {
            current = await inventory.ListStartupItemsAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new([], state.Pending, L.T($"Başlangıç girdileri okunamadı: {ex.Message}"));
        }

        var now = (time ?? TimeProvider.System).GetLocalNow();
        var present = current.Items.Select(i => i.Key).ToHashSet(StringComparer.Ordinal);
        bool Keep(string key) => present.Contains(key) || current.FailedSources.Contains(KindOf(key));

        List<StartupWatchPending> newly = [];
        if (state.Initialized)
        {
            var known = state.Known.ToHashSet(StringComparer.Ordinal);
            foreach (var item in current.Items)
                if (!known.Contains(item.Key) && newly.All(n => n.Key != item.Key))
                    newly.Add(new(item.Key, item.Name, item.Publisher, item.Source, item.Command, now));
        }
        var next = new StartupWatchState(
            [.. state.Known.Where(Keep).Union(present)],
            [.. state.Pending.Where(p => Keep(p.Key)), .. newly],
            now);

        string? error = current.FailedSources.Count > 0
            ? L.T($"Bazı kaynaklar okunamadı ya da eksik okundu ({string.Join(", ", current.FailedSources)}); oradaki yeni girdiler görünmeyebilir.")
            : null;
        try { store.Save(next); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            error = L.T($"İzleme durumu kaydedilemedi: {ex.Message}");
        }
        return new(newly, next.Pending, error);
    }

    /// <summary>Same split as <see cref="StartupItem.SourceKind"/>.</summary>
    private static string KindOf(string key)
    {
        var index = key.IndexOf(':');
        return index > 0 ? key[..index] : key;
    }
}
