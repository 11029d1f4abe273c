/*
 * Decides whether a path may be shredded: Refuse returns a reason message when the path is
 * protected, or null when it may go ahead. The path is first normalised to backslashes with no
 * trailing separator. It then goes through ordered checks: network paths, non-rooted paths,
 * Windows and profile roots, the system root, Program Files, ProgramData and Vallevan's own
 * folder. After those come well-known Windows folder names anywhere in the path, profile and
 * AppData roots, root-level .sys files and the System attribute. Location checks come from
 * RemovalSafety, while attribute reads go through an injected delegate that Real wires to the file
 * system.
 */
using System.Runtime.Versioning;
using Vallevan.Core.Localization;
using Vallevan.Core.Platform;
using Vallevan.Core.Shredding;
using Vallevan.Windows.Interop;
using Vallevan.Windows.Platform;
using Vallevan.Windows.Removal;

namespace Vallevan.Windows.Shredding;

/// <summary>
/// Windows'a özgü parçalama koruma kuralları. Sistem, program ve kurulum
/// konumlarını <see cref="RemovalSafety"/>'den alır.
/// </summary>
public sealed class WindowsShredGuard : IShredGuard
{
    private readonly RemovalSafety _safety;
    /// <summary>
    /// Returns the path's attributes, or null when they are unknown; a null result makes the final
    /// attribute check pass.
    /// </summary>
    private readonly Func<string, FileAttributes?> _attributes;

    public WindowsShredGuard(RemovalLocations locations,
        Func<string, FileAttributes?>? attributes = null)
    {
        _safety = new RemovalSafety(locations);
        // Without a delegate every lookup yields null, so the System-attribute rule never refuses
        // anything.
        _attributes = attributes ?? (static _ => null);
    }

    public string? Refuse(string fullPath, bool isDirectory)
    {
        // Sondaki kesme çizgisini budarken sürücü kökü "C:\" bir "C:"e düşmesin.
        var path = WinPath.Clean(fullPath).Replace('/', '\\');
        // "C:\" is exactly 3 characters and is kept whole, while "C:\Data\\" becomes "C:\Data".
        if (path.Length > 3) path = path.TrimEnd('\\');

        // Because forward slashes were already converted, "//server/share" is caught here as well
        // as "\\server\share".
        if (path.StartsWith(@"\\", StringComparison.Ordinal))
        {
            return L.T("Ağ konumu: üzerine yazmanın sunucunun diskine ulaştığı garanti edilemez; parçalanmaz.");
        }

        // Every later check compares against rooted locations, so a relative path is refused
        // before any of them run.
        if (!WinPath.IsRooted(path)) return L.T("Tam bir yol değil.");

        // Ne Windows'u, ne bir sistem dosyasını, ne kullanıcı profilini vururuz.
        if (_safety.IsRootOrAncestorOfRoot(path)) return L.T("Windows'un ya da kullanıcı profilinin temel klasörü.");
        if (_safety.IsUnderSystemRoot(path)) return L.T("Windows klasörünün içinde.");

        var folders = _safety.Locations.Folders;
        if (RemovalSafety.IsSameOrInside(path, folders.ProgramFiles)
            || RemovalSafety.IsSameOrInside(path, folders.ProgramFilesX86))
            return L.T("Program Files'ta: programları Program Kaldırıcı ile kaldırın.");

        if (RemovalSafety.IsSameOrInside(path, folders.ProgramData))
        {
            return L.T("ProgramData'da: programların ve Windows'un ortak verisi.");
        }

        // Vallevan'ın kendi klasörü parçalanmaz.
        if (_safety.IsVallevan(path)) return L.T("Vallevan'ın kendi klasörü.");

        // Geri dönüşüm kutusu, kurtarma ve yükseltme klasörleri gibi Windows'un
        // kendi klasörleri yolun herhangi bir yerinde olsa da parçalanmaz.
        if (path.Split('\\', StringSplitOptions.RemoveEmptyEntries)
            .Any(seg => SystemSegments.Contains(seg)))
        {
            // Segments are matched case-insensitively, so "D:\Backup\recovery\x.txt" is refused
            // because of its "recovery" segment.
            return L.T("Windows'un sistem klasörü.");
        }

        // Sits after the location checks, so a profile path that is also under a protected
        // location gets that location's message instead.
        var profileRefusal = ProfileRoot(path);
        if (profileRefusal is not null) return profileRefusal;

        if (!isDirectory)
        {
            var dir = WinPath.DirectoryName(path);
            // A directory that trims to two characters or fewer is a drive root, so
            // "C:\pagefile.sys" gives "C:\", which trims to "C:" and is refused; "C:\Temp\a.sys"
            // is not.
            if (dir is not null && dir.TrimEnd('\\').Length <= 2
                && WinPath.Extension(path) == ".sys")
            {
                return L.T("Sistem dosyası (sayfa dosyası, hazırda bekletme dosyası…).");
            }
        }

        // Runs last because it is the only check that touches the disk, through the delegate.
        if (_attributes(path) is { } attrs && (attrs & FileAttributes.System) != 0)
        {
            return L.T("Sistem öznitelikli dosya ya da klasör: Windows ya da bir program kullanıyor.");
        }

        return null;
    }

    /// <summary>
    /// Bir kullanıcı profilinin kendisi, AppData'sı ya da AppData'nın Local,
    /// Roaming ve LocalLow klasörleri parçalanmaz.
    /// </summary>
    private string? ProfileRoot(string path)
    {
        var usersRoot = _safety.Locations.UsersRoot;
        // With no known users root, no profile rule applies.
        if (usersRoot is null || !RemovalSafety.IsInside(path, usersRoot)) return null;

        var relative = path[(usersRoot.TrimEnd('\\').Length + 1)..]
            .Split('\\', StringSplitOptions.RemoveEmptyEntries);

        var appData = relative.Length == 2
            && string.Equals(relative[1], "AppData", StringComparison.OrdinalIgnoreCase);
        var appDataChild = relative.Length == 3
            && string.Equals(relative[1], "AppData", StringComparison.OrdinalIgnoreCase)
            && (string.Equals(relative[2], "Local", StringComparison.OrdinalIgnoreCase)
                || string.Equals(relative[2], "Roaming", StringComparison.OrdinalIgnoreCase)
                || string.Equals(relative[2], "LocalLow", StringComparison.OrdinalIgnoreCase));

        return relative.Length == 1 || appData || appDataChild
            ? L.T("Bir kullanıcı profilinin kendisi ya da temel klasörü.")
            : null;
    }

    [SupportedOSPlatform("windows")]
    public static WindowsShredGuard Real(PlatformServices services)
    {
        var env = new WindowsRemovalEnvironment(services, new WindowsRegistry());
        return new WindowsShredGuard(env.Locations,
            p => { try { return File.GetAttributes(p); } catch (Exception ex) when
                (ex is IOException or UnauthorizedAccessException or ArgumentException) { return null; } });
    }

    /// <summary>
    /// Yol parçasının adıyla ayırt edilen Windows sistem klasörleri.
    /// </summary>
    private static readonly HashSet<string> SystemSegments = new(StringComparer.OrdinalIgnoreCase)
    {
        "$Recycle.Bin", "System Volume Information", "$WinREAgent", "$Windows.~BT",
        "$Windows.~WS", "Recovery", "WindowsApps", "Config.Msi",
    };
}
