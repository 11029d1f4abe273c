/*
 * Declares the recurring background-scan entry's controls: a support check, a status query,
 * installing at a chosen interval, and removal.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Vallevan.Core.Platform;

/// <summary>Manages the recurring background-scan entry.</summary>
public interface IMaintenanceScheduler
{
    bool IsSupported { get; }

    Task<ScheduleStatus> GetStatusAsync(CancellationToken ct);

    Task<CommandResult> InstallAsync(ScheduleInterval interval, CancellationToken ct);

    Task<CommandResult> RemoveAsync(CancellationToken ct);
}
