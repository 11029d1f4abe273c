/*
 * Decides whether a path may be moved and, if not, why; the rule lists are filled only by the
 * ForLinux and ForWindows factories. WhyProtected runs fixed stages in order: parse failure, bare
 * root, the scanned folder itself, trash, name rules, subtrees, exact paths, then anchors. The
 * first stage that matches supplies the reason, so later stages never see that path. IsProtected
 * is only a null test on that reason.
 */
using System.Linq;
using Vallevan.Core.Localization;

namespace Vallevan.Core.DiskMap;

/// <summary>
/// İşletim sistemleri arası çekirdek kural motoru.
/// </summary>
public sealed partial class ProtectedPathRules
{
    private readonly bool _windows;
    private readonly List<(NPath Path, Func<string> Text)> _subtrees = new(); // bütün ağacı engeller
    private readonly List<(NPath Path, Func<string> Text)> _exact = new();    // sadece kendisi; içindekiler serbest
    /// <summary>
    /// WithContents true blocks an anchor and everything under it, while false blocks only the
    /// anchor itself. Both forms block every ancestor of the anchor.
    /// </summary>
    private readonly List<(NPath Path, string Label, bool WithContents)> _anchors = new();

    /// <summary>
    /// Construction goes only through the two factories, which set the platform and fill the lists.
    /// </summary>
    private ProtectedPathRules(bool windows) => _windows = windows;

    public bool IsWindows => _windows;

    // --- Kurucular ---
    public static ProtectedPathRules ForLinux(string home, IEnumerable<string>? userFolders = null,
        IEnumerable<(string Path, string Label)>? anchors = null)
    {
        var rules = new ProtectedPathRules(false);
        foreach (var tree in LinuxSystemTrees)
            rules.AddSubtree(tree, () => L.T($"Sistem klasörü ({tree}); Vallevan buradan bir şey taşımaz."));
        rules.AddSubtree(home + "/.local/share/Trash", () => L.T("Zaten çöp kutusunda; boşaltmak için Gereksiz Dosyalar modülünü kullanın."));

        // Home is both an exact rule and an anchor. Because exact rules are checked first, its own
        // message wins for home itself.
        rules.AddExact(home, () => L.T("Ev dizininizin kendisi taşınamaz; içindekilerden birini seçin."));
        foreach (var f in userFolders ?? Array.Empty<string>())
            rules.AddExact(f, () => L.T("Kullanıcı klasörünün kendisi taşınmaz; içindekileri seçebilirsiniz."));

        // The stored label is passed through L.T only when a query reports it.
        rules.AddAnchor(home, L.N("ev dizininiz"), withContents: false);
        rules.AddAnchor(home + "/.config", L.N("uygulama ayarları"), withContents: false);
        rules.AddAnchor(home + "/.local/share", L.N("uygulama verileri"), withContents: false);
        // Caller-supplied anchors also protect their contents.
        foreach (var (p, label) in anchors ?? Array.Empty<(string, string)>())
            rules.AddAnchor(p, label, withContents: true);

        return rules;
    }

    public static ProtectedPathRules ForWindows(WindowsSystemFolders folders,
        IEnumerable<string>? userFolders = null, IEnumerable<(string Path, string Label)>? anchors = null)
    {
        var rules = new ProtectedPathRules(true);
        // Blank folder entries are skipped, so a missing system folder simply adds no rule.
        foreach (var tree in new[] { folders.SystemRoot, folders.ProgramFiles, folders.ProgramFilesX86, folders.ProgramData })
            if (!string.IsNullOrWhiteSpace(tree))
                rules.AddSubtree(tree, () => L.T($"Windows sistem klasörü ({tree}); Vallevan buradan bir şey taşımaz."));

        rules.AddExact(folders.UserProfile, () => L.T("Kullanıcı profilinizin kendisi taşınamaz; içindekilerden birini seçin."));
        foreach (var f in userFolders ?? Array.Empty<string>())
            rules.AddExact(f, () => L.T("Kullanıcı klasörünün kendisi taşınmaz; içindekileri seçebilirsiniz."));

        rules.AddAnchor(folders.UserProfile, L.N("kullanıcı profiliniz"), withContents: false);
        foreach (var (p, label) in anchors ?? Array.Empty<(string, string)>())
            rules.AddAnchor(p, label, withContents: true);

        return rules;
    }

    // --- Sorgular ---

