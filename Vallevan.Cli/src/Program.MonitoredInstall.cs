/*
 * Runs an installer under a Windows install-monitoring session from the command line. A preflight
 * check can reject the installer, and the session streams progress text while it runs. On success
 * it prints the result, the programs recorded in the log and where that log is stored, returning
 * 0; a rejection or a failed run writes its message to stderr and returns 1.
 */
using Vallevan.Core.Engine;
using Vallevan.Core.Localization;
using Vallevan.Windows.InstallMonitor;

namespace Vallevan.Cli;

internal static partial class Program
{
    private static async Task<int> RunMonitoredInstallAsync(CareEngine engine, string installer, CancellationToken ct)
    {
        // If no module is named "uninstall", the session is labelled with the localized default
        // name.
        var moduleName = engine.FindModule("uninstall")?.Name ?? L.T("Program Kaldırıcı");
        var session = WindowsInstallMonitor.CreateSession(engine.Platform.Services, engine.Journal, moduleName);

        // A non-null result is the reason the installer cannot be run.
        var preflight = session.Check(installer);
        if (preflight != null)
        {
            Console.Error.WriteLine(preflight);
            return 1;
        }

        // Aynı satır yüzlerce kez akabilir (çalışan betik); yalnızca değişimi yaz.
        string last = "";
        var progress = new Progress<InstallMonitorProgress>(p =>
        {
            if (p.Text == last) return;
            last = p.Text;
            Console.WriteLine(p.Text);
        });

        var result = await session.RunAsync(installer, progress, ct);
        // This blank line ends the progress output before the result is printed.
        Console.WriteLine();

        if (!result.Success)
        {
            Console.Error.WriteLine(result.Message);
            return 1;
        }

        Console.WriteLine(result.Message);

        var log = result.Log;
        // A successful run can still carry no log, in which case only the message is shown.
        if (log != null)
        {
            foreach (var program in log.Programs)
            {
                var name = program.Updated ? L.T($"{program.DisplayName} (güncellendi)") : program.DisplayName;
                Console.WriteLine("  " + name);
            }

            // The file path is derived by the log store from the platform's configured paths.
            Console.WriteLine(L.T($"Kayıt: {new InstallLogStore(engine.Platform.Services.Paths).FileOf(log)}"));
        }

        return 0;
    }
}
