using Vallevan.Core.Engine;
using Vallevan.Core.Journal;
using Vallevan.Core.Modules.Common;
using Vallevan.Core.Settings;
using Xunit;

namespace Vallevan.Tests.Core;

public class CareEngineTests
{
    [Fact]
    public async Task LargeFiles_ScanFixJournalAndUndo_ThroughEngine()
    {
        using var p = new CoreTestPlatform(s => [new LargeFilesModule(s)], new VallevanSettings { LargeFileThresholdMb = 1 });
        var big = Path.Combine(p.Home, "Videos", "yedek.mkv");
        var small = Path.Combine(p.Home, "Videos", "not.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(big)!);
        File.WriteAllBytes(big, new byte[3 * 1024 * 1024]);
        File.WriteAllText(small, "küçük");
        var journal = new ChangeJournal(p.Paths);
        var engine = new CareEngine(p, new CareHistoryStore(p.Paths), journal);
        var module = p.Modules[0];

        var report = await engine.ScanAsync(p.Modules, null, CancellationToken.None);
        var finding = Assert.Single(report.Results.Single().Findings);
        Assert.Equal(big, finding.Path);
        Assert.Equal(3 * 1024 * 1024, finding.SizeBytes);

        var fixes = await engine.FixAsync([(module, [finding])], null, CancellationToken.None);
        Assert.Equal(1, fixes.Single().Succeeded);
        Assert.False(File.Exists(big));
        Assert.True(File.Exists(small));

        var entry = Assert.Single(journal.ReadAll());
        Assert.Equal("largefiles", entry.ModuleId);
        Assert.True(entry.Reversible);
        Assert.Equal(finding.SizeBytes, entry.Bytes);

        var undo = await engine.UndoAsync(entry, CancellationToken.None);
        Assert.True(undo.Success, undo.Message);
        Assert.True(File.Exists(big));
        Assert.True(journal.ReadAll().Single().IsUndone);
        Assert.False((await engine.UndoAsync(journal.ReadAll().Single(), CancellationToken.None)).Success);
    }

    [Fact]
    public async Task EmptyFolders_ReportsTopmostEmptyTree_AndFixRemovesOnlyIt()
    {
        using var p = new CoreTestPlatform(s => [new EmptyFoldersModule(s)]);
        var old = Path.Combine(p.Home, "Projeler", "eski");
        Directory.CreateDirectory(Path.Combine(old, "a", "b"));
        Directory.CreateDirectory(Path.Combine(p.Home, "Projeler", "dolu"));
        File.WriteAllText(Path.Combine(p.Home, "Projeler", "dolu", "x.txt"), "x");
        var journal = new ChangeJournal(p.Paths);
        var engine = new CareEngine(p, null, journal);

        var report = await engine.ScanAsync(p.Modules, null, CancellationToken.None);
        var finding = Assert.Single(report.Results.Single().Findings);
        Assert.Equal(old, finding.Path);
        Assert.Equal(3, finding.ItemCount);

        await engine.FixAsync([(p.Modules[0], [finding])], null, CancellationToken.None);
        Assert.False(Directory.Exists(old));
        Assert.True(File.Exists(Path.Combine(p.Home, "Projeler", "dolu", "x.txt")));
        var entry = Assert.Single(journal.ReadAll());
        Assert.True(entry.Success);
        Assert.False(entry.Reversible);
    }
}
