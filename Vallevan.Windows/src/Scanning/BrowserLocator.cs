/*
 * Finds a browser's executable by checking App Paths registry entries first and the definition's
 * known install paths second. It returns the first rooted file that exists, or null if none does.
 */
using Vallevan.Windows.Platform;
using Vallevan.Windows.Rules;

namespace Vallevan.Windows.Scanning;

/// <summary>
/// Tarayıcının çalıştırılabilir dosyasını bulur: (1) App Paths kayıt defteri anahtarı
/// (<c>SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\&lt;exe&gt;</c>, varsayılan değer) → (2) bilinen
/// kurulum yolları (<see cref="BrowserDefinition.KnownExePaths"/>).
/// </summary>
public static class BrowserLocator
{
    /// <summary>Tarayıcının gerçek exe yolu; yoksa null.</summary>
    public static string? FindExecutable(BrowserDefinition browser, IRegistry registry, FileProbe files)
    {
        // These roots pair by index with subPaths: current user, then local machine, then local
        // machine's WOW6432Node view. Both arrays must stay the same length.
        RegistryRoot[] roots =
        {
            RegistryRoot.CurrentUser, RegistryRoot.LocalMachine, RegistryRoot.LocalMachine,
        };
        string[] subPaths =
        {
            @"Software\Microsoft\Windows\CurrentVersion\App Paths",
            @"Software\Microsoft\Windows\CurrentVersion\App Paths",
            @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\App Paths",
        };
        for (int i = 0; i < roots.Length; i++)
        {
            // An empty value name reads the key's default value.
            string? value = registry.GetString(roots[i], subPaths[i] + @"\" + browser.ExeName, "");
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }
            string expanded = WinPath.Clean(files.Expand(value)); // REG_EXPAND_SZ olabilir
            // A value that is relative or names a missing file is ignored, and the next registry
            // location is tried.
            if (WinPath.IsRooted(expanded) && files.FileExists(expanded))
            {
                return expanded;
            }
        }
        // Known paths are tried in the order the definition lists them.
        return browser.KnownExePaths.FirstOrDefault(files.FileExists);
    }
}
