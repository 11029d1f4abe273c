/*
 * Declares install-state queries plus install, uninstall, launch and aside-file cleanup actions.
 * Install is synchronous and UninstallAsync is awaited, and both return an InstallOutcome.
 * LaunchInstalled returns a nullable string.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using Vallevan.Windows.Install;
using Process = System.Diagnostics.Process;

namespace Vallevan.App.Services;
public interface IInstallService
{
    bool IsInstalled { get; }
    bool IsRunningFromInstallRoot { get; }
    string InstallRoot { get; }
    string InstalledVersion { get; }
    string CurrentVersion { get; }
    string RunningFrom { get; }
    InstallOutcome Install();
    Task<InstallOutcome> UninstallAsync();
    string? LaunchInstalled();
    void CleanupAsideFiles();
}
