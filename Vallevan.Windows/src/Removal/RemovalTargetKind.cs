namespace Vallevan.Windows.Removal;

// What kind of program is being removed.
public enum RemovalTargetKind
{
    /// <summary>
    /// Each kind goes through a different removal path.
    /// </summary>
    Installed,
    StoreApp,
    Portable,
}
