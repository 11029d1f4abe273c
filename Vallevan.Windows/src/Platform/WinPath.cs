namespace Vallevan.Windows.Platform;

/// <summary>
/// Windows path text handled the same way on every OS (System.IO.Path follows the host's rules,
/// which on Linux do not know drive letters or backslashes).
/// </summary>
public static class WinPath
{
    static readonly char[] Separators = ['\\', '/'];
    static readonly HashSet<string> ExecutableExtensions = new(StringComparer.OrdinalIgnoreCase)
        { ".exe", ".com", ".bat", ".cmd", ".msi", ".scr", ".dll", ".cpl", ".ps1", ".vbs", ".lnk" };

    /// <summary>Trims blanks and surrounding quotes and drops the \\?\ and \??\ prefixes.</summary>
    public static string Clean(string? path)
    {
        string p = (path ?? "").Trim().Trim('"').Trim();
        if (p.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)) return @"\\" + p[8..];
        if (p.StartsWith(@"\\?\") || p.StartsWith(@"\??\")) p = p[4..];
        return p;
    }

    public static string Combine(string left, string right)
    {
        if (left.Length == 0 || IsRooted(right)) return right;
        return left.TrimEnd(Separators) + "\\" + right.TrimStart(Separators);
    }

    /// <summary>The folder part, or null when the path has no separator (or is a drive root).</summary>
    public static string? DirectoryName(string? path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        string p = path.TrimEnd(Separators);
        int i = p.LastIndexOfAny(Separators);
        if (i < 0) return null;
        string dir = p[..i];
        return dir.Length == 2 && dir[1] == ':' ? dir + "\\" : dir.Length == 0 ? null : dir;
    }

    public static string FileName(string? path)
    {
        if (string.IsNullOrEmpty(path)) return "";
        int i = path.LastIndexOfAny(Separators);
        return i < 0 ? path : path[(i + 1)..];
    }

    /// <summary>Lower-case extension with its dot (".exe"), or "" when there is none.</summary>
    public static string Extension(string? path)
    {
        string name = FileName(path);
        int dot = name.LastIndexOf('.');
        return dot <= 0 && (dot < 0 || name.Length == 1) ? "" : name[dot..].ToLowerInvariant();
    }

    public static bool HasExecutableExtension(string? path) => ExecutableExtensions.Contains(Extension(path));

    /// <summary>A drive path ("C:\…") or a UNC path ("\\server\…").</summary>
    public static bool IsRooted(string? path)
        => path is { Length: >= 3 } && char.IsAsciiLetter(path[0]) && path[1] == ':' && (path[2] is '\\' or '/')
           || path is not null && path.StartsWith(@"\\");

    /// <summary>Whether the path's last component is <paramref name="name"/>, ignoring case.</summary>
    public static bool NameEquals(string? path, string name)
        => string.Equals(FileName(Clean(path).TrimEnd(Separators)), name, StringComparison.OrdinalIgnoreCase);
}
