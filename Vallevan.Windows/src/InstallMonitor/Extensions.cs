/*
 * Maps an installer file extension, compared case-insensitively, to the platform it targets. Any
 * extension outside the three lists, an empty one included, comes back as Unknown.
 */
namespace Vallevan.Windows.InstallMonitor;

/// <summary>Installer extensions by platform (".pkg" → Mac, ".deb" → Linux …).</summary>
public static class Extensions
{
    public static ExecutablePlatform Of(string extension) => extension.ToLowerInvariant() switch
    {
        ".exe" or ".msi" or ".msix" or ".msixbundle" or ".appx" or ".appxbundle" => ExecutablePlatform.Windows,
        ".pkg" or ".dmg" or ".mpkg" => ExecutablePlatform.Mac,
        ".deb" or ".rpm" or ".appimage" or ".flatpak" or ".snap" or ".run" => ExecutablePlatform.Linux,
        _ => ExecutablePlatform.Unknown,
    };
}
