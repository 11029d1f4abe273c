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
}
