using System.Runtime.Versioning;
using Vallevan.Core.Platform;
using Vallevan.Windows.Platform;

namespace Vallevan.Windows.Modules;

/// <summary>'winget'ı bulur — önce PATH'te, sonra App Execution Alias ya da yan yüklenmiş paketin yerinde.</summary>
/// <remarks>winget bir App Execution Alias'tır; servis ya da bayrak tabanlı başka bir oturum bunu PATH'ine
/// almayabiliyor. Bu yüzden yalnızca PATH'e güvenip "winget bulunamadı" demiyor, '.exe'yi bilinen yerlerde de arıyoruz.</remarks>
[SupportedOSPlatform("windows")]
public static class WingetLocator
{
    /// <summary>
    /// Search order is PATH, then the per-user alias, then the package folder; null only when all
    /// three miss, and callers treat null as winget not installed.
    /// </summary>
    public static string? Find(KnownFolders folders)
    {
        // Both the name with and without the extension are tried, so a PATH entry found either way
        // counts.
        string? onPath = CommandRunner.FindInPath("winget.exe") ?? CommandRunner.FindInPath("winget");
        if (onPath is not null) return onPath;

        // WindowsApps altındaki alias her oturumda PATH'e eklenmiyor — App Execution Alias'ın asıl yeri burası.
        string alias = Path.Combine(folders.LocalAppData, "Microsoft", "WindowsApps", "winget.exe");
        if (File.Exists(alias)) return alias;

        // winget'ı hiç çalıştırmamış bir hesapta alias henüz üretilmemiş olabiliyor; o zaman paketin
        // Program Files altındaki kurulum yerine bakıyoruz.
        try
        {
            // Only the directory enumeration is wrapped: a WindowsApps folder that denies listing
            // counts as not found instead of failing the whole lookup.
            string programData = Path.Combine(folders.ProgramFiles, "WindowsApps");
            if (Directory.Exists(programData))
                foreach (string dir in Directory.EnumerateDirectories(programData, "Microsoft.DesktopAppInstaller_*"))
                {
                    string candidate = Path.Combine(dir, "winget.exe");
                    if (File.Exists(candidate)) return candidate;
                }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }

        // Reached also when the package folder exists but could not be listed.
        return null;
    }
}
