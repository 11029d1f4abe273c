namespace Vallevan.Windows.Platform;

// The hives Vallevan reads and writes.
public enum RegistryRoot
{
    /// <summary>
    /// Only these two hives are reachable through IRegistry.
    /// </summary>
    CurrentUser,
    LocalMachine,
}
