/*
 * Parses hosts-file text into address and host-name entries, and removes or inserts single lines
 * while keeping the blank lines, the final newline and the line-ending style. Parse, RemoveLine
 * and InsertLine all split the text through Split, so an entry's LineIndex is a valid index for
 * the two editing methods. Both editing methods match a line by its text with trailing whitespace
 * trimmed.
 */
namespace Vallevan.Windows.Parsing;

using System.Linq;

/// <summary>A line of C:\Windows\System32\drivers\etc\hosts.</summary>
public sealed record HostsEntry(int LineIndex, string Raw, string Address, IReadOnlyList<string> Hosts);

public static class HostsFileParser
{
    public static IReadOnlyList<HostsEntry> Parse(string text)
    {
        // Text after '#' is dropped and lines with fewer than two fields are skipped. The first
        // field becomes the address and the rest become lowercased host names, so "A Foo bar # x"
        // gives address A with hosts foo and bar.
        return string.IsNullOrEmpty(text) ? [] : Split(text, out _, out _).Select((raw, i) => (raw, i)).Select(x => (x.raw, x.i, l: x.raw.TrimEnd()))
            .Select(x => { var l = x.l; var c = l.IndexOf('#'); return (x.raw, x.i, l: c < 0 ? l : l[..c]); })
            .Select(x => (x.raw, x.i, p: x.l.Split(" \t".ToCharArray(), StringSplitOptions.RemoveEmptyEntries)))
            .Where(x => x.p.Length >= 2)
            .Select(x => new HostsEntry(x.i, x.raw.TrimEnd(), x.p[0], [.. x.p[1..].Select(h => h.ToLowerInvariant())]))
            .ToList();
    }

    /// <summary>raw-строка должна совпадать с актуальным содержимым (защита от прокрутки назад); индекс — быстрый путь.</summary>
    public static string? RemoveLine(string text, int index, string raw)
    {
        var lines = Split(text, out var nl, out var trail);
        // The index is used only if that line still holds raw. Otherwise raw must occur exactly
        // once; zero or several matches give -1 and a null result.
        var i = index >= 0 && index < lines.Count && lines[index].TrimEnd() == raw
            ? index
            : Enumerable.Range(0, lines.Count).Where(i => lines[i].TrimEnd() == raw).ToList() is [var one] ? one : -1;
        if (i < 0)
        {
            return null;
        }

        lines.RemoveAt(i);
        return Join(lines, nl, trail);
    }

    /// <summary>Идемпотентно: не вставляет дубль.</summary>
    public static string InsertLine(string text, int index, string raw)
    {
        var lines = Split(text, out var nl, out var trail);
        if (lines.Any(l => l.TrimEnd() == raw))
        {
            return text;
        }

        lines.Insert(Math.Clamp(index, 0, lines.Count), raw);
        // Empty input has no trailing newline, so without this the inserted line would get none.
        return Join(lines, nl, trail || lines.Count > 0 && text.Length == 0);
    }

    // Не терять ни пустые строки, ни финальный перевод строки, ни \r\n
    private static List<string> Split(string text, out string newline, out bool trailing)
    {
        // If the text contains any CRLF, every line of the rebuilt text ends with CRLF.
        newline = text.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
        trailing = text.EndsWith('\n');
        // The final newline is cut so splitting yields no extra empty line: "a\r\nb\r\n" gives
        // lines a and b and rejoins to the same text.
        var body = !trailing ? text : text[..^(text.EndsWith("\r\n", StringComparison.Ordinal) ? 2 : 1)];
        return body.Length == 0
            ? (trailing ? [""] : [])
            : [.. body.Split('\n').Select(l => l.TrimEnd('\r'))];
    }

    private static string Join(List<string> lines, string newline, bool trailing) =>
        string.Join(newline, lines) + (trailing && lines.Count > 0 ? newline : "");
}
