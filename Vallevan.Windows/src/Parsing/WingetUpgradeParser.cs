using System.Text.RegularExpressions;

namespace Vallevan.Windows.Parsing;

/// <summary>
/// Parses <c>winget upgrade --all</c>.
///
/// Column boundaries come from the dash ruler beneath the header, measured in display columns —
/// so full-width glyphs in package names (seen in the wild: <c>臺灣音樂通</c>) cannot shift
/// every column after them.
///
/// The live output is never raw: winget redraws each progress bar in place with bare CRs, so a
/// captured stream holds the initial empty render and the final completed one. Only the
/// last frame is kept — it holds the finished table and every footer. That framing pass is
/// mandatory, not cosmetic.
/// </summary>
public static class WingetUpgradeParser
{
    private static readonly Regex DashLine = new(@"^-{6,}\s*$", RegexOptions.Compiled);
    private static readonly Regex SummaryLine = new(@"^\d+\s+\p{L}", RegexOptions.Compiled);

    public static WingetUpgradeList Parse(string output)
    {
        var packages = new List<WingetPackage>();
        var notes = new List<string>();
        if (string.IsNullOrWhiteSpace(output)) return new WingetUpgradeList(packages, notes);

        var lines = Normalize(output);

        var explicitTable = false;

        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];

            // The notice heading belongs to the table that follows — section-based rather
            // than line-distance-based.
            if (IsExplicitTargetingNotice(line))
            {
                explicitTable = true;
                continue;
            }

            if (IsNoise(line))
            {
                notes.Add(line.Trim());
                continue;
            }
            // A ruler on the first line has no header above it to measure, so i must be at least
            // 1.
            if (i == 0 || !DashLine.IsMatch(line)) continue;

            var columns = DisplayWidth.ColumnStarts(lines[i - 1]);
            // Fewer than four measured columns cannot hold Name, Id, Version and Available, so
            // this ruler does not start an upgrade table.
            if (columns.Count < 4) continue;

            // The flag is consumed here, so a notice applies only to the next table and never to
            // later ones.
            var tableExplicit = explicitTable;
            explicitTable = false;

            var j = i + 1;
            for (; j < lines.Count; j++)
            {
                var row = lines[j];

                // Blank line, a bare "N bozulmamış" section header, or the summary footer all end
                // the table.
                if (row.Trim().Length == 0 || SummaryLine.IsMatch(row.TrimStart())) break;
                // The column header repeating (continuation pages) — not a package.
                if (j + 1 < lines.Count && DashLine.IsMatch(lines[j + 1])) { j--; break; }

                if (IsNoise(row)) { notes.Add(row.Trim()); continue; }

                var package = ParseRow(row, columns, tableExplicit);
                if (package is not null) packages.Add(package);
            }

            // Resume after the rows already read; the loop's i++ then moves past the line that
            // ended the table.
            i = j;
        }

        return new WingetUpgradeList(packages, notes);
    }

    /// <summary>
    /// Prefers measured columns (robust against CJK names), falls back to whitespace-separated
    /// <c>Name Id Version Available Source</c> read from the right.
    /// </summary>
    private static WingetPackage? ParseRow(
        string row, IReadOnlyList<int> columns, bool explicitTable)
    {
        var fields = DisplayWidth.SliceColumns(row, columns);

        // Id and Source are single tokens, so a slice with spaces means the column cut landed
        // inside a name and the measured split is rejected.
        if (fields.Count >= 5 && LooksLikeToken(fields[1]) && LooksLikeToken(fields[4])
            && fields[2].Length > 0 && fields[3].Length > 0 && fields[0].Length > 0)
        {
            return new WingetPackage(fields[0], fields[1], fields[2], fields[3], fields[4], explicitTable);
        }

        // Narrow tables omit Source; it is left empty.
        if (fields.Count == 4 && LooksLikeToken(fields[1]) && fields[2].Length > 0 && fields[3].Length > 0
            && fields[0].Length > 0)
        {
            return new WingetPackage(fields[0], fields[1], fields[2], fields[3], string.Empty, explicitTable);
        }

        // Reading from the right works because only Name may contain spaces; a wrong measured
        // split ends here.
        var tokens = row.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length >= 5)
        {
            var n = tokens.Length;
            return new WingetPackage(
                Name: string.Join(' ', tokens[..(n - 4)]),
                Id: tokens[n - 4],
                Version: tokens[n - 3],
                Available: tokens[n - 2],
                Source: tokens[n - 1],
                RequiresExplicitTargeting: explicitTable);
        }

        // With four tokens no name can have spaces, so the row maps left to right with no Source.
        if (tokens.Length == 4)
        {
            return new WingetPackage(tokens[0], tokens[1], tokens[2], tokens[3], string.Empty, explicitTable);
        }

        return null;
    }

    static bool LooksLikeToken(string s) => s.Length > 0 && !s.Any(char.IsWhiteSpace);

    /// <summary>Section notice, not a table row: the explicit-targeting list follows it.</summary>
    static bool IsExplicitTargetingNotice(string line) =>
        line.Contains("explicit targeting", StringComparison.OrdinalIgnoreCase)
        || line.Contains("açıkça hedef", StringComparison.OrdinalIgnoreCase);

    static bool IsNoise(string line)
    {
        var t = line.TrimStart();
        // English and Turkish forms of the same notices are matched, so localized output still
        // routes failures to the notes.
        return t.StartsWith("Failed", StringComparison.OrdinalIgnoreCase)
            || (t.StartsWith("Kaynak", StringComparison.OrdinalIgnoreCase) && t.Contains("başarısız", StringComparison.OrdinalIgnoreCase))
            || t.StartsWith("An unexpected error", StringComparison.OrdinalIgnoreCase)
            || t.StartsWith("Beklenmeyen", StringComparison.OrdinalIgnoreCase);
    }

    /// <remarks>
    /// Only the last CR frame is kept — it holds the finished table and the footers. Winget
    /// redraws in place, so a row's first frame is an empty header, not a shorter version of
    /// the same data.
    /// </remarks>
    static List<string> Normalize(string output)
    {
        var lines = new List<string>();
        foreach (var raw in output.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            var last = line.LastIndexOf('\r');
            if (last >= 0) line = line[(last + 1)..];
            lines.Add(line.TrimEnd());
        }
        return lines;
    }
}
