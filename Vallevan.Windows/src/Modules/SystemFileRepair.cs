using System.IO;
using System.Runtime.Versioning;
using System.Threading;
using Vallevan.Core.Modules;
using Vallevan.Core.Platform;
using Vallevan.Windows.Parsing;
using Vallevan.Windows.Platform;
using static Vallevan.Core.Localization.L;

namespace Vallevan.Windows.Modules;

/// <summary>
/// System file repair through the two Microsoft tools: System File Checker (sfc) and the
/// component-store repair (DISM). Both write their full output to a file in the configuration
/// folder so a failure leaves evidence the user can attach to a support report.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class SystemFileRepair
{
    // Held to `Dism.exe`: under sudo a bare `dism` resolves to the PowerShell alias in sudo's child.
    public async Task<ActionResult> RunSfcAsync(CancellationToken ct) =>
        await RunAsync(SfcOutputName, ["sfc", "/scannow"],
            timeout: TimeSpan.FromMinutes(30),
            summarise: RepairOutputSummary.Sfc, ct).ConfigureAwait(false);

    /// <summary>
    /// /English keeps DISM's messages in English whatever the display language, so the summariser
    /// sees the same wording on every machine.
    /// </summary>
    public async Task<ActionResult> RunDismRestoreHealthAsync(CancellationToken ct) =>
        await RunAsync(DismOutputName, ["Dism.exe", "/Online", "/Cleanup-Image", "/RestoreHealth", "/English"],
            timeout: TimeSpan.FromMinutes(45),
            summarise: RepairOutputSummary.DismRestoreHealth, ct).ConfigureAwait(false);

    public async Task<ActionResult> RunAsync(string outputName, string[] command, TimeSpan timeout,
        Func<string, RepairSummary> summarise, CancellationToken ct)
    {
        var file = Path.Combine(_services.Paths.ConfigDir, outputName);

        // Replaced outright: appending would let an old run's verdict line answer for a run that
        // produced none.
        if (PrepareOutputFile(file) is { } blocked)
            return ActionResult.Fail(blocked);

        // cmd.exe does the redirection, so the file is written by the elevated process itself and
        // the tool's output never has to come back through the caller.
        var args = new List<string> { "/c" };
        args.AddRange(command);
        args.AddRange([">", file]);

        var result = await _services.Privileged
            .RunAsync("cmd.exe", args, ct, timeout: timeout)
            .ConfigureAwait(false);

        // ERROR_CANCELLED: the user declined the elevation prompt.
        if (result.ExitCode == WindowsPrivilegedRunner.ErrorCancelled)
            return ActionResult.Fail(T("Yetki yükseltme iptal edildi."));

        // The timeout covers only the wait; the message warns that the tool may still be running
        // in the background.
        if (result.TimedOut)
            return ActionResult.Fail(T($"{command[0]} {timeout.TotalMinutes:0} dakikada bitmedi; arka planda sürüyor olabilir."));

        var summary = summarise(ConsoleTextDecoder.ReadFile(file));
        // The exit code only decides the result when the output gives no verdict; a recognised
        // verdict wins even over a failing exit code.
        if (summary.Outcome == RepairOutcome.Unknown && !result.Success)
            return ActionResult.Fail(T($"{command[0]} {result.ExitCode} koduyla bitti. {summary.Message}"));

        return summary.Success
            ? ActionResult.Ok(summary.Message, false)
            : ActionResult.Fail(summary.Message);
    }

    /// <summary>
    /// Returns null when the file is ready to be written, otherwise a user-facing error message.
    /// </summary>
    public static string? PrepareOutputFile(string file)
    {
        try
        {
            // The path always comes from the configuration folder, so it has a parent directory.
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            TryDelete(file);
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return T($"Çıktı klasörü hazırlanamadı: {ex.Message}");
        }
    }

    /// <summary>
    /// Errors are swallowed; any failure that matters shows up later as a missing or stale output
    /// file.
    /// </summary>
    public static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    public SystemFileRepair(PlatformServices services) => _services = services;
    private readonly PlatformServices _services;

    /// <summary>
    /// These names are resolved inside the configuration folder.
    /// </summary>
    public const string SfcOutputName = "sfc-sonuc.txt";
    public const string DismOutputName = "dism-onarim.txt";
}
