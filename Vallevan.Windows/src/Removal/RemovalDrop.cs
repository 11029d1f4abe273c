using Vallevan.Core.Localization;
using Vallevan.Windows.Platform;

namespace Vallevan.Windows.Removal;

/// <summary>
/// Pencereye bırakılan öğelerden kaldırılacak hedefi seçen saf karar. Pencere kabukta kalır.
/// </summary>
public static class RemovalDrop
{
    /// <summary>Hedef ya da neden döner; ikisinden tam biri.</summary>
    public static (string? Target, string? Note) Choose(IReadOnlyList<string> dropped, Func<string, bool> isDirectory)
    {
        // Duplicates are removed case-insensitively after normalizing. "C:\\A\\" and "c:\\a" count
        // as one item, so dropping the same path twice is not refused as many.
        var paths = dropped.Select(Normalize).Where(p => p is not null).Cast<string>().Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (paths.Count == 0) return (null, L.T("Bırakılan öğe bir dosya ya da klasör değil."));
        // Sihirbaz tek bir program alır.
        if (paths.Count > 1) return (null, L.T("Bir seferde tek bir programın kısayolunu, exe'sini ya da klasörünü bırakın."));

        var p = paths[0];
        if (!WinPath.IsRooted(p)) return (null, L.T($"Tam bir yol değil: {p}"));
        var ext = WinPath.Extension(p);
        // Folders are accepted whatever their extension. The directory check runs only when the
        // extension is neither .lnk nor .exe.
        if (ext is ".lnk" or ".exe" || isDirectory(p)) return (p, null);
        if (ext is ".url" or ".website") return (null, L.T("Bu bir internet kısayolu; bir programa ait değil."));
        return (null, L.T("Kaldırmak için bir programın kısayolunu (.lnk), exe'sini ya da klasörünü bırakın."));
    }

    /// <summary>Bırakılan öğeyi Windows yoluna çevirir: tırnakları ayıklar, file: URI'sini çözer, sondaki ters eğik çizgiyi atar.</summary>
    public static string? Normalize(string raw)
    {
        var p = RemovalArguments.CleanTarget(raw);
        if (p is null) return null;

        // Shell bazen yolu file:// URI olarak veriyor. Yerel yola çözülür; UNC olarak gelirse UNC olarak kalır.
        if (p.StartsWith("file:", StringComparison.OrdinalIgnoreCase) && Uri.TryCreate(p, UriKind.Absolute, out var u) && u.IsFile)
        {
            var unescaped = Uri.UnescapeDataString(u.AbsolutePath).TrimStart('/');
            p = u.IsUnc ? @"\\" + u.Host + "\\" + unescaped.Replace('/', '\\') : unescaped.Replace('/', '\\');
        }

        p = p.Replace('/', '\\');
        // Roots of three characters or fewer, such as "C:\\", keep their backslash, because "C:"
        // alone would mean the drive's current folder.
        return p.Length <= 3 ? p : p.TrimEnd('\\');
    }
}
