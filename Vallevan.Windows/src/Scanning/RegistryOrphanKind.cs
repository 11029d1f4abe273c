/*
 * Registry places an orphaned entry is found in; UninstallEntry is zero.
 */
namespace Vallevan.Windows.Scanning;

public enum RegistryOrphanKind
{
    UninstallEntry,
    AppPath,
    SharedDll,
    MuiCache,
    Font,
    StartupEntry,
}
