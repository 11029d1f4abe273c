using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Versioning;
using Vallevan.Core.Localization;
using Vallevan.Core.Platform;
using Vallevan.Windows.Parsing;
using Vallevan.Windows.Platform;
using Vallevan.Windows.Rules;

namespace Vallevan.Windows.Removal;

/// <summary>Runs a program's own uninstaller with its window and waits for it and every child it starts;
/// removes a Store package for the current user through Remove-AppxPackage.</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsUninstallerRunner(CommandRunner commands) : IUninstallerRunner
{
    /// <summary>How long an uninstaller's windows may stay open before the run counts as timed out.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromMinutes(30);

    public async Task<UninstallerRun> RunAsync(UninstallInvocation invocation, IProgress<string> progress, CancellationToken ct)
    {
        Process? process;
        try
        {
            // Shell execute, so an uninstaller that asks for administrator rights gets its UAC prompt.
            process = Process.Start(new ProcessStartInfo(invocation.File, invocation.Arguments) { UseShellExecute = true });
        }
        catch (Win32Exception ex)
        {
            // 1223: the UAC prompt was declined.
            return new UninstallerRun(false, ex.NativeErrorCode == 1223 ? 1223 : null, false,
                ex.NativeErrorCode == 1223 ? L.T("Yönetici izni verilmedi.") : L.T($"Kaldırıcı başlatılamadı: {ex.Message}"));
        }
        if (process is null) return new UninstallerRun(false, null, false, L.T("Kaldırıcı başlatılamadı."));

        using (process)
        {
            var (timedOut, exitCode) = await ProcessTreeWaiter.WaitAsync(process, invocation.File, Timeout, ct).ConfigureAwait(false);
            return new UninstallerRun(true, exitCode, timedOut);
        }
    }

    public async Task<UninstallerRun> RemovePackageAsync(AppxPackage package, CancellationToken ct)
    {
        var result = await PowerShellRunner.RunAsync(commands, PreinstalledAppCatalog.RemoveScript(package.PackageFullName), ct,
            TimeSpan.FromMinutes(5)).ConfigureAwait(false);
        return new UninstallerRun(true, result.ExitCode, result.TimedOut, result.Success ? null : result.ErrorSummary);
    }
}
