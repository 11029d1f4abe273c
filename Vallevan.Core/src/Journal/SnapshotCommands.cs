namespace Vallevan.Core.Journal;

/// <summary>
/// The exact commands that create a restore point. Held as fixed argv lists,
/// not shell text, so the arguments handed to the system are exactly these
/// and not a word-split variant of them.
/// </summary>
public static class SnapshotCommands
{
    /// <summary>
    /// Non-ASCII on purpose. Because it is one argv element, the space stays inside a single
    /// argument.
    /// </summary>
    public const string Comment = "Vallevan öncesi";

    /// <summary>
    /// Each element is one argument, and the Comment value is passed as a single item after its
    /// flag.
    /// </summary>
    public static readonly string[] TimeshiftArgs =
    [
        "--create", "--comments", Comment, "--tags", "O", "--scripted",
    ];

    public static readonly string[] SnapperArgs =
    [
        "create", "--description", Comment, "--cleanup-algorithm", "number",
    ];
}
