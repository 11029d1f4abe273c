namespace Vallevan.Windows.Removal;

// How a folder came to be tied to a program.
public enum FolderOrigin
{
    /// <summary>
    /// Declared is the strongest tie; the others are guesses of decreasing strength.
    /// </summary>
    Declared,
    NameMatch,
    Portable,
    // The program's own InstallLocation folder.
    InstallLocation,
}
