using Vallevan.Core.Localization;

namespace Vallevan.Core.Modules;

/// <summary>Progress information surfaced during a scan; <paramref name="Fraction"/> may be empty if unknown.</summary>
public sealed record ScanProgress(string Message, double? Fraction = null);

/// <summary>Result of a module scan. Failures do not throw; they are recorded in <see cref="Error"/>.</summary>
public sealed class ScanResult
{
    /// <summary>Id of the producing module.</summary>
    public required string ModuleId { get; init; }

    /// <summary>Items found.</summary>
    public required IReadOnlyList<Finding> Findings { get; init; }

    /// <summary>How long the scan took.</summary>
    public TimeSpan Duration { get; init; }

    /// <summary>Message produced when the scan failed (it may still return partial <see cref="Findings"/>).</summary>
    public string? Error { get; init; }

    /// <summary>Whether the scan failed.</summary>
    public bool Failed => Error is not null;

    /// <summary>Total size of all findings.</summary>
    public long TotalBytes => Findings.Sum(f => f.SizeBytes);

    /// <summary>Size of the items that will be selected by default in cleanup/speedup modules.</summary>
    public long DefaultSelectedBytes => Findings.Where(f => f.SelectedByDefault && f.CanFix).Sum(f => f.SizeBytes);

    /// <summary>
    /// Counts items, not findings: a finding grouping 12 files adds 12, so this can exceed
    /// Findings.Count.
    /// </summary>
    public int TotalItems => Findings.Sum(f => f.ItemCount);

    /// <summary>Result that finished cleanly but with nothing found.</summary>
    public static ScanResult Empty(string moduleId) =>
        new() { ModuleId = moduleId, Findings = Array.Empty<Finding>() };

    /// <summary>Result when the scan fails.</summary>
    public static ScanResult FromError(string moduleId, Exception ex, TimeSpan duration, IReadOnlyList<string>? warnings = null) =>
        new()
        {
            ModuleId = moduleId, Findings = Array.Empty<Finding>(), Error = ex.Message, Duration = duration,
            Warnings = warnings ?? Array.Empty<string>(),
        };

    /// <summary>Non-fatal warnings during the scan (folder/file that could not be read, etc.).</summary>
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
}
