/*
 * Turns the catalog's browser definitions into InstalledBrowser entries, keeping only those whose
 * executable can be located through the registry and file probe, and launches one of them at its
 * extensions page. The registry, known folders and file probe given to the constructor are read
 * only by FindBrowsers. Open works from any InstalledBrowser, such as one FindBrowsers returned.
 */
using Vallevan.Core.BrowserIntegration;
using Vallevan.Core.Modules;
using Vallevan.Windows.Platform;
using Vallevan.Windows.Rules;
using Vallevan.Windows.Scanning;

namespace Vallevan.Windows.BrowserIntegration;

// Finds the installed browsers and opens each one's extensions page in that browser.
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsBrowserPages: IBrowserPageOpener
{
    // State
    private IRegistry registry;
    private KnownFolders folders;
    private FileProbe files;
    /// <summary>
    /// Firefox entries get this fixed page instead of the definition's own ExtensionsUrl.
    /// </summary>
    public const string FirefoxDebuggingUrl = "about:debugging#/runtime/this-firefox";
    public WindowsBrowserPages(IRegistry registry, KnownFolders folders, FileProbe files)
    {
        this.registry = registry;
        this.folders = folders;
        this.files = files;
    }
    // IBrowserPageOpener methods
    public IReadOnlyList<InstalledBrowser> FindBrowsers()
    {
        List<InstalledBrowser> found = new();
        // Go through the browsers one by one
        foreach (BrowserDefinition definition in BrowserExtensionCatalog.Browsers(folders))
        {
            // Find the executable. Is there one or not?
            string? executable = BrowserLocator.FindExecutable(definition, registry, files);
            // A browser with no located executable is left out, so the list can be empty.
            if (executable is null)
                continue;

            // Only Firefox is singled out; every other definition is reported as Chromium.
            if (definition.IsFirefox)
            {
                found.Add(new InstalledBrowser(
                    definition.Name,
                    BrowserFamily.Firefox,
                    executable,
                    FirefoxDebuggingUrl));
            }
            else
            {
                found.Add(new InstalledBrowser(
                    definition.Name,
                    BrowserFamily.Chromium,
                    executable,
                    definition.ExtensionsUrl));
            }
        }

        return found;
    }

    public string? Open(InstalledBrowser browser)
    {
        ActionResult result = ShellLauncher.Open(browser.Executable, browser.ExtensionsUrl);
        // Null means the launch succeeded; otherwise the launcher's message is returned.
        return result.Success ? null : result.Message;
    }
}
