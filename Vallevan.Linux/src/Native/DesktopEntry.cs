namespace Vallevan.Linux.Native;

/// <summary>
/// .desktop files are small INI files — and regex over them is the classic source of broken user data
/// ("Name=Foo", "#Name=", "Name[tr]=..." matches can all overlap as "Name="): the config becomes unusable.
/// This class sticks to the spec: ONLY [Desktop Entry] section, key=value, lines starting with # are comments,
/// localized keys (Name[tr_TR], Name[tr]) are separate keys.
/// </summary>
public sealed class DesktopEntry
{
    private readonly List<string> _lines;

    public string? FilePath { get; }

    private DesktopEntry(List<string> lines, string? filePath)
    {
        _lines = lines;
        FilePath = filePath;
    }

    // --- parse ---

    // section bounds: start = index of the [Desktop Entry] header line (-1 if missing), end = exclusive (-1 if missing)
    private (int start, int end) Bounds()
    {
        // Header match ignores case and surrounding whitespace.
        int start = _lines.FindIndex(l => l.Trim().Equals("[Desktop Entry]", StringComparison.OrdinalIgnoreCase));
        if (start < 0) return (-1, -1);
        // The section ends at the next line that starts with '[' after leading spaces, or at end
        // of file.
        int next = _lines.FindIndex(start + 1, l => l.TrimStart().StartsWith('['));
        int end = next < 0 ? _lines.Count : next;
        return (start, end);
    }

    /// <summary>
    /// Bounds are recomputed on every access so they stay right after inserts and removals.
    /// </summary>
    private int _sectionStart => Bounds().start;

    private int _sectionEnd => Bounds().end;

    public static DesktopEntry? Load(string path)
    {
        try
        {
            // Any read failure (missing, unreadable) becomes null rather than an exception.
            return Parse(File.ReadAllText(path), path);
        }
        catch
        {
            return null;
        }
    }

    public static DesktopEntry Parse(string content, string? path = null)
        => new(content.Replace("\r\n", "\n").Split('\n').ToList(), path);

    public bool HasDesktopEntrySection => _sectionStart >= 0;

    /// <summary>Raw value of the key in the [Desktop Entry] section; the first match (exact key — no "Name" vs "Name[tr]" confusion).</summary>
    public string? Get(string key)
    {
        if (_sectionStart < 0) return null;
        for (int i = _sectionStart + 1; i < _sectionEnd; i++)
        {
            string line = _lines[i];
            // Only a '#' in the first column marks a comment; an indented '#' line is still parsed
            // as key=value.
            if (line.StartsWith('#')) continue;
            int eq = line.IndexOf('=');
            if (eq < 0) continue;
            // Ordinal, exact comparison: "Name" never matches "Name[tr]".
            if (line[..eq].Trim().Equals(key, StringComparison.Ordinal))
                return line[(eq + 1)..].Trim();
        }
        return null;
    }

    /// <summary>Localized lookup: own locale → language → plain key.</summary>
    public string? GetLocalized(string key)
    {
        // Tries the specific locale, then the bare language, then the plain key, e.g. Name[tr_TR],
        // Name[tr], Name.
        foreach (var chain in Vallevan.Core.Localization.L.IsEnglish
                     ? new[] { key + "[en_US]", key + "[en]", key }
                     : new[] { key + "[tr_TR]", key + "[tr]", key })
        {
            string? v = Get(chain);
            if (v is not null) return v;
        }
        return null;
    }

    public bool IsTrue(string key) => string.Equals(Get(key), "true", StringComparison.OrdinalIgnoreCase);

    public string Type => Get("Type") ?? "";

    /// <summary>
    /// With no Name key, the file name without extension is used, or "?" when the entry has no
    /// path.
    /// </summary>
    public string Name => GetLocalized("Name") ?? Path.GetFileNameWithoutExtension(FilePath ?? "?");

    public string? Exec => Get("Exec");

    public string? Icon => Get("Icon");

    public bool NoDisplay => IsTrue("NoDisplay");

    public bool Hidden => IsTrue("Hidden");

    public bool AutostartEnabled =>
        !Hidden &&
        !string.Equals(Get("X-GNOME-Autostart-enabled"), "false", StringComparison.OrdinalIgnoreCase);

