namespace Vallevan.Windows.Removal;

// Why a removal target could not be resolved.
public enum ResolveFailure
{
    NotFound,
    UnreadableShortcut,
    Protected,
    /// <summary>
    /// Vallevan will not remove itself.
    /// </summary>
    Vallevan,
    StoreLibrary,
    NotRemovable,
    Ambiguous,
}
