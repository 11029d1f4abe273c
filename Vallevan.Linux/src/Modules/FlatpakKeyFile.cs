/*
 * Keeps key-file text as a list of raw lines and edits those lines in place, so untouched lines,
 * comments and blank spacing survive a parse-and-serialize round trip. Enumerate rescans the lines
 * on every call, tracking the current group header and yielding each key=value line with its
 * index. Get, Entries, IsEmpty and Set all read through it, and Set uses the returned indices to
 * replace, delete or insert lines. Clearing a value can drop its group header through
 * RemoveGroupIfEmpty.
 */
using System.Text;

namespace Vallevan.Linux.Modules;

/// <summary>Minimal GLib key-file view used by Flatpak override metadata.</summary>
public sealed class FlatpakKeyFile
{
    private readonly List<string> _lines;
    private FlatpakKeyFile(List<string> lines) => _lines = lines;

    public static FlatpakKeyFile Parse(string text)
    {
        // "a\n" splits to ["a", ""] and loses the empty tail, and empty or null text ends as an
        // empty list.
        var lines = (text ?? "").Replace("\r\n", "\n").Split('\n').ToList();
        if (lines[^1].Length == 0)
        {
            lines.RemoveAt(lines.Count - 1); // final newline belongs to the previous line, not an empty line
        }

        return new(lines);
    }

    public FlatpakKeyFile Clone() => new(_lines.ToList());
    public bool IsEmpty => !Enumerate().Any();

    /// <summary>
    /// Lines before any header fall in group "", and lines with no '=' or a leading '=' are
    /// skipped.
    /// </summary>
    private IEnumerable<(int Index, string Group, string Key, string Value)> Enumerate()
    {
        var group = "";
        for (var i = 0; i < _lines.Count; i++)
        {
            var t = _lines[i].Trim();
            if (t.Length == 0 || t.StartsWith('#'))
            {
                continue;
            }

            if (t.StartsWith('[') && t.EndsWith(']'))
            {
                group = t[1..^1];
                continue;
            }

            var eq = t.IndexOf('=');
            if (eq > 0)
            {
                yield return (i, group, t[..eq].Trim(), t[(eq + 1)..].Trim());
            }
        }
    }

    public IEnumerable<(string Key, string Value)> Entries(string group) =>
        Enumerate().Where(e => e.Group == group).Select(e => (e.Key, e.Value));

    /// <summary>
    /// With duplicate keys the last one wins, matching the line that Set keeps.
    /// </summary>
    public string? Get(string group, string key) =>
        Enumerate().Where(e => e.Group == group && e.Key == key).Select(e => e.Value).LastOrDefault();

    /// <summary>
    /// For example, "a;b;;" yields ["a", "b"].
    /// </summary>
    public IReadOnlyList<string> GetList(string group, string key) =>
        (Get(group, key) ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// An empty list removes the key, and ["a", "b"] is stored as "a;b;".
    /// </summary>
    public void SetList(string group, string key, IReadOnlyList<string> items) =>
        Set(group, key, items.Count == 0 ? null : string.Join(";", items) + ";");

    public void Set(string group, string key, string? value)
    {
        // Indices are collected before any edit, and removal runs from highest to lowest so the
        // lower indices stay valid.
        var existing = Enumerate().Where(e => e.Group == group && e.Key == key).Select(e => e.Index).ToList();
        if (value is null)
        {
            foreach (var i in existing.OrderByDescending(i => i))
            {
                _lines.RemoveAt(i);
            }

            // This also runs when the key was absent, so a header left with no entries is removed.
            RemoveGroupIfEmpty(group);
            return;
        }

        if (existing.Count > 0)
        {
            // The last duplicate keeps its position and takes the new value, and the earlier
            // copies are deleted.
            _lines[existing[^1]] = $"{key}={value}";
            foreach (var i in existing.Take(existing.Count - 1).OrderByDescending(i => i))
            {
                _lines.RemoveAt(i);
            }

            return;
        }

        var header = FindGroup(group);
        if (header < 0)
        {
            // A blank line separates the new group unless the file already ends blank.
            if (_lines.Count > 0 && _lines[^1].Trim().Length > 0)
            {
                _lines.Add("");
            }

            _lines.Add($"[{group}]");
            _lines.Add($"{key}={value}");
            return;
        }

        // With the header at 3, "a=1" at 4, "" at 5 and "[h]" at 6, the insert lands at 5, and a
        // comment line counts as content.
        var at = header + 1;
        for (var i = header + 1; i < _lines.Count && !_lines[i].TrimStart().StartsWith('['); i++)
        {
            if (_lines[i].Trim().Length > 0)
            {
                at = i + 1; // after the last content line, never after trailing padding
            }
        }

        _lines.Insert(at, $"{key}={value}");
    }

    /// <summary>
    /// Only the first matching header is found, so entries under a repeated header later in the
    /// file are never reached here.
    /// </summary>
    private int FindGroup(string group) => _lines.FindIndex(l => l.Trim() == $"[{group}]");

    private void RemoveGroupIfEmpty(string group)
    {
        var start = FindGroup(group);
        if (start < 0)
        {
            return;
        }

        var end = start + 1;
        while (end < _lines.Count && !_lines[end].TrimStart().StartsWith('['))
        {
            end++; // group runs to the next group header or EOF
        }

        if (_lines.Skip(start + 1).Take(end - start - 1)
            .Any(l => l.Trim().Length > 0 && !l.TrimStart().StartsWith('#'))
        )
        {
            return; // comments alone do not make a group meaningful
        }

        _lines.RemoveRange(start, end - start);
        // When the removed block sat between two blank lines, one of them is dropped.
        if (start > 0 && start < _lines.Count && _lines[start - 1].Trim().Length == 0 && _lines[start].Trim().Length == 0)
        {
            _lines.RemoveAt(start); // no double blank on seam
        }
    }

    /// <summary>
    /// Every line, including the last, gets '\n', so "a\nb" comes back as "a\nb\n".
    /// </summary>
    public string Serialize()
    {
        var sb = new StringBuilder();
        foreach (var l in _lines)
        {
            sb.Append(l).Append('\n');
        }

        return sb.ToString();
    }
}
