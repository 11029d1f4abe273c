using System.IO.Compression;
using Vallevan.Core.Localization;
using Vallevan.Core.Platform;

namespace Vallevan.Core.Downloads;

/// <summary>
/// Akış indirmelerinde kullanılan dış araçları (yt-dlp, ffmpeg, ffprobe) bulur
/// ve uygulamanın kendi kopyalarının yerini belirler.
/// </summary>
public static class MediaTools
{
    /// <summary>
    /// Kendi kopyaların varsayılan dizini: Windows'ta
    /// <c>%LocalApplicationData%\Vallevan\araclar</c>, diğer sistemlerde
    /// <c>XDG_DATA_HOME</c> (yoksa <c>~/.local/share</c>) altında <c>vallevan/araclar</c>.
    /// </summary>
    public static string DefaultToolsDirectory()
    {
        if (OperatingSystem.IsWindows())
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Vallevan", "araclar");

        var data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        return Path.Combine(string.IsNullOrEmpty(data)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share")
                : data, "vallevan", "araclar");
    }

    /// <summary>
    /// Kendi araç kopyalarının tutulduğu dizin (<see cref="OwnYtDlpPath"/> buna göre
    /// hesaplanır).
    /// </summary>
    public static string ToolsDirectory { get; set; } = DefaultToolsDirectory();

    public static string YtDlpFileName
        => OperatingSystem.IsWindows() ? "yt-dlp.exe" : "yt-dlp";

    public static string FfmpegFileName
        => OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg";

    public static string FfprobeFileName
        => OperatingSystem.IsWindows() ? "ffprobe.exe" : "ffprobe";

    /// <summary>Kendi yt-dlp kopyasının yolu.</summary>
    public static string OwnYtDlpPath => Path.Combine(ToolsDirectory, YtDlpFileName);

    public static string? FindYtDlp() => Find("yt-dlp", YtDlpFileName);
    public static string? FindFfmpeg() => Find("ffmpeg", FfmpegFileName);
    public static string? FindFfprobe() => Find("ffprobe", FfprobeFileName);

    /// <summary>Yol araç dizinindeki kendi kopyalardan birini mi gösteriyor.</summary>
    public static bool IsOwnCopy(string path)
    {
        string full = Path.GetFullPath(path);
        // The trailing separator stops a sibling directory whose name merely starts with the tools
        // directory name from matching.
        return full.StartsWith(Path.GetFullPath(ToolsDirectory) + Path.DirectorySeparatorChar,
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }

    private static string? Find(string command, string fileName)
    {
        string own = Path.Combine(ToolsDirectory, fileName);
        bool exists = File.Exists(own);
        // On Windows our own copy wins over one on PATH; on other systems the order is reversed.
        if (OperatingSystem.IsWindows())
            return exists ? own : CommandRunner.FindInPath(command);

        // Linux ve macOS'ta PATH'teki kopya önceliklidir; orada yoksa kendi kopyamız.
        var onPath = CommandRunner.FindInPath(command);
        if (onPath is null && !exists) return null;
        // When neither exists, null was already returned above, so this returns the PATH copy when
        // present, or else our own copy.
        return onPath ?? own;
    }

    /// <summary>
    /// Bu işletim sistemi ve mimari için yt-dlp sürüm dosyasının adı; Windows ve
    /// Linux dışında ya da desteklenmeyen mimaride <c>null</c>.
    /// </summary>
    public static string? YtDlpAssetName()
    {
        var arch = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture;
        if (OperatingSystem.IsWindows())
            return arch switch
            {
                System.Runtime.InteropServices.Architecture.X64 => "yt-dlp.exe",
                System.Runtime.InteropServices.Architecture.X86 => "yt-dlp_x86.exe",
                System.Runtime.InteropServices.Architecture.Arm64 => "yt-dlp_arm64.exe",
                _ => null,
            };
        if (OperatingSystem.IsLinux())
            return arch switch
            {
                System.Runtime.InteropServices.Architecture.X64 => "yt-dlp_linux",
                System.Runtime.InteropServices.Architecture.Arm64 => "yt-dlp_linux_aarch64",
                _ => null,
            };
        return null;
    }

    /// <summary>
    /// Windows için FFmpeg GPL derlemesinin dosya adı; diğer işletim sistemlerinde
    /// ya da desteklenmeyen mimaride <c>null</c>.
    /// </summary>
    public static string? FfmpegAssetName()
    {
        if (!OperatingSystem.IsWindows()) return null;
        return System.Runtime.InteropServices.RuntimeInformation.OSArchitecture switch
        {
            System.Runtime.InteropServices.Architecture.X64 => "ffmpeg-master-latest-win64-gpl.zip",
            System.Runtime.InteropServices.Architecture.Arm64 => "ffmpeg-master-latest-winarm64-gpl.zip",
            _ => null,
        };
    }
}
