/*
 * Handles the monitored-install command and console output: the command checks its arguments and
 * platform, then passes the single installer path, the engine and the cancellation token to
 * RunMonitoredInstallAsync. Exit code 2 marks rejected input. A lock-guarded IProgress adapter
 * runs its callback one call at a time, and a printer lists pending autocare changes.
 */
using Vallevan.Core.AutoCare;
using Vallevan.Core.Engine;
using Vallevan.Core.Localization;

namespace Vallevan.Cli;

internal static partial class Program
{
    /// <summary>
    /// `vallevan-cli izle-kur &lt;kurulum.exe|.msi&gt;` — kurulum uygulamasını izleyerek çalıştırır.
    /// Tek bir kurulum yolu bekler ve yalnızca Windows'ta çalışır.
    /// </summary>
    private static async Task<int> InstallMonitorAsync(CareEngine engine, List<string> args, CancellationToken ct)
    {
        List<string> positional = args.Where(a => !a.StartsWith("--", StringComparison.Ordinal)).ToList();
        // Flags are rejected too: with ["setup.exe", "--quiet"] there is one positional argument
        // but two arguments, so the usage text is printed.
        if (positional.Count != 1 || args.Count != 1)
        {
            Console.Error.WriteLine(L.T("Kullanım: vallevan-cli izle-kur \"C:\\…\\kurulum.exe\" (ya da .msi)"));
            return 2;
        }

        if (!OperatingSystem.IsWindows())
        {
            Console.Error.WriteLine(L.T("Bu komut yalnızca Windows'ta çalışır."));
            return 2;
        }

        return await RunMonitoredInstallAsync(engine, positional[0], ct);
    }

    private sealed class ConsoleProgress<T> : IProgress<T>
    {
        private readonly Action<T> report;

        // Thread-safe application of Action<T>
        private readonly Lock _gate = new();

        public ConsoleProgress(Action<T> report) => this.report = report;

        public void Report(T value)
        {
            // The scope releases the lock when disposed, even if the callback throws, so
            // concurrent Report calls never run the callback at the same time.
            using (_gate.EnterScope())
            {
                report(value);
            }
        }
    }

    /// <summary>Onay bekleyen otonom bakım değişikliklerini listeler.</summary>
    internal static void PrintAutoCarePending(AutoCareState state)
    {
        // With nothing pending, nothing is printed, not even the header line.
        if (state.Pending.Count == 0)
        {
            return;
        }

        Console.WriteLine(L.T($"{state.Pending.Count} değişiklik onayını bekliyor (Pano › Otonom bakım):"));
        foreach (AutoCarePendingItem item in state.Pending)
        {
            Console.WriteLine($"   ? {item.Title} — {item.ModuleName} · {AutoCareTexts.ReasonLabel(item.Reason)}");
        }
    }
}
