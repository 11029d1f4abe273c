/*
 * Maps a file name to a FileKind through a case-insensitive extension table built once at type
 * initialisation, and gives each kind a display name, all of them localised except Video.
 */
using static Vallevan.Core.Localization.L;

namespace Vallevan.Core.DiskMap;

/// <summary>
/// Dosya türünü adın son noktasından sonraki uzantıdan çıkarır; noktayla başlayan
/// (örneğin .gitignore) ya da noktayla biten adlar Diğer sayılır.
/// </summary>
public static class FileKinds
{
    private static readonly Dictionary<string, FileKind> ByExtension = Build();

    private static Dictionary<string, FileKind> Build()
    {
        var map = new Dictionary<string, FileKind>(StringComparer.OrdinalIgnoreCase);
        // Registration assigns with the indexer, so an extension given to more than one kind would
        // keep the kind registered last.
        Register(FileKind.Video, "mp4", "mkv", "avi", "mov", "webm", "wmv", "m4v", "mpg", "mpeg",
            "flv", "ts", "m2ts", "3gp");
        Register(FileKind.Image, "jpg", "jpeg", "png", "gif", "webp", "heic", "heif", "bmp", "tif",
            "tiff", "svg", "cr2", "nef", "arw", "dng", "psd", "xcf", "avif");
        Register(FileKind.Audio, "mp3", "flac", "wav", "m4a", "ogg", "aac", "opus", "wma", "aiff", "alac");
        Register(FileKind.Archive, "zip", "rar", "7z", "tar", "gz", "tgz", "xz", "bz2", "zst", "lz4", "cab");
        Register(FileKind.DiskImage, "iso", "img", "qcow2", "vdi", "vmdk", "vhd", "vhdx", "dmg", "wim", "esd", "raw");
        Register(FileKind.Document, "pdf", "doc", "docx", "xls", "xlsx", "ppt", "pptx", "odt", "ods",
            "odp", "rtf", "epub", "txt", "md", "csv");
        Register(FileKind.Code, "cs", "java", "kt", "py", "js", "tsx", "jsx", "c", "h", "cpp", "hpp",
            "rs", "go", "rb", "php", "json", "xml", "yml", "yaml", "toml", "html", "css", "scss",
            "sh", "ps1", "sql", "db", "sqlite", "log", "pack", "idx");
        Register(FileKind.Program, "exe", "msi", "msix", "appx", "dll", "so", "deb", "rpm", "apk",
            "aab", "appimage", "flatpak", "snap", "jar", "nupkg", "whl", "bin", "run", "pkg");
        return map;

        void Register(FileKind kind, params string[] extensions)
        {
            foreach (var e in extensions) map[e] = kind;
        }
    }

    public static FileKind Of(string fileName)
    {
        int dot = fileName.LastIndexOf('.');
        // Example: ".gitignore" has its dot at 0 and "file." ends with one, so both are Other; in
        // "a.tar.gz" only "gz" is checked, giving Archive.
        if (dot <= 0 || dot == fileName.Length - 1) return FileKind.Other;
        // The lookup ignores case, so "PHOTO.JPG" is an Image; unknown extensions fall back to
        // Other.
        return ByExtension.TryGetValue(fileName[(dot + 1)..], out var kind) ? kind : FileKind.Other;
    }

    /// <summary>
    /// Any value without its own arm, including Other, gets the localised "Diğer" text.
    /// </summary>
    public static string DisplayName(FileKind kind) => kind switch
    {
        FileKind.Video => "Video",
        FileKind.Image => T("Resim"),
        FileKind.Audio => T("Ses"),
        FileKind.Archive => T("Arşiv"),
        FileKind.DiskImage => T("Disk kalıbı"),
        FileKind.Document => T("Belge"),
        FileKind.Code => T("Kod ve metin"),
        FileKind.Program => T("Program ve paket"),
        _ => T("Diğer"),
    };
}
