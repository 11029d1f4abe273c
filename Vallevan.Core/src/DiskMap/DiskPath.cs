namespace Vallevan.Core.DiskMap;

/// <summary>
/// Text-only path helpers for the disk map. A path keeps the separator it came with, so the
/// design scanner's "/" paths stay as they are on Windows too.
/// </summary>
public static class DiskPath
{
    /// <summary>Windows compares paths case-insensitively, other systems ordinally.</summary>
    public static StringComparison Comparison { get; } =
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>Drops trailing separators but keeps a root ("/", "C:\") whole.</summary>
    public static string TrimEnd(string path)
    {
        var trimmed = path.TrimEnd('/', '\\');
        var root = Path.GetPathRoot(path) ?? "";
        return trimmed.Length == 0 || trimmed.Length < root.Length ? (root.Length > 0 ? root : path) : trimmed;
    }

    /// <summary>Last segment of the path; a root is its own name.</summary>
    public static string DisplayName(string path)
    {
        var trimmed = TrimEnd(path);
        var cut = trimmed.LastIndexOfAny(['/', '\\']);
        var name = cut >= 0 ? trimmed[(cut + 1)..] : trimmed;
        return name.Length > 0 ? name : trimmed;
    }

    /// <summary>Joins a folder and a child name with the separator the folder already uses.</summary>
    public static string Join(string folder, string name)
    {
        if (folder.Length == 0) return name;
        if (folder[^1] is '/' or '\\') return folder + name;
        var separator = folder.Contains('\\') ? '\\' : folder.Contains('/') ? '/' : Path.DirectorySeparatorChar;
        return folder + separator + name;
    }
}
