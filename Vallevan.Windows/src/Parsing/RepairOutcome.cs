namespace Vallevan.Windows.Parsing;

// The repair tool's single verdict. Deliberately a set of verdicts rather
// than a pass/fail, because a repair that fixed half the problems is different
// advice to one that fixed none of them.
public enum RepairOutcome
{
    /// <summary>
    /// NoProblems comes first, so a default value reads as a clean result rather than a failure.
    /// </summary>
    NoProblems,
    Repaired,

    // The repair ran, but something still needs to happen.
    PartiallyRepaired,
    CouldNotRun,
    Failed,
    Unknown,
}
