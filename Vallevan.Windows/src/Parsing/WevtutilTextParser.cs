using System.Text.RegularExpressions;

namespace Vallevan.Windows.Parsing;

public sealed record ProviderCount(string Provider, int Count);

/// <summary>
/// What was found in a wevtutil text query: how many events, and which providers wrote most of them.
/// </summary>
/// <param name="Count">Parsed from wevtutil</param>
/// <param name="MaybeMore">True exactly when <c>Count</c> reaches the requested maximum — the read hit wevtutil's limit, not the machine's.</param>
public sealed record EventLogSummary(
    int Count, IReadOnlyList<ProviderCount> TopProviders, bool MaybeMore)
{
    public static readonly EventLogSummary Empty = new(0, Array.Empty<ProviderCount>(), false);
}

/// <summary>
/// Count-and-provider extraction from wevtutil text output. Provider lines are only taken once an <c>Event[n]</c> header has been seen.
/// </summary>
public static class WevtutilTextParser
{
    /// <summary>
    /// Headers are counted only when they STAND ALONE on a line (trimmed) —
    /// the substring shape<c>Event[0]</c> can also occur inside other text, where it must not count.
    /// </summary>
    private static readonly Regex EventHeader = new(@"^Event\[\d+\]:?\s*$", RegexOptions.Compiled);

    private static readonly Regex ProviderLine = new(
        @"^\s*(?:Source|Provider Name|Kaynak|Sa.{1,2}lay.{1,2}c.{1,2}\s+Ad.{1,2})\s*:\s*(?<p>.+?)\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// A requestedMax of zero or below turns off the MaybeMore flag; topCount limits how many
    /// providers are returned.
    /// </summary>
    public static EventLogSummary Parse(string? text, int requestedMax = 50, int topCount = 3)
    {
        if (string.IsNullOrWhiteSpace(text)) return EventLogSummary.Empty;

        var count = 0;
        // Provider names that differ only in case are counted as one, keeping the first spelling
        // seen.
        var providers = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var inEvent = false;
        var providerSeen = false;

        // Splitting on '\n' and trimming '\r' accepts both CRLF and LF output.
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            // A header resets providerSeen, so each event contributes at most one provider.
            if (EventHeader.IsMatch(line.Trim())) { count++; inEvent = true; providerSeen = false; continue; }
            // Only the first provider line after each header counts, so later lines in the same entry that look like a provider line are ignored.
            if (!inEvent || providerSeen) continue;

            var m = ProviderLine.Match(line);
            if (!m.Success) continue;
            providerSeen = true;
            var provider = m.Groups["p"].Value;
            // An event with no matching provider line is still counted but adds to no provider.
            providers[provider] = providers.GetValueOrDefault(provider) + 1;
        }

        var top = providers
            .OrderByDescending(kv => kv.Value)
            // Dictionary enumeration order is unspecified, so equal counts need a deterministic secondary key or the order changes between refreshes.
            .ThenBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
            .Take(topCount)
            .Select(kv => new ProviderCount(kv.Key, kv.Value))
            .ToList();

        return new EventLogSummary(
            count, top, MaybeMore: requestedMax > 0 && count >= requestedMax);
    }
}
