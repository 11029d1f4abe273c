using System.Globalization;
using Vallevan.Core.Diagnostics;
using Vallevan.Core.Trends;
using Vallevan.Windows.Parsing;
using Vallevan.Windows.Sensors;

namespace Vallevan.Windows.Rules;

/// <summary>
/// The measurement a health report is rendered from.
///
/// Kept as data rather than computed in the constructor: a report is then a
/// pure function of its inputs.
/// </summary>
public sealed record HealthProbe
{
    // --- Drive ---

    /// <summary>Physical disks.</summary>
    public required IReadOnlyList<PhysicalDisk> Disks { get; init; }

    /// <summary>
    /// One reliability reading per disk that answered. Empty when none did.
    /// </summary>
    public IReadOnlyList<DiskReliability> DiskCounters { get; init; } = Array.Empty<DiskReliability>();

    /// <summary>Whether TRIM is disabled. <c>null</c> when unknown.</summary>
    public bool? TrimDisabled { get; init; }

    /// <summary>Whether the process runs elevated.</summary>
    public bool IsElevated { get; init; }

    // --- Component store ---

    /// <summary>
    /// <c>Dism /AnalyzeComponentStore</c> result; <see cref="ComponentStoreAnalyzedAt"/>
    /// is when it was taken. <c>null</c> means no reading exists yet.
    /// </summary>
    public ComponentStoreAnalysis? ComponentStore { get; init; }

    /// <summary>
    /// Timestamp of the ComponentStore reading above. It is nullable on its own, so a reader that
    /// needs the reading's age should check both properties rather than assume they are set
    /// together.
    /// </summary>
    public DateTimeOffset? ComponentStoreAnalyzedAt { get; init; }

    // --- Hibernation ---

    /// <summary>
    /// Size and path of <c>hiberfil.sys</c>. <c>null</c> when unknown.
    /// </summary>
    public long? HiberfilBytes { get; init; }
    /// <summary>
    /// Pairs with HiberfilBytes under the summary above. Either can be null independently when that
    /// part of the reading is unknown.
    /// </summary>
    public string? HiberfilPath { get; init; }

    // --- Event log ---

    /// <summary>Error events from the event log.</summary>
    public required EventLogSummary EventErrors { get; init; }

    // --- Battery ---

    /// <summary>Empty on a machine with no battery, which is not an error.</summary>
    public required IReadOnlyList<BatteryHealth> Batteries { get; init; }

    /// <summary>Time since boot.</summary>
    public TimeSpan Uptime { get; init; }

    // --- Power ---

    /// <summary>Fast Startup (HiberbootEnabled). <c>null</c> when unknown.</summary>
    public bool? FastStartupEnabled { get; init; }

    /// <summary>
    /// Storage Sense has three states like FastStartupEnabled: true, false, or null when the
    /// setting could not be read. Null must not be treated as off.
    /// </summary>
    public bool? StorageSenseEnabled { get; init; }

    // --- Volumes and fragmentation ---

    public required IReadOnlyList<FixedVolume> Volumes { get; init; }

    /// <summary>
    /// <c>defrag /A</c> results; <see cref="VolumesAnalyzedAt"/> is when they were taken.
    /// </summary>
    public IReadOnlyList<VolumeAnalysis> VolumeAnalyses { get; init; } = Array.Empty<VolumeAnalysis>();
    /// <summary>
    /// Timestamp of VolumeAnalyses. That list defaults to empty rather than null, so an empty list
    /// with a null time is how "defrag was never analysed" looks here.
    /// </summary>
    public DateTimeOffset? VolumesAnalyzedAt { get; init; }

    /// <summary>
    /// Null when no defrag schedule was read; no default is substituted.
    /// </summary>
    public DefragSchedule? DefragSchedule { get; init; }

    // --- Diagnostics ---

    /// <summary>Blue-screen records.</summary>
    public IReadOnlyList<BlueScreenRecord> BlueScreens { get; init; } = Array.Empty<BlueScreenRecord>();

    /// <summary>When this probe was taken. Defaults to <see cref="DateTimeOffset.Now"/>.</summary>
    public DateTimeOffset Now { get; init; } = DateTimeOffset.Now;

    /// <summary>Charge-limit utilities observed on the machine.</summary>
    public IReadOnlyList<ChargeTool> ChargeTools { get; init; } = Array.Empty<ChargeTool>();

    /// <summary>
    /// What the last checkup saw, for comparison. Empty on the first run.
    /// </summary>
    public TrendHistory History { get; init; } = TrendHistory.Empty;

    /// <summary>The day this report is taken on, in local time.</summary>
    public DateOnly Today { get; init; } = DateOnly.FromDateTime(DateTime.Now);

    /// <summary>The subject key a battery's findings travel under.</summary>
    public static string BatterySubject(int index) =>
        "Pil " + (index + 1).ToString(CultureInfo.InvariantCulture);
}
