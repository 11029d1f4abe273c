/*
 * Describes what the install monitor watches and how far: file roots with depth limits, excluded
 * paths and folder names, registry subtrees with depths, excluded registry keys, and keys read
 * only for their values. For assembles the scope from RemovalLocations, and a walker then asks
 * IsExcludedRoot, IsExcluded and IsExcludedKey about each root, entry or key it meets. An
 * exclusion never applies when it contains the root or watch being walked, so a root placed inside
 * an excluded area still has its own contents captured.
 */
using Vallevan.Windows.Platform;
using Vallevan.Windows.Removal;
using Vallevan.Windows.Rules;

namespace Vallevan.Windows.InstallMonitor {
    public sealed record InstallWatchScope(
        IReadOnlyList<FileRoot>        FileRoots,
        IReadOnlyList<string>          ExcludedPaths,
        IReadOnlySet<string>           ExcludedNames,
        IReadOnlyList<RegistryWatch>   RegistryRoots,
        IReadOnlyList<RegistryKeyRef>  ExcludedKeys,
        IReadOnlyList<RegistryKeyRef>  ValueKeys,
        int MaxEntries) {

        /// <summary>
        /// Default cap on recorded file entries, passed through to MaxEntries when the caller gives
        /// none.
        /// </summary>
        public const int DefaultMaxEntries = 400_000;

        private const RegistryRoot CU = RegistryRoot.CurrentUser;
        private const RegistryRoot LM = RegistryRoot.LocalMachine;

        /// <summary>
        /// Used as ExcludedNames; IsExcluded compares only the last path segment against this set,
        /// ignoring case, so a folder such as App\Cache or App\GPUCache is skipped at any depth
        /// under any root.
        /// </summary>
        public static readonly IReadOnlySet<string> CacheNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "Temp", "Tmp", "Cache", "Caches",
            "Code Cache", "GPUCache", "GrShaderCache", "ShaderCache",
            "DawnCache", "DawnGraphiteCache", "DawnWebGPUCache",
            "Service Worker", "IndexedDB", "CacheStorage",
            "Crashpad", "CrashDumps", "INetCache", "INetCookies",
            "D3DSCache", "DXCache", "GLCache", "NV_Cache",
            "Package Cache", "WindowsApps", "$Recycle.Bin"
        };

