/*
 * Turns the text output of snap refresh queries into records and builds argument arrays for
 * holding or releasing refreshes. ParseRefreshTime reads "key: value" lines and passes hold values
 * to ParseHold, which shares ParseTime with the last and next fields. RestoreArgs re-applies a
 * recorded hold state by choosing between HoldArgs and UnholdArgs against a caller-supplied
 * current time. Describe and Durations provide localized text for hold states and preset hold
 * lengths.
 */
using System.Globalization;
using Vallevan.Core.Localization;
using Vallevan.Core.Migration;

namespace Vallevan.Linux.Modules;

public static class SnapHold
{
    public static SnapRefreshInfo ParseRefreshTime(string output, DateTimeOffset now)
    {
        string? schedule = null;
        DateTimeOffset? last = null;
        DateTimeOffset? next = null;
        var hold = SnapHoldState.None;

        foreach (var raw in output.Split('\n'))
        {
            var line = raw.Trim();
            var colon = line.IndexOf(':');
            // Skips lines with no colon and lines that begin with one, since neither has a key.
            if (colon <= 0) continue;

            var key = line[..colon].Trim();
            // Splits at the first colon only, so "next: today at 10:00" gives the value "today at
            // 10:00". Unknown keys are ignored, and a repeated key overwrites the earlier value.
            var value = line[(colon + 1)..].Trim();

            switch (key)
            {
                case "timer":
                case "schedule":
                    schedule = value;
                    break;
                case "last":
                    last = ParseTime(value);
                    break;
                case "next":
                    next = ParseTime(value);
                    break;
                case "hold":
                    hold = ParseHold(value, now);
                    break;
            }
        }

        return new SnapRefreshInfo(schedule, last, next, hold);
    }

    public static SnapHoldState ParseHold(string? value, DateTimeOffset now)
    {
        // Blank, "-" and "n/a" all mean no hold.
        if (string.IsNullOrWhiteSpace(value) || value.Trim() is "-" or "n/a") return SnapHoldState.None;
        var trimmed = value.Trim();
        if (trimmed.Equals("forever", StringComparison.OrdinalIgnoreCase))
            return SnapHoldState.Forever;
        var time = ParseTime(trimmed);
        if (time is not { } t) return SnapHoldState.None;
        // A hold ending more than 100 years from now counts as indefinite.
        if (t > now.AddYears(100)) return SnapHoldState.Forever;
        // A hold time at or before now has expired, so it reports no hold.
        return t > now ? new SnapHoldState(true, t) : SnapHoldState.None;
    }

    private static DateTimeOffset? ParseTime(string value) =>
        DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var result)
            ? result
            : null;

    public static IReadOnlyList<SnapListEntry> ParseList(string output)
    {
        var entries = new List<SnapListEntry>();
        foreach (var raw in output.Split('\n'))
        {
            var cols = raw.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Rows need at least six whitespace-separated columns, and the header row starts with
            // "Name". Extra columns are dropped.
            if (cols.Length < 6 || cols[0] == "Name") continue;
            entries.Add(new SnapListEntry(cols[0], cols[1], cols[2], cols[3], cols[4], cols[5]));
        }
        return entries;
    }

    public static string[] HoldArgs(TimeSpan? duration, string? snap = null)
    {
        // Rounds up to whole hours with a minimum of one: 90 minutes becomes "--hold=2h", and zero
        // or negative spans become "--hold=1h".
        var flag = duration is { } d
            ? $"--hold={Math.Max(1, (int)Math.Ceiling(d.TotalHours))}h"
            : "--hold";
        return snap is null ? new[] { "refresh", flag } : new[] { "refresh", flag, snap };
    }

    public static string[] UnholdArgs(string? snap = null) =>
        snap is null ? new[] { "refresh", "--unhold" } : new[] { "refresh", "--unhold", snap };

    public static string[] RestoreArgs(SnapHoldUndo undo, DateTimeOffset now)
    {
        if (!undo.WasHeld) return UnholdArgs(undo.Snap);
        if (undo.WasUntil is { } until)
            return until <= now ? UnholdArgs(undo.Snap) : HoldArgs(until - now, undo.Snap);
        // A hold with no end time is restored as a bare --hold.
        return HoldArgs(null, undo.Snap);
    }

    public static bool IsValidName(string name) => PackageNames.IsValidSnap(name);

    public static string Describe(SnapHoldState hold) =>
        hold.Held
            ? hold.Until is { } t
                ? L.T($"bekletiliyor (bitiş: {t.ToLocalTime():dd.MM.yyyy HH:mm})")
                : L.T("süresiz bekletiliyor")
            : L.T("bekletilmiyor");

    /// <summary>
    /// The null Span on the last entry makes HoldArgs emit a bare --hold. Its short text is empty.
    /// </summary>
    public static readonly IReadOnlyList<(string Label, string Display, string Short, TimeSpan? Span)> Durations =
    [
        ("1d", L.N("1 gün beklet"), L.N("1 gün"), TimeSpan.FromDays(1)),
        ("1w", L.N("1 hafta beklet"), L.N("1 hafta"), TimeSpan.FromDays(7)),
        ("30d", L.N("30 gün beklet"), L.N("30 gün"), TimeSpan.FromDays(30)),
        ("forever", L.N("Süresiz beklet"), "", null)
    ];
}
