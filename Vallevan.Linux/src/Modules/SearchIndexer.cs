/*
 * Turns the text printed by the Tracker/LocalSearch and Baloo status tools into file and folder
 * counts, a translated state and an index size, and builds the argument lists that reset, disable,
 * enable or undo an indexer. Each method is a pure function with no shared state; the caller runs
 * the returned (tool, args) pairs. An IndexerUndo record written after an action is checked by
 * IsKnown and turned back into commands by UndoCommands.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Vallevan.Core.Localization;

namespace Vallevan.Linux.Modules;

/// <summary>
/// GNOME LocalSearch / Tracker ve KDE Baloo — masaüstü arama
/// dizinleyici izleme/durdurma. Dizinleyici bir kullanıcı biriminden ayrılamayacağı
/// için "durdurma" doğal olarak birimin maskelenmesi (<c>systemctl --user mask
/// --now ...</c>) ya da Baloo'da <c>balooctl disable/suspend</c> olarak gelir.
/// </summary>
public sealed record SearchIndexerStatus(
    IndexerKind Kind,
    string Tool,
    long? Files,
    long? Folders,
    string State,
    long IndexBytes,
    string? IndexPath,
    bool Disabled,
    bool Suspended,
    IReadOnlyList<string> Units)
{
    /// <summary>
    /// Any kind other than LocalSearch or Tracker3 falls through to the Baloo name.
    /// </summary>
    public string DisplayName => Kind switch
    {
        IndexerKind.LocalSearch => "GNOME LocalSearch",
        IndexerKind.Tracker3 => "GNOME Tracker",
        _ => "KDE Baloo",
    };
}

/// <summary>
/// Action holds the step that was taken, such as "indexer-disable"; UndoCommands matches these
/// exact strings, and Units are the systemd units the step acted on.
/// </summary>
public sealed record IndexerUndo(IndexerKind Kind, string Tool, string Action, IReadOnlyList<string> Units);

public static partial class SearchIndexer
{
    /// <summary>
    /// Adıyla bilinen kullanıcı birimi (systemd biriminin adı) dizinleyicileri.
    /// Baloo birime bağlı bir hizmet olmadığı için boş döner.
    /// </summary>
    public static IReadOnlyList<string> CandidateUnits(IndexerKind kind) => kind switch
    {
        IndexerKind.LocalSearch => ["localsearch-3.service", "localsearch-control-3.service"],
        IndexerKind.Tracker3 => ["tracker-miner-fs-3.service", "tracker-extract-3.service", "tracker-miner-fs-control-3.service"],
        _ => [],
    };

    // ---- ayrıştırma saf fonksiyonları ----

    /// <summary>
    /// <c>tracker3 status</c> çıktısı: "Currently indexed: 1,234 files, 56 folders"
    /// gibi satırlar.
    /// </summary>
    [GeneratedRegex(@"Currently indexed:\s*([\d.,]+)\s*files?,\s*([\d.,]+)\s*folders?", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex TrackerIndexedRegex();

    /// <summary>
    /// <c>balooctl6 status</c> çıktısı: "Total files indexed: 123" + "Indexer state:
    /// running/disabled" + "Current size of index is 12.34 MiB".
    /// </summary>
    [GeneratedRegex(@"Total files indexed:\s*([\d.,]+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex BalooFilesRegex();

    /// <summary>
    /// Multiline lets $ match at each line end, so the capture is the rest of the "Indexer state:"
    /// line.
    /// </summary>
    [GeneratedRegex(@"Indexer state:\s*(.+)$", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant)]
    private static partial Regex BalooStateRegex();

    [GeneratedRegex(@"Current size of index is\s*([\d.,]+)\s*([KMGT]i?B|B|bytes)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex BalooSizeRegex();

    public static (long? Files, long? Folders, string State) ParseTrackerStatus(string output)
    {
        long? files = null; long? folders = null;
        // With no match, files and folders stay null rather than zero.
        var m = TrackerIndexedRegex().Match(output);
        if (m.Success)
        {
            files = ParseCount(m.Groups[1].Value);
            folders = ParseCount(m.Groups[2].Value);
        }

        string? state = null;
        // The first non-empty line that is not the count or "Remaining space" line is taken as the
        // state.
        foreach (var line in output.Split('\n'))
        {
            var t = line.Trim();
            if (t.Length == 0 || t.StartsWith("Currently indexed", StringComparison.OrdinalIgnoreCase) || t.StartsWith("Remaining space", StringComparison.OrdinalIgnoreCase)) continue;
            // A failure report or a "URI:" line ends the search before any state is set.
            if (t.Contains("recorded failure", StringComparison.OrdinalIgnoreCase) || t.StartsWith("URI:", StringComparison.Ordinal)) break;
            state = TranslateState(t);
            break;
        }
        return (files, folders, state!);
    }

    public static (bool Disabled, long? Files, string? State, long? IndexBytes) ParseBalooStatus(string output)
    {
        // Output that mentions "disabled" but has no file count is treated as a disabled indexer,
        // and the other parsers are skipped.
        if (output.Contains("disabled", StringComparison.OrdinalIgnoreCase) && !output.Contains("Total files indexed", StringComparison.OrdinalIgnoreCase))
            return (true, null, L.N("kapalı"), null);

        var m1 = BalooFilesRegex().Match(output);
        var files = m1.Success ? ParseCount(m1.Groups[1].Value) : null;

        var m2 = BalooStateRegex().Match(output);
        string? state = m2.Success ? TranslateState(m2.Groups[1].Value.Trim()) : null;

        long? bytes = null;
        var m3 = BalooSizeRegex().Match(output);
        // Commas are removed as thousands separators while the dot stays as the decimal point, so
        // "12.34 MiB" parses to 12.34.
        if (m3.Success && double.TryParse(m3.Groups[1].Value.Replace(",", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
        {
            // The unit is upper-cased because the regex ignores case, so "MiB" becomes "MIB". "B",
            // "bytes" and any other unit get a factor of 1.
            var factor = m3.Groups[2].Value.ToUpperInvariant() switch
            {
                "KIB" => 1024d,
                "MIB" => 1024d * 1024,
                "GIB" => 1024d * 1024 * 1024,
                "TIB" => 1024d * 1024 * 1024 * 1024,
                "KB" => 1000d,
                "MB" => 1000d * 1000,
                "GB" => 1000d * 1000 * 1000,
                "TB" => 1000d * 1000 * 1000 * 1000,
                _ => 1d,
            };
            // The cast drops the fraction: 12.34 × 1048576 = 12939427.84 becomes 12939427.
            bytes = (long)(value * factor);
        }
        return (false, files, state, bytes);
    }

    /// <summary>Dizinleyici durum metnini Türkçeye çevirir; tanınmayan metin olduğu gibi döner.</summary>
    public static string TranslateState(string state)
    {
        // The order of the checks matters. "indexing complete" contains "index", so the idle check
        // must come before the indexing check, and "suspend" wins over "index" in a text like
        // "indexing suspended".
        var s = state.ToLowerInvariant();
        if (s.Contains("suspend") || s.Contains("paused")) return L.N("duraklatılmış");
        if (s.Contains("idle") || s.Contains("indexing complete")) return L.N("boşta (dizin güncel)");
        if (s.Contains("index") || s.Contains("crawl") || s.Contains("extract")) return L.N("dizinliyor");
        if (s.Contains("not running")) return L.N("çalışmıyor");
        return state;
    }

    /// <summary>
    /// Both commas and dots are stripped, so "1,234" and "1.234" both give 1234. Any text that
    /// still fails to parse, for example because it overflows a long, gives null.
    /// </summary>
    private static long? ParseCount(string text) =>
        long.TryParse(text.Replace(",", "").Replace(".", ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out var count) ? count : null;

    // ---- komut planları ----

    /// <summary>Dizini yeniden kurma argümanları.</summary>
    public static string[] ResetArgs(IndexerKind kind) => kind switch
    {
        IndexerKind.LocalSearch => ["reset", "-s"],
        IndexerKind.Tracker3 => ["reset", "-s", "-r"],
        _ => ["purge"],
    };

    /// <summary>Dizinleyiciyi kapat: Baloo <c>balooctl disable</c>; birim varsa <c>systemctl mask --now</c>; birim yoksa boş.</summary>
    public static IReadOnlyList<(string Tool, string[] Args)> DisableCommands(IndexerKind kind, string tool, IReadOnlyList<string> units)
    {
        // Baloo ignores units. For the other kinds, all units are masked in one systemctl call,
        // and an empty unit list yields no commands at all.
        if (kind == IndexerKind.Baloo) return [(tool, ["disable"])];
        return units.Count > 0 ? [("systemctl", ["--user", "mask", "--now", .. units])] : [];
    }

    /// <summary>Dizinleyiciyi aç — <c>balooctl enable</c>; birimse <c>systemctl unmask</c> + <c>start</c>.</summary>
    public static IReadOnlyList<(string Tool, string[] Args)> EnableCommands(IndexerKind kind, string tool, IReadOnlyList<string> units)
    {
        // All units are unmasked, but only the first unit in the list is started.
        if (kind == IndexerKind.Baloo) return [(tool, ["enable"])];
        return units.Count == 0
            ? []
            : [("systemctl", ["--user", "unmask", .. units]), ("systemctl", ["--user", "start", units[0]])];
    }

    /// <summary>Geri alma komutları — yapılan işlemin tersi.</summary>
    public static IReadOnlyList<(string Tool, string[] Args)> UndoCommands(IndexerUndo undo) => undo.Action switch
    {
        "indexer-disable" => EnableCommands(undo.Kind, undo.Tool, undo.Units),
        "indexer-enable" => DisableCommands(undo.Kind, undo.Tool, undo.Units),
        "indexer-suspend" when undo.Kind == IndexerKind.Baloo => [(undo.Tool, ["resume"])],
        "indexer-resume" when undo.Kind == IndexerKind.Baloo => [(undo.Tool, ["suspend"])],
        _ => [],
    };

    /// <summary>Plan yalnızca bu modülün kendi geri alma tarifleriyse izinli.</summary>
    public static bool IsKnown(IndexerUndo undo) => undo.Tool switch
    {
        "localsearch" or "tracker3" or "balooctl" or "balooctl6" => undo.Units.All(u => CandidateUnits(IndexerKind.LocalSearch).Contains(u) || CandidateUnits(IndexerKind.Tracker3).Contains(u)),
        _ => false,
    };
}
