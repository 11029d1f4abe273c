namespace Vallevan.Windows.Rules;

// What happened to a step.
public enum RepairStepOutcome
{
    // The state the step asks for is in place.
    Done,

    /// <summary>
    /// Unverified means the step ran but whether its state is in place could not be confirmed.
    /// </summary>
    Skipped,
    Failed,
    Unverified,
}
