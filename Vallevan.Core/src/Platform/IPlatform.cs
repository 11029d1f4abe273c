using System.Collections.Generic;
using Vallevan.Core.Modules;

namespace Vallevan.Core.Platform;

/// <summary>
/// The OS seam. Per-operating-system code lives behind this interface.
/// </summary>
public interface IPlatform
{
    /// <summary>The platform's name.</summary>
    string Name { get; }

    /// <summary>The platform's supported modules, in the order they are listed.</summary>
    IReadOnlyList<ICareModule> Modules { get; }

    /// <summary>Reads basic device and storage facts; see <see cref="Vallevan.Core.Platform.SystemInfo"/>.</summary>
    ISystemInfoProvider SystemInfo { get; }

    /// <summary>Samples live resource use; see <see cref="PerformanceSample"/>.</summary>
    IPerformanceSampler Performance { get; }

    /// <summary>Manages the recurring background-scan entry; see <see cref="ScheduleStatus"/>.</summary>
    IMaintenanceScheduler Scheduler { get; }

    /// <summary>The worker-side services.</summary>
    PlatformServices Services { get; }
}

/// <summary>
/// Reads basic device and storage facts.
/// </summary>
public interface ISystemInfoProvider
{
    /// <summary>Takes one reading.</summary>
    System.Threading.Tasks.Task<SystemInfo> GetAsync(System.Threading.CancellationToken ct);
}
