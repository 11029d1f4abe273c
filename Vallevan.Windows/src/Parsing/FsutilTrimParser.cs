using System.Text.RegularExpressions;

namespace Vallevan.Windows.Parsing;

/// <summary>
/// Parses the output of <c>fsutil behavior query DisableDeleteNotify</c>.
///
/// Example output:
///   NTFS DisableDeleteNotify = 1
///   ReFS DisableDeleteNotify = 0
///
/// Value semantics for "DisableDeleteNotify":
///   0 -> TRIM enabled (allow delete notify)
///   1 -> TRIM disabled (suppress delete notify)
/// </summary>
public static class FsutilTrimParser
{
    private static readonly Regex Line = new(
        @"(?<fs>NTFS|ReFS)?\s*DisableDeleteNotify\s*=\s*(?<v>[01])",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <returns>
    /// <c>true</c> if the filesystem is configured with TRIM disabled
    /// (i.e. DisableDeleteNotify=1).  <c>false</c> if TRIM is active.
    /// <c>null</c> if the output could not be parsed.
    /// </returns>
    public static bool? ParseDisabled(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        bool? ntfs = null, refs = null;
        foreach (Match m in Line.Matches(text))
        {
            bool val = m.Groups["v"].Value == "1";  // true = DisableDeleteNotify=1 = TRIM disabled
            string fs = m.Groups["fs"].Value;
            // An NTFS line wins at once, so earlier ReFS or unlabeled lines are ignored.
            if (fs.Equals("NTFS", StringComparison.OrdinalIgnoreCase)) return val;
            else if (fs.Equals("ReFS", StringComparison.OrdinalIgnoreCase)) refs = refs ?? val;
            else ntfs ??= val;
        }
        // An unlabeled line counts as NTFS. The first ReFS value is used only when there is
        // neither, and no match at all gives null.
        return ntfs ?? refs;
    }
}
