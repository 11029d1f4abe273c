/*
 * Declares browser families, registration outcomes and extension variants, plus three interfaces
 * that put browser discovery and page opening, manifest file reads and writes, and registry
 * default values behind replaceable implementations.
 */
using System.Net.Http;
using System.Net.Sockets;

namespace Vallevan.Core.BrowserIntegration;

public enum BrowserFamily
{
    Chromium,
    Firefox,
}

public enum RegistrationState
{
    Registered,
    Missing,
    Outdated,
    Skipped,
    Failed,
}

/// <summary>
/// Kept apart from BrowserFamily even though the two enums' members match one for one.
/// </summary>
public enum ExtensionVariant
{
    Chromium,
    Firefox,
}

public interface IBrowserPageOpener
{
    IReadOnlyList<InstalledBrowser> FindBrowsers();

    string Open(InstalledBrowser browser);
}

public interface IManifestFileSystem
{
    bool DirectoryExists(string path);

    string ReadText(string path);

    void WriteText(string path, string content);

    bool Delete(string path);
}

public interface INativeHostRegistry
{
    string GetDefaultValue(string key);

    void SetDefaultValue(string key, string value);

    void DeleteKey(string key);
}
