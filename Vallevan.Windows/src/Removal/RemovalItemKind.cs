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
    // Store (AppX/MSIX) packages: per-user registration, machine-wide provisioning, an MSI product.
    Registration,
    ProvisionedPackage,
    Package,
    // Leftovers the wizard lists by where Windows keeps them.
    RegistryEntry,
    InstallerRegistration,
    UrlProtocol,
    AppPath,
    BackgroundTaskRegistration,
    AppInstallation,
    AppModelRepository,
    StateRepository,
    AppStateNotification,
    ExplorerLayout,
}
