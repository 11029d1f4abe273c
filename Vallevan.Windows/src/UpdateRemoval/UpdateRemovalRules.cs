/*
 * Builds the argument lists for wusa.exe and DISM, turns their exit codes into an
 * UpdateRemovalStatus plus a reboot flag, and parses two listings: installed hotfixes from JSON,
 * and DISM package blocks from text. Candidates then splits the parsed DISM packages into those
 * naming an update's KB and other installed update packages that are worth reading one by one.
 * Every member is static and keeps no state.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Vallevan.Windows.Parsing;

namespace Vallevan.Windows.UpdateRemoval;

/// <summary>Arguments for wusa/DISM, their exit codes, and parsing of their listings.</summary>
public static partial class UpdateRemovalRules
{
    /// <summary>
    /// Both reboot codes count as a successful removal; JudgeWusa and JudgeDism report them with
    /// Reboot set to true.
    /// </summary>
    const int RebootRequired = 3010, RebootInitiated = 1641, Cancelled = 1223;
    const int WusaNotInstalled = 0x240007;
    /// <summary>
    /// These values are above int.MaxValue as hex, so they are cast unchecked and become negative
    /// ints. The switches compare them through when guards.
    /// </summary>
    static readonly int NotApplicable = unchecked((int)0x80240017);
    static readonly int CannotUninstall = unchecked((int)0x800F0825);

    /// <summary>
    /// Word boundaries keep a KB id from matching inside a longer run of digits. IgnoreCase also
    /// accepts "kb5034441", and KbOf uppercases whatever matches.
    /// </summary>
    [GeneratedRegex(@"\bKB\d{6,8}\b", RegexOptions.IgnoreCase)]
    private static partial Regex KbPattern();

    /// <summary>
    /// /norestart suppresses the reboot; a pending reboot shows up only in the exit code that
    /// JudgeWusa reads.
    /// </summary>
    public static IReadOnlyList<string> WusaArgs(InstalledUpdate update) => ["/uninstall", "/kb:" + update.Number, "/quiet", "/norestart"];

    /// <summary>
    /// /English keeps DISM's labels in English whatever the system language, which the literal key
    /// names in ParsePackages depend on.
    /// </summary>
    public static IReadOnlyList<string> DismListArgs() => ["/Online", "/English", "/Get-Packages"];

    public static IReadOnlyList<string> DismInfoArgs(string identity) => ["/Online", "/English", "/Get-PackageInfo", "/PackageName:" + identity];

    public static IReadOnlyList<string> DismRemoveArgs(string identity)
        => ["/Online", "/English", "/Remove-Package", "/PackageName:" + identity, "/Quiet", "/NoRestart"];

    /// <summary>
    /// For example, 3010 gives (Removed, true), 0x240007 gives (NotInstalled, false), and any code
    /// not listed, such as 5, gives (Refused, false).
    /// </summary>
    public static (UpdateRemovalStatus Status, bool Reboot) JudgeWusa(int exitCode) => exitCode switch
    {
        0 => (UpdateRemovalStatus.Removed, false),
        RebootRequired or RebootInitiated => (UpdateRemovalStatus.Removed, true),
        WusaNotInstalled => (UpdateRemovalStatus.NotInstalled, false),
        Cancelled => (UpdateRemovalStatus.Cancelled, false),
        _ when exitCode == NotApplicable => (UpdateRemovalStatus.NotInstalled, false),
        _ => (UpdateRemovalStatus.Refused, false),
    };

    /// <summary>
    /// Unlike JudgeWusa, no DISM code maps to NotInstalled. CannotUninstall maps to Permanent.
    /// </summary>
    public static (UpdateRemovalStatus Status, bool Reboot) JudgeDism(int exitCode) => exitCode switch
    {
        0 => (UpdateRemovalStatus.Removed, false),
        RebootRequired or RebootInitiated => (UpdateRemovalStatus.Removed, true),
        Cancelled => (UpdateRemovalStatus.Cancelled, false),
        _ when exitCode == CannotUninstall => (UpdateRemovalStatus.Permanent, false),
        _ => (UpdateRemovalStatus.Refused, false),
    };

    /// <summary>The first KB number in a text (DISM's "Description : Fix for KB5034441").</summary>
    public static string? KbOf(string? text)
        => text is null ? null : KbPattern().Match(text) is { Success: true } m ? m.Value.ToUpperInvariant() : null;

    /// <summary>Win32_QuickFixEngineering as JSON (array or one object); rows without a KB id are left out.</summary>
    public static IReadOnlyList<InstalledUpdate> ParseList(string? json)
    {
        // A null input is parsed as an empty string, and when Parse gives no document the result
        // is an empty list.
        using var doc = JsonOutput.Parse(json ?? "");
        if (doc is null) return [];
        var list = new List<InstalledUpdate>();
        // Items yields the elements whether the JSON root is an array or a single object.
        foreach (var e in JsonOutput.Items(doc.RootElement))
        {
            // Uppercasing lets a lowercase "kb..." id pass the prefix check, and it makes ids that
            // differ only in case collapse in DistinctBy.
            var kb = JsonOutput.Text(e, "HotFixID").ToUpperInvariant();
            // Drops ids that do not start with KB, and a bare "KB" with nothing after it.
            if (!kb.StartsWith("KB", StringComparison.Ordinal) || kb.Length < 3) continue;
            // Only the yyyy-MM-dd form is accepted, read as local time. Any other form, or an
            // empty value, leaves the date null.
            DateTimeOffset? on = DateTime.TryParseExact(JsonOutput.Text(e, "InstalledOn"), "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeLocal, out var d) ? new DateTimeOffset(d) : null;
            list.Add(new InstalledUpdate(kb, NullIfEmpty(JsonOutput.Text(e, "Description")), on, NullIfEmpty(JsonOutput.Text(e, "InstalledBy"))));
        }
        // DistinctBy keeps the first row for each KB. Undated rows sort as MinValue, so they come
        // last in the newest-first order.
        return list.DistinctBy(u => u.Kb).OrderByDescending(u => u.InstalledOn ?? DateTimeOffset.MinValue).ToList();
    }

    /// <summary>"dism /Get-Packages" list output: blocks of "Package Identity / State / Release Type / Install Time".</summary>
    public static IReadOnlyList<DismPackage> ParsePackages(string? text)
    {
        // Missing fields default to an empty string, not null; only the identity can be null.
        var list = new List<DismPackage>();
        string? id = null, state = "", type = "", time = "";
        // Flush adds a package only once an identity has been seen, then resets every field.
        // Values that come before the first Package Identity line are therefore lost, because that
        // line flushes and clears them.
        void Flush() { if (id is not null) list.Add(new DismPackage(id, state, type, time)); id = null; state = type = time = ""; }
        // Splits on '\n' only; the Trim below removes any trailing '\r'.
        foreach (var raw in (text ?? "").Split('\n'))
        {
            int colon = raw.IndexOf(':');
            if (colon < 0) continue;
            // Splitting at the first colon keeps later colons in the value, so "Install Time :
            // 1/2/2024 10:00 AM" still yields "1/2/2024 10:00 AM".
            string key = raw[..colon].Trim(), value = raw[(colon + 1)..].Trim();
            switch (key)
            {
                case "Package Identity": Flush(); id = value; break;
                case "State": state = value; break;
                case "Release Type": type = value; break;
                case "Install Time": time = value; break;
            }
        }
        // Emits the last block, which no following Package Identity line flushed.
        Flush();
        return list;
    }

    /// <summary>
    /// Installed packages naming the KB (exact), and the installed update packages that may hold it
    /// under another number (similar: rollups and other update packages, read one by one).
    /// </summary>
    public static (IReadOnlyList<DismPackage> Exact, IReadOnlyList<DismPackage> Similar) Candidates(
        IReadOnlyList<DismPackage> packages, InstalledUpdate update)
    {
        // Packages that are not installed are never candidates.
        var installed = packages.Where(p => p.IsInstalled).ToList();
        // A case-insensitive substring test, so an identity that contains "KB5034441" anywhere
        // counts as exact.
        var exact = installed.Where(p => p.Identity.Contains(update.Kb, StringComparison.OrdinalIgnoreCase)).ToList();
        // Exact matches are removed before filtering. The release types are compared as exact,
        // case-sensitive strings.
        var similar = installed.Except(exact).Where(p => p.IsRollup
            || p.ReleaseType is "Update" or "Security Update" or "Hotfix" or "Feature Pack").ToList();
        return (exact, similar);
    }

    static string? NullIfEmpty(string s) => s.Length == 0 ? null : s;
}
