/*
 * Holds a read-only snapshot of tracking-related system settings: raw configuration text,
 * availability flags and systemd unit states, with each unit's name paired with its enabled and
 * active flags through UnitState.
 */
namespace Vallevan.Linux.Modules;

public sealed record UnitState(string Unit, bool Enabled, bool Active);

public sealed record LinuxTrackingProbe
{
    public string? ApportDefaults { get; init; }
    public UnitState? ApportService { get; init; }
    public bool WhoopsieInstalled { get; init; }
    public string? WhoopsieDefaults { get; init; }
    /// <summary>
    /// Defaults to an empty array, so readers can enumerate it without a null check when no units
    /// were recorded.
    /// </summary>
    public IReadOnlyList<UnitState> WhoopsieUnits { get; init; } = Array.Empty<UnitState>();
    public string? PopconConf { get; init; }
    public string? MotdNews { get; init; }
    public bool ProAvailable { get; init; }
    public bool? AptNews { get; init; }
    public bool UbuntuReportAvailable { get; init; }
    public string? UbuntuReportFile { get; init; }
    public string? UbuntuReportContent { get; init; }
    public bool InsightsAvailable { get; init; }
    /// <summary>
    /// Starts as an empty dictionary, so lookups work even when no consent entries were recorded.
    /// </summary>
    public IReadOnlyDictionary<string, bool> InsightsConsent { get; init; } = new Dictionary<string, bool>();
}
