using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Startup;

namespace Vallevan.App.ViewModels;

/// <summary>Dashboard watches: settings an OS update put back, and startup entries added behind the user's back.</summary>
public partial class DashboardViewModel
{
    /// <summary>Raised with the startup entries that appeared since the last check.</summary>
    public event Action<IReadOnlyList<StartupWatchPending>>? NewStartupEntriesDetected;

    /// <summary>Asks the shell to open a module filtered to one item (module id, filter).</summary>
    public event Action<string, string?>? StartupReviewRequested;

    /// <summary>
    /// After an OS build change, rescans the modules that watch their own fixes and tells the user
    /// which fixes the update reverted. The build seen is stored so this runs once per build.
    /// </summary>
    public async Task CheckOsUpdateRevertsAsync()
    {
        foreach (var module in _platform.Modules)
        {
            if (module is not IRevertWatch watch || !watch.IsWatching) continue;
            var build = watch.CurrentOsBuild();
            var last = _settings.Current.LastOsBuild;
            if (string.Equals(build, last, StringComparison.Ordinal)) continue;
            var next = _settings.Current.Clone();
            next.LastOsBuild = build;
            _settings.Save(next);
            // The first build seen is only a baseline.
            if (last is null) continue;
            var result = await Task.Run(() => module.ScanAsync(null, CancellationToken.None));
            _results.Set(result);
            var reverted = watch.RevertedFindings(result);
            if (reverted.Count == 0) continue;
            NoticeIsError = true;
            Notice = L.T($"Sistem güncellemesi {module.Name} içindeki {reverted.Count} ayarı geri aldı. Modülü açıp yeniden uygulayabilirsiniz.");
        }
    }

    /// <summary>Checks startup entries once; new ones raise <see cref="NewStartupEntriesDetected"/>.</summary>
    public async Task CheckStartupEntriesAsync()
    {
        var inventory = _platform.Modules.OfType<IStartupInventory>().FirstOrDefault();
        if (inventory is null) return;
        var result = await new StartupWatcher(inventory, new StartupWatchStore(_platform.Services.Paths)).CheckAsync(CancellationToken.None);
        if (result.Error is not null)
            Console.Error.WriteLine("[vallevan] başlangıç izleme: " + result.Error);
        if (result.NewlyDetected.Count > 0)
            NewStartupEntriesDetected?.Invoke(result.NewlyDetected);
    }

    /// <summary>Opens the startup module filtered to the entry.</summary>
    public void ReviewStartupEntry(string key)
    {
        var module = _platform.Modules.OfType<IStartupInventory>().FirstOrDefault() as ICareModule;
        if (module is not null) StartupReviewRequested?.Invoke(module.Id, key);
    }

    /// <summary>Marks the entries as seen so they are not announced again.</summary>
    public void AcknowledgeStartupKeys(IEnumerable<string> keys)
    {
        var store = new StartupWatchStore(_platform.Services.Paths);
        var seen = keys.ToHashSet(StringComparer.Ordinal);
        var state = store.Load();
        store.Save(state with { Pending = [.. state.Pending.Where(p => !seen.Contains(p.Key))] });
    }
}
