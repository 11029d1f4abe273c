using Vallevan.Core.Localization;
using Vallevan.Windows.Platform;
using Vallevan.Windows.Rules;
using Vallevan.Windows.Scanning;

namespace Vallevan.Windows.Removal;

/// <summary>
/// Deliberately small and side-effect free so the judgment calls that decide "will this delete someone's files" are easy to test on their
/// own. The IO work lives in the uninstaller runner and the removers next to it.
/// </summary>
public static class RemovalRules
{
    public static ElevationDecision Decide(bool isElevated, bool canElevateSameUser, bool perMachineTarget, bool anyElevatedItem)
    {
        // An elevated process can do everything itself, so the other inputs do not matter.
        if (isElevated)
        {
            return ElevationDecision.RunHere;
        }

        // A per-machine uninstaller needs an administrator process regardless, so relaunch elevated.
        if (perMachineTarget)
        {
            return ElevationDecision.Relaunch;
        }

        // Nothing left needs elevation, so there is no reason to ask for it.
        if (!anyElevatedItem)
        {
            return ElevationDecision.RunHere;
        }

        // Only relaunch when this same account can be elevated; otherwise the elevated items are skipped.
        return canElevateSameUser ? ElevationDecision.Relaunch : ElevationDecision.RunHereSkipElevated;
    }

    /// <summary>
    /// Whether the current profile is the one the scan happened under. An empty original profile counts as the same.
    /// </summary>
    public static bool SameProfile(string original, string current)
        => string.IsNullOrWhiteSpace(original) || LeftoverMatcher.NormalizePath(original) == LeftoverMatcher.NormalizePath(current);

    /// <summary>
    /// Drops the items this session may not remove and returns them with the reason, so what was skipped and why is recorded
    /// rather than silently left behind.
    /// </summary>
    public static (IReadOnlyList<RemovalItem> Run, IReadOnlyList<SkippedItem> Skipped) Applicable(
        IEnumerable<RemovalItem> items, bool elevated, bool sameProfile)
    {
        List<RemovalItem> run = [];
        List<SkippedItem> skipped = [];

        foreach (RemovalItem item in items)
        {
            // Elevation is checked first, so an item that fails both tests is recorded with the
            // elevation reason.
            if (item.RequiresElevation && !elevated)
            {
                skipped.Add(new SkippedItem(item.Location, L.T("Yönetici izni gerekiyor; Vallevan'ı yönetici olarak açıp yeniden deneyin.")));
                continue;
            }

            // Per-user items are skipped when running under another profile, because those paths
            // would point at a different user.
            if (item.PerUser && !sameProfile)
            {
                skipped.Add(new SkippedItem(item.Location, L.T("Başka bir hesabın yönetici oturumunda çalışılıyor; bu kullanıcıya ait öğeye dokunulmadı.")));
                continue;
            }

            run.Add(item);
        }

        return (run, skipped);
    }

    /// <summary>
    /// Turns an uninstaller's exit result into one of the honest categories above.
    /// </summary>
    public static UninstallStatus Judge(bool started, int? exitCode, bool timedOut, bool entryStillExists)
    {
        if (!started)
        {
            // When the uninstaller never started, 1223 (the Windows "cancelled" code, for example
            // a declined elevation prompt) is the only code treated as a cancel. Everything else
            // is a failure.
            return exitCode == 1223 ? UninstallStatus.Cancelled : UninstallStatus.Failed;
        }

        // If the uninstall entry is already gone, the program is gone.
        if (!entryStillExists)
        {
            return UninstallStatus.Completed;
        }

        // After a timeout the exit code says nothing, so it is ignored.
        if (timedOut)
        {
            return UninstallStatus.Unknown;
        }

        return exitCode switch
        {
            // A clean or restart-requesting exit while the entry is still there proves nothing either way.
            0 or 1641 or 3010 => UninstallStatus.Unknown,
            1223 or 1602 => UninstallStatus.Cancelled,
            null => UninstallStatus.Unknown,
            _ => UninstallStatus.Failed,
        };
    }

    /// <summary>Whether an exit code means the removal finished but a restart was requested — distinct from a restart that failed.</summary>
    public static bool RebootRequested(int? exitCode) => exitCode is 1641 or 3010;
}

