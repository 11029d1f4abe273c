namespace Vallevan.Windows.Removal;

// What one thing to remove is.
public enum RemovalItemKind
{
    /// <summary>
    /// One item, one kind; each kind has its own removal action.
    /// </summary>
    Process,
    Service,
    ScheduledTask,
    FirewallRule,
    RegistryValue,
    RegistryKey,
    Shortcut,
    File,
    Folder,
}
