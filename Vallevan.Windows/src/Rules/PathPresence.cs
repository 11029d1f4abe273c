namespace Vallevan.Windows.Rules;

// Whether the remembered path is still where it said it was: three outcomes,
// not two, because a drive or share that did not answer is not the same as
// the path being gone.
public enum PathPresence
{
    /// <summary>
    /// Exists is the default value, so a path that was never checked reads as present.
    /// </summary>
    Exists,
    Missing,
    Unknown,
}
