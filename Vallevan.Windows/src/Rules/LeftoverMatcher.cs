using System.Text;
using Vallevan.Windows.Platform;
using Vallevan.Windows.Scanning;

namespace Vallevan.Windows.Rules;

/// <summary>
/// The name and ownership logic that decides whether a directory under a known install root is a
/// leftover from software whose uninstaller never ran.
///
/// Three matches, used instead of one, so a folder is only offered when the whole picture points at
/// deadness:
///
///  - against the *installed* programs' names and publishers: "RainbowSix" pairs with
///    "Tom Clancy's Rainbow Six® Siege";
///  - against the *install paths* those programs declare: the folder is owned if a recorded path
///    is the folder itself or lies beneath it;
///  - against the *process images currently running*: using the software is the surest sign it is
///    not a leftover.
///
/// The installed set and the running-executable list are snapshots handed in, so the matcher can be
/// unit-tested with nothing but strings.
/// </summary>
public sealed class LeftoverMatcher
{
    /// <summary>Folders modified more recently than this are never offered, in case an update is in progress.</summary>
    public const int RecentDays = 7;

    /// <summary>
    /// Each entry is matched against a whole lowercased token, never a substring, so "co" removes
    /// the word "co" but leaves "corel" intact.
    /// </summary>
    private static readonly HashSet<string> StopWords = new(StringComparer.Ordinal)
    {
        "inc", "incorporated", "ltd", "limited", "llc", "corp", "corporation", "co", "gmbh", "ag", "sa", "srl", "bv", "plc",
        "the", "and", "software", "technologies", "technology", "systems", "labs", "studio", "studios", "team", "project",
        "foundation", "group", "x64", "x86", "amd64", "arm64", "bit", "bits", "64bit", "32bit", "for", "windows", "edition",
        "version", "release", "setup", "tm", "r", "c", "app", "application", "apps", "program", "programs",
        "client", "desktop", "launcher", "installer"
    };

    /// <summary>Directory names that are never judged: system, runtime and toolchain folders.</summary>
    private static readonly HashSet<string> AllowedNames = new(StringComparer.OrdinalIgnoreCase)
    {
        // Windows itself, and the user profile
        "Common Files", "WindowsApps", "ModifiableWindowsApps", "WindowsPowerShell", "PowerShell",
        "Internet Explorer", "MSBuild", "IIS", "IIS Express", "Reference Assemblies", "Uninstall Information", "dotnet", "Hyper-V",
        "Application Verifier", "Windows Kits", "MSECache", "Package Cache", "Packages", "Temp", "Programs", "Comms",
        "ConnectedDevicesPlatform", "D3DSCache", "PeerDistRepub", "Publishers", "CrashDumps", "PlaceholderTileLogoFolder", "VirtualStore",
        "Application Data", "History", "Temporary Internet Files", "ElevatedDiagnostics", "TileDataLayer", "FontCache", "Diagnostics",
        "Local", "LocalLow", "Roaming", "cache", "SquirrelTemp", "OneDrive", "lxss", "WSL", "SoftwareDistribution", "USOShared", "USOPrivate",
        "ssh", "OpenSSH", "Desktop", "Documents", "Start Menu", "Templates", "Favorites", "Libraries",
        "Windows Defender", "Windows Defender Advanced Threat Protection", "Windows Security", "Windows Mail",
        "Windows Media Player", "Windows Multimedia Platform", "Windows NT", "Windows Photo Viewer", "Windows Portable Devices",
        "Windows Sidebar", "WindowsHolographicDevices", "Windows App Certification Kit", "Microsoft Update Health Tools",

        // Vendors whose folders span many unrelated products
        "Macromedia", "Adobe", "Sun", "Oracle", "Java", "OpenJDK", "Eclipse Adoptium", "Intel", "NVIDIA", "NVIDIA Corporation", "AMD",
        "ATI", "ATI Technologies", "Realtek", "Synaptics", "ELAN", "Conexant", "Qualcomm", "Qualcomm Atheros", "Broadcom", "MediaTek",
        "Dell", "HP", "Hewlett-Packard", "Lenovo", "ASUS", "Acer", "MSI", "Gigabyte", "Logitech", "Razer", "Corsair",

        // Runtimes and toolchains: present whether or not a populated product is installed
        "Bonjour", "Python", "nodejs", "node_modules", "npm", "npm-cache", "node-gyp", "Yarn", "pnpm", "pip", "NuGet", "Git", "GitHub",
        "JetBrains", "Docker", "go", "go-build", "cargo", "rustup", "Composer", "gradle", "m2", "conda", "Anaconda3", "miniconda3",
        "Android", "Xamarin", "Unity", "Ollama", "Terraform", "kubectl", "minikube", "Vagrant", "VirtualBox", "Steam"
    };