        public static InstallWatchScope For(RemovalLocations locations,
            int maxEntries = DefaultMaxEntries) {
            var f = locations.Folders;

            // Depth counts listed levels: SnapshotCollector lists a root's children at depth 1 and
            // descends while depth < Depth, so 3 captures children, grandchildren and
            // great-grandchildren.
            var roots = new List<FileRoot> {
                new(f.ProgramFiles,          3),
                new(f.ProgramFilesX86,       3),
                new(f.ProgramData,           3),
                new(f.RoamingAppData,        3),
                new(f.LocalAppData,          3),
                new(locations.LocalLow,      3),
                new(f.StartMenuPrograms,     3),
                new(f.CommonStartMenuPrograms, 3),
                new(locations.QuickLaunch,   3),
            };
            // Desktops use depth 1, so only their top-level items are recorded.
            roots.AddRange(locations.Desktops.Select(d => new FileRoot(d, 1)));

            // Paths whose contents are skipped by IsExcluded unless the root being walked lies
            // inside them; a root equal to one of these is skipped whole by IsExcludedRoot.
            string[] excludedRoots = {
                f.SystemRoot,
                f.Temp,
                WinPath.Combine(f.RoamingAppData,    "Microsoft"),
                WinPath.Combine(f.LocalAppData,      "Microsoft"),
                WinPath.Combine(f.ProgramData,       "Microsoft"),
                WinPath.Combine(locations.LocalLow,  "Microsoft"),
                WinPath.Combine(f.ProgramFiles,      "WindowsApps"),
                WinPath.Combine(f.LocalAppData,      "Packages"),
                WinPath.Combine(f.ProgramData,       "Package Cache"),
                WinPath.Combine(f.LocalAppData,      @"Google\Chrome\User Data"),
                WinPath.Combine(f.LocalAppData,      @"BraveSoftware\Brave-Browser\User Data"),
                WinPath.Combine(f.LocalAppData,      @"Vivaldi\User Data"),
                WinPath.Combine(f.RoamingAppData,    @"Mozilla\Firefox\Profiles"),
                WinPath.Combine(f.LocalAppData,      @"Mozilla\Firefox\Profiles"),
                WinPath.Combine(f.RoamingAppData,    "Opera Software"),
                WinPath.Combine(f.LocalAppData,      "Opera Software"),
                WinPath.Combine(f.LocalAppData,      "NVIDIA"),
            };

            // The application's own folders are excluded as well.
            var excludedPaths = excludedRoots.Concat(locations.VallevanFolders).ToList();

            // For Uninstall watches these two values are read on each direct subkey only.
            string[] uninstallValues = { "DisplayName", "DisplayVersion" };
            // Roots overlap: Software contains Software\Classes, but the walker skips a child
            // whose key is itself a root, so Classes is walked by its own entry at depth 1 instead
            // of at depth 2 under Software.
            var registryRoots = new List<RegistryWatch> {
                new(LM, @"Software",                         2),
                new(LM, @"Software\WOW6432Node",             2),
                new(CU, @"Software",                         2),
                new(LM, @"Software\Classes",                 1),
                new(CU, @"Software\Classes",                 1),
                new(LM, @"Software\Classes\CLSID",           1),
                new(CU, @"Software\Classes\CLSID",           1),
                new(LM, @"Software\Classes\WOW6432Node\CLSID", 1),
                new(LM, @"Software\Microsoft\Windows\CurrentVersion\Uninstall",                 1, uninstallValues),
                new(LM, @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall",     1, uninstallValues),
                new(CU, @"Software\Microsoft\Windows\CurrentVersion\Uninstall",                 1, uninstallValues),
                new(LM, @"Software\Microsoft\Windows\CurrentVersion\App Paths",                 1),
                new(LM, @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\App Paths",     1),
                new(CU, @"Software\Microsoft\Windows\CurrentVersion\App Paths",                 1),
                new(LM, @"Software\Microsoft\Windows\CurrentVersion\Explorer\ShellIconOverlayIdentifiers", 1),
            };

            // Because IsExcludedKey ignores an exclusion that contains the watch key, LM
            // Software\Microsoft still hides Microsoft under the Software watch but does not hide
            // the Uninstall or App Paths watches beneath it.
            var excludedKeys = new List<RegistryKeyRef> {
                new(LM, @"Software\Microsoft"),
                new(CU, @"Software\Microsoft"),
                new(LM, @"Software\WOW6432Node\Microsoft"),
                new(LM, @"Software\WOW6432Node\Classes"),
                new(LM, @"Software\Policies\Microsoft"),
                new(CU, @"Software\Policies\Microsoft"),
            };

            // Autorun keys are only watched for their values;
            // autoruns are defined by the value, not the subkey
            var valueKeys = new List<RegistryKeyRef> {
                new(CU, @"Software\Microsoft\Windows\CurrentVersion\Run"),
                new(CU, @"Software\Microsoft\Windows\CurrentVersion\RunOnce"),
                new(LM, @"Software\Microsoft\Windows\CurrentVersion\Run"),
                new(LM, @"Software\Microsoft\Windows\CurrentVersion\RunOnce"),
                new(LM, @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run"),
                new(LM, @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\RunOnce"),
                new(CU, @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run"),
                new(LM, @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run"),
                new(LM, @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run32"),
            };

            // Blank roots are dropped, rooted paths get backslashes, and roots that normalize to
            // the same path collapse to the first one listed; excluded paths are cleaned the same
            // way but not deduplicated.
            return new InstallWatchScope(
                roots.Where(r => !string.IsNullOrWhiteSpace(r.Path))
                    .Select(r => r with { Path = Win(r.Path) })
                    .DistinctBy(r => LeftoverMatcher.NormalizePath(r.Path))
                    .ToList(),
                excludedPaths.Where(e => !string.IsNullOrWhiteSpace(e)).Select(Win).ToList(),
                CacheNames,
                registryRoots,
                excludedKeys,
                valueKeys,
                maxEntries);
        }

        /// <summary>
        /// True when the entry's own name is a cache name, or when it lies in an excluded path that
        /// does not also contain the root, e.g. root RoamingAppData excludes
        /// RoamingAppData\Microsoft\X.
        /// </summary>
        public bool IsExcluded(string path, string root) {
            // Trailing separators are trimmed first, otherwise a path like ...\Cache\ would yield
            // an empty file name and miss the set.
            if (ExcludedNames.Contains(WinPath.FileName(path.TrimEnd('\\', '/')))) {
                return true;
            }

            foreach (var excluded in ExcludedPaths) {
                if (RemovalSafety.IsSameOrInside(path, excluded)
                    && !RemovalSafety.IsSameOrInside(root, excluded)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Mutual containment means the root equals an excluded path; a root merely inside one is
        /// still walked.
        /// </summary>
        public bool IsExcludedRoot(string root)
            => ExcludedPaths.Any(e => RemovalSafety.IsSameOrInside(e, root) && RemovalSafety.IsSameOrInside(root, e));

        /// <summary>
        /// Same rule as IsExcluded: an excluded key applies only when it does not also contain the
        /// watch key being walked.
        /// </summary>
        public bool IsExcludedKey(RegistryRoot root, string key, string watch) {
            return ExcludedKeys.Any(e =>
                e.Root == root
                && SameOrInside(key, e.Key)
                && !SameOrInside(watch, e.Key));
        }

        /// <summary>
        /// The appended backslash keeps siblings apart, e.g. Software\MicrosoftEdge is not inside
        /// Software\Microsoft.
        /// </summary>
        private static bool SameOrInside(string key, string parent)
            => key.Equals(parent, StringComparison.OrdinalIgnoreCase)
               || key.StartsWith(parent + @"\", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Only rooted paths have forward slashes converted; other strings are returned unchanged.
        /// </summary>
        private static string Win(string path)
            => WinPath.IsRooted(path) ? path.Replace('/', '\\') : path;
    }
}