/// <summary>
/// Every folder the removal stage treats specially, resolved once for a session. Held together so every safety predicate reads the same
/// picture of the machine instead of each one re-deriving its notion of "the profile".
/// </summary>
/// <remarks>
/// Shortcuts may sit in other shell folders, so each known external root is checked rather than pointing only at the current user's Programs.
/// </remarks>
public sealed record RemovalLocations(
    KnownFolders Folders,
    IReadOnlyList<string> UserContent,
    IReadOnlyList<string> Desktops,
    string Downloads,
    IReadOnlyList<string> VallevanFolders)
{
    /// <summary>The user's AppData\LocalLow folder.</summary>
    public string LocalLow => WinPath.Combine(WinPath.Combine(Folders.UserProfile, "AppData"), "LocalLow");

    /// <summary>The folder under the user's own AppData that holds user-installed programs.</summary>
    public string UserPrograms => WinPath.Combine(Folders.LocalAppData, "Programs");

    /// <summary>Every user's profile, since a path could name somebody else's games or logs.</summary>
    public string UsersRoot => WinPath.DirectoryName(Folders.UserProfile.TrimEnd('\\', '/'));

    /// <summary>The classic pinned-shortcut strip, still a common resting place for hand-made Start menu items.</summary>
    public string QuickLaunch => WinPath.Combine(Folders.RoamingAppData, @"Microsoft\Internet Explorer\Quick Launch");

    /// <summary>
    /// Where a removable shortcut may live.
    /// </summary>
    public IReadOnlyList<string> ShortcutRoots => [Folders.StartMenuPrograms, Folders.CommonStartMenuPrograms, .. Desktops, QuickLaunch];
}

/// <summary>
/// Decides whether a path is somebody's work, a folder the operating system depends on, or something another still-installed program owns — and
/// says why, in a sentence, so a decision to skip an item is never silent.
/// </summary>
public sealed class RemovalSafety
{
    /// <summary>
    /// Folder names that never identify a program on their own, whoever owns them. Compared case-insensitively.
    /// </summary>
    private static readonly HashSet<string> AlwaysProtectedSegments = new(StringComparer.OrdinalIgnoreCase)
    {
        "Common Files", "WindowsApps", "ModifiableWindowsApps", "Package Cache", "Installer", "Temp", "Tmp",
        "dotnet", "Microsoft.NET", "Reference Assemblies", "Windows Kits", "MSBuild", "Uninstall Information",
        "Internet Explorer", "Microsoft", "Packages", "VirtualStore", "Start Menu", "Desktop", "Documents",
        "Microsoft Shared", "Microsoft SDKs", "PackageManagement", "Application Data", "Local", "LocalLow",
        "Roaming", "Users", "Public", "Default", "All Users", "System32", "SysWOW64", "AppData",
        "Downloaded Program Files", "Microsoft Visual Studio", "Microsoft Visual C++ Redistributable",
    };

    /// <summary>Prefixes matched case-insensitively against a segment.</summary>
    private static readonly string[] AlwaysProtectedPrefixes = ["windows", "microsoft visual c++", "microsoft.net", "$"];

    /// <summary>Folders that mark a store-managed library, and the store that manages it.</summary>
    private static readonly (string Folder, string Store)[] StoreLibraries =
    [
        ("steamapps", "Steam"), ("WindowsApps", "Microsoft Store"), ("XboxGames", "Xbox"), ("Epic Games", "Epic Games Launcher"),
    ];

    private readonly RemovalLocations _locations;
    private readonly List<string> _roots;

    public RemovalSafety(RemovalLocations locations)
    {
        _locations = locations;
        KnownFolders f = locations.Folders;

        // Anything a deletion target must never be an ancestor of: the machine roots plus the folders that hold people's files. A match is
        // always a mistake regardless of what the scan believed about who owns it.
        _roots = [.. new[]
            {
                f.SystemRoot, f.ProgramFiles, f.ProgramFilesX86, f.ProgramData, f.UserProfile, f.RoamingAppData,
                f.LocalAppData, f.Temp, locations.LocalLow, locations.UserPrograms, locations.UsersRoot,
                f.StartMenuPrograms, f.CommonStartMenuPrograms, locations.QuickLaunch,
            }.Concat(locations.UserContent).Concat(locations.Desktops)
            .Where(r => !string.IsNullOrWhiteSpace(r)).Select(LeftoverMatcher.NormalizePath).Where(r => r.Length > 3).Distinct(StringComparer.Ordinal)];
    }

    public RemovalLocations Locations => _locations;

    /// <summary>True when the path is the folder itself or sits under it.</summary>
    public static bool IsSameOrInside(string path, string folder)
    {
        string p = LeftoverMatcher.NormalizePath(path), f = LeftoverMatcher.NormalizePath(folder);
        // The trailing backslash stops a sibling with a longer name from matching. "c:\app" is not
        // a folder of "c:\apple". Either side normalising to empty gives false.
        return p.Length > 0 && f.Length > 0 && (p == f || p.StartsWith(f + "\\", StringComparison.Ordinal));
    }

    /// <summary>True when the path sits strictly under the folder.</summary>
    public static bool IsInside(string path, string folder)
    {
        string p = LeftoverMatcher.NormalizePath(path), f = LeftoverMatcher.NormalizePath(folder);
        // Same as IsSameOrInside, except that the folder itself does not count.
        return p.Length > 0 && f.Length > 0 && p.StartsWith(f + "\\", StringComparison.Ordinal);
    }

