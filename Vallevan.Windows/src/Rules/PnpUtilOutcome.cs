namespace Vallevan.Windows.Rules;

// What one pnputil exit code means.
public enum PnpUtilOutcome
{
    // Everything asked of it was done.
    Ok,

    // Done, and a restart is what finishes it.
    OkRebootRequired,

    // Nothing that was asked for was applied.
    NothingApplied,

    /// <summary>
    /// Covers every exit code not mapped to one of the outcomes above.
    /// </summary>
    Failed,
}
