/*
 * Holds the name-based rules that WhyProtected consults before its rule lists, plus the helpers
 * the factories use to fill those lists. Each name rule looks only at the segment count and the
 * leading segments of an already parsed NPath, and returns a localized reason or null. The Add
 * helpers parse with the instance's platform flag. They silently drop paths that fail to parse or
 * that reduce to a bare root.
 */
using System.Linq;
using Vallevan.Core.Localization;

namespace Vallevan.Core.DiskMap;

public sealed partial class ProtectedPathRules
{
    private static string? LinuxByName(NPath p)
    {
        var s = p.Segments;
        // Matches exactly four segments, e.g. /run/media/user/disk; deeper paths fall through so
        // the disk's contents stay movable.
        if (s is ["run", "media", _, _])
            return L.T("Bir diskin bağlama noktası; kendisi taşınamaz.");
        // Any single segment is a direct child of /, e.g. /opt.
        if (s.Length == 1)
            return L.T("Kök dizinin (/) doğrudan altındaki öğeler taşınmaz.");
        if (s.Length == 2 && s[0] is "home" or "media" or "mnt")
            return s[0] == "home"
                ? L.T("Bir kullanıcının ev dizini; kendisi taşınamaz.")
                : L.T("Bir diskin bağlama noktası; kendisi taşınamaz.");
        // Three segments under /media, e.g. /media/user/disk.
        if (s.Length == 3 && s[0] == "media")
            return L.T("Bir diskin bağlama noktası; kendisi taşınamaz.");
        return null;
    }

    /// <summary>
    /// Reads s[0] unchecked, so it relies on WhyProtected having already returned for zero-segment
    /// paths.
    /// </summary>
    private static string? WindowsByName(NPath p)
    {
        var s = p.Segments;
        // Matches by first segment on any root, so D:\Windows\x is caught as well as C:\Windows.
        if (WindowsRootSystemDirs.Contains(s[0]))
        {
            var dir = p.Root + "\\" + s[0];
            return L.T($"Windows sistem klasörü ({dir}); Vallevan buradan bir şey taşımaz.");
        }
        if (s.Length == 1 && WindowsRootSystemFiles.Contains(s[0]))
            return L.T($"Windows'un sistem dosyası ({s[0]}); Vallevan taşımaz.");

        // Every rule below applies only under \Users; at this point s.Length is at least 1.
        if (!s[0].Equals("Users", StringComparison.OrdinalIgnoreCase)) return null;
        if (s.Length == 1)
            return L.T("Kullanıcı profillerinin klasörü; kendisi taşınamaz.");
        if (WindowsSpecialProfiles.Contains(s[1]))
            return L.T("Windows'un varsayılan profili; Vallevan taşımaz.");
        if (s.Length == 2)
            return L.T("Bir kullanıcı profili; kendisi taşınamaz.");
        // Only directly inside a profile, e.g. C:\Users\bob\NTUSER.DAT.
        if (s.Length == 3 && s[2].StartsWith("ntuser.", StringComparison.OrdinalIgnoreCase))
            return L.T("Kullanıcının kayıt defteri dosyası; Vallevan taşımaz.");
        // s[2] is safe here because lengths 1 and 2 have already returned.
        if (!s[2].Equals("AppData", StringComparison.OrdinalIgnoreCase)) return null;
        // Length 3 is AppData itself and length 4 is e.g. AppData\Local.
        if (s.Length == 3 || s.Length == 4)
            return L.T("AppData klasörünün kendisi taşınamaz; içindekilerden birini seçin.");
        if (s.Length == 5 && (s[4].Equals("Microsoft", StringComparison.OrdinalIgnoreCase)
                              || s[4].Equals("Packages", StringComparison.OrdinalIgnoreCase)))
            return L.T("Windows ve Store uygulamalarının veri klasörü; kendisi taşınmaz, içindekileri seçebilirsiniz.");
        return null;
    }

    private void AddSubtree(string path, Func<string> text)
    {
        var p = NPath.Parse(path, _windows);
        // A zero-segment path (drive root or /) is never added, so no rule can cover a whole
        // drive; roots are refused separately in WhyProtected.
        if (p is not null && p.Segments.Length > 0) _subtrees.Add((p, text));
    }

    private void AddExact(string path, Func<string> text)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        var p = NPath.Parse(path, _windows);
        if (p is not null && p.Segments.Length > 0) _exact.Add((p, text));
    }

    private void AddAnchor(string path, string label, bool withContents)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        var p = NPath.Parse(path, _windows);
        if (p is not null && p.Segments.Length > 0) _anchors.Add((p, label, withContents));
    }
}