    /// <summary>Korunuyorsa sebebini, değilse null döner. <paramref name="scanRoot"/>, taranan klasör.</summary>
    public string? WhyProtected(string path, string? scanRoot = null)
    {
        // Anything that cannot be parsed, including relative paths, is reported as protected
        // rather than allowed.
        if (string.IsNullOrWhiteSpace(path) || NPath.Parse(path, _windows) is not { } p)
            return L.T("Yol anlaşılamadı; güvenlik için taşınmıyor.");
        if (p.Segments.Length == 0)
            return _windows ? L.T("Sürücünün kökü taşınamaz.") : L.T("Dosya sisteminin kökü (/) taşınamaz.");

        // Only the scanned folder itself is refused, not its children. A scanRoot that cannot be
        // parsed is ignored.
        if (scanRoot is not null && NPath.Parse(scanRoot, _windows) is { } r && p.SameAs(r))
            return L.T("Taranan klasörün kendisi taşınamaz; içindekilerden birini seçin.");

        if (IsTrash(p))
            return L.T("Zaten çöp kutusunda; boşaltmak için Gereksiz Dosyalar modülünü kullanın.");

        // Ağaca özel isim kuralları.
        var byName = _windows ? WindowsByName(p) : LinuxByName(p);
        if (byName is not null)
            return byName;

        // /run/media altına bağlanmış bir diskin içindekiler /run kuralına takılmaz.
        bool mounted = !_windows
            && p.Segments is ["run", "media", _, _, _, ..];

        if (!mounted)
            foreach (var (sub, text) in _subtrees)
                if (p.IsUnder(sub)) return text();

        foreach (var (sub, text) in _exact)
            if (p.SameAs(sub)) return text();

        // Anchors are checked in insertion order, and each one is tested both downward and upward
        // before moving on. With Linux anchors home, home/.config and home/.local/share, querying
        // home/.local passes the first two. It is then reported because the home/.local/share
        // anchor lies beneath it.
        foreach (var (anc, label, withContents) in _anchors)
        {
            var name = L.T(label);
            if (p.SameAs(anc) || (withContents && p.IsUnder(anc)))
                return L.T($"Korunuyor: {name}.");
            // Equality was already caught above, so only strict ancestors of the anchor reach this
            // line.
            if (anc.IsUnder(p))  // bu yol, korunan bir klasörün üstünde
                return L.T($"İçinde korunan bir klasör var: {name} ({anc}).");
        }

        return null;
    }

    public bool IsProtected(string path, string? scanRoot = null) => WhyProtected(path, scanRoot) is not null;

    /// <summary>
    /// Checks every segment on both platforms. .Trash and .Trash-N are compared case-sensitively
    /// and $Recycle.Bin ignoring case.
    /// </summary>
    private static bool IsTrash(NPath p)
        => p.Segments.Any(s => s.Equals(".Trash", StringComparison.Ordinal)
                            || s.StartsWith(".Trash-", StringComparison.Ordinal)
                            || s.Equals("$Recycle.Bin", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Whole subtrees are blocked, except that /run stops applying inside disks mounted under
    /// /run/media.
    /// </summary>
    private static readonly string[] LinuxSystemTrees =
    {
        "/bin", "/boot", "/dev", "/etc", "/lib", "/lib32", "/lib64", "/libx32", "/lost+found",
        "/proc", "/root", "/run", "/sbin", "/snap", "/srv", "/sys", "/usr", "/var",
    };

    private static readonly HashSet<string> WindowsRootSystemDirs = new(StringComparer.OrdinalIgnoreCase)
    {
        "Windows", "Program Files", "Program Files (x86)", "ProgramData",
        "System Volume Information", "Recovery", "Boot", "EFI", "$WinREAgent",
        "$Windows.~BT", "$Windows.~WS", "$SysReset", "$GetCurrent", "Config.Msi",
        "Windows.old", "PerfLogs", "Documents and Settings", "MSOCache", "OneDriveTemp",
    };

    /// <summary>
    /// These names are only checked when the item sits directly at a drive root.
    /// </summary>
    private static readonly HashSet<string> WindowsRootSystemFiles = new(StringComparer.OrdinalIgnoreCase)
    {
        "pagefile.sys", "hiberfil.sys", "swapfile.sys", "bootmgr", "BOOTNXT",
        "BOOTSECT.BAK", "DumpStack.log", "DumpStack.log.tmp",
    };

    /// <summary>
    /// Compared against the segment directly under \Users, so everything below these profiles is
    /// blocked too.
    /// </summary>
    private static readonly HashSet<string> WindowsSpecialProfiles = new(StringComparer.OrdinalIgnoreCase)
    {
        "Default", "Default User", "All Users",
    };
}
