/*
 * Tests StartupWatcher, which compares each startup-item listing with what StartupWatchStore saved
 * earlier. The first check only records a baseline. Entries that appear later are reported once as
 * newly detected and then stay pending. A source that could not be read keeps its entries, and a
 * failing listing keeps the pending list while reporting the error.
 */
using Vallevan.Core.Platform;
using Vallevan.Core.Startup;
using Xunit;

namespace Vallevan.Tests.Startup;

public sealed class StartupWatcherTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("vallevan-sw-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private sealed class FakeInventory : IStartupInventory
    {
        /// <summary>
        /// Items and Failed are copied into every returned StartupInventory, so the test can change
        /// them between checks without altering earlier results.
        /// </summary>
        public List<StartupItem> Items { get; } = [new("run:OneDrive", "OneDrive", "Microsoft", "Kayıt defteri", "onedrive.exe")];
        public List<string> Failed { get; } = [];
        /// <summary>
        /// When set, the listing returns a faulted task instead of a result.
        /// </summary>
        public Exception? Throw;
        public Task<StartupInventory> ListStartupItemsAsync(CancellationToken ct) =>
            Throw is not null ? Task.FromException<StartupInventory>(Throw) : Task.FromResult(new StartupInventory([.. Items], [.. Failed]));
    }

    private static readonly StartupItem Added = new("folder:user:yeni.lnk", "Yeni", null, "Başlangıç klasörü", "yeni.exe");

    [Fact]
    public async Task The_first_check_is_a_baseline_and_a_later_entry_is_reported_and_stays_pending()
    {
        var inventory = new FakeInventory();
        var store = new StartupWatchStore(new AppPaths(_dir, _dir));
        var watcher = new StartupWatcher(inventory, store);

        // The first check only records the current items as a baseline: nothing is pending and the
        // store is marked Initialized.
        var first = await watcher.CheckAsync(default);
        Assert.Empty(first.Pending);
        Assert.True(store.Load().Initialized);

        inventory.Items.Add(Added);
        var second = await watcher.CheckAsync(default);
        var found = Assert.Single(second.NewlyDetected);
        Assert.Equal(("folder:user:yeni.lnk", "Yeni", "yeni.exe", (string?)null), (found.Key, found.Name, found.Command, second.Error));

        // An entry is reported as newly detected only once; later checks list it as pending.
        var third = await watcher.CheckAsync(default);
        Assert.Empty(third.NewlyDetected);
        Assert.Equal(found, Assert.Single(third.Pending));
    }

    [Fact]
    public async Task An_unread_source_keeps_its_entries_but_a_removed_one_is_forgotten()
    {
        var inventory = new FakeInventory();
        var watcher = new StartupWatcher(inventory, new StartupWatchStore(new AppPaths(_dir, _dir)));
        await watcher.CheckAsync(default);
        inventory.Items.Add(Added);
        await watcher.CheckAsync(default);

        inventory.Items.Remove(Added);
        inventory.Failed.Add("folder");
        // The entry is gone from the listing, but source "folder" is reported as failed, so the
        // entry stays pending and the error names that source.
        var unread = await watcher.CheckAsync(default);
        Assert.Single(unread.Pending);
        Assert.Contains("folder", unread.Error);

        inventory.Failed.Clear();
        // Once every source reads, the missing entry is forgotten, and adding it back makes it
        // newly detected again.
        Assert.Empty((await watcher.CheckAsync(default)).Pending);
        inventory.Items.Add(Added);
        Assert.Single((await watcher.CheckAsync(default)).NewlyDetected);

        inventory.Throw = new InvalidOperationException("kayıt defteri kilitli");
        // A thrown listing becomes an error message on the result, and the pending entry is kept.
        var failed = await watcher.CheckAsync(default);
        Assert.Contains("kayıt defteri kilitli", failed.Error);
        Assert.Single(failed.Pending);
    }
}