    /// <summary>True when the path is a protected root or above one, or is too short or not rooted to be trusted.</summary>
    public bool IsRootOrAncestorOfRoot(string path)
    {
        string p = LeftoverMatcher.NormalizePath(path);

        // A relative or drive-relative path has no fixed anchor, so it is refused rather than trusted.
        if (p.Length <= 3 || !WinPath.IsRooted(path.Trim().Trim('"')))
        {
            return true;
        }

        return _roots.Any(r => r == p || r.StartsWith(p + "\\", StringComparison.Ordinal));
    }

    /// <summary>True under the Windows system folder.</summary>
    public bool IsUnderSystemRoot(string path) => IsSameOrInside(path, _locations.Folders.SystemRoot);

    /// <summary>True under an actual Documents, Pictures, Desktop, etc. folder.</summary>
    public bool IsUserContent(string path) => _locations.UserContent.Concat(_locations.Desktops).Any(u => !string.IsNullOrWhiteSpace(u) && IsSameOrInside(path, u));

    /// <summary>True for Vallevan's own folders, anything inside them, or a folder that contains one of them.</summary>
    public bool IsVallevan(string path) => _locations.VallevanFolders.Any(f => !string.IsNullOrWhiteSpace(f) && (IsSameOrInside(path, f) || IsInside(f, path)));

    /// <summary>True for Vallevan's own folders or anything inside them.</summary>
    public bool IsInsideVallevan(string path) => _locations.VallevanFolders.Any(f => !string.IsNullOrWhiteSpace(f) && IsSameOrInside(path, f));

