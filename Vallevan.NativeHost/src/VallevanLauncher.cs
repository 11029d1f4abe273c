using System.Diagnostics;

namespace Vallevan.NativeHost;

/// <summary>One external command to start Vallevan with.</summary>
/// <param name="FileName">Executable or shell path.</param>
/// <param name="Arguments">Argument vector. Windows quoting is delegated to ProcessStartInfo.</param>
/// <param name="UseShellExecute">False for a helper process that is run to completion with its output captured; true to start through the shell and return at once.</param>
public sealed record LaunchCommand(string FileName, IReadOnlyList<string> Arguments, bool UseShellExecute);

/// <summary>
/// Starts Vallevan: direct <c>vallevan.exe --arka-plan</c> on Linux and similar POSIX hosts, and the
/// Task Scheduler task on Windows with a direct start as the fallback.
/// </summary>
public sealed class VallevanLauncher : IVallevanLauncher
{
    /// <summary>
    /// This wait applies only to the commands that are not started through the shell.
    /// </summary>
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(15);
    private readonly string? _appPath;

    /// <param name="appPath">Override the executable to start; defaulted to the one next to this assembly.</param>
    public VallevanLauncher(string? appPath = null) => _appPath = appPath;

    /// <summary>
    /// The Vallevan executable is installed next to the native host. <c>VALLEVAN_UYGULAMA</c> overrides it.
    /// </summary>
    public static string? DefaultAppPath()
    {
        var over = Environment.GetEnvironmentVariable("VALLEVAN_UYGULAMA");
        if (over is { Length: > 0 }) return over;
        var here = Path.GetDirectoryName(Environment.ProcessPath);
        // "vallevan.exe" on Windows, "vallevan" elsewhere (AssemblyMarker.AppName).
        return here == null ? null : Path.Combine(here, AssemblyMarker.AppName());
    }

    /// <summary>The ordered launch attempts for the running platform.</summary>
    /// <param name="windows">Windows uses the scheduled task first; everything else runs Vallevan directly.</param>
    /// <param name="appPath">Vallevan executable.</param>
    public static IReadOnlyList<LaunchCommand> Plan(bool windows, string appPath) => windows
        ? [
            new("schtasks.exe", ["/run", "/tn", @"Vallevan\ArkaPlan"], false),
            new(appPath, ["--arka-plan"], true),
        ]
        // Detaching is best effort through setsid when available.
        : [new("/bin/sh", ["-c", "if command -v setsid >/dev/null 2>&1; then setsid \"$0\" --arka-plan </dev/null >/dev/null 2>&1 & else \"$0\" --arka-plan </dev/null >/dev/null 2>&1 & fi", appPath], false)];

    /// <summary>
    /// Starts Vallevan; returns null when a launch command could be started and vallevan.exe was found.
    /// Otherwise returns a short reason the extension can repeat to the person.
    /// </summary>
    public string? Start()
    {
        // A path given to the constructor is used ahead of VALLEVAN_UYGULAMA and the default
        // location.
        var app = _appPath ?? DefaultAppPath();
        // The executable must exist even on Windows, where the scheduled task comes first and does
        // not use this path.
        if (string.IsNullOrEmpty(app) || !File.Exists(app))
            return $"{AssemblyMarker.AppName()} was not found next to the native host";

        string? last = null;
        foreach (var command in Plan(OperatingSystem.IsWindows(), app))
        {
            try
            {
                // A shell start counts as success as soon as Process.Start returns without
                // throwing. It is never waited on.
                if (command.UseShellExecute)
                {
                    using var direct = Process.Start(new ProcessStartInfo(command.FileName, command.Arguments)
                    {
                        UseShellExecute = true,
                        WorkingDirectory = Path.GetDirectoryName(app) ?? "",
                    });
                    return null;
                }

                using var p = Process.Start(new ProcessStartInfo(command.FileName, command.Arguments)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                });
                if (p == null) { last = command.FileName + " could not be started"; continue; }
                // Closing stdin gives a command that reads input an end of file instead of leaving
                // it waiting.
                p.StandardInput.Close();
                // Both streams are drained unawaited so that a full pipe cannot stall the child
                // before the wait. Their text is discarded.
                p.StandardOutput.ReadToEndAsync();
                p.StandardError.ReadToEndAsync();
                if (!p.WaitForExit(CommandTimeout)) { last = command.FileName + " did not finish"; continue; }
                // For the sh wrapper, 0 only means Vallevan was sent to the background, because the
                // script ends with "&". It does not mean Vallevan is running.
                if (p.ExitCode == 0) return null;
                last = $"{command.FileName} exited with {p.ExitCode}";
            }
            catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
            {
                // The error becomes the reason, and the next command in the plan is still tried.
                last = e.Message;
            }
        }

        return last ?? "Vallevan could not be started";
    }
}
