using System.Text.RegularExpressions;

namespace Vallevan.Core.Update;

/// <summary>
/// Replaces a program file that may be running: the old file is renamed aside (Windows allows that for
/// a running .exe), the new one put in place, and the aside copy removed now or on a later cleanup.
/// </summary>
public static partial class FileSwap
{
    private const string AsideMarker = ".eski-";

    public static string AsideName(string target, long ticks) => target + AsideMarker + ticks;

    public static bool IsAsideFile(string fileName) => AsideRegex().IsMatch(fileName);

    /// <summary>Puts source at target (moved or copied); restores the old file when that fails.</summary>
    public static void Replace(string source, string target, bool move)
    {
        string? aside = null;
        if (File.Exists(target))
        {
            aside = AsideName(target, DateTime.UtcNow.Ticks);
            File.Move(target, aside);
        }
        try
        {
            if (move) File.Move(source, target);
            else File.Copy(source, target);
        }
        catch
        {
            if (aside is not null) File.Move(aside, target, overwrite: true);
            throw;
        }
        if (aside is not null) TryDelete(aside);
    }

    /// <summary>Deletes aside copies of the named files in dir; returns how many went.</summary>
    public static int CleanupLeftovers(string dir, IReadOnlyList<string> names)
    {
        if (!Directory.Exists(dir)) return 0;
        int removed = 0;
        foreach (string path in Directory.EnumerateFiles(dir))
        {
            string file = Path.GetFileName(path);
            if (IsAsideFile(file) && names.Contains(file[..file.LastIndexOf(AsideMarker, StringComparison.Ordinal)], StringComparer.OrdinalIgnoreCase)
                && TryDelete(path))
                removed++;
        }
        return removed;
    }

    private static bool TryDelete(string path)
    {
        try { File.Delete(path); return true; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    [GeneratedRegex(@"\.eski-\d+$")]
    private static partial Regex AsideRegex();
}
