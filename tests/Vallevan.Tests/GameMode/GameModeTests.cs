/*
 * Drives the game mode controller and store against an in-memory fake backend, and checks the pure
 * GameModeRules decisions. The first test turns game mode on and reads back what the store saved
 * in a per-test temporary directory. It then makes the owning process look dead, so a fresh
 * controller has to restore the machine from that saved file alone. The other two tests feed fixed
 * schemes and numbers to the rule methods.
 */
using Vallevan.Core.GameMode;
using Vallevan.Core.Platform;
using Xunit;

namespace Vallevan.Tests.GameMode;

public sealed class GameModeTests : IDisposable
{
    private const string Balanced = "381b4222-f694-41f0-9685-ff5bb260df2e";
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own directory, and Dispose
    /// removes it together with the state file written into it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("vallevan-gm-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>A machine with Balanced active, High performance available and one stoppable service.</summary>
    private sealed class FakeBackend : IGameModeBackend
    {
        /// <summary>
        /// Public fields that the test reads and flips: Active follows SetPowerSchemeAsync,
        /// ServiceRunning follows stop and start, and OwnerAlive decides whether the recorded owner
        /// still counts as running.
        /// </summary>
        public string Active = Balanced;
        public bool ServiceRunning = true, OwnerAlive = true;
        public bool IsSupported => true;
        public Task<IReadOnlyList<PowerScheme>> ReadPowerSchemesAsync(CancellationToken ct) =>
            Task.FromResult<IReadOnlyList<PowerScheme>>([new(Balanced, "Dengeli", Active == Balanced),
                new(GameModeRules.HighPerformanceGuid, "Yüksek performans", Active == GameModeRules.HighPerformanceGuid)]);
        public Task<string> SetPowerSchemeAsync(string guid, CancellationToken ct) { Active = guid; return Task.FromResult<string>(null!); }
        /// <summary>
        /// The one service is listed only while it runs, so once it is stopped both the stoppable
        /// and the candidate lists come back empty.
        /// </summary>
        public Task<IReadOnlyList<ServiceSnapshot>> StoppableServicesAsync(CancellationToken ct) =>
            Task.FromResult<IReadOnlyList<ServiceSnapshot>>(ServiceRunning ? [Snapshot()] : []);
        public Task<IReadOnlyList<ServiceSnapshot>> CandidateServicesAsync(CancellationToken ct) => StoppableServicesAsync(ct);
        public Task<ServiceSnapshot> QueryServiceAsync(string name, CancellationToken ct) => Task.FromResult(Snapshot());
        public Task<string> StopServiceAsync(string name, CancellationToken ct) { ServiceRunning = false; return Task.FromResult<string>(null!); }
        public Task<string> StartServiceAsync(string name, CancellationToken ct) { ServiceRunning = true; return Task.FromResult<string>(null!); }
        public double? MemoryUsedPercent() => 50;
        public Task<int> TrimBackgroundMemoryAsync(CancellationToken ct) => Task.FromResult(0);
        /// <summary>
        /// Pid 4242 with no start time is the owner that TurnOnAsync records; IsProcessAlive
        /// matches only that pid, and only while OwnerAlive is true.
        /// </summary>
        public (int Pid, DateTimeOffset? StartedAt) CurrentProcess() => (4242, null);
        public bool IsProcessAlive(int pid, DateTimeOffset? startedAt) => OwnerAlive && pid == 4242;
        private ServiceSnapshot Snapshot() => new("WSearch", "Windows Search", ServiceRunning, true, false, null);
    }

