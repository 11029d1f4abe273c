using Vallevan.Core.BrowserIntegration;
using Vallevan.Core.Platform;

namespace Vallevan.Hosting;

/// <summary>
/// Tarayıcı entegrasyonu için işletim sistemi seçimi: Linux ve Windows.
/// </summary>
public static class BrowserIntegrationFactory
{
    /// <summary>Bu yapıda tarayıcı entegrasyonu var mı. <c>false</c> ise UI olanağı hiç göstermez.</summary>
    public static bool IsSupported => OperatingSystem.IsLinux() || OperatingSystem.IsWindows();

    /// <param name="paths">Uygulama yolları (ev ve ayar dizini).</param>
    public static BrowserIntegration Create(AppPaths paths)
    {
        var isWindows = OperatingSystem.IsWindows();
        // The VALLEVAN_NATIVEHOST variable and the temp directory are passed to the locator, and file
        // existence is checked through File.Exists.
        var (nativeHostPath, locatorNote) = NativeHostLocator.Locate(Environment.ProcessPath, isWindows,
            Path.GetTempPath(), File.Exists, Environment.GetEnvironmentVariable("VALLEVAN_NATIVEHOST"));
        // yardımcı bulunamazsa manifest programın yanındaki beklenen yola işaret eder
        var manifestHostPath = nativeHostPath
            ?? Path.Combine(Path.GetDirectoryName(Environment.ProcessPath) ?? "", NativeHostLocator.FileName(isWindows));
        // The Windows branch registers the native host in the registry; Linux gets no registry and
        // relies on manifest files under the home or XDG config directory.
        if (OperatingSystem.IsWindows())
        {
            var registry = new Vallevan.Windows.Platform.WindowsRegistry();
            var windowsPlan = BrowserRegistrationPlan.ForWindows(paths.ConfigDir, manifestHostPath);
            var pages = new Vallevan.Windows.BrowserIntegration.WindowsBrowserPages(registry,
                Vallevan.Windows.Platform.KnownFolders.FromEnvironment(), Vallevan.Windows.Rules.FileProbe.Real());
            return new BrowserIntegration(paths, windowsPlan, nativeHostPath, locatorNote, new ManifestFileSystem(),
                new Vallevan.Windows.BrowserIntegration.WindowsNativeHostRegistry(registry), pages);
        }
        // An unset XDG_CONFIG_HOME arrives here as null, and the Linux plan receives it that way.
        var plan = BrowserRegistrationPlan.ForLinux(paths.Home, Environment.GetEnvironmentVariable("XDG_CONFIG_HOME"), manifestHostPath);
        // This is reached on any non-Windows system, but Linux browser pages are only created on
        // Linux; elsewhere they stay null.
        return new BrowserIntegration(paths, plan, nativeHostPath, locatorNote, new ManifestFileSystem(), null,
            OperatingSystem.IsLinux() ? new Linux.BrowserIntegration.LinuxBrowserPages() : null);
    }
}
