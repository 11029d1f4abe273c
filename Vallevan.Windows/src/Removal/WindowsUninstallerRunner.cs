using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Versioning;
using Vallevan.Core.Localization;
using Vallevan.Core.Platform;
using Vallevan.Windows.Parsing;
using Vallevan.Windows.Platform;
using Vallevan.Windows.Rules;

namespace Vallevan.Windows.Removal;

/// <summary>
/// Runs a publisher's uninstaller through the shell (so it can ask for elevation itself) and waits
/// for its whole process tree; removes Store packages for the current user.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsUninstallerRunner(PlatformServices services) : IUninstallerRunner
{
    public static readonly TimeSpan Timeout = TimeSpan.FromHours(1);

    public async Task<UninstallerRun> RunAsync(UninstallInvocation invocation, IProgress<string> progress, CancellationToken ct)
    {
        Process? process;
        try
        {
            process = Process.Start(new ProcessStartInfo(invocation.File, invocation.Arguments) { UseShellExecute = true });
        }
        catch (Win32Exception ex)
        {
            return new UninstallerRun(false, ex.NativeErrorCode, false, ex.Message);
        }
        if (process is null) return new UninstallerRun(false, null, false, L.T("Kaldırıcı başlatılamadı."));
        using (process)
        {
            progress?.Report(L.T($"Kaldırıcı çalışıyor: {WinPath.FileName(invocation.File)}"));
            var (timedOut, exitCode) = await ProcessTreeWaiter.WaitAsync(process, invocation.File, Timeout, ct).ConfigureAwait(false);
            return new UninstallerRun(true, timedOut ? null : exitCode, timedOut);
        }
    }

    public async Task<UninstallerRun> RemovePackageAsync(AppxPackage package, CancellationToken ct)
    {
        var r = await PowerShellRunner.RunAsync(services.Commands, PreinstalledAppCatalog.RemoveScript(package.PackageFullName), ct,
            TimeSpan.FromMinutes(5)).ConfigureAwait(false);
        return new UninstallerRun(true, r.ExitCode, r.TimedOut, r.Success ? null : r.ErrorSummary);
    }
}