    // GNOME's own visibility filter: Hidden/NoDisplay first, then
    // NotShowIn/OnlyShowIn — Ubuntu's Settings entry (OnlyShowIn=GNOME;Unity;) appears in no other DE.
    public IReadOnlyList<string> OnlyShowIn => Split(Get("OnlyShowIn"));

    public IReadOnlyList<string> NotShowIn => Split(Get("NotShowIn"));

    private static IReadOnlyList<string> Split(string? v) =>
        (v ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Exec's field codes (%U %u %f %k %c etc.) removed — executable + cleaned arguments as one command line.
    /// </summary>
    public static string CleanExec(string exec)
    {
        // Splits on single spaces, so quoted arguments containing spaces are broken into separate
        // words.
        var parts = exec.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(p => p.Length != 2 || p[0] != '%') // %U, %f etc. are 2 chars
            .Select(p => p.Replace("%%", "%"));
        return string.Join(' ', parts);
    }

    /// <summary>Executable inside Exec (first word, env X=Y prefix stripped) — for the "is it installed?" check.</summary>
    public static string? ResolveExecutable(string? exec)
    {
        if (string.IsNullOrWhiteSpace(exec)) return null;
        string clean = CleanExec(exec);
        // A quoted executable takes the text up to the closing quote, or to the end when none
        // follows.
        string first = clean.StartsWith('"')
            ? clean[1..(clean.IndexOf('"', 1) is var close and > 0 ? close : clean.Length)]
            : clean.Split(' ', 2)[0];
        if (first == "env")
        {
            // skip leading KEY=VAL tokens — an argument like "--volume-echo-cancel" can contain '=' too but isn't a KEY=VAL pair because it starts with '-'
            var assignment = clean.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Skip(1).FirstOrDefault(p => !p.Contains('=') && !p.StartsWith('-'));
            if (assignment is not null) first = assignment.Trim('"', '\'');
        }
        return Vallevan.Core.Platform.CommandRunner.FindInPath(first);
    }

    // --- mutations (everything preserved byte for byte except the relevant line) ---

    /// <summary>Creates the key if absent, replaces it if present — in the [Desktop Entry] section.</summary>
    public void Set(string key, string value)
    {
        var (start, end) = Bounds();
        if (start < 0)
        {
            // malformed file with no [Desktop Entry] header — leave it alone as far as possible, but still don't lose the key: add the header at the top
            _lines.Insert(0, "[Desktop Entry]");
            (start, end) = Bounds();
        }
        for (int i = start + 1; i < end; i++)
        {
            string line = _lines[i];
            if (line.StartsWith('#')) continue;
            int eq = line.IndexOf('=');
            if (eq < 0) continue;
            if (line[..eq].Trim().Equals(key, StringComparison.Ordinal))
            {
                // Rewritten as key=value with no spaces around '=', whatever the old line's
                // spacing was.
                _lines[i] = key + "=" + value;
                return;
            }
        }
        // not present — add it at the end of the section (before trailing blank lines)
        int insert = end;
        while (insert - 1 > start && string.IsNullOrWhiteSpace(_lines[insert - 1])) insert--;
        _lines.Insert(insert, key + "=" + value);
    }

    /// <summary>Removes every line carrying the key in the [Desktop Entry] section.</summary>
    public void Remove(string key)
    {
        var (start, end) = Bounds();
        if (start < 0) return;
        // Walks backwards so RemoveAt doesn't shift indices still to be visited.
        for (int i = end - 1; i > start; i--)
        {
            string line = _lines[i];
            if (line.StartsWith('#')) continue;
            int eq = line.IndexOf('=');
            if (eq < 0) continue;
            if (line[..eq].Trim().Equals(key, StringComparison.Ordinal))
                _lines.RemoveAt(i);
        }
    }

    public string ToText()
    {
        // Trailing newlines are collapsed to one, so an empty entry saves as "\n".
        string s = string.Join('\n', _lines);
        // End with exactly one trailing newline (.desktop files expect one)
        return s.TrimEnd('\n') + "\n";
    }

    public void Save(string path)
    {
        // Creates missing parent directories before writing.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, ToText());
    }
}
