namespace Vallevan.Windows.Parsing;

/// <summary>
/// Display columns a character occupies on a console screen buffer.
/// <para>
/// The replacement character <c>U+FFFD</c> has no special case and counts as one column.
/// </para>
/// </summary>
public static class DisplayWidth
{
    /// <summary>
    /// Columns <paramref name="c"/> advances the cursor by.
    /// <para>
    /// Control characters below <c>U+0020</c> and low surrogates count zero; a high
    /// surrogate counts two for the whole pair.
    /// </para>
    /// </summary>
    public static int Of(char c)
    {
        // A surrogate pair is counted as one wide glyph: two for the high half, zero for the low
        // half.
        if (char.IsHighSurrogate(c))
        {
            return 2;
        }

        if (char.IsLowSurrogate(c))
        {
            return 0;
        }

        // Everything below U+1100 is one column except C0 controls, so the zero-width checks below
        // only ever apply above that range.
        if (c < 0x1100)
        {
            return c >= 0x20 ? 1 : 0;
        }

        // Zero-width spaces, joiners and the byte-order mark consume no columns.
        if (c is '\u200B' or '\u200C' or '\u200D' or '\uFEFF')
        {
            return 0;
        }

        if (!IsWide(c))
        {
            return 1;
        }

        return 2;
    }

    /// <summary>The display columns <paramref name="s"/> spans.</summary>
    public static int Of(string s)
    {
        var total = 0;
        foreach (var c in s)
        {
            total += Of(c);
        }

        return total;
    }

    /// <summary>
    /// Full-width ranges counted as two columns; this is not a general wcwidth
    /// implementation.
    /// </summary>
    private static bool IsWide(char c) =>
        c is (>= (char)0x1100 and <= (char)0x115F)      // Hangul Jamo
          or (>= (char)0x2E80 and <= (char)0x303E)      // CJK Radicals … Symbols and Punctuation
          or (>= (char)0x3041 and <= (char)0x33FF)      // Kana, Bopomofo, Hangul Compat Jamo, enclosed
          or (>= (char)0x3400 and <= (char)0x4DBF)      // CJK Extension A
          or (>= (char)0x4E00 and <= (char)0xA4CF)      // CJK Unified, Yi Syllables/Radicals
          or (>= (char)0xAC00 and <= (char)0xD7A3)      // Hangul Syllables
          or (>= (char)0xF900 and <= (char)0xFAFF)      // CJK Compatibility Ideographs
          or (>= (char)0xFE30 and <= (char)0xFE4F)      // CJK Compatibility Forms
          or (>= (char)0xFF00 and <= (char)0xFF60)      // Fullwidth forms
          or (>= (char)0xFFE0 and <= (char)0xFFE6);     // Fullwidth signs

    /// <summary>
    /// The UTF-16 index at which <paramref name="line"/>'s display columns reach
    /// <paramref name="column"/>. A wide character straddling the boundary is taken whole.
    /// </summary>
    public static int IndexAtColumn(string line, int column)
    {
        var columns = 0;
        for (var i = 0; i < line.Length; i++)
        {
            // Checked before adding, so a wide character starting before the boundary is included
            // whole, e.g. column 3 in "a世b" returns index 2.
            if (columns >= column)
            {
                return i;
            }

            columns += Of(line[i]);
        }

        return line.Length;
    }

    /// <summary>
    /// Cuts <paramref name="line"/> at the given display columns and trims each piece.
    /// </summary>
    public static List<string> SliceColumns(string line, IReadOnlyList<int> columnStarts)
    {
        var fields = new List<string>(columnStarts.Count);
        for (var i = 0; i < columnStarts.Count; i++)
        {
            var from = IndexAtColumn(line, columnStarts[i]);
            var to = i + 1 < columnStarts.Count ? IndexAtColumn(line, columnStarts[i + 1]) : line.Length;
            // Guards against descending column starts producing an invalid range.
            if (to < from)
            {
                to = from;
            }

            fields.Add(line[from..to].Trim());
        }

        return fields;
    }

    /// <summary>
    /// Where the header's columns start on the display grid: split on single spaces
    /// when that yields five columns, otherwise on runs of two or more spaces when that
    /// yields at least four, else fall back to the single-space split.
    /// </summary>
    public static List<int> ColumnStarts(string header)
    {
        // A single-space split that gives exactly five columns is preferred; otherwise the
        // double-space split is taken only when it finds at least four.
        var single = Starts(header, 1);
        if (single.Count == 5)
        {
            return single;
        }

        var wide = Starts(header, 2);
        return wide.Count < 4 ? single : wide;
    }

    private static List<int> Starts(string header, int minGap)
    {
        var starts = new List<int>();
        var column = 0;
        var runStart = -1;
        foreach (var c in header)
        {
            if (c is ' ')
            {
                // runStart counts spaces since the last non-space; it stays -1 before the first
                // word so the first word always starts a column.
                if (runStart >= 0)
                {
                    runStart++;
                }

                column++;
                continue;
            }

            // A word starts a new column only after a gap of at least minGap spaces; shorter gaps
            // keep it inside the current column.
            if (runStart < 0 || runStart >= minGap)
            {
                starts.Add(column);
            }

            runStart = 0;
            column += Of(c);
        }

        return starts;
    }
}
