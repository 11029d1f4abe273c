namespace Vallevan.Windows.Rules;

// What Vallevan concludes about a folder somebody left behind.
public enum LeftoverVerdict
{
    /// <summary>
    /// Only Candidate leaves a folder open to removal; every other verdict keeps it.
    /// </summary>
    Unnamed,

    // Known to tie to someone else's installation, so left alone.
    Allowlisted,

    // Belongs to a program still installed.
    Owned,

    // Something has it open right now.
    InUse,
    RecentlyModified,
    Candidate,
}
