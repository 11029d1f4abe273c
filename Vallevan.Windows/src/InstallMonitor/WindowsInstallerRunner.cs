/*
 * Starts an installer command through the shell and waits, for at most two hours, for its process
 * tree to finish via ProcessTreeWaiter. Launch failures come back as an unstarted InstallerRun
 * with a localized message, and a declined elevation prompt is reported with code 1223.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Versioning;
using Vallevan.Core.Localization;
using Vallevan.Windows.Platform;
using Vallevan.Windows.Removal;

namespace Vallevan.Windows.InstallMonitor;

/// <summary>Bir kurulum programını kabuk üzerinden başlatır ve süreç ağacının
/// bitmesini (en çok <see cref="Timeout"/>) bekler.</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsInstallerRunner : IInstallerRunner
{
    /// <summary>ERROR_CANCELLED — kullanıcı yönetici iznini reddetti.</summary>
    private const int ErrorCancelled = 1223;

    private static readonly TimeSpan Timeout = TimeSpan.FromHours(2);

    /// <inheritdoc />
    public async Task<InstallerRun> RunAsync(InstallerCommand command, IProgress<string>? progress, CancellationToken ct)
    {
        var startInfo = new ProcessStartInfo(command.File)
        {
            Arguments = command.Arguments,
            UseShellExecute = true,
        };
        // The working directory comes from command.Installer, not command.File, and is set only
        // when that folder exists.
        var workingDirectory = WinPath.DirectoryName(command.Installer);
        if (workingDirectory is not null && Directory.Exists(workingDirectory))
            startInfo.WorkingDirectory = workingDirectory;

        Process? process;
        try
        {
            process = Process.Start(startInfo);
        }
        catch (Win32Exception e) when (e.NativeErrorCode == ErrorCancelled)
        {
            // Matched before the general Win32Exception filter below, so a declined prompt gets
            // its own code and message.
            return new InstallerRun(false, ErrorCancelled, false,
                L.T("Kurulum yönetici izni istedi ve izin verilmedi."));
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            return new InstallerRun(false, null, false, L.T($"Kurulum başlatılamadı: {e.Message}"));
        }

        if (process is null)
            return new InstallerRun(false, null, false, L.T("Kurulum başlatılamadı."));

        using (process)
        {
            // Cancellation through ct is left to ProcessTreeWaiter.
            var (timedOut, exitCode) = await ProcessTreeWaiter
                .WaitAsync(process, command.File, Timeout, ct).ConfigureAwait(false);
            // Started is true even on timeout, but the exit code is then null.
            return new InstallerRun(true, timedOut ? null : exitCode, timedOut, null);
        }
    }
}
