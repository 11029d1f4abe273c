namespace Vallevan.Windows.Rules;

// What a step does.
public enum RepairStepKind
{
    /// <summary>
    /// Each step kind has its own handling when a repair runs.
    /// </summary>
    Command,
    StopService,
    StartService,
    RenameDirectory,
    DeleteFiles,
    SetDword,
    KillProcess,
    Launch,
}
