using Vallevan.Core.Localization;
using Vallevan.Core.Modules;

namespace Vallevan.Core.Drivers;

/// <summary>
/// The headless `vallevan-cli suruculer` command. Everything here is a pure function so the command
/// can be unit-tested without a terminal.
///
/// Exit codes are a lifecycle contract: 0 = workstation level (nothing to do), 10 = updates are
/// available (the assistant should tell the user), 1 = this check could not run. Not 0/1 — a
/// scheduled task that exits 1 looks like a failure everywhere else.
/// </summary>
public static class DriversCommandLine
{
    /// <summary>
    /// 10 rather than 1 so that "updates available" is not mistaken for a failed run.
    /// </summary>
    public const int ExitUpToDate = 0;
    public const int ExitUpdatesAvailable = 10;

    /// <summary>Modules that can actually install something. The rest only report.</summary>
    public static readonly IReadOnlyList<string> UpdatePrefixes = ["wu:", "runtime:", "ubuntu-driver:", "fwupd:"];

    /// <summary>
    /// Returns either options or an error message, never both. The first unknown argument stops
    /// parsing, and repeated flags are harmless.
    /// </summary>
    public static (DriversCommandOptions? Options, string? Error) Parse(IReadOnlyList<string> args)
    {
        bool update = false, all = false, json = false, yes = false;
        foreach (var arg in args)
        {
            switch (arg)
            {
                // The ASCII and Turkish spellings are both accepted because either may be typed.
                case "--guncelle" or "--güncelle": update = true; break;
                case "--hepsi": all = true; break;
                case "--json": json = true; break;
                case "--evet": yes = true; break;
                default:
                    return (null, L.T($"Bilinmeyen seçenek: {arg} (vallevan-cli suruculer [--guncelle [--hepsi]] [--json] [--evet])"));
            }
        }
        // Checked after the loop so flag order does not matter.
        if (all && !update) return (null, L.T("--hepsi yalnızca --guncelle ile kullanılır."));
        return (new DriversCommandOptions(update, all, json, yes), null);
    }

    /// <summary>The findings this command owns: actionable driver/runtime updates only.</summary>
    public static bool IsUpdate(Finding f) => f.CanFix && UpdatePrefixes.Any(p => f.Id.StartsWith(p, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// What one `--guncelle` run would install: update findings only, and by default only the ones
    /// the rules marked safe and pre-selected. `--hepsi` takes every installable update.
    /// </summary>
    public static IReadOnlyList<Finding> Select(IEnumerable<Finding> findings, bool all)
        => findings.Where(f => IsUpdate(f) && (all || f.SafeToAutoApply || f.SelectedByDefault)).ToList();

    /// <summary>
    /// A failed scan returns 1 even if some findings were collected; otherwise exit code 10 means
    /// at least one installable update.
    /// </summary>
    public static int ScanExitCode(ScanResult result) => result.Failed
        ? 1
        : result.Findings.Any(IsUpdate) ? ExitUpdatesAvailable : ExitUpToDate;
}
