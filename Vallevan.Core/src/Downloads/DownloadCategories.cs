using Vallevan.Core.Localization;

namespace Vallevan.Core.Downloads;

/// <summary>
/// Sorts downloads by extension into categories and category folders. The settings may give a
/// category other extensions (<see cref="DownloadSettings.CategoryExtensions"/>) or another folder
/// name (<see cref="DownloadSettings.CategoryFolders"/>).
/// </summary>
public static class DownloadCategories
{
    public const string Other = "diger";

    public static IReadOnlyList<DownloadCategory> All { get; } =
    [
        new("programlar", "Programlar",
            ["exe", "msi", "msix", "appx", "appimage", "deb", "rpm", "apk", "dmg", "pkg", "iso", "flatpakref", "snap", "run"]),
        new("arsivler", "Arşivler", ["zip", "rar", "7z", "tar", "gz", "tgz", "bz2", "tbz2", "xz", "txz", "zst", "lz", "cab"]),
        new("belgeler", "Belgeler", ["pdf", "doc", "docx", "xls", "xlsx", "ppt", "pptx", "odt", "ods", "odp", "rtf", "txt", "csv", "epub", "md"]),
        new("videolar", "Videolar", ["mp4", "mkv", "webm", "avi", "mov", "wmv", "flv", "m4v", "ts", "mpg", "mpeg", "3gp"]),
        new("muzik", "Müzik", ["mp3", "m4a", "aac", "flac", "wav", "ogg", "opus", "wma"]),
        new("resimler", "Resimler", ["jpg", "jpeg", "png", "gif", "webp", "bmp", "svg", "tif", "tiff", "heic", "avif"]),
        new(Other, "Diğer", []),
    ];

    /// <summary>The category key of a file name; <see cref="Other"/> when no category claims its extension.</summary>
    public static string KeyFor(string fileName, DownloadSettings? settings = null)
    {
        var ext = Path.GetExtension(fileName).TrimStart('.').ToLowerInvariant();
        if (ext.Length == 0) return Other;
        // Extensions set in the settings win over the built-in lists.
        if (settings?.CategoryExtensions is { } custom)
            foreach (var (key, list) in custom)
                if (list.Any(e => string.Equals(e.TrimStart('.'), ext, StringComparison.OrdinalIgnoreCase)))
                    return key;
        return All.FirstOrDefault(c => c.Extensions.Contains(ext))?.Key ?? Other;
    }

    /// <summary>The folder name of a category: the settings' name, else the category's own name.</summary>
    public static string FolderName(string key, DownloadSettings? settings = null)
    {
        if (settings?.CategoryFolders is { } folders && folders.TryGetValue(key, out var custom) && !string.IsNullOrWhiteSpace(custom))
            return custom.Trim();
        return L.T((All.FirstOrDefault(c => c.Key == key) ?? All[^1]).Name);
    }

    /// <summary>
    /// Where a file goes: the download's own folder when it has one; else the base folder (the
    /// settings' or the system's downloads folder), in the category's folder when category folders are on.
    /// </summary>
    public static string FolderFor(string fileName, string? itemFolder, DownloadSettings settings, string defaultDownloads)
    {
        if (!string.IsNullOrWhiteSpace(itemFolder)) return itemFolder;
        var root = settings.BaseFolder ?? defaultDownloads;
        return settings.UseCategoryFolders ? Path.Combine(root, FolderName(KeyFor(fileName, settings), settings)) : root;
    }
}
