using Vallevan.Core.Localization;

namespace Vallevan.Core.Modules;

/// <summary>
/// Detects and describes Windows Update settings that reappeared after a feature update.
/// </summary>
public static class OsUpdateRecheck
{
    /// <summary>
    /// True when the identity observed after a fix is a different, non-empty version from the one
    /// the findings were observed under — an update happened and some of our settings came back.
    /// </summary>
    public static bool ShouldRecheck(string? saved, string? current)
    {
        // Both versions must be present; an unreadable version on either side never triggers a
        // recheck. Comparison ignores surrounding whitespace and case, so " 22631 " and "22631"
        // match.
        return !string.IsNullOrWhiteSpace(saved) && !string.IsNullOrWhiteSpace(current)
            && !string.Equals(saved.Trim(), current.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Records the version to compare against; an empty read never overwrites a known one.</summary>
    public static bool ShouldSave(string? saved, string? current)
    {
        // A null saved value with a real current value returns true, so the first read is stored.
        return !string.IsNullOrWhiteSpace(current)
            && !string.Equals(saved?.Trim(), current.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    public static string Title(int count) => L.T($"Windows güncellemesi {count} ayarı geri açtı");

    public static string Detail(IReadOnlyList<Finding> reverted, string from, string to)
    {
        // Only the first five titles are listed. With 8 reverted settings, five names appear
        // followed by "and 3 more".
        var names = string.Join(", ", reverted.Take(5).Select(f => f.Title));
        var more = reverted.Count <= 5 ? "" : L.T($" ve {reverted.Count - 5} ayar daha");
        // The build range is shown only when both versions are known.
        var version = string.IsNullOrWhiteSpace(from) || string.IsNullOrWhiteSpace(to)
            ? "" : L.T($" (yapı {from} → {to})");

        return L.T($"Vallevan'ın kapattığı ayarlar Windows güncellemesinden sonra yeniden açık{version}: {names}{more}.")
            + " "
            + L.T("\"Yeniden kapat\" bunları sorarak yeniden kapatır; \"Geri al\" yine Vallevan'tan önceki değerlere döner.");
    }
}