    /// <summary>The store that owns a library folder somewhere in the path, or null.</summary>
    public static string? StoreLibrary(string path)
    {
        foreach (string segment in LeftoverMatcher.NormalizePath(path).Split('\\', StringSplitOptions.RemoveEmptyEntries))
        {
            foreach ((string folder, string store) in StoreLibraries)
            {
                if (segment.Equals(folder, StringComparison.OrdinalIgnoreCase))
                {
                    return store;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// The segments of a path below the known root it descends from, so a risk prompt can name where in the tree a folder sits.
    /// Falls back to the drive prefix when the path is under none of the roots.
    /// </summary>
    public IReadOnlyList<string> RelativeSegments(string path)
    {
        string norm = LeftoverMatcher.NormalizePath(path);
        // The longest matching root wins, so the segments start below the most specific root. Only
        // strict descendants match, so a root itself yields no segments.
        string? root = _roots.Where(r => norm.StartsWith(r + "\\", StringComparison.Ordinal)).OrderByDescending(r => r.Length).FirstOrDefault();
        // With no root, the first three characters are taken to be the drive prefix "c:\".
        string rel = root is null ? norm[Math.Min(norm.Length, 3)..] : norm[(root.Length + 1)..];
        string original = WinPath.Clean(path).Replace('/', '\\').TrimEnd('\\');

        // The tail is taken from the original path so the segments keep their original spelling.
        return (original.Length >= rel.Length ? original[^rel.Length..] : rel).Split('\\', StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>A name too short or startling to describe a program's files on its own, whoever owns it.</summary>
    public static bool IsAlwaysProtectedSegment(string segment)
    {
        string s = segment.Trim();
        // An empty or whitespace segment counts as protected. The "$" prefix covers names
        // beginning with a dollar sign.
        return s.Length == 0 || AlwaysProtectedSegments.Contains(s) || AlwaysProtectedPrefixes.Any(p => s.StartsWith(p, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A shared parent — a publisher folder, a store, or a well-known folder name — is protected, because deleting it deletes somebody
    /// else's application. An allowlisted name is still allowed when it is the owning program's own publisher or product name.
    /// </summary>
    public static bool IsProtectedSegment(string segment, ProgramNames? owner)
    {
        if (IsAlwaysProtectedSegment(segment))
        {
            return true;
        }

        // Compared through NameForms, the scan's own key form, so the check agrees with the facts it is checked against instead of each
        // carrying a private notion of how to lower-case and trim a name.
        if (!LeftoverMatcher.IsAllowlisted(segment))
        {
            return false;
        }

        // Without a known owner, an allowlisted name cannot be matched to its own publisher, so it
        // stays protected.
        if (owner is null)
        {
            return true;
        }

        string key = NameForms.Normalize(segment);
        // The segment is allowed only when it matches one of the owner's publisher or product
        // names, directly or through a publisher form.
        return !(owner.Publisher.Contains(key) || owner.Product.Contains(key) || NameForms.PublisherForms(segment).Any(owner.Publisher.Contains));
    }

    /// <summary>
    /// Why a folder must not be removed, or null when it may be.
    /// </summary>
    public string? CheckFolder(string folder, FolderOrigin origin, ProgramNames? owner, IReadOnlyList<OwnedFolder> others)
    {
        // Trailing separators are trimmed so "C:\X\" and "C:\X" are judged alike.
        string path = WinPath.Clean(folder).TrimEnd('\\', '/');

        if (!WinPath.IsRooted(path))
        {
            return L.T("Tam bir yol değil.");
        }

        // These checks run in order and the first failing one supplies the reason. Broad refusals
        // come first, then segment and ownership checks.
        if (IsRootOrAncestorOfRoot(path))
        {
            return L.T("Windows'un ya da kullanıcı profilinin temel klasörü.");
        }

        if (IsUnderSystemRoot(path))
        {
            return L.T("Windows klasörünün içinde.");
        }

        if (IsVallevan(path))
        {
            return L.T("Vallevan'ın kendi klasörü.");
        }

        // Portable folders are refused inside a store library, because the store manages those
        // files. Under personal folders they are refused only outside Downloads.
        if (origin == FolderOrigin.Portable)
        {
            string? store = StoreLibrary(path);
            if (store is not null)
            {
                return L.T($"{store} kitaplığında; programı {store} üzerinden kaldırın.");
            }

            // A portable program unpacked under Downloads may still be removed.
            string downloads = _locations.Downloads;
            // IsInside is strict, so the Downloads folder itself is not exempted by this test.
            bool inDownloads = !string.IsNullOrWhiteSpace(downloads) && IsInside(path, downloads);
            if (!inDownloads && IsUserContent(path))
            {
                return L.T("Belgeler, Resimler, Masaüstü gibi kişisel bir klasörün içinde.");
            }
        }
        else if (IsUserContent(path))
        {
            return L.T("Belgeler, Resimler, Masaüstü gibi kişisel bir klasörün içinde.");
        }

        IReadOnlyList<string> segments = RelativeSegments(path);
        for (int i = 0; i < segments.Count; i++)
        {
            // The install location's own folder may carry a publisher or product name; only the always-protected names block it.
            bool isProtected = i == segments.Count - 1 && origin == FolderOrigin.InstallLocation
                ? IsAlwaysProtectedSegment(segments[i])
                : IsProtectedSegment(segments[i], owner);

            if (isProtected)
            {
                return L.T($"Ortak ya da paylaşılan bir klasör: {segments[i]}");
            }
        }

        foreach (OwnedFolder other in others)
        {
            // Refused when another kept program's folder is this folder or lies inside it, because
            // deleting this folder would delete that one too.
            if (IsSameOrInside(other.Path, path))
            {
                return L.T($"Başka bir kurulu programın klasörü ya da onu içeriyor: {other.ProgramName}");
            }

            // An install location may sit inside another program's folder. Other origins may not,
            // since that would be removing part of a program being kept.
            if (origin != FolderOrigin.InstallLocation && IsInside(path, other.Path))
            {
                return L.T($"Başka bir kurulu programın klasörünün içinde: {other.ProgramName}");
            }
        }

        return null;
    }

    /// <summary>True for a shortcut under a location where removing it cannot touch anything else.</summary>
    public bool IsRemovableShortcut(string path) => WinPath.Extension(path) == ".lnk" && _locations.ShortcutRoots.Any(r => !string.IsNullOrWhiteSpace(r) && IsInside(path, r));

    /// <summary>Whether an installed entry is a shared Microsoft runtime or SDK that other programs depend on.</summary>
    public static bool IsSharedRuntime(InstalledProgram p)
    {
        string name = p.DisplayName;

        // Judged on the name, so the entry stays protected after its files are gone too.
        if ((name.Contains("Visual C++", StringComparison.OrdinalIgnoreCase) && name.Contains("Redistributable", StringComparison.OrdinalIgnoreCase)) ||
            name.StartsWith("Microsoft .NET", StringComparison.OrdinalIgnoreCase) ||
            name.StartsWith("Microsoft ASP.NET", StringComparison.OrdinalIgnoreCase) ||
            name.StartsWith("Microsoft Windows Desktop Runtime", StringComparison.OrdinalIgnoreCase) ||
            name.StartsWith("Microsoft Edge WebView2", StringComparison.OrdinalIgnoreCase) ||
            name.StartsWith("Microsoft Visual Studio Tools for Applications", StringComparison.OrdinalIgnoreCase) ||
            name.Contains("DirectX", StringComparison.OrdinalIgnoreCase) ||
            name.StartsWith("Windows SDK", StringComparison.OrdinalIgnoreCase) ||
            name.StartsWith("Windows Software Development Kit", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }
}

/// <summary>One folder a kept program owns, with the name and id of that program.</summary>
public sealed record OwnedFolder(string Path, string ProgramName, string ProgramId);
