using Vallevan.Core.Journal;
using Vallevan.Core.Settings;
using Vallevan.Core.Trends;

namespace Vallevan.Core.Platform;

/// <summary>The services a platform hands to its modules.</summary>
public sealed class PlatformServices
{
    public required AppPaths Paths { get; init; }
    public required ISettingsProvider Settings { get; init; }
    public required CommandRunner Commands { get; init; }
    public required ITrashService Trash { get; init; }
    public required IPrivilegedRunner Privileged { get; init; }
    /// <summary>
    /// Snapshots, Trends and AutoCare may be null. The required members must be set when the object
    /// is created.
    /// </summary>
    public ISnapshotService? Snapshots { get; init; }
    public HealthTrends? Trends { get; init; }
    public IAutoCareHost? AutoCare { get; init; }
}
