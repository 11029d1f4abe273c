namespace Vallevan.Windows.Rules;

// What a method is allowed to do about what it found.
public enum JunkKind
{
    /// <summary>
    /// InfoOnly findings are reported and never deleted.
    /// </summary>
    Files,
    RecycleBin,
    InfoOnly,
}
