/*
 * Describes one supported Chromium browser; Key falls back to ProcessName without IdKey.
 */
namespace Vallevan.Windows.Rules;

public sealed record ChromiumBrowser(string Name, string ProcessName, string ProfileRoot, string CacheRoot, bool HasProfileSubdirectories, string? IdKey = null)
{
    public string Key => IdKey ?? ProcessName;
}
