namespace Vallevan.Core.GameMode;

public interface IGameModeBackend
{
    bool IsSupported { get; }

    Task<IReadOnlyList<PowerScheme>> ReadPowerSchemesAsync(CancellationToken ct);

    /// <summary>
    /// The returned string reports the outcome of the switch.
    /// </summary>
    Task<string> SetPowerSchemeAsync(string guid, CancellationToken ct);

    Task<IReadOnlyList<ServiceSnapshot>> StoppableServicesAsync(CancellationToken ct);

    Task<IReadOnlyList<ServiceSnapshot>> CandidateServicesAsync(CancellationToken ct);

    Task<ServiceSnapshot> QueryServiceAsync(string name, CancellationToken ct);

    Task<string> StopServiceAsync(string name, CancellationToken ct);

    Task<string> StartServiceAsync(string name, CancellationToken ct);

    /// <summary>
    /// Null when the usage cannot be read; ShouldTrimMemory relies on a steady run of readings.
    /// </summary>
    double? MemoryUsedPercent();

    /// <summary>
    /// Returns an int count of the trim's result.
    /// </summary>
    Task<int> TrimBackgroundMemoryAsync(CancellationToken ct);

    (int Pid, DateTimeOffset? StartedAt) CurrentProcess();

    /// <summary>
    /// Checks the start time as well as the pid, so a reused pid is not taken for the same process.
    /// </summary>
    bool IsProcessAlive(int pid, DateTimeOffset? startedAt);
}

/// <summary>How restoring the plan went, decided from what the machine says at that moment.</summary>
public enum PowerRestoreDecision
{
    /// <summary>Game mode never switched anything, so there is nothing to undo.</summary>
    NothingToRestore,

    /// <summary>The machine should be back on the plan game mode found it on.</summary>
    Restore,

    /// <summary>It already reports that plan.</summary>
    AlreadyPrevious,

    /// <summary>Someone chose a different plan mid-session; putting theirs back would undo them.</summary>
    UserChanged,
}
