/*
 * Turns DISM component-store analysis text into a ComponentStoreAnalysis. Parse splits the text
 * into lines and cuts each at its first colon. It normalizes the label and routes the value by
 * label substring to YesNo, Int, ParseSize or SchtasksListParser.ParseDateTime. Unrecognised lines
 * are skipped. When no label is recognised at all, it returns null instead of a record full of
 * nulls. EstimatedReclaimableBytes then derives a cleanup estimate from the parsed sizes.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Vallevan.Windows.Parsing;

/// <summary>
/// Structured view of <c>Dism.exe /online /Cleanup-Image /AnalyzeComponentStore</c> output.
/// </summary>
/// <remarks>
/// Labels are matched in English and Turkish; the English reference:
/// <code>
/// Component Store (WinSxS) information:
/// Windows Explorer Reported Size of Component Store : 2.64 GB
/// Actual Size of Component Store : 1.61 GB
/// Shared with Windows : 1.02 GB
/// Backups and Disabled Features : 421.85 MB
/// Cache and Temporary Data : 4.73 MB
/// Date of Last Cleanup : 2026-07-22 00:11:47
/// Performing Cleanup Recommended : No
/// Reclaimable Packages : 0
/// </code>
/// </remarks>
public sealed record ComponentStoreAnalysis(
    bool? CleanupRecommended,
    int? ReclaimablePackages,
    long? ActualSizeBytes,
    long? ExplorerSizeBytes,
    long? SharedBytes,
    long? BackupsBytes,
    long? CacheBytes,
    DateTimeOffset? LastCleanup)
{
    /// <summary>
    /// Bytes a cleanup pass can plausibly reclaim: backups plus cache, falling back
    /// to the actual store size when those add up to nothing.
    /// </summary>
    public long EstimatedReclaimableBytes =>
        (BackupsBytes ?? 0) + (CacheBytes ?? 0) is long counted && counted > 0
            ? counted
            : ActualSizeBytes ?? 0;
}

public static class DismComponentStoreParser
{
    /// <summary>
    /// The number may use a dot or a comma as its decimal mark, and units match case-insensitively.
    /// The trailing word boundary keeps a bare "B" from matching the first letter of a longer word.
    /// </summary>
    private static readonly Regex SizePattern = new(
        @"(?<n>\d+(?:[.,]\d+)?)\s*(?<u>bytes|bayt|B|KB|MB|GB|TB)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Only the first run of digits is used, so "12 packages" gives 12.
    /// </summary>
    private static readonly Regex IntPattern = new(@"\d+", RegexOptions.Compiled);

    public static ComponentStoreAnalysis? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        bool? cleanupRecommended = null;
        int? reclaimable = null;
        long? actual = null;
        long? explorer = null;
        long? shared = null;
        long? backups = null;
        long? cache = null;
        DateTimeOffset? lastCleanup = null;
        var any = false;

        // The split is only on '\n'. The Trim below removes any '\r' left at a line end.
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Replace("\0", "").Trim();
            // Only the first colon splits the line, so a time value such as 00:11:47 keeps its own
            // colons in the value.
            var colon = line.IndexOf(':');
            // This also skips lines that start with a colon, since their label would be empty.
            if (colon <= 0)
            {
                continue;
            }

            var label = SchtasksListParser.Normalize(line[..colon]);
            var value = line[(colon + 1)..].Trim();

            // The branches are tried in order and only the first match applies, so a label
            // containing several needles sets one field. The Turkish cleanup label needs both
            // fragments present.
            if (Has(label, "cleanuprecommended") || (Has(label, "temizl") && Has(label, "ner")))
            {
                cleanupRecommended = YesNo(value);
                // The flag is set even when the value doesn't parse. A recognised label with an
                // unreadable value still makes Parse return a record, with that field null.
                any = true;
            }
            else if (Has(label, "reclaimablepackages") || Has(label, "gerikazan"))
            {
                reclaimable = Int(value);
                any = true;
            }
            else if (Has(label, "actualsize") || Has(label, "gerekboyut"))
            {
                actual = ParseSize(value);
                any = true;
            }
            else if (Has(label, "explorerreported") || Has(label, "gezgin"))
            {
                explorer = ParseSize(value);
                any = true;
            }
            else if (Has(label, "sharedwithwindows") || Has(label, "paylalan"))
            {
                shared = ParseSize(value);
                any = true;
            }
            else if (Has(label, "backupsanddisabled") || Has(label, "yedek"))
            {
                backups = ParseSize(value);
                any = true;
            }
            else if (Has(label, "cacheandtemporary") || Has(label, "nbellek"))
            {
                cache = ParseSize(value);
                any = true;
            }
            else if (Has(label, "dateoflastcleanup") || Has(label, "sontemizle"))
            {
                // Passing null as the culture leaves date interpretation to SchtasksListParser's
                // default handling.
                lastCleanup = SchtasksListParser.ParseDateTime(value, null);
                any = true;
            }
        }

        // A null result means no known label was found, which callers can tell apart from a store
        // whose values are all absent.
        return any
            ? new ComponentStoreAnalysis(cleanupRecommended, reclaimable, actual, explorer, shared, backups, cache, lastCleanup)
            : null;
    }

    /// <summary>
    /// <see langword="true"/> when the output indicates a refused/needs-elevation run.
    /// </summary>
    public static bool NeedsElevation(string? text) =>
        text is not null &&
        (text.Contains("Error: 740", StringComparison.OrdinalIgnoreCase)
            || text.Contains("Hata: 740", StringComparison.OrdinalIgnoreCase)
            || text.Contains("elevated permissions", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// This is an ordinal substring test, so the needles must match the normalized label's form
    /// exactly.
    /// </summary>
    private static bool Has(string label, string needle) => label.Contains(needle, StringComparison.Ordinal);

    private static bool? YesNo(string value)
    {
        var normalized = SchtasksListParser.Normalize(value);
        // Only prefixes are checked. "Yes" is tested first, and any value starting with "no"
        // counts as false. Anything else yields null.
        if (normalized.StartsWith("yes", StringComparison.Ordinal) || normalized.StartsWith("evet", StringComparison.Ordinal))
        {
            return true;
        }

        if (normalized.StartsWith("no", StringComparison.Ordinal) || normalized.StartsWith("hay", StringComparison.Ordinal))
        {
            return false;
        }

        return null;
    }

    private static int? Int(string value)
    {
        var match = IntPattern.Match(value);
        // Digit runs too large for an int fail TryParse and give null rather than throwing.
        return match.Success && int.TryParse(match.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)
            ? number
            : null;
    }

    /// <summary>"2.64 GB" → bytes. Exposed for tests.</summary>
    public static long? ParseSize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var match = SizePattern.Match(value);
        if (!match.Success)
        {
            return null;
        }

        // The comma becomes a dot before the invariant parse, so "421,85 MB" reads as 421.85.
        if (!double.TryParse(match.Groups["n"].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
        {
            return null;
        }

        // The multipliers are binary. For example, 2.64 GB is 2.64 × 1073741824 = 2834678415.36
        // bytes. "bytes", "bayt" and "B" fall through to 1.
        var multiplier = match.Groups["u"].Value.ToUpperInvariant() switch
        {
            "KB" => 1024d,
            "MB" => 1024d * 1024,
            "GB" => 1024d * 1024 * 1024,
            "TB" => 1024d * 1024 * 1024 * 1024,
            _ => 1d,
        };

        // Math.Round uses its default to-even midpoint rule, so 2834678415.36 becomes 2834678415.
        return (long)Math.Round(number * multiplier);
    }
}
