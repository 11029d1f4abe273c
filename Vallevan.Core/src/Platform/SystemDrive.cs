using System.Diagnostics.CodeAnalysis;

namespace Vallevan.Core.Platform;

/// <summary>
/// Sistem sürücüsünün (Linux'ta "/", Windows'ta Windows klasörünün bulunduğu
/// sürücü) alan bilgisi. Yalnızca okunur.
/// </summary>
public static class SystemDrive
{
    /// <returns>Boş bayt sayısı, toplam bayt sayısı — komut çalıştırmadan doğrudan hesaplanır.</returns>
    public static (long Free, long Total)? GetSpace()
    {
        try
        {
            // On Windows the drive holding the Windows folder is used, with C:\ only when no root
            // can be found.
            string path = OperatingSystem.IsWindows()
                ? Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? @"C:\"
                : "/";
            var info = new DriveInfo(path);
            // A drive that is not ready gives null instead of throwing, just like the caught I/O,
            // access and argument errors.
            return info.IsReady ? (info.AvailableFreeSpace, info.TotalSize) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }
}
