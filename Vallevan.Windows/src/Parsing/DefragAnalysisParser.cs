using System.Globalization;
using System.Text.RegularExpressions;

namespace Vallevan.Windows.Parsing;

/// <summary>
/// Parser for <c>defrag /C /A /V</c> (analyze, verbose) output.
/// </summary>
/// <remarks>
/// Anatomy (Turkish Windows, de-BOMed + de-NUL):
/// <code>
/// Birim : C:
/// Pay yüzdesi : %  3
///   Disk izleme aracı : Windows 11 (C:):
///     Ortam türü belirtilmemiş
///     Bu birim ... işlemlerinin parçalan... %  3
///     Disk birleştirme gerekmez (paralanma en az düzeyde)
/// </code>
/// Topology is detected from culture-independent signals: a <c>(X:)</c> header
/// ending in "..." starts a volume, and a "trim"/"kırp" header marks it as
/// solid-state; <c>n %</c> or <c>% n</c> in a fragmentation line is the value;
/// a line containing "gerekmez" (not needed) means defragmentation is not
/// recommended. Unknown grammar simply yields no
/// <see cref="VolumeAnalysis.Percent"/> rather than a guessed number.
/// </remarks>
public static class DefragAnalysisParser
{
    /// <summary>
    /// Only the letter inside the parentheses is captured; the rest of the header line is checked
    /// separately for the trim marker.
    /// </summary>
    private static readonly Regex VolumeHeader = new(@"\(([A-Za-z]):\)", RegexOptions.Compiled);
    /// <summary>
    /// Accepts both "3 %" and "% 3" orders; at most three digits, so "1234 %" yields the trailing
    /// "234" only if a percent follows, and ParsePercent rejects values above 100.
    /// </summary>
    private static readonly Regex Percent = new(@"(?<a>\d{1,3})\s*%|%\s*(?<b>\d{1,3})", RegexOptions.Compiled);

