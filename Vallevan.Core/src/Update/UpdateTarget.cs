using Vallevan.Core.Localization;

namespace Vallevan.Core.Update;

/// <summary>
/// What applying an update would touch, decided from where this copy actually runs.
/// </summary>
public sealed record UpdateTarget(
    InstallKind Kind,
    UpdateAssetKind Asset,
    string? Directory,
    string? Reason,
    bool IsWindows,
    string? InstallRoot = null)
{
    /// <summary>Where the system-wide <c>.deb</c> install keeps its files.</summary>
    public const string DebDirectory = "/usr/lib/vallevan";

    /// <summary>The launcher the <c>.deb</c> install puts on the path.</summary>
    public const string DebLauncher = "/usr/bin/vallevan";

    /// <summary>The binaries the Windows app consists of.</summary>
    public static readonly IReadOnlyList<string> WindowsBinaries = ["vallevan.exe", "vallevan-cli.exe"];

    /// <summary>The binaries the Linux app consists of.</summary>
    public static readonly IReadOnlyList<string> LinuxBinaries = ["vallevan", "vallevan-cli"];

    /// <summary>The Windows native host.</summary>
    public static readonly IReadOnlyList<string> WindowsCompanions = ["vallevan-nativehost.exe"];

    /// <summary>The Linux native host.</summary>
    public static readonly IReadOnlyList<string> LinuxCompanions = ["vallevan-nativehost"];

    /// <summary>Whether <see cref="Kind"/> can be applied at all.</summary>
    public bool CanApply => Kind != InstallKind.Unsupported;

    /// <summary>The binaries of this platform.</summary>
    public IReadOnlyList<string> BinaryNames => IsWindows ? WindowsBinaries : LinuxBinaries;

    /// <summary>The companion helpers of this platform.</summary>
    public IReadOnlyList<string> CompanionNames => IsWindows ? WindowsCompanions : LinuxCompanions;

    /// <summary>The executable to start after the update, or null when nothing can be applied.</summary>
    public string? AppExecutable
    {
        get
        {
            switch (Kind)
            {
                case InstallKind.Unsupported:
                    return null;
                case InstallKind.LinuxDeb:
                    return DebLauncher;
                default:
                    // Both Windows kinds start vallevan.exe from the install root when there is one,
                    // so a portable copy restarts from the freshly installed location, not from
                    // where it ran.
                    string? root = InstallRoot ?? Directory;
                    return root is not null ? Join(root, "vallevan.exe") : null;
            }
        }
    }

    /// <summary>A localized, human-readable description of this target.</summary>
    public string Description => Kind switch
    {
        InstallKind.WindowsInstalled => L.T($"Windows kurulumu ({Directory})"),
        InstallKind.WindowsPortable => L.T($"taşınabilir kopya ({Directory}); güncelleme Vallevan'ı {InstallRoot} klasörüne kurar"),
        InstallKind.LinuxDeb => L.F(".deb paketi ({0})", DebDirectory),
        _ => L.T($"kendini güncelleyemiyor: {Reason}"),
    };

    /// <summary>
    /// Decides where, and how, this copy can be updated.
    /// </summary>
    /// <remarks>
    /// Checked in this order, the first match wins:
    /// <list type="number">
    /// <item>unreadable path, wrong binary name, development build: refuse with a reason;</item>
    /// <item>a winget install: refuse, winget updates it;</item>
    /// <item>no Windows install root: refuse;</item>
    /// <item>the setup-wizard copy: update by running setup;</item>
    /// <item>running from the temp dir: refuse, that is one run, not an install;</item>
    /// <item>any other Windows copy: update as a portable copy;</item>
    /// <item>the Linux system copy: update by elevating, when <c>pkexec</c> exists;</item>
    /// <item>any other Linux copy: refuse, new versions come as a <c>.deb</c>.</item>
    /// </list>
    /// </remarks>
    public static UpdateTarget Detect(InstallContext context)
    {
        // The asset is fixed by platform alone: every Windows outcome names the setup program and
        // every Linux outcome the .deb, the only Linux package with a name (UpdateAssets.FileName).
        bool w = context.IsWindows;
        var asset = w ? UpdateAssetKind.WindowsSetup : UpdateAssetKind.LinuxDeb;

        if (string.IsNullOrWhiteSpace(context.ProcessPath))
        {
            return Refuse(L.T("çalışan programın yolu okunamadı"), dir: null);
        }

        // A path that is only a file name, such as "vallevan", has no separator, so DirectoryOf gives
        // null and it is refused like an unreadable path.
        string? dir = DirectoryOf(context.ProcessPath, w);
        string file = FileNameOf(context.ProcessPath, w);

        if (dir is null)
        {
            return Refuse(L.T("çalışan programın yolu okunamadı"), dir: null);
        }

        // Windows file names compare case-insensitively, so VALLEVAN.EXE is accepted; on Linux
        // "Vallevan" is not a known binary.
        bool known = (w ? WindowsBinaries : LinuxBinaries)
            .Contains(file, w ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

        if (!known)
        {
            return Refuse(L.T($"Vallevan beklenmeyen bir adla çalışıyor ({file})"), dir);
        }

        // The binary name is checked before the development flag, so a renamed development build
        // gets the name reason, not this one.
        if (context.IsDevelopmentBuild)
        {
            return Refuse(L.T("geliştirme derlemesi; kaynaktan yeniden derleyin"), dir);
        }

        if (w)
        {
            // The winget check runs before the install-root comparison, so a winget copy is
            // refused even if its folder were configured as the install root.
            if (IsWingetManaged(dir))
            {
                // winget manages versioning; it updates this copy itself.
                return Refuse(L.T("winget ile kurulmuş; güncellemek için: winget upgrade Evvozo.Vallevan"), dir);
            }

            if (string.IsNullOrWhiteSpace(context.WindowsInstallRoot))
            {
                return Refuse(L.T("kurulum klasörü bulunamadı"), dir);
            }

            // This is an exact match; a subfolder of the install root does not count as the
            // installed copy and falls through to the temp and portable checks.
            if (SameDirectory(dir, context.WindowsInstallRoot, w))
            {
                return new UpdateTarget(InstallKind.WindowsInstalled, asset, dir, Reason: null, w, context.WindowsInstallRoot);
            }

            // A temp folder is refused only after the install-root match, so an install root that
            // itself lies under temp still counts as installed.
            if (IsUnder(dir, context.TempDirectory, w))
            {
                return Refuse(L.T("zip'in içinden, geçici bir klasörden çalışıyor; kurulum programını indirip kurun"), dir);
            }

            return new UpdateTarget(InstallKind.WindowsPortable, asset, dir, Reason: null, w, context.WindowsInstallRoot);
        }

        // SameDirectory normalizes trailing slashes, so "/usr/lib/vallevan/" matches, but
        // "/usr/lib/vallevan/bin" does not.
        if (SameDirectory(dir, UpdateTarget.DebDirectory, w))
        {
            if (!context.CanElevate)
            {
                return Refuse(L.T("pkexec bulunamadı; yeni .deb paketini elle kurun (sudo apt install ./vallevan_…_amd64.deb)"), dir);
            }

            return new UpdateTarget(InstallKind.LinuxDeb, asset, dir, Reason: null, w);
        }

        // A null or blank LinuxUserInstallRoot never matches, so every non-deb Linux copy then
        // gets the portable reason.
        if (!SameDirectory(dir, context.LinuxUserInstallRoot, w))
        {
            return Refuse(L.T("taşınabilir kopya; yeni sürümler .deb kurulum paketiyle gelir: .deb'i bir kez kurun, sonra Vallevan kendini günceller"), dir);
        }

        // The per-user kur.sh copy: refused too, the .deb takes over from it.
        return Refuse(L.T("kur.sh ile kişisel kurulum; yeni sürümler .deb kurulum paketiyle gelir: .deb'i bir kez kurun, sonra Vallevan kendini günceller"), dir);

        // Every refusal keeps the asset and platform of this detection, so it can be rendered
        // without the caller restating which asset it would have wanted.
        UpdateTarget Refuse(string reason, string? dir = null)
            => new UpdateTarget(InstallKind.Unsupported, asset, dir, reason, w);
    }

    /// <summary>
    /// A winget deployment lives under <c>%LOCALAPPDATA%\Microsoft\WinGet\Packages</c>. This matches the
    /// folder itself or anything inside it, along a path boundary only.
    /// </summary>
    public static bool IsWingetManaged(string? directory)
    {
        if (string.IsNullOrWhiteSpace(directory))
        {
            return false;
        }

        // Slashes become backslashes so a path written with "/" still matches the winget markers.
        string d = directory.Replace('/', '\\');

        // The two forms keep the match on a path boundary: "...\WinGet\PackagesX" fails both
        // tests.
        return d.Contains(@"\WinGet\Packages\", StringComparison.OrdinalIgnoreCase)
            || d.EndsWith(@"\WinGet\Packages", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The Linux per-user install root <c>kur.sh</c> uses: <c>$XDG_DATA_HOME/vallevan</c> when that is set,
    /// else <c>~/.local/share/vallevan</c>.
    /// </summary>
    public static string LinuxUserRoot(string home, string? xdgDataHome)
        => Path.Combine(
            string.IsNullOrEmpty(xdgDataHome) ? Path.Combine(home, ".local", "share") : xdgDataHome,
            "vallevan");

    private static char[] Separators(bool windows) => windows ? ['\\', '/'] : ['/'];

    /// <summary>Everything before the last separator, or null when there is none.</summary>
    private static string? DirectoryOf(string path, bool windows)
    {
        int i = path.LastIndexOfAny(Separators(windows));

        // For "/vallevan" the last separator is at 0, so the directory is "/"; for "vallevan" it is -1,
        // giving null.
        if (i <= 0)
        {
            // A leading separator ("/") is kept as the directory itself.
            return i < 0 ? null : path[..1];
        }

        return path[..i];
    }

    private static string FileNameOf(string path, bool windows)
    {
        int i = path.LastIndexOfAny(Separators(windows));

        // For "C:\apps\vallevan.exe" this gives "vallevan.exe"; without a separator the whole path is
        // the name.
        return i < 0 ? path : path[(i + 1)..];
    }

    private string Join(string dir, string name)
        => IsWindows ? dir.TrimEnd('\\', '/') + @"\" + name : dir.TrimEnd('/') + "/" + name;

    /// <summary>
    /// On Windows surrounding quotes are stripped and "C:/x/" becomes "C:\x"; a bare root such as
    /// "/" normalizes to an empty string.
    /// </summary>
    private static string Normalize(string path, bool windows)
        => windows ? path.Trim().Trim('"').Replace('/', '\\').TrimEnd('\\') : path.Trim().TrimEnd('/');

    /// <summary>
    /// Directories are case-insensitive and differ in backslash versus slash on Windows; <c>/x/bin/</c>
    /// and <c>/x/bin</c> are the same place. Exact, not a prefix match.
    /// </summary>
    private static bool SameDirectory(string a, string? b, bool windows)
        => !string.IsNullOrWhiteSpace(b)
            && string.Equals(Normalize(a, windows), Normalize(b, windows), windows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    /// <summary>Whether <paramref name="dir"/> is <paramref name="root"/> or inside it (a path boundary,
    /// not a word prefix, so <c>/usr/lib/vallevan-x</c> is not "under" <c>/usr/lib/vallevan</c>).</summary>
    private static bool IsUnder(string dir, string? root, bool windows)
    {
        if (string.IsNullOrWhiteSpace(root))
        {
            return false;
        }

        string d = Normalize(dir, windows), r = Normalize(root, windows);

        // A root like "/" or "\" normalizes to empty; without this guard the prefix test would
        // treat every absolute path as under it.
        if (r.Length == 0)
        {
            return false;
        }

        StringComparison comparison = windows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

        // The separator is appended before StartsWith, so "/tmp" matches "/tmp/a" but not "/tmpx".
        return string.Equals(d, r, comparison) || d.StartsWith(r + (windows ? '\\' : '/'), comparison);
    }
}
