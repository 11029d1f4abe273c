using Vallevan.Windows.Parsing;

namespace Vallevan.Windows.Rules;

/// <summary>
/// The decided backup posture for one offered driver update.
/// </summary>
public sealed record DriverUpdatePlan(
    WuDriverOffer Offer,
    string DeviceName,
    IReadOnlyList<string> DeviceIds,
    // the drivers in use before this one, plus a label for display
    IReadOnlyList<string> PreviousInfs,
    string? PreviousInfLabel,
    string? PreviousVersion,
    DateOnly? PreviousDate,
    DriverBackupKind Backup,
    DriverComparison Comparison,
    // the two causes, apart
    bool WaiveRestorePoint,
    bool WaiveBackup,
    bool AutoApply,
    bool RolledBack,
    IReadOnlyList<string> Reasons)
{
    public string UpdateId => Offer.UpdateId;
};

/// <summary>
/// Holds the inputs a DriverUpdatePlan is made from; only Search must be set, and every other
/// member has a default.
/// </summary>
public sealed record DriverUpdateInput
{
    public required WuSearchResult Search { get; init; }
    public IReadOnlyList<DriverUpdateMatch> Matches { get; init; } = [];
    /// <summary>
    /// Null means it is not known whether system protection is on, which is apart from false.
    /// </summary>
    public bool? SystemProtectionOn { get; init; }
    public DriverUpdateState State { get; init; } = new();
    /// <summary>
    /// MinValue stands in when the boot time is not known.
    /// </summary>
    public DateTimeOffset BootTime { get; init; } = DateTimeOffset.MinValue;
    public string? BackupRoot { get; init; }
}