    /// <summary>
    /// Parses analysis text into per-volume analyses. Returns an empty list when
    /// nothing recognisable is present; never throws.
    /// </summary>
    public static IReadOnlyList<VolumeAnalysis> ParseAll(string? text)
    {
        var volumes = new List<VolumeAnalysis>();
        if (string.IsNullOrWhiteSpace(text))
        {
            return volumes;
        }

        // Per-volume accumulator; Flush emits it and resets every field so values never leak into
        // the next volume.
        string? letter = null;
        int? percent = null;
        bool? recommended = null;
        var hint = VolumeMediaHint.Unknown;
        var any = false;

        void Flush()
        {
            // A block with neither a letter nor any recognised field is dropped, so stray text
            // before the first header produces no entry.
            if (letter is not null || any)
            {
                volumes.Add(new VolumeAnalysis(letter, percent, recommended, hint));
            }

            letter = null;
            percent = null;
            recommended = null;
            hint = VolumeMediaHint.Unknown;
            any = false;
        }

        // NULs are stripped before splitting so UTF-16 output read as bytes still matches;
        // splitting on both CR and LF leaves empty lines, which are skipped below.
        foreach (var raw in text.Replace("\0", "").Split('\r', '\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0)
            {
                continue;
            }

            // The normalized form of the whole line is used for the trim and advice checks; the
            // label alone is used for field checks.
            var normalized = SchtasksListParser.Normalize(line);

            // Header that announces the volume ("... (C:) ...").
            if (line.EndsWith("...", StringComparison.Ordinal))
            {
                var headerMatch = VolumeHeader.Match(line);
                if (headerMatch.Success)
                {
                    var headerLetter = headerMatch.Groups[1].Value.ToUpperInvariant();
                    // A repeated header for the same letter keeps accumulating into the current
                    // volume instead of starting a new one.
                    if (letter is not null && !letter.Equals(headerLetter, StringComparison.Ordinal))
                    {
                        Flush();
                    }

                    letter = headerLetter;

                    // A trim (retrim) header ⇒ treat as solid-state.
                    if (normalized.Contains("trim", StringComparison.Ordinal) || normalized.Contains("krp", StringComparison.Ordinal))
                    {
                        hint = VolumeMediaHint.Ssd;
                    }

                    continue;
                }
            }

            // The first '=' or ':' splits label from value; a separator at position 0 yields an
            // empty label so no field rule matches.
            var colon = line.IndexOfAny(['=', ':']);
            var label = colon > 0 ? SchtasksListParser.Normalize(line[..colon]) : string.Empty;
            var value = colon > 0 ? line[(colon + 1)..] : string.Empty;

            if (label.Contains("fragment", StringComparison.Ordinal) || label.Contains("paralan", StringComparison.Ordinal))
            {
                var parsed = ParsePercent(value);
                if (parsed.HasValue)
                {
                    percent = parsed.Value;
                    any = true;
                    // An unparseable fragmentation value falls through to the later checks rather
                    // than being skipped.
                    continue;
                }
            }

            if (label.Contains("mediatype", StringComparison.Ordinal) || label.Contains("ortamtr", StringComparison.Ordinal) || label.Contains("disktr", StringComparison.Ordinal))
            {
                var media = SchtasksListParser.Normalize(value);
                if (media.Contains("ssd", StringComparison.Ordinal) || media.Contains("solidstate", StringComparison.Ordinal) || media.Contains("kathal", StringComparison.Ordinal))
                {
                    hint = VolumeMediaHint.Ssd;
                    any = true;
                }
                else if (media.Contains("hdd", StringComparison.Ordinal) || media.Contains("harddisk", StringComparison.Ordinal) || media.Contains("sabitdisk", StringComparison.Ordinal))
                {
                    hint = VolumeMediaHint.Hdd;
                    any = true;
                }

                // Media lines always stop here, even when the type is unrecognised, so their text
                // is never read as defrag advice.
                continue;
            }

            // Checked before "recommended": the negative message contains it.
            if (normalized.Contains("donotneed", StringComparison.Ordinal) || normalized.Contains("dontneed", StringComparison.Ordinal) || normalized.Contains("gerekmez", StringComparison.Ordinal) || normalized.Contains("gerekmiyor", StringComparison.Ordinal))
            {
                recommended = false;
                any = true;
            }
            else if (normalized.Contains("recommended", StringComparison.Ordinal) || normalized.Contains("nerilir", StringComparison.Ordinal) || normalized.Contains("nerilmektedir", StringComparison.Ordinal) || normalized.Contains("neriliyor", StringComparison.Ordinal))
            {
                recommended = true;
                any = true;
            }
        }

        // Emits the last volume, which has no following header to trigger a flush.
        Flush();
        return volumes;
    }

    /// <summary>
    /// Extracts the fragmentation percentage from a fragmentation line value
    /// such as <c>%  3</c>; returns <c>null</c> for unrecognised grammar.
    /// </summary>
    public static int? ParsePercent(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var match = Percent.Match(value);
        if (!match.Success)
        {
            return null;
        }

        var digits = match.Groups["a"].Success ? match.Groups["a"].Value : match.Groups["b"].Value;
        // Values above 100 are treated as unrecognised rather than clamped.
        return int.TryParse(digits, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) && result <= 100
            ? result
            : null;
    }

    /// <summary>
    /// <see langword="true"/> when the output indicates an analysis refused for
    /// lack of elevation (defrag's "Administrator rights are required", HRESULT
    /// 0x89000024) — an environment condition, not a fault.
    /// </summary>
    public static bool NeedsElevation(string? text) =>
        text is not null &&
        (text.Contains("administrator privileges", StringComparison.OrdinalIgnoreCase)
            || text.Contains("ayrıcalık", StringComparison.OrdinalIgnoreCase)
            || text.Contains("0x89000024", StringComparison.OrdinalIgnoreCase));
}