    /// <summary>
    /// These are compared against the trimmed, lowercased name with an ordinal StartsWith, so every
    /// entry has to be lowercase or it can never match.
    /// </summary>
    private static readonly string[] AllowedPrefixes =
    {
        ".", "$", "microsoft", "windows", "nvidia", "intel", "amd ", "amd-", "realtek", "dotnet", "python", "jetbrains", "regid.",
        "common files", "package cache", "msbuild", "internet explorer", "reference assemblies", "uninstall information",
        "modifiablewindowsapps", "windowsapps", "visual studio", "vs_", "temp", "tmp", "cache", "onedrive", "openssh"
    };

    /// <summary>Registry value names that, when they name a directory, mean a program lives there.</summary>
    private static readonly HashSet<string> InstallPathValueNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "InstallPath", "InstallDir", "InstallLocation", "Install_Dir", "InstallationPath", "InstallationDirectory", "InstallFolder",
        "Path", "AppPath", "ApplicationPath", "ExePath", "Directory", "RootDir", "BaseDir", "InstallRoot", "Home", "Location"
    };

    /// <summary>
    /// The snapshot is copied once, so later changes to the caller's sequence do not alter any
    /// verdict.
    /// </summary>
    private readonly List<InstalledKey> _keys;
    /// <summary>
    /// Each program name and each publisher gets its own entry, so a folder can match either one
    /// independently.
    /// </summary>
    private readonly List<(IReadOnlySet<string> Tokens, string Merged)> _keyTokens = new();
    private readonly List<string> _ownedPaths;
    private readonly List<string> _runningDirectories;

    /// <param name="runningExecutables">Full paths of the executables currently running, one per process.</param>
    public LeftoverMatcher(IEnumerable<InstalledKey> installed, IEnumerable<string>? runningExecutables = null)
    {
        _keys = installed.ToList();

        foreach (InstalledKey? key in _keys)
        {
            AddKeyTokens(key.Name);

            if (!string.IsNullOrWhiteSpace(key.Publisher))
            {
                AddKeyTokens(key.Publisher!);
            }
        }

        // Paths of three characters or fewer (for example "c:" or "c:\") are dropped; otherwise a
        // drive root would mark every folder on that drive as owned.
        _ownedPaths = _keys.SelectMany(k => k.Paths)
                           .Select(NormalizePath)
                           .Where(p => p.Length > 3)
                           .Distinct(StringComparer.Ordinal)
                           .ToList();

        // The running list holds full executable paths, normalized the same way as folder paths,
        // so the prefix test in HasRunningProcess compares like with like.
        _runningDirectories = (runningExecutables ?? Array.Empty<string>())
                              .Select(NormalizePath)
                              .Where(p => p.Length > 3)
                              .Distinct(StringComparer.Ordinal)
                              .ToList();
    }

    private void AddKeyTokens(string name)
    {
        IReadOnlySet<string> tokens = Tokens(name);

        if (tokens.Count == 0)
        {
            return;
        }

        // Token order comes from set enumeration; for "Signal RGB" this usually gives "signalrgb",
        // which the squashed-form checks in IsKnownName rely on.
        string merged = string.Concat(tokens);

        _keyTokens.Add((tokens, merged));
    }

    /// <summary>Judges one direct child directory of an install root.</summary>
    public LeftoverVerdict Judge(string folderPath, DateTimeOffset lastWrite, DateTimeOffset now)
    {
        // The trailing separators are trimmed first so that "C:\Foo\" still yields "Foo" instead
        // of an empty name.
        string name = WinPath.FileName(folderPath.TrimEnd('\\', '/'));

        // The checks run in this order and the first hit wins: Allowlisted, Unnamed, Owned, InUse,
        // RecentlyModified. A folder becomes a Candidate only when it passes every one of them.
        if (IsAllowlisted(name))
        {
            return LeftoverVerdict.Allowlisted;
        }

        // A name made only of digits, stop words or punctuation (for example "2024" or "x64")
        // cannot be tied to any program, so it is never offered.
        if (Tokens(name).Count == 0)
        {
            return LeftoverVerdict.Unnamed;
        }

        if (IsOwnedByPath(folderPath) || IsKnownName(name))
        {
            return LeftoverVerdict.Owned;
        }

        if (HasRunningProcess(folderPath))
        {
            return LeftoverVerdict.InUse;
        }

        // A lastWrite in the future gives a negative span, so that folder also counts as recently
        // modified.
        if (now - lastWrite < TimeSpan.FromDays(RecentDays))
        {
            return LeftoverVerdict.RecentlyModified;
        }

        return LeftoverVerdict.Candidate;
    }

    /// <summary>True when a folder with this name must not be deleted under any circumstances.</summary>
    public bool IsProtectedName(string name) => IsAllowlisted(name) || Tokens(name).Count == 0 || IsKnownName(name);

    public static bool IsAllowlisted(string name)
    {
        // An empty or whitespace name counts as allowlisted, so nothing is done with a folder
        // whose name could not be read.
        if (string.IsNullOrWhiteSpace(name))
        {
            return true;
        }

        if (AllowedNames.Contains(name.Trim()))
        {
            return true;
        }

        string lower = name.Trim().ToLowerInvariant();

        foreach (string prefix in AllowedPrefixes)
        {
            // With the prefix "." every dot-folder is protected, and with "$" so is
            // "$Recycle.Bin".
            if (lower.StartsWith(prefix, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>True when the name is, or sits very closely inside, an installed program's name.</summary>
    public bool IsKnownName(string name)
    {
        IReadOnlySet<string> folderTokens = Tokens(name);

        if (folderTokens.Count == 0)
        {
            return false;
        }

        string folderMerged = string.Concat(folderTokens);

        foreach ((IReadOnlySet<string> keyTokens, string keyMerged) in _keyTokens)
        {
            // Every word of the folder's name appears in the program's name.
            if (folderTokens.IsSubsetOf(keyTokens))
            {
                return true;
            }

            // Every word of the program's name appears in the folder's name,
            // unless the program's name reduces to almost nothing.
            if (keyMerged.Length >= 3 && keyTokens.IsSubsetOf(folderTokens))
            {
                return true;
            }

            // Squashed forms, for names that differ only in separators, case or glued words:
            // "SignalRGB" under "SignalRGBApp".
            if (keyMerged.Length >= 4 && folderMerged.Contains(keyMerged, StringComparison.Ordinal))
            {
                return true;
            }

            // The 4-character floor applies to the folder side as well: a folder that squashes to
            // "abc" is not treated as owned by every key containing "abc".
            if (folderMerged.Length >= 4 && keyMerged.Contains(folderMerged, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>True when an installed program's recorded path is the folder itself or lies beneath it.</summary>
    public bool IsOwnedByPath(string folderPath)
    {
        string folder = NormalizePath(folderPath);

        // A drive root or an over-short path is always treated as owned, so it is never offered.
        if (folder.Length <= 3)
        {
            // Because of this, a bare drive root is reported as owned rather than offered, even
            // when nothing has been recorded for it.
            return true;
        }

        foreach (string owned in _ownedPaths)
        {
            // The trailing backslash prevents "c:\foo" from claiming "c:\foobar\x".
            if (owned.Equals(folder, StringComparison.Ordinal) || owned.StartsWith(folder + "\\", StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>True when a process is running out of, or below, the folder.</summary>
    public bool HasRunningProcess(string folderPath)
    {
        string folder = NormalizePath(folderPath);

        if (folder.Length <= 3)
        {
            return true;
        }

        foreach (string running in _runningDirectories)
        {
            // This test matches only paths strictly below the folder, never the folder itself,
            // because the entries are executable paths and not directories.
            if (running.StartsWith(folder + "\\", StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The first recorded install path (under one of the usual value names) that no longer exists.
    /// Null when one of the recorded paths still exists, or when none names a rooted directory.
    /// </summary>
    public static string? MissingInstallPath(IEnumerable<KeyValuePair<string, string>> values, FileProbe fs)
    {
        string? missing = null;

        foreach ((string name, string value) in values)
        {
            if (!InstallPathValueNames.Contains(name) || string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            string expanded = WinPath.Clean(fs.Expand(value)).TrimEnd('\\', '/');

            // Lists (';'), drive roots and relative values are not judged.
            if (expanded.Contains(';') || expanded.Length <= 3 || !WinPath.IsRooted(expanded))
            {
                continue;
            }

            // When any one recorded path still exists, the whole key is treated as present, even
            // if other values point somewhere that is gone.
            if (fs.PathExists(expanded))
            {
                return null;
            }

            // A value naming an executable counts as present while its folder still exists.
            if (WinPath.HasExecutableExtension(expanded))
            {
                string? parent = WinPath.DirectoryName(expanded);

                if (parent is not null && fs.DirectoryExists(parent))
                {
                    return null;
                }
            }

            // Only the first missing value is kept; processing carries on, because a later value
            // that still exists overrides it.
            missing ??= expanded;
        }

        return missing;
    }

    // Word boundaries plus the separators that join words inside one name:
    // 'MobaXterm_Personal_26.7' -> {mobaxterm, personal} once the release number is dropped,
    // 'Clip2Net' -> {clip2net}, '.git-credential-manager' -> {git, credential, manager}.
    // The underscore is treated like a hyphen or a dot: it is a separator and nothing else.
    //
    // Unicode-aware on purpose: a folder named for a Russian (Вторая Воля), French or
    // German program must reduce to something, and must reduce to the same word the
    // installed-program name reduces to - otherwise the folder is unjudgeable and the
    // matcher falls back to not offering it, which is the safe direction but a poor one.
    public static IReadOnlySet<string> Tokens(string name)
    {
        HashSet<string> result = new(StringComparer.Ordinal);

        if (string.IsNullOrWhiteSpace(name))
        {
            return result;
        }

        StringBuilder sb = new();

        void Flush()
        {
            if (sb.Length == 0)
            {
                return;
            }

            string token = sb.ToString();
            sb.Clear();

            // A token made of digits is a version number or a GUID fragment, never a program name.
            if (token.All(char.IsAsciiDigit))
            {
                return;
            }

            if (StopWords.Contains(token))
            {
                return;
            }

            result.Add(token);
        }

        // Lowercasing happens before tokenizing, which lets the ordinal StopWords set and the
        // ordinal comparisons elsewhere match regardless of case.
        foreach (char c in name.ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(c))
            {
                sb.Append(c);
            }
            else
            {
                Flush();
            }
        }

        Flush();
        return result;
    }

    /// <summary>
    /// Example: "C:/Program Files/Foo/" becomes "c:\program files\foo". Every comparison against a
    /// path assumes this form.
    /// </summary>
    public static string NormalizePath(string path) => WinPath.Clean(path).Replace('/', '\\').TrimEnd('\\').ToLowerInvariant();
}
