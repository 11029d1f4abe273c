namespace Vallevan.Core.GameMode;

/// <summary>
/// The state file's content: whether the mode is on, which process owns it, and the undo records
/// (previous power plan, stopped services) written before each step.
/// </summary>
public sealed class GameModeState
{
    public bool IsOn { get; set; }
    public DateTimeOffset? Since { get; set; }
    public int OwnerProcessId { get; set; }
    public DateTimeOffset? OwnerStartedAt { get; set; }
    public GameModeOptions Options { get; set; } = new();
    public PowerScheme? PreviousPowerScheme { get; set; }
    public PowerScheme? AppliedPowerScheme { get; set; }
    public List<StoppedService> StoppedServices { get; set; } = [];
    public int TrimmedProcesses { get; set; }
    public IReadOnlyList<string> Notes { get; set; } = [];
}
