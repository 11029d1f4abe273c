using System;
using System.Threading;
using System.Threading.Tasks;

namespace Vallevan.Core.Platform;

/// <summary>The background worker's control surface: manages its scheduled-task entry and polls
/// idleness and memory from inside it.</summary>
public interface IAutoCareHost
{
    /// <summary>
    /// When false, every other member here should be treated as unavailable on this platform.
    /// </summary>
    bool IsSupported { get; }

    /// <summary>
    /// Reads the registration's current state without changing it.
    /// </summary>
    Task<AutoCareHostStatus> GetStatusAsync(CancellationToken ct);

    /// <summary>
    /// Registers the background entry. It runs in the user's own session.
    /// </summary>
    /// <param name="background">Whether the worker runs in the background.</param>
    /// <returns>Whether the registration was created.</returns>
    Task<CommandResult> SetUpAsync(bool background, CancellationToken ct);

    /// <summary>
    /// Deletes the registration outright, unlike SetBackgroundAsync, which keeps it.
    /// </summary>
    Task<CommandResult> RemoveAsync(CancellationToken ct);

    /// <summary>Disables or re-enables the background entry without deleting it.</summary>
    Task<CommandResult> SetBackgroundAsync(bool enabled, CancellationToken ct);

    /// <summary>
    /// Starts the registered entry now.
    /// </summary>
    Task<CommandResult> StartNowAsync(CancellationToken ct);

    /// <summary>How long input has been idle, or null where it cannot be measured.</summary>
    TimeSpan? GetIdleTime();

    /// <summary>The machine's memory load as a percent, or null where it cannot be measured.</summary>
    double? GetMemoryUsedPercent();

    /// <summary>
    /// Trims this worker process's resident memory.
    /// </summary>
    Task<int> TrimMemoryAsync(CancellationToken ct);
}
