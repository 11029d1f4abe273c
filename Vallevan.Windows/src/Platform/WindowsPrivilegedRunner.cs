using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Versioning;
using Vallevan.Core.Localization;
using Vallevan.Core.Platform;

namespace Vallevan.Windows.Platform;

/// <summary>
/// Runs a command with administrator rights: directly when Vallevan is already elevated,
/// otherwise through a UAC prompt ("runas"). An elevated child's output cannot be captured, so
/// callers that need it redirect into a file; a declined prompt gives exit code 1223.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsPrivilegedRunner(CommandRunner commands) : IPrivilegedRunner
{
    public const int ErrorCancelled = 1223;

    public bool IsAvailable => true;

    public bool IsAlreadyElevated { get; } = WindowsSystemInfoProvider.IsElevated();

    public async Task<CommandResult> RunAsync(string file, IReadOnlyList<string> args, CancellationToken ct, TimeSpan? timeout = null)
    {
        if (IsAlreadyElevated) return await commands.RunAsync(file, args, ct, timeout).ConfigureAwait(false);

        var psi = new ProcessStartInfo(file, ArgumentQuoter.Join(args))
        {
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden,
        };
        Process? process;
        try
        {
            process = Process.Start(psi);
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
        {
            return new CommandResult(ErrorCancelled, "", L.T("Yetki yükseltme iptal edildi."), false);
        }
        catch (Win32Exception ex)
        {
            return new CommandResult(ex.NativeErrorCode == 0 ? 1 : ex.NativeErrorCode, "", ex.Message, false);
        }
        if (process is null) return new CommandResult(1, "", L.T($"{file} başlatılamadı."), false);

        using (process)
        {
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
            limit.CancelAfter(timeout ?? CommandRunner.DefaultTimeout);
            try
            {
                await process.WaitForExitAsync(limit.Token).ConfigureAwait(false);
                return new CommandResult(process.ExitCode, "", "", false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // The elevated process cannot be killed from here; it may still be running.
                return new CommandResult(-1, "", L.T("Süre doldu."), true);
            }
        }
    }

    /// <summary>Deletes the files in one elevated cmd call (del ignores missing ones).</summary>
    public Task<CommandResult> DeleteFilesAsync(IReadOnlyList<string> paths, CancellationToken ct)
        => paths.Count == 0
            ? Task.FromResult(new CommandResult(0, "", "", false))
            : RunAsync("cmd.exe", ["/c", "del", "/f", "/q", .. paths], ct);
}
