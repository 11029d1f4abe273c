using Vallevan.Core.AutoCare;
using Vallevan.Core.Engine;
using Vallevan.Core.Modules;
using Xunit;

namespace Vallevan.Tests.Core;

/// <summary>
/// Auto-care runs over a fixture module, with stored state checked between runs.
/// </summary>
public class AutoCareRunnerTests
{
    /// <summary>A "junk" module over planted files: name prefix decides the finding's flags.</summary>
    private sealed class JunkFixture(string dir) : CareModuleBase
    {
        /// <summary>
        /// The ID is the prefix of the pending keys, e.g. "junk:kisisel.db".
        /// </summary>
        public override string Id => "junk";
        public override string Name => "junk";
        public override string Description => "";
        public override ModuleCategory Category => ModuleCategory.Cleanup;

        protected override Task<IReadOnlyList<Finding>> ScanCoreAsync(IProgress<ScanProgress>? progress, List<string> warnings,
            CancellationToken ct) =>
            Task.FromResult<IReadOnlyList<Finding>>([.. Directory.GetFiles(dir).Order().Select(f => new Finding
            {
                Id = Path.GetFileName(f), ModuleId = Id, Title = Path.GetFileName(f), Path = f,
                PersonalData = f.Contains("kisisel"), RequiresElevation = f.Contains("yonetici"),
            })]);

        protected override Task<FixOutcome> FixOneAsync(Finding finding, CancellationToken ct)
        {
            File.Delete(finding.Path!);
            return Task.FromResult(new FixOutcome(finding, true, 1));
        }
    }

    [Fact]
    public async Task Run_AppliesSafeCleanup_QueuesPersonalData_AppliesItOnceApproved()
    {
        using var p = new CoreTestPlatform(s => [new JunkFixture(Path.Combine(s.Paths.Home, "cop"))]);
        var dir = Directory.CreateDirectory(Path.Combine(p.Home, "cop")).FullName;
        foreach (var n in new[] { "a.tmp", "kisisel.db", "yonetici.log" }) File.WriteAllText(Path.Combine(dir, n), n);
        var store = new AutoCareStateStore(p.Paths);
        var runner = new AutoCareRunner(new CareEngine(p), store);

        // Three findings, three outcomes: a.tmp applied, yonetici.log skipped for needing admin,
        // kisisel.db queued for approval.
        var first = await runner.RunAsync(new AutoCareRunOptions(AutoCareTrigger.Manual, false), null, CancellationToken.None);
        Assert.Equal(1, first.Applied);
        Assert.Equal(1, first.SkippedNeedsAdmin);
        Assert.False(File.Exists(Path.Combine(dir, "a.tmp")));
        Assert.True(File.Exists(Path.Combine(dir, "yonetici.log")));
        var pending = Assert.Single(store.Load().Pending);
        Assert.Equal("junk:kisisel.db", pending.Key);
        // The running marker is cleared once the run ends.
        Assert.Null(store.Load().RunningSince);

        AutoCareRunner.Approve(store, [pending.Key]);
        var second = await runner.RunAsync(new AutoCareRunOptions(AutoCareTrigger.Manual, false), null, CancellationToken.None);
        Assert.Equal(1, second.Applied);
        Assert.False(File.Exists(Path.Combine(dir, "kisisel.db")));
        // An approval is used up once applied.
        Assert.Empty(store.Load().Approved);
    }

    [Fact]
    public void Update_during_a_read_error_leaves_the_stored_state_intact()
    {
        using var p = new CoreTestPlatform(_ => []);
        var store = new AutoCareStateStore(p.Paths);
        // Approving writes the state file, so it exists for the exclusive open below.
        AutoCareRunner.Approve(store, ["junk:a.tmp"]);

        // Another process holding the file exclusively makes the read fail for a moment.
        using (new FileStream(store.FilePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            Assert.ThrowsAny<IOException>(() => store.Update(s => s.BackgroundHintShown = true));

        // A failed update must leave the stored approvals as they were.
        Assert.Equal(["junk:a.tmp"], store.Load().Approved);
    }
}
