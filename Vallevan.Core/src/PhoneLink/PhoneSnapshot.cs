using System.Text.Json.Serialization;

namespace Vallevan.Core.PhoneLink;

/// <summary>
/// What the phone reports — a health snapshot. The popup shows its head
/// (the score, the warnings, the suggestions); the app page shows the rest.
/// </summary>
/// <remarks>
/// The storage and battery facts are optional: a phone that could not read
/// them omits them.
/// </remarks>
public sealed record PhoneSnapshot
{
    /// <summary>
    /// Required so a payload without a version fails to deserialize; the default of 1 only serves
    /// objects built in code.
    /// </summary>
    [JsonPropertyName("schema")]
    [JsonRequired]
    public int Schema { get; init; } = 1;

    [JsonPropertyName("model")]
    [JsonRequired]
    public string Model { get; init; } = "";

    [JsonPropertyName("androidVersion")]
    [JsonRequired]
    public string AndroidVersion { get; init; } = "";

    /// <summary>
    /// Optional text; SystemLine shows it only when it is a yyyy-MM-dd date.
    /// </summary>
    [JsonPropertyName("securityPatch")]
    public string? SecurityPatch { get; init; }

    [JsonPropertyName("vallevanVersion")]
    [JsonRequired]
    public string VallevanVersion { get; init; } = "";

    /// <summary>
    /// Shown as a score out of 100; no range is enforced here.
    /// </summary>
    [JsonPropertyName("healthScore")]
    [JsonRequired]
    public int HealthScore { get; init; }

    /// <summary>
    /// Expected to be good, fair or attention; any other value is shown unchanged by BandText.
    /// </summary>
    [JsonPropertyName("healthBand")]
    [JsonRequired]
    public string HealthBand { get; init; } = "";

    [JsonPropertyName("warningCount")]
    [JsonRequired]
    public int WarningCount { get; init; }

    [JsonPropertyName("suggestionCount")]
    [JsonRequired]
    public int SuggestionCount { get; init; }

    /// <summary>
    /// Required even when empty; an empty array gives a popup with no finding lines.
    /// </summary>
    [JsonPropertyName("findings")]
    [JsonRequired]
    public IReadOnlyList<PhoneFinding> Findings { get; init; } = Array.Empty<PhoneFinding>();

    /// <summary>
    /// Storage used and total are read as a pair; either missing hides the storage line.
    /// </summary>
    [JsonPropertyName("storageUsedBytes")]
    public long? StorageUsedBytes { get; init; }

    [JsonPropertyName("storageTotalBytes")]
    public long? StorageTotalBytes { get; init; }

    [JsonPropertyName("batteryLevel")]
    public int? BatteryLevel { get; init; }

    /// <summary>
    /// The battery health code; unrecognised values show as unknown.
    /// </summary>
    [JsonPropertyName("batteryHealth")]
    public string? BatteryHealth { get; init; }

    /// <summary>°C.</summary>
    [JsonPropertyName("batteryTemperatureC")]
    public double? BatteryTemperatureC { get; init; }

    [JsonPropertyName("batteryCycleCount")]
    public int? BatteryCycleCount { get; init; }

    /// <summary>Estimated; never exact.</summary>
    [JsonPropertyName("batteryCapacityMah")]
    public int? BatteryCapacityMah { get; init; }

    /// <summary>When the last Vallevan scan on the phone ended.</summary>
    [JsonPropertyName("lastScanAt")]
    public DateTimeOffset? LastScanAt { get; init; }

    /// <summary>
    /// Null means not reported, which differs from zero meaning nothing to clean.
    /// </summary>
    [JsonPropertyName("reclaimableBytes")]
    public long? ReclaimableBytes { get; init; }

    /// <summary>
    /// Null hides the line, while zero reports that no apps are unused.
    /// </summary>
    [JsonPropertyName("unusedAppCount")]
    public int? UnusedAppCount { get; init; }
}
