namespace Vallevan.Windows.Rules;

// What Vallevan concludes about a shortcut.
public enum ShortcutVerdict
{
    /// <summary>
    /// Ok is the default value, so a shortcut that was never checked reads as fine.
    /// </summary>
    Ok,
    Broken,
    DriveNotMounted,
    OnRemovableMedia,
    Skipped,
    // A shell target (a known-folder id or item list) that cannot be resolved, and a target
    // that is not a valid path.
    UnresolvableShellTarget,
    MalformedTarget,
}
