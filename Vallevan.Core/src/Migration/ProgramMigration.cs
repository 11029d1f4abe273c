using System.Text.Json;

namespace Vallevan.Core.Migration;

public interface IProgramMigrator
{
    string Os { get; }

    Task<ProgramList> ExportAsync(IProgress<string>? progress, CancellationToken ct);

    Task<InstalledState> ReadInstalledAsync(ProgramList wanted, CancellationToken ct);

    Task<InstallResult> InstallAsync(ProgramEntry entry, CancellationToken ct);

    /// <summary>
    /// Lets the caller find out before install whether this entry needs admin rights.
    /// </summary>
    bool NeedsElevation(ProgramEntry entry);
}

/// <summary>What one import entry resolved to.</summary>
public enum ImportStatus
{
    /// <summary>Not on this machine.</summary>
    Missing,

    /// <summary>Already there.</summary>
    Installed,

    /// <summary>Belongs to another Windows - not applicable here.</summary>
    OtherOs,

    /// <summary>
    /// Neither installed nor installable on this machine.
    /// </summary>
    Unavailable,
}