    [Fact]
    public async Task Turning_on_is_recorded_and_a_stale_session_is_undone_from_the_state_file()
    {
        var backend = new FakeBackend();
        var store = new GameModeStore(new AppPaths(_dir, _dir));
        var report = await new GameModeController(store, backend).TurnOnAsync(default);

        // Only Balanced and High performance are offered, so the switch goes to High performance,
        // and the running service is stopped.
        Assert.True(report is { Success: true, IsOn: true, Changed: true });
        Assert.Equal(GameModeRules.HighPerformanceGuid, backend.Active);
        Assert.False(backend.ServiceRunning);
        var saved = store.Load();
        Assert.Equal((true, 4242, Balanced), (saved.IsOn, saved.OwnerProcessId, saved.PreviousPowerScheme?.Guid));
        Assert.Equal([new StoppedService("WSearch", "Windows Search")], saved.StoppedServices);
        // The auto-care pause holds now but has lapsed once MaxAutoCarePause has passed.
        Assert.True(store.PausesAutoCare(DateTimeOffset.Now));
        Assert.False(store.PausesAutoCare(DateTimeOffset.Now + GameModeStore.MaxAutoCarePause));

        // The owner dies; a new controller (a new run) restores from what the file says.
        backend.OwnerAlive = false;
        // A second controller carries nothing in memory from the first, so the switch back to
        // Balanced and the service restart can only come from the saved state.
        var controller = new GameModeController(store, backend);
        var restored = await controller.RecoverIfStaleAsync(default);

        Assert.True(restored is { Success: true, IsOn: false });
        Assert.Equal((Balanced, true), (backend.Active, backend.ServiceRunning));
        Assert.False(store.Load().IsOn);
        // Once the file says off, recovery has nothing to do and returns null, and turning off
        // reports no change.
        Assert.Null(await controller.RecoverIfStaleAsync(default));
        Assert.False((await controller.TurnOffAsync(default)).Changed);
    }

    [Fact]
    public void Power_restore_follows_what_the_machine_reports_now()
    {
        // Only the previous and applied schemes are set; DecidePowerRestore weighs them against
        // the scheme the machine reports now, and a state with no previous scheme yields
        // NothingToRestore.
        var state = new GameModeState
        {
            PreviousPowerScheme = new(Balanced, "Dengeli", false),
            AppliedPowerScheme = new(GameModeRules.HighPerformanceGuid, "Yüksek performans", false),
        };

        Assert.Equal(PowerRestoreDecision.Restore, GameModeRules.DecidePowerRestore(state, "{8C5E7FDA-E8BF-4A96-9A85-A6E23A8C635C}"));
        Assert.Equal(PowerRestoreDecision.Restore, GameModeRules.DecidePowerRestore(state, null));
        Assert.Equal(PowerRestoreDecision.AlreadyPrevious, GameModeRules.DecidePowerRestore(state, Balanced));
        Assert.Equal(PowerRestoreDecision.UserChanged, GameModeRules.DecidePowerRestore(state, "a1841308-3541-4fab-bc81-f71556f20b4a"));
        Assert.Equal(PowerRestoreDecision.NothingToRestore, GameModeRules.DecidePowerRestore(new GameModeState(), Balanced));
    }

    [Fact]
    public void Ultimate_performance_is_preferred_and_memory_is_trimmed_only_when_full()
    {
        PowerScheme high = new(GameModeRules.HighPerformanceGuid, "Yüksek", false),
            ultimate = new(GameModeRules.UltimatePerformanceGuid, "Nihai", false);

        // With both offered the ultimate scheme wins, and with neither offered there is no choice.
        Assert.Same(ultimate, GameModeRules.ChoosePerformanceScheme([high, ultimate]));
        Assert.Null(GameModeRules.ChoosePerformanceScheme([new(Balanced, "Dengeli", true)]));
        // Trimming needs the first flag set and a known usage: 85 per cent qualifies, while 70 and
        // an unknown (null) reading do not.
        Assert.True(GameModeRules.ShouldTrimMemory(true, 85));
        Assert.False(GameModeRules.ShouldTrimMemory(true, 70));
        Assert.False(GameModeRules.ShouldTrimMemory(true, null));
        Assert.False(GameModeRules.ShouldTrimMemory(false, 99));
    }
}
