namespace Vallevan.Core.AutoCare;

/// <summary>What the machine looks like at the moment a trigger is decided.</summary>
public sealed record AutoCareProbe(
    DateTimeOffset Now,
    TimeSpan? IdleFor,
    long? SystemDriveFree,
    long? SystemDriveTotal,
    bool GameModeActive = false);

/// <summary>
/// The outcome chosen for one finding: apply it, ask first, or leave it alone.
/// </summary>
public enum AutoCareAction
{
    Apply,
    Ask,
    Skip,
}

public enum AutoCareReason
{
    Protection,
    Cleanup,
    Disable,
    PersonalData,
    NotRecommended,
    NotFixable,
    ExcludedModule,
    UserOptIn,
    InUse,
}

/// <summary>
/// Manual is the only trigger that may still run while game mode is active.
/// </summary>
public enum AutoCareTrigger
{
    Scheduled,
    Idle,
    LowDisk,
    Manual,
}
