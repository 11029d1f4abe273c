/*
 * Scans a Linux home directory and system locations for cache, log, trash, temp, package and crash
 * data, turns each hit into a Finding, and later carries out the cleanup those findings describe.
 * ScanCoreAsync runs a fixed series of sections, and each section appends findings through the
 * AddDirectory, AddDirectories, AddFileList and AddPrivilegedDirectory helpers or builds one
 * inline. Every finding holds a Payload whose Kind decides which branch of FixOneAsync deletes,
 * truncates or runs a privileged command for it. The journald size-limit finding is the only
 * reversible change: CaptureBeforeAsync saves the drop-in file before it is written, DescribeUndo
 * registers the undo, and UndoAsync writes the saved content back and restarts journald.
 */
using System.CodeDom.Compiler;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.RegularExpressions;
using Vallevan.Core.Scanning;
using Vallevan.Core.Modules;
using Vallevan.Core.Journal;
using Vallevan.Core.Localization;
using Vallevan.Core.Platform;
using Vallevan.Core.Util;
using Vallevan.Linux.Native;

namespace Vallevan.Linux.Modules;

public sealed partial class JunkModule : CareModuleBase, IReversibleModule
{
    /// <summary>
    /// Shared services: home paths, current settings, the unprivileged command runner and the
    /// privileged helper used for root-owned targets.
    /// </summary>
    private readonly PlatformServices _s;

    /// <summary>
    /// Stores the services; the scan and the fixes use nothing else that is injected.
    /// </summary>
    public JunkModule(PlatformServices services) => _s = services;

    /// <summary>
    /// This module id also appears as a literal in JournalLimitFinding, so both places must change
    /// together.
    /// </summary>
    public override string Id => "junk";
    public override string Name => L.T("Gereksiz Dosyalar");
    public override string Description => L.T(
        "Uygulama önbellekleri, küçük resimler, geçici dosyalar, çöp kutusu, paket önbelleği, sistem günlükleri ve eski snap sürümleri.");
    public override ModuleCategory Category => ModuleCategory.Cleanup;

    /// <summary>
    /// Each value selects one branch of FixOneAsync; the scan fixes the Kind when it builds the
    /// finding.
    /// </summary>
    private enum Kind { DirectoryContents, Files, PrivilegedFiles, AptCache, Journal, SnapRevision, Truncate, JournalLimit }

    /// <summary>
    /// Paths is used by DirectoryContents, Files, PrivilegedFiles and Truncate; Snap and Revision
    /// are set only for SnapRevision. The other kinds carry an empty array because their fix runs a
    /// command instead of touching paths.
    /// </summary>
    private sealed record Payload(Kind Kind, IReadOnlyList<string> Paths, string? Snap = null, string? Revision = null);

    /// <summary>
    /// Matched case-insensitively against top-level names under both the cache root and the config
    /// root, so browser profiles and their caches never become findings here.
    /// </summary>
    private static readonly HashSet<string> BrowserCacheDirs = new(StringComparer.OrdinalIgnoreCase)
    {
        "google-chrome", "chromium", "BraveSoftware", "microsoft-edge", "mozilla",
        "opera", "vivaldi", "yandex-browser"
    };

    // Yeniden üretimi zaman alan, bu yüzden öntanımlı olarak kapalı önbellekler
    private static readonly HashSet<string> SlowToRebuild = new(StringComparer.OrdinalIgnoreCase)
    {
        "mesa_shader_cache", "mesa_shader_cache_db", "fontconfig", "tracker3", "tracker",
        "huggingface", "torch", "whisper", "nvidia", "radv_builtin_shaders"
    };

    /// <summary>
    /// Paths relative to an application's config folder; the two entries that contain a slash reach
    /// into nested Service Worker folders through Path.Combine.
    /// </summary>
    private static readonly string[] ElectronCacheDirs =
    {
        "Cache", "Code Cache", "GPUCache", "DawnCache", "DawnGraphiteCache", "DawnWebGPUCache",
        "Service Worker/CacheStorage", "Service Worker/ScriptCache", "CachedData", "CachedExtensionVSIXs"
    };

    /// <summary>"Son N gün içinde" sayılan pencere.</summary>
    public static readonly TimeSpan RecentUseWindow = TimeSpan.FromDays(7);

    /// <summary>
    /// Compared by exact, case-sensitive file name in HasMarker; .sln and .csproj are matched
    /// separately by suffix because their names vary.
    /// </summary>
    private static readonly string[] WorkMarkers =
    {
        ".git", "gradlew", "build.gradle", "build.gradle.kts", "settings.gradle", "settings.gradle.kts",
        "package.json", "Cargo.toml", "pom.xml", "CMakeLists.txt", "go.mod", "pyproject.toml",
        "AndroidManifest.xml"
    };

    /// <summary>
    /// Dizin adı belli olan geliştirici önbellekleri; değer, bulgunun öntanımlı olarak seçili olup olmadığıdır.
    /// </summary>
    private static readonly Dictionary<string, bool> DeveloperCacheDirs = new(StringComparer.OrdinalIgnoreCase)
    {
        ["pip"] = true,
        ["yarn"] = true,
        ["go-build"] = true,
        ["node-gyp"] = true,
        ["pnpm"] = false,
        ["uv"] = false,
        ["pypoetry"] = false,
        ["ms-playwright"] = false,
        ["puppeteer"] = false,
        ["electron"] = false,
        ["electron-builder"] = false,
        ["JetBrains"] = false,
        ["Google"] = false,
        ["Cypress"] = false,
        ["typescript"] = true,
        ["deno"] = false,
        ["bun"] = false,
    };

    /// <summary>
    /// Sections run in a fixed order and only append, so the order of the returned findings follows
    /// the order of the code. Cancellation is checked inside loops and rethrown by the helpers,
    /// while most I/O failures just drop the affected finding.
    /// </summary>
    protected override async Task<IReadOnlyList<Finding>> ScanCoreAsync(
        IProgress<ScanProgress>? progress, List<string> warnings, CancellationToken ct)
    {
        var findings = new List<Finding>();
        var home = _s.Paths.Home;
        var xdgCache = Environment.GetEnvironmentVariable("XDG_CACHE_HOME");
        // An empty XDG_CACHE_HOME counts as unset and falls back to ~/.cache, per the XDG rule.
        var cacheRoot = xdgCache is { Length: > 0 } ? xdgCache : Path.Combine(home, ".cache");
        // Read once, so every developer-cache section in this scan agrees even if settings change
        // meanwhile.
        var includeDev = _s.Settings.Current.IncludeDeveloperCaches;

        // --- Küçük resim önbelleği --------------------------------------------------------------------
        progress?.Report(new ScanProgress(L.T("Küçük resim önbelleği")));
        // Handled before the loop below, which skips "thumbnails" so this folder is not reported
        // twice; the default minBytes of 1 reports it whenever it holds any bytes.
        AddDirectory(findings, Path.Combine(cacheRoot, "thumbnails"),
            L.T("Önbellekler"), L.T("Küçük resim önbelleği"),
            L.T("Dosya yöneticisinin ürettiği önizlemeler; gerektiğinde yeniden oluşturulur."),
            true, ct);

        // --- Uygulama önbellekleri (geliştirici dışındakiler) -----------------------------------------
        foreach (var dir in DirectoryWalker.TopLevelDirectories(cacheRoot))
        {
            // Each directory may need a full size walk, so cancellation is checked before each
            // one.
            ct.ThrowIfCancellationRequested();
            var name = dir.Name;
            // Browser caches are left out entirely.
            if (name == "thumbnails" || BrowserCacheDirs.Contains(name)) continue;
            progress?.Report(new ScanProgress(L.T($"Önbellek: {name}")));

            // A known developer cache is reported only here, with its table value as the default
            // selection.
            if (DeveloperCacheDirs.TryGetValue(name, out var recommended))
            {
                // With developer caches turned off, the finding is skipped, but the continue below
                // still runs.
                if (includeDev)
                    AddDirectory(findings, dir.FullName, L.T("Geliştirici önbellekleri"), name,
                        L.T("Geliştirici aracı önbelleği; silinirse ilk kullanımda yeniden indirilir."),
                        recommended, ct, minBytes: 1024 * 1024, deferIfRecent: true);
                // This keeps a developer cache from falling through to the generic branch and
                // being offered as a plain app cache when includeDev is off.
                continue;
            }

            // Slow-to-rebuild caches are still offered, only unselected and with a warning detail.
            var risky = SlowToRebuild.Contains(name);
            // Checked before the generic branch, so a folder that looks like a project is always
            // reported unselected, even if its name is in SlowToRebuild.
            if (LooksLikeWorkDirectory(dir.FullName))
            {
                // Same 1 MiB floor and recent-use deferral as the other cache findings, but never
                // selected by default.
                AddDirectory(findings, dir.FullName, L.T("Önbellekteki çalışma klasörleri"), name,
                    L.T("Önbellek değil, bir proje ya da çalışma klasörüne benziyor (başka bir programın derleme ya da dağıtım klasörü olabilir); silmeden önce içine bakın."),
                    false, ct, minBytes: 1024 * 1024, deferIfRecent: true);
                continue;
            }
            // Folders under 1 MiB are dropped; RecentlyUsed decides DeferInAutoCare from the
            // newest write time.
            AddDirectory(findings, dir.FullName, L.T("Uygulama önbellekleri"), name,
                risky ? L.T("Yeniden üretimi zaman alır; gerekmedikçe silmeyin.") : L.T("Uygulama önbelleği; silinmesi güvenlidir."),
                !risky, ct, minBytes: 1024 * 1024, deferIfRecent: true);
        }

        // --- Home'daki bilinen geliştirici önbellek yolları -------------------------------------------
        if (includeDev)
        {
            (string Path, string Title, bool Selected)[] devPaths =
            {
                (Path.Combine(home, ".npm", "_cacache"), L.T("npm önbelleği"), true),
                (Path.Combine(home, ".gradle", "caches"), L.T("Gradle önbelleği"), false),
                (Path.Combine(home, ".nuget", "packages"), L.T("NuGet paket önbelleği"), false),
                (Path.Combine(home, ".cargo", "registry"), L.T("Cargo kayıt önbelleği"), false),
                (Path.Combine(home, ".m2", "repository"), L.T("Maven deposu"), false),
                (Path.Combine(home, ".pub-cache"), L.T("Dart/Flutter pub önbelleği"), false),
                (Path.Combine(home, ".local", "share", "pnpm", "store"), L.T("pnpm deposu"), false),
                (Path.Combine(home, ".android", "cache"), L.T("Android SDK önbelleği"), true),
            };
            // Missing paths are skipped silently inside AddDirectory, so listing a tool that is
            // not installed costs nothing.
            foreach (var (path, title, selected) in devPaths)
            {
                progress?.Report(new ScanProgress(title));
                AddDirectory(findings, path, L.T("Geliştirici önbellekleri"), title,
                    L.T("Silinirse ilk derlemede yeniden indirilir; çevrimdışı derleme bozulur."),
                    selected, ct, minBytes: 1024 * 1024, deferIfRecent: true);
            }
        }

        // --- İç içe önbellekler: ~/.config altındaki Electron uygulamaları ----------------------------
        var xdgConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // Same XDG fallback rule as the cache root, applied to the config root.
        var configRoot = xdgConfig is { Length: > 0 } ? xdgConfig : Path.Combine(home, ".config");
        foreach (var app in DirectoryWalker.TopLevelDirectories(configRoot))
        {
            ct.ThrowIfCancellationRequested();
            // Browsers keep their config-side caches too.
            if (BrowserCacheDirs.Contains(app.Name)) continue;
            // Only cache subfolders that exist are kept; an app with none of them yields no
            // finding.
            var cacheDirs = ElectronCacheDirs.Select(c => Path.Combine(app.FullName, c)).Where(Directory.Exists).ToList();
            if (cacheDirs.Count == 0) continue;
            progress?.Report(new ScanProgress(L.T($"Uygulama önbelleği: {app.Name}")));
            // All of one app's cache folders are merged into a single finding; cacheDirs is
            // non-empty here, which AddDirectories relies on for its id and path.
            AddDirectories(findings, cacheDirs, L.T("Uygulama önbellekleri"), L.T($"{app.Name} (Electron önbelleği)"),
                L.T("Uygulamanın web önbelleği; silinmesi güvenlidir, ilk açılış biraz yavaşlar."),
                true, ct, minBytes: 1024 * 1024, deferIfRecent: true);
        }

        // --- İç içe önbellekler: flatpak ve snap uygulamaları -----------------------------------------
        foreach (var app in DirectoryWalker.TopLevelDirectories(Path.Combine(home, ".var", "app")))
        {
            // Flatpak apps keep their cache under ~/.var/app/<app>/cache.
            var cache = Path.Combine(app.FullName, "cache");
            // Substring tests, so "chrom" also excludes chrome and chromium ids and "firefox"
            // excludes any id that contains it.
            if (Directory.Exists(cache) && !app.Name.Contains("firefox", StringComparison.OrdinalIgnoreCase)
                && !app.Name.Contains("chrom", StringComparison.OrdinalIgnoreCase))
            {
                AddDirectory(findings, cache, L.T("Uygulama önbellekleri"), L.T($"{app.Name} (flatpak önbelleği)"),
                    L.T("Flatpak uygulamasının önbellek klasörü."), true, ct, minBytes: 1024 * 1024, deferIfRecent: true);
            }
        }
        foreach (var snapDir in DirectoryWalker.TopLevelDirectories(Path.Combine(home, "snap")))
        {
            // Exact snap names only; a snap with another name is scanned even if it is a browser.
            if (snapDir.Name is "firefox" or "chromium" or "brave" or "opera" or "thunderbird") continue;
            // The path scanned inside each snap folder is common/.cache.
            var cache = Path.Combine(snapDir.FullName, "common", ".cache");
            if (Directory.Exists(cache))
                AddDirectory(findings, cache, L.T("Uygulama önbellekleri"), L.T($"{snapDir.Name} (snap önbelleği)"),
                    L.T("Snap uygulamasının önbellek klasörü."), true, ct, minBytes: 1024 * 1024, deferIfRecent: true);
        }

        // --- Günlük dosyaları (yalnızca geliştirici araçlarının) --------------------------------------
        if (includeDev)
        {
            // Collected only when developer caches are included.
            var logFiles = new List<string>();
            // Every file under the npm log folder is taken, with no extension filter.
            var npmLogs = Path.Combine(home, ".npm", "_logs");
            if (Directory.Exists(npmLogs)) logFiles.AddRange(DirectoryWalker.EnumerateFiles(npmLogs, ct: ct)
                .Select(x => x.Path));
            // In the Gradle daemon folder, only files ending in ".log" are taken, compared
            // case-sensitively.
            var gradle = Path.Combine(home, ".gradle", "daemon");
            if (Directory.Exists(gradle))
                logFiles.AddRange(DirectoryWalker.EnumerateFiles(gradle, ct: ct)
                    .Where(x => x.Name.EndsWith(".log", StringComparison.Ordinal)).Select(x => x.Path));
            // AddFileList drops the finding when the list is empty or every file reads as zero
            // bytes.
            AddFileList(findings, logFiles, L.T("Geliştirici önbellekleri"), L.T("Geliştirici günlükleri (npm, Gradle)"),
                L.T("Derleme araçlarının günlük dosyaları."), true);
        }

        // --- Oturum hata günlükleri -------------------------------------------------------------------
        var xsessionErrors = Path.Combine(home, ".xsession-errors");
        // The live session log is truncated rather than deleted, since an open session may still
        // be writing to it.
        if (File.Exists(xsessionErrors))
        {
            // If the length cannot be read it stays 0, so no finding is made.
            long len = 0;
            // Failures while reading the length are ignored.
            try { len = new FileInfo(xsessionErrors).Length; } catch { }
            // Only files over 512 KiB (524288 bytes) are offered.
            if (len > 512 * 1024)
                findings.Add(new Finding
                {
                    Id = "xsession", ModuleId = Id, Group = L.T("Geçici dosyalar"),
                    Title = L.T("Oturum hata günlüğü (.xsession-errors)"),
                    Detail = L.T("Masaüstü oturumunun uyarı çıktısı; içeriği sıfırlanır."),
                    Path = xsessionErrors, SizeBytes = len,
                    Payload = new Payload(Kind.Truncate, new[] { xsessionErrors }),
                });
        }
        // The previous session's file is deleted outright through Kind.Files.
        var xsessionOld = Path.Combine(home, ".xsession-errors.old");
        if (File.Exists(xsessionOld))
            AddFileList(findings, new[] { xsessionOld }, L.T("Geçici dosyalar"),
                L.T("Eski oturum günlüğü"), L.T("Önceki oturumun hata çıktısı."), true);

        // --- Döndürülmüş (sıkıştırılmış / numaralı) sistem günlükleri ---------------------------------
        progress?.Report(new ScanProgress(L.T("Sistem günlükleri (döndürülmüş)")));
        // Only checked when /var/log exists.
        if (Directory.Exists("/var/log"))
        {
            // The journal and private subtrees are excluded from the walk; IsRotatedLog then keeps
            // only archive or numbered names.
            var rotated = DirectoryWalker.EnumerateFiles("/var/log",
                    new WalkOptions().ExcludePaths(new[] { "/var/log/journal", "/var/log/private" }), ct)
                .Where(x => IsRotatedLog(x.Name)).ToList();
            // All rotated logs become one elevated finding, and its PrivilegedFiles paths all lie
            // under /var/log/, which FixOneAsync's root filter allows.
            if (rotated.Count > 0)
                findings.Add(new Finding
                {
                    Id = "rotated-logs", ModuleId = Id, Group = L.T("Sistem"),
                    Title = L.T($"Döndürülmüş günlükler ({rotated.Count} dosya)"),
                    Detail = L.T("logrotate'in sıkıştırıp arşivlediği eski günlükler (syslog.1, kern.log.2.gz...). Güncel günlüklere dokunulmaz."),
                    Path = "/var/log", SizeBytes = rotated.Sum(x => x.Length), ItemCount = rotated.Count,
                    Items = rotated.Select(x => x.Path).ToList(), RequiresElevation = true,
                    Payload = new Payload(Kind.PrivilegedFiles, rotated.Select(x => x.Path).ToList()),
                });
        }

        // Progress is reported before the trash folders are gathered.
        progress?.Report(new ScanProgress(L.T("Çöp kutusu")));
        // The home trash is always listed; AddDirectory skips it later if it does not exist.
        var trashDirs = new List<string>();
        var xdgData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // Trash goes under XDG_DATA_HOME/Trash, or ~/.local/share/Trash when that variable is
        // empty or unset.
        trashDirs.Add(Path.Combine(xdgData is { Length: > 0 } ? xdgData : Path.Combine(home, ".local", "share"), "Trash"));
        // The uid names per-volume trash folders and later separates own crash reports from system
        // ones.
        var uid = ProcFs.CurrentUid();
        // Each mounted volume is checked for a per-user trash folder.
        foreach (var volume in LinuxSystemInfoProvider.Volumes())
        {
            // A volume mounted at /mnt/data with uid 1000 gives /mnt/data/.Trash-1000.
            var t = Path.Combine(volume.MountPoint, ".Trash-" + uid);
            // Only volume trash folders that exist are added.
            if (Directory.Exists(t)) trashDirs.Add(t);
        }
        // Each trash folder becomes its own finding.
        foreach (var trash in trashDirs)
        {
            // Volume trash titles show the mount point, taken as the parent of the .Trash-uid
            // folder. minBytes 1 drops empty trash, and PersonalData marks the contents as user
            // files rather than caches.
            AddDirectory(findings, trash, L.T("Çöp kutusu"),
                trash.Contains("/.Trash-") ? L.T($"Çöp kutusu ({Path.GetDirectoryName(trash)})") : L.T("Çöp kutusu"),
                L.T("Çöpe atılmış dosyalar kalıcı olarak silinir."), true, ct, minBytes: 1, personalData: true);
        }

        // --- Geçici dosyalar: /tmp ve /var/tmp'de eşik yaşından büyük, başkasına ait olmayanlar ------
        progress?.Report(new ScanProgress(L.T("Geçici dosyalar")));
        // Runs an external find, so it is awaited; it adds at most one finding.
        await AddTempFilesAsync(findings, ct).ConfigureAwait(false);

        // --- apt paket önbelleği ----------------------------------------------------------------------
        if (CommandRunner.IsAvailable("apt-get") && Directory.Exists("/var/cache/apt/archives"))
        {
            // This block runs only when apt-get exists and the archives folder is present.
            progress?.Report(new ScanProgress(L.T("APT paket önbelleği")));
            // Measured only for display; the fix runs apt-get clean instead of deleting these
            // paths.
            var size = FolderSizer.Measure("/var/cache/apt/archives", ct: ct);
            // The item count comes from the same measurement.
            var count = size.Files;
            // An empty archive folder produces no finding.
            if (size.Bytes > 0)
                findings.Add(new Finding
                {
                    Id = "apt-cache", ModuleId = Id, Group = L.T("Sistem"),
                    Title = L.T("APT paket önbelleği"),
                    Detail = L.T("İndirilmiş .deb paketleri; kurulum bittikten sonra gerekmez (apt-get clean)."),
                    Path = "/var/cache/apt/archives", SizeBytes = size.Bytes, ItemCount = count, RequiresElevation = true,
                    Payload = new Payload(Kind.AptCache, Array.Empty<string>()),
                });
        }

        // --- systemd günlüğü --------------------------------------------------------------------------
        if (CommandRunner.IsAvailable("journalctl"))
        {
            // This block runs only when journalctl is available.
            progress?.Report(new ScanProgress(L.T("Sistem günlükleri")));
            // Returns 0 if journalctl fails, which keeps the finding below from being offered.
            var usage = await JournalUsageAsync(ct).ConfigureAwait(false);
            // Used only for the detail text here; the fix reads the setting again when it runs.
            var keepDays = _s.Settings.Current.JournalKeepDays;
            // Offered only above 32 MiB (33554432 bytes).
            if (usage > 32 * 1024 * 1024)
                findings.Add(new Finding
                {
                    Id = "journal", ModuleId = Id, Group = L.T("Sistem"),
                    Title = L.T("Sistem günlükleri (journal)"),
                    Detail = L.T($"{keepDays} günden eski günlük kayıtları silinir; sorun giderme için yakın geçmiş kalır."),
                    Path = "/var/log/journal", SizeBytes = usage,
                    RequiresElevation = true, Payload = new Payload(Kind.Journal, Array.Empty<string>()),
                });

            // Bir de boyut sınırı koymayan kurulumlar için: temizlik geçmiş duruyordu ama günlük yeniden büyüyordu.
            if (JournaldLimit.ShouldOffer(usage, JournaldLimit.ConfigFiles()
                    .Select(f => ProcFs.ReadText(f) ?? string.Empty)))
                findings.Add(JournalLimitFinding(usage));
        }

        // --- Eski snap sürümleri ----------------------------------------------------------------------
        if (CommandRunner.IsAvailable("snap"))
        {
            // This block runs only when the snap command is available.
            progress?.Report(new ScanProgress(L.T("Eski snap sürümleri")));
            // Lists all installed revisions, including disabled ones.
            var list = await _s.Commands.RunAsync("snap", new[] { "list", "--all" }, ct).ConfigureAwait(false);
            // A failed listing skips the section without a warning.
            if (list.Success)
            {
                // Only revisions whose notes column includes "disabled" are returned.
                foreach (var (name, revision) in ParseDisabledSnaps(list.StdOut))
                {
                    // Snap name core with revision 123 gives /var/lib/snapd/snaps/core_123.snap;
                    // this path is used only for size and display.
                    var path = $"/var/lib/snapd/snaps/{name}_{revision}.snap";
                    // The size stays 0 when the file cannot be read.
                    long size = 0;
                    // The snap file may be unreadable without root.
                    try { size = new FileInfo(path).Length; } catch { }
                    // One finding per disabled revision; its id joins name and revision so that
                    // each is unique.
                    findings.Add(new Finding
                    {
                        Id = $"snap:{name}:{revision}", ModuleId = Id, Group = L.T("Sistem"),
                        Title = L.T($"Eski snap sürümü: {name} (rev {revision})"),
                        Detail = L.T("Geri dönüş için tutulan devre dışı sürüm; güncel sürüm çalışmaya devam eder."),
                        Path = path, SizeBytes = size, RequiresElevation = true,
                        Payload = new Payload(Kind.SnapRevision, Array.Empty<string>(), name, revision),
                    });
                }
            }
        }

        // Crash reports are handled after snaps.
        progress?.Report(new ScanProgress(L.T("Çökme raporları")));
        // Uses the uid read earlier to split own reports from other accounts' reports.
        await AddCrashReportsAsync(findings, uid, ct).ConfigureAwait(false);
        // Core dumps are listed as one elevated finding when the folder has any files.
        AddPrivilegedDirectory(findings, "/var/lib/systemd/coredump", L.T("Sistem"),
            L.T("Çekirdek dökümleri (coredump)"),
            L.T("Çöken programların bellek dökümleri; hata ayıklamıyorsanız gereksizdir."),
            ct);

        // Returns the findings in the order the sections added them.
        return findings;
    }

    /// <summary>
    /// Measures one folder and adds a DirectoryContents finding. Cancellation is rethrown, any
    /// other measuring error drops the finding, and a folder under minBytes is dropped unless
    /// includeEmpty is set.
    /// </summary>
    private void AddDirectory(List<Finding> findings, string dir, string group, string title, string detail, bool selected,
        CancellationToken ct, long minBytes = 1, bool includeEmpty = false, bool personalData = false, bool deferIfRecent = false)
    {
        // A missing folder adds nothing.
        if (!Directory.Exists(dir)) return;
        // Declared before the try so the catches can leave it unassigned.
        FolderSize size;
        // Measuring may throw for unreadable folders.
        try { size = FolderSizer.Measure(dir, ct: ct); }
        catch (OperationCanceledException) { throw; }
        catch { return; }
        // With the default minBytes of 1, an empty folder is skipped.
        if (size.Bytes < minBytes && !includeEmpty) return;
        // The id is "dir:" plus the path, which is unique as long as each folder is added once.
        findings.Add(new Finding
        {
            Id = "dir:" + dir, ModuleId = Id, Group = group, Title = title, Detail = detail, Path = dir,
            SizeBytes = size.Bytes, ItemCount = size.Files, SelectedByDefault = selected, PersonalData = personalData,
            DeferInAutoCare = deferIfRecent && RecentlyUsed(size, DateTime.UtcNow),
            Payload = new Payload(Kind.DirectoryContents, new[] { dir }),
        });
    }

    /// <summary>
    /// Merges several folders into one finding. Sizes and file counts are summed, and the newest
    /// write time is the latest of all. A folder that fails to measure adds nothing, but the others
    /// still count. dirs must be non-empty because dirs[0] supplies the id and the path.
    /// </summary>
    private void AddDirectories(List<Finding> findings, IReadOnlyList<string> dirs, string group, string title, string detail,
        bool selected, CancellationToken ct, long minBytes = 1, bool deferIfRecent = false)
    {
        // Running byte total across all folders.
        long bytes = 0;
        // Running file count across all folders.
        int files = 0;
        // default means no write time seen yet; RecentlyUsed treats that as not recent.
        DateTime newest = default;
        // Each folder is measured on its own.
        foreach (var dir in dirs)
        {
            // A failure in one folder does not stop the others.
            try
            {
                // Same measurement helper as AddDirectory.
                var size = FolderSizer.Measure(dir, ct: ct);
                // Bytes are summed.
                bytes += size.Bytes;
                // File counts are summed.
                files += size.Files;
                // Keeps the latest write time across all folders.
                if (size.NewestWriteUtc > newest) newest = size.NewestWriteUtc;
            }
            catch (OperationCanceledException) { throw; }
            catch { }
        }
        // The minBytes test applies to the combined total, so small folders can pass together.
        if (bytes < minBytes) return;
        // The synthetic FolderSize lets RecentlyUsed judge the whole group at once.
        findings.Add(new Finding
        {
            Id = "dirs:" + dirs[0], ModuleId = Id, Group = group, Title = title, Detail = detail, Path = dirs[0],
            SizeBytes = bytes, ItemCount = files, SelectedByDefault = selected,
            DeferInAutoCare = deferIfRecent && RecentlyUsed(new FolderSize(bytes, files, newest), DateTime.UtcNow),
            Payload = new Payload(Kind.DirectoryContents, dirs),
        });
    }

    /// <summary>
    /// Sums the file lengths and adds one Files finding. Unreadable files count as 0 bytes but stay
    /// in the list and the item count.
    /// </summary>
    private void AddFileList(List<Finding> findings, IReadOnlyList<string> files, string group, string title, string detail, bool selected)
    {
        // An empty list adds nothing.
        if (files.Count == 0) return;
        // Running byte total.
        long bytes = 0;
        // Each file's length is read separately.
        foreach (var file in files)
        {
            // A missing or unreadable file adds 0 bytes.
            try { bytes += new FileInfo(file).Length; } catch { }
        }
        // No finding if every file reads as zero.
        if (bytes == 0) return;
        // files[0] supplies the id and the path, which is why the empty case returns early above.
        findings.Add(new Finding
        {
            Id = "files:" + files[0], ModuleId = Id, Group = group, Title = title, Detail = detail, Path = files[0],
            SizeBytes = bytes, ItemCount = files.Count, Items = files, SelectedByDefault = selected,
            Payload = new Payload(Kind.Files, files),
        });
    }

    /// <summary>
    /// Klasöre son <see cref="RecentUseWindow"/> içinde yazılmış mı.
    /// </summary>
    public static bool RecentlyUsed(FolderSize size, DateTime nowUtc)
        => size.NewestWriteUtc != default && nowUtc - size.NewestWriteUtc < RecentUseWindow;

    /// <summary>
    /// Dizin bir önbellek değil de bir proje ya da çalışma klasörüne mi benziyor: mktemp son eki, tarih damgası
    /// ya da kendisinde veya bir alt dizininde proje işaret dosyası (.git, .sln, .csproj...).
    /// </summary>
    public static bool LooksLikeWorkDirectory(string path)
    {
        // Looks at no more than the first 500 entries of a folder, so large caches stay cheap to
        // check; an I/O or permission error counts as no marker.
        static bool HasMarker(string dir)
        {
            // Access errors are caught below.
            try
            {
                // The take limit bounds the cost of this check.
                foreach (var entry in Directory.EnumerateFileSystemEntries(dir).Take(500))
                {
                    // Compared by name only, so a marker may be a file or a folder.
                    var name = Path.GetFileName(entry);
                    // Exact, case-sensitive match against WorkMarkers.
                    if (WorkMarkers.Contains(name, StringComparer.Ordinal)) return true;
                    // Any .sln or .csproj, in any letter case, counts as a marker.
                    if (name.EndsWith(".sln", StringComparison.OrdinalIgnoreCase)
                        || name.EndsWith(".csproj", StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            // Reached when no entry matched or enumeration failed.
            return false;
        }

        // Without TrimEnd, a path ending in '/' would give an empty file name.
        var baseName = Path.GetFileName(path.TrimEnd('/'));
        // mktemp son ekleri: python-c47vvXaciYiG11, ImageIO_vDrManc3
        var suffix = MktempSuffix().Match(baseName);
        // The suffix must mix upper- and lower-case letters: "foo_AbCdEf" counts, while an
        // all-lowercase "foo-abcdef" or all-digit "app-123456" does not, which spares ordinary
        // names such as version tags.
        if (suffix.Success && suffix.Groups[1].Value.Any(char.IsUpper) && suffix.Groups[1].Value.Any(char.IsLower))
            return true;
        // A standalone eight-digit yyyymmdd stamp starting with 20 marks the folder as work;
        // digits on either side stop the match.
        if (DateStamp().IsMatch(baseName)) return true;

        // Marker in the folder itself.
        if (HasMarker(path)) return true;
        // Bir alt düzeydeki klasörlere de bakılır; sembolik bağlar atlanır.
        try
        {
            // Only the first 50 subfolders are checked, each with HasMarker's own 500-entry limit.
            foreach (var child in new DirectoryInfo(path).EnumerateDirectories().Take(50))
            {
                // Symbolic links report ReparsePoint here and are skipped, so the check never
                // follows a link elsewhere.
                if (child.Attributes.HasFlag(FileAttributes.ReparsePoint)) continue;
                // One level down only; deeper folders are not inspected.
                if (HasMarker(child.FullName)) return true;
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        // No stamp, suffix or marker was found.
        return false;
    }

    /// <summary>
    /// Captures 6 to 12 letters or digits after the last '-', '_' or '.' at the end of the name.
    /// </summary>
    [GeneratedRegex(@"[-_.]([A-Za-z0-9]{6,12})$")]
    private static partial Regex MktempSuffix();

    /// <summary>
    /// Month 01–12 and day 01–31 are checked, but month and day are not checked against each other.
    /// </summary>
    [GeneratedRegex(@"(?<!\d)20\d{2}(0[1-9]|1[0-2])(0[1-9]|[12]\d|3[01])(?!\d)")]
    private static partial Regex DateStamp();

    /// <summary>
    /// Geçici dosya taraması: yalnızca size ait düz dosyalar; sembolik bağlar, soketler, FIFO'lar
    /// ve aygıtlar hiç dikkate alınmaz.
    /// </summary>
    private async Task AddTempFilesAsync(List<Finding> findings, CancellationToken ct)
    {
        // Without find, no temp finding is made.
        if (!CommandRunner.IsAvailable("find")) return;
        // A negative setting is clamped to 0; "-mtime +N" matches files whose age in whole 24-hour
        // periods is more than N.
        var days = Math.Max(0, _s.Settings.Current.TempFileAgeDays);
        // Passed to "-user" so only files owned by the current account are listed.
        var user = Environment.UserName;
        // "-xdev" keeps find on the filesystem of each start folder, "-type f" limits it to
        // regular files, and "-printf" prints "size<TAB>path" per line for the parser below.
        var r = await _s.Commands.RunAsync("find", new[]
        {
            "/tmp", "/var/tmp", "-xdev", "-user", user, "-type", "f", "-mtime", $"+{days}", "-printf", "%s\t%p\n"
        }, ct).ConfigureAwait(false);

        // Holds each size and path pair.
        var items = new List<(long Size, string Path)>();
        // Lines printed by find; an error exit is not checked, so whatever it printed is still
        // used.
        foreach (var line in r.StdOutLines)
        {
            // The first tab splits the size from the path.
            var tab = line.IndexOf('\t');
            // A line with no tab, a tab at the start or a non-numeric size is skipped.
            if (tab <= 0 || !long.TryParse(line[..tab], out long size)) continue;
            // The rest of the line is the path, tabs included.
            var path = line[(tab + 1)..];
            // X11, ICE and systemd private-tmp areas are left alone even when the files are old
            // and owned by the user.
            if (path.Contains("/.X11-unix/") || path.Contains("/.ICE-unix/") || path.Contains("/systemd-private-")) continue;
            // Adds the parsed pair.
            items.Add((size, path));
        }
        // Nothing old enough, so no finding.
        if (items.Count == 0) return;
        // One finding for all temp files; the title shows the day threshold actually used.
        findings.Add(new Finding
        {
            Id = "temp", ModuleId = Id, Group = L.T("Geçici dosyalar"), Title = L.T($"/tmp ve /var/tmp ({days} günden eski)"),
            Detail = L.T("Size ait, uzun süredir dokunulmamış geçici dosyalar."),
            Path = "/tmp", SizeBytes = items.Sum(f => f.Size), ItemCount = items.Count,
            Items = items.Select(f => f.Path).ToList(), Payload = new Payload(Kind.Files, items.Select(f => f.Path).ToList()),
        });
    }

    /// <summary>
    /// Çöküş raporları: size ait olanlar doğrudan, başka hesaplara ait olanlar yetkiyle silinir.
    /// </summary>
    private async Task AddCrashReportsAsync(List<Finding> findings, int uid, CancellationToken ct)
    {
        // Needs both the crash folder and find.
        if (!Directory.Exists("/var/crash") || !CommandRunner.IsAvailable("find")) return;
        // Only regular files directly in /var/crash; each line is "size<TAB>owner uid<TAB>path".
        var list = await _s.Commands.RunAsync("find", new[] { "/var/crash", "-maxdepth", "1", "-type", "f", "-printf", "%s\t%U\t%p\n" }, ct)
            .ConfigureAwait(false);
        // Files owned by the current uid.
        var mine = new List<(long Size, string Path)>();
        // Files owned by any other account.
        var system = new List<(long Size, string Path)>();
        // One output line per file.
        foreach (var line in list.StdOutLines)
        {
            // At most three parts, so a tab inside the path stays in the path.
            var parts = line.Split('\t', 3);
            // Lines with missing fields or a non-numeric size or uid are skipped.
            if (parts.Length < 3 || !long.TryParse(parts[0], out long size) || !int.TryParse(parts[1], out int owner)) continue;
            (owner == uid ? mine : system).Add((size, parts[2]));
        }
        // Own reports are deleted without elevation through Kind.Files.
        if (mine.Count > 0)
            findings.Add(new Finding
            {
                Id = "crash-own", ModuleId = Id, Group = L.T("Sistem"), Title = L.T("Çökme raporları (kendi)"),
                Detail = L.T("Apport'un topladığı çökme kayıtları."), Path = "/var/crash",
                SizeBytes = mine.Sum(f => f.Size), ItemCount = mine.Count, Items = mine.Select(f => f.Path).ToList(),
                Payload = new Payload(Kind.Files, mine.Select(f => f.Path).ToList()),
            });
        // Other owners' reports need elevation and go through PrivilegedFiles; /var/crash/ is an
        // allowed root there.
        if (system.Count > 0)
            findings.Add(new Finding
            {
                Id = "crash-sys", ModuleId = Id, Group = L.T("Sistem"), Title = L.T("Çökme raporları (sistem)"),
                Detail = L.T("Sistem süreçlerine ait çökme kayıtları; silmek için yetki gerekir."), Path = "/var/crash",
                SizeBytes = system.Sum(f => f.Size), ItemCount = system.Count, Items = system.Select(f => f.Path).ToList(),
                RequiresElevation = true, Payload = new Payload(Kind.PrivilegedFiles, system.Select(f => f.Path).ToList()),
            });
    }

    /// <summary>
    /// Lists every file under a root-owned folder for one elevated finding. Cancellation is
    /// rethrown; any other listing error, or an empty folder, adds nothing.
    /// </summary>
    private void AddPrivilegedDirectory(List<Finding> findings, string dir, string group, string title, string detail, CancellationToken ct)
    {
        // A missing folder adds nothing.
        if (!Directory.Exists(dir)) return;
        // Declared outside the try so the catches can return.
        List<FileEntry> files;
        // The full list is kept because the privileged delete takes explicit paths.
        try { files = DirectoryWalker.EnumerateFiles(dir, ct: ct).ToList(); }
        catch (OperationCanceledException) { throw; }
        catch { return; }
        // An empty folder adds nothing.
        if (files.Count == 0) return;
        // The id prefix "pdir:" keeps these apart from the "dir:" ids made by AddDirectory.
        findings.Add(new Finding
        {
            Id = "pdir:" + dir, ModuleId = Id, Group = group, Title = title, Detail = detail, Path = dir,
            SizeBytes = files.Sum(f => f.Length), ItemCount = files.Count, Items = files.Select(f => f.Path).ToList(),
            RequiresElevation = true, Payload = new Payload(Kind.PrivilegedFiles, files.Select(f => f.Path).ToList()),
        });
    }

    /// <summary>
    /// Gerçekten döndürülmüş günlükler: yalnızca uzantı belirgin olanlar (arşivler ve numaralı olanlar).
    /// Etkin günlük dosyaları (syslog, auth.log, vb.) hiçbir koşulda önerilmez.
    /// </summary>
    public static bool IsRotatedLog(string name)
        => name.EndsWith(".gz", StringComparison.Ordinal) || name.EndsWith(".xz", StringComparison.Ordinal)
           || name.EndsWith(".zst", StringComparison.Ordinal) || name.EndsWith(".old", StringComparison.Ordinal)
           || System.Text.RegularExpressions.Regex.IsMatch(name, @"\.\d+$");

    /// <summary>
    /// Asks journalctl how much disk the journal uses, in bytes.
    /// </summary>
    private async Task<long> JournalUsageAsync(CancellationToken ct)
    {
        // Runs without elevation; the scan and the journal fix both call this.
        var r = await _s.Commands.RunAsync("journalctl", new[] { "--disk-usage" }, ct).ConfigureAwait(false);
        // A failed command counts as 0 bytes.
        return r.Success ? ParseJournalUsage(r.StdOut) : 0;
    }

    /// <summary>journalctl çıktısı: "Archived and active journals take up 96.0M in the file system."</summary>
    public static long ParseJournalUsage(string output)
    {
        // Finds "take up <number><unit>" anywhere in the output.
        var m = JournalSizeRegex().Match(output);
        // Output without that phrase gives 0.
        if (!m.Success) return 0;
        // A decimal comma becomes a dot so the invariant culture can parse it: "1,5" reads as 1.5.
        var value = double.Parse(m.Groups[1].Value.Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture);
        // Units are binary: "96.0M" gives 96.0 × 1048576 = 100663296 bytes, and "1.5G" gives
        // 1610612736.
        long mult = m.Groups[2].Value.ToUpperInvariant() switch
        {
            "K" => 1024L, "M" => 1024L * 1024, "G" => 1024L * 1024 * 1024, "T" => 1024L * 1024 * 1024 * 1024, _ => 1L,
        };
        // No unit letter means plain bytes; the cast drops any fraction.
        return (long)(value * mult);
    }

    /// <summary>
    /// Matching ignores case, so "take up 96.0m" is read the same way.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"take up ([\d.,]+)\s*([KMGT]?)B?", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex JournalSizeRegex();

    /// <summary>"snap list --all" satırlarından devre dışı (disabled) revizyonları ayıklar.</summary>
    public static IReadOnlyList<(string Name, string Revision)> ParseDisabledSnaps(string output)
    {
        // Rows of (name, revision) for disabled snaps.
        var result = new List<(string, string)>();
        // The first line is the column header, so it is skipped.
        foreach (var line in output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Skip(1))
        {
            // Split on runs of spaces.
            var cols = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Name Version Rev Tracking Publisher Notes
            if (cols.Length >= 6 && cols[^1].Split(',').Contains("disabled"))
                result.Add((cols[0], cols[2]));
        }
        // Empty when no revision is disabled.
        return result;
    }

    /// <summary>
    /// The cast assumes the finding came from this module's scan, since only that sets a Payload of
    /// this type.
    /// </summary>
    protected override async Task<FixOutcome> FixOneAsync(Finding finding, CancellationToken ct)
    {
        // Payload must be non-null and of this module's record type.
        var payload = (Payload)finding.Payload!;
        // Every Kind the scan creates has a branch below.
        switch (payload.Kind)
        {
            // Clears the contents of each folder.
            case Kind.DirectoryContents:
            {
                // Starts from an empty outcome and adds each folder's result, so a failure in one
                // folder does not stop the rest.
                var total = CleanupOutcome.Nothing;
                // Each folder is cleared in turn.
                foreach (var p in payload.Paths)
                    total = total.Plus(FileCleaner.DeleteDirectoryContents(p, ct: ct));
                // Converts the summed result into a FixOutcome.
                return Outcome(finding, total);
            }
            // Plain deletion of user-owned files.
            case Kind.Files:
                // Deletes the listed paths without elevation.
                return Outcome(finding, FileCleaner.DeleteFiles(payload.Paths, ct));
            // Root-owned files go through the privileged helper.
            case Kind.PrivilegedFiles:
            {
                // savunma: yalnızca bilinen köklerde sil
                var roots = new[] { "/var/crash/", "/var/lib/systemd/coredump/", "/var/log/" };
                // Keeps only paths that start with one of the roots, trailing slash included, so
                // "/var/logs/x" or "/var/crash" itself would not pass.
                var allowed = payload.Paths.Where(p => roots.Any(r => p.StartsWith(r, StringComparison.Ordinal))).ToList();
                // When nothing passes the filter, the result is success with 0 bytes freed.
                if (allowed.Count == 0) return new FixOutcome(finding, true, 0, null);
                // One privileged call deletes all allowed paths.
                var r = await _s.Privileged.DeleteFilesAsync(allowed, ct).ConfigureAwait(false);
                // On success, the scan-time size is reported as freed rather than a new
                // measurement.
                return r.Success ? new FixOutcome(finding, true, finding.SizeBytes, null) : new FixOutcome(finding, false, 0, r.ErrorSummary);
            }
            // Empties files in place instead of deleting them.
            case Kind.Truncate:
            {
                // Bytes freed so far.
                long freed = 0;
                // Each path in turn.
                foreach (var p in payload.Paths)
                {
                    // Only I/O and permission errors are caught.
                    try
                    {
                        // The length is read before truncating so the freed size can be reported.
                        var before = new FileInfo(p).Length;
                        // Opening with FileMode.Truncate sets the length to zero; the stream is
                        // closed at once.
                        using (new FileStream(p, FileMode.Truncate, FileAccess.Write)) { }
                        // Counted only after the truncate succeeds.
                        freed += before;
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        // The first failure stops the loop, and the bytes from files already
                        // truncated are still reported.
                        return new FixOutcome(finding, false, freed, ex.Message);
                    }
                }
                // Every file was truncated.
                return new FixOutcome(finding, true, freed, null);
            }
            // Clears the apt archives folder with apt-get clean.
            case Kind.AptCache:
            {
                // The freed amount is measured rather than taken from the scan.
                var before = FolderSizer.Measure("/var/cache/apt/archives", ct: ct).Bytes;
                // Runs apt-get clean with elevation.
                var r = await _s.Privileged.RunAsync("apt-get", new[] { "clean" }, ct).ConfigureAwait(false);
                // On failure, nothing is reported as freed.
                if (!r.Success) return new FixOutcome(finding, false, 0, r.ErrorSummary);
                // Measured again after the clean.
                var after = FolderSizer.Measure("/var/cache/apt/archives", ct: ct).Bytes;
                // Clamped so a folder that grew meanwhile reports 0, not a negative number.
                return new FixOutcome(finding, true, Math.Max(0, before - after), null);
            }
            // Applies the permanent journald size limit.
            case Kind.JournalLimit:
            {
                // CaptureBeforeAsync must run before this, since this write replaces whatever the
                // drop-in held.
                var write = await _s.Privileged.WriteFileAsync(
                    "/etc/systemd/journald.conf.d/90-vallevan.conf", JournaldLimit.DropInContent, ct).ConfigureAwait(false);
                // A failed write stops before journald is restarted.
                if (!write.Success) return new FixOutcome(finding, false, 0, write.ErrorSummary);
                // The restart makes journald apply the new limit now.
                var restart = await _s.Privileged.RunAsync("systemctl", new[] { "restart", "systemd-journald" }, ct).ConfigureAwait(false);
                // Sınır bir sonraki açılışta da geçerli olur; o yüzden bu başarısızlık hatadan çok durum notu.
                return new FixOutcome(finding, true, 0, restart.Success
                    ? null : L.T("Sınır yazıldı; journald yeniden başlatılamadı, bir sonraki açılışta etkin olur."));
            }
            // Deletes journal entries older than the kept number of days.
            case Kind.Journal:
            {
                // Measured before vacuuming so the freed amount can be worked out.
                var before = await JournalUsageAsync(ct).ConfigureAwait(false);
                // The setting is read now and raised to at least 1 day: a JournalKeepDays of 0
                // gives "--vacuum-time=1d".
                var r = await _s.Privileged.RunAsync("journalctl", new[] { $"--vacuum-time={Math.Max(1, _s.Settings.Current.JournalKeepDays)}d" }, ct).ConfigureAwait(false);
                // On failure, nothing is reported as freed.
                if (!r.Success) return new FixOutcome(finding, false, 0, r.ErrorSummary);
                // Measured again after vacuuming.
                var after = await JournalUsageAsync(ct).ConfigureAwait(false);
                // The difference is clamped at zero.
                return new FixOutcome(finding, true, Math.Max(0, before - after), null);
            }
            // Removes one disabled snap revision.
            case Kind.SnapRevision:
            {
                // Snap and Revision were set at scan for this Kind; the call gets a 5-minute
                // timeout.
                var r = await _s.Privileged.RunAsync("snap", new[] { "remove", payload.Snap!, "--revision", payload.Revision! },
                    ct, TimeSpan.FromMinutes(5)).ConfigureAwait(false);
                // On success, the scan-time file size is reported as freed.
                return r.Success ? new FixOutcome(finding, true, finding.SizeBytes, null)
                    : new FixOutcome(finding, false, 0, r.ErrorSummary);
            }
            // Only reached if a Kind has no branch above.
            default:
                // Returns a failed outcome.
                return new FixOutcome(finding, false, 0, L.T("Bilinmeyen tür."));
        }
    }

    /// <summary>
    /// Full success reports the bytes freed. A partial run counts as success only if at least one
    /// file was deleted, and its message gives the error count and the first failed path cut to 80
    /// characters.
    /// </summary>
    private static FixOutcome Outcome(Finding f, CleanupOutcome o)
        => o.Success
            ? new FixOutcome(f, true, o.BytesFreed, null)
            : new FixOutcome(f, o.FilesDeleted > 0, o.BytesFreed, L.T($"{o.Errors.Count} dosya silinemedi (ör. {PathUtil.Ellipsize(o.Errors[0], 80)})"));

    /// <summary>
    /// Only findings whose Path is an existing folder get the reveal action; file findings such as
    /// the session log get none.
    /// </summary>
    public override IReadOnlyList<FindingAction> GetActions(Finding finding)
        => finding.Path != null && Directory.Exists(finding.Path)
            ? new[] { new FindingAction("reveal", L.T("Klasörü aç")) }
            : Array.Empty<FindingAction>();

    /// <summary>
    /// Only the "reveal" action is handled; any other id, or a failed open, gives a failure result.
    /// </summary>
    public override Task<ActionResult> RunActionAsync(Finding finding, FindingAction action, CancellationToken ct)
        => Task.FromResult(action.Id == "reveal" && ShellOpener.Open(finding.Path)
            ? ActionResult.Ok(null) : ActionResult.Fail(L.T("Açılamadı.")));

    /// <summary>journald için kalıcı bir boyut sınırı öneren bulgu.</summary>
    public static Finding JournalLimitFinding(long journalBytes)
        => new()
        {
            Id = "journald-limit", ModuleId = "junk", Group = L.T("Sistem"),
            Title = L.T("Sistem günlüğüne kalıcı boyut sınırı yok"),
            Detail = L.T($"Günlükler şu an {SizeFormatter.Format(journalBytes)} yer kaplıyor ve hiçbir journald ayarında SystemMaxUse yok; temizlense de yeniden büyür.")
                + " " + L.F("Uygulanırsa {0} yazılır (SystemMaxUse={1}) ve journald yeniden başlatılır: en eski kayıtlar {1}B'ı aşınca kendiliğinden silinir.",
                    "/etc/systemd/journald.conf.d/90-vallevan.conf", "500M")
                + " " + L.T("Değişiklikler'den geri alınabilir."),
            Path = "/etc/systemd/journald.conf.d/90-vallevan.conf",
            RequiresElevation = true,
            SelectedByDefault = false,
            SafeToAutoApply = false,
            Payload = new Payload(Kind.JournalLimit, Array.Empty<string>()),
        };

    /// <summary>
    /// Sınır dosyasının önceki içeriğini geri alma için saklar.
    /// </summary>
    public Task<JsonElement?> CaptureBeforeAsync(Finding finding, FindingAction action, CancellationToken ct)
    {
        // A non-matching payload gives a null snapshot below.
        var payload = finding.Payload as Payload;
        // Reads the drop-in's current content before it is overwritten; when there is no earlier
        // file, PreviousContent can be null.
        return Task.FromResult<JsonElement?>(payload?.Kind == Kind.JournalLimit
            ? JournalJson.ToElement(new JournaldLimitUndo(Vallevan.Linux.Native.ProcFs.ReadText("/etc/systemd/journald.conf.d/90-vallevan.conf"))) : null);
    }

    /// <summary>
    /// Registers undo data for this module's changes.
    /// </summary>
    public UndoInfo? DescribeUndo(AppliedChange change)
    {
        // Only journal-limit changes qualify.
        var payload = change.Finding.Payload as Payload;
        // Failed applies and every other Kind are not undoable.
        if (payload?.Kind != Kind.JournalLimit || !change.Success) return null;
        // A missing or unreadable snapshot becomes an empty one, which UndoAsync treats as no
        // earlier file.
        var snapshot = JournalJson.FromElement<JournaldLimitUndo>(change.Before) ?? new JournaldLimitUndo(null);
        // Undo is shown as a settings change with a note that the journal may grow without limit
        // again.
        return UndoInfo.Undoable(snapshot, L.F("Sistem günlüğüne kalıcı {0}B sınır kondu", "500M"),
            ChangeKind.Setting,
            note: L.T("journald, Vallevan'tan önceki ayarına döner (günlük yeniden sınırsız büyüyebilir)."));
    }

    /// <summary>
    /// Restores the journald drop-in saved before the limit was written.
    /// </summary>
    public async Task<UndoResult> UndoAsync(JournalEntry entry, CancellationToken ct)
    {
        // Any other finding id is refused.
        if (entry.FindingId != "journald-limit") return UndoResult.Fail(L.T("Bu değişiklik geri alınamıyor."));
        // Same empty-snapshot fallback as DescribeUndo.
        var snapshot = entry.UndoAs<JournaldLimitUndo>() ?? new JournaldLimitUndo(null);

        // Ezip yeniden başlatmak değil: önceki ayar (varsa) geri gelip journald yenilenir.
        var write = await _s.Privileged.WriteFileAsync(
            "/etc/systemd/journald.conf.d/90-vallevan.conf", snapshot.PreviousContent ?? "# Vallevan: kalıcı günlük sınırı geri alındı (bu dosyada ayar yok)\n", ct).ConfigureAwait(false);
        // A failed write stops before the restart.
        if (!write.Success) return UndoResult.Fail(write.ErrorSummary);
        // journald is restarted so the restored setting takes effect.
        var restart = await _s.Privileged.RunAsync("systemctl", new[] { "restart", "systemd-journald" }, ct).ConfigureAwait(false);
        // If the restart fails, the result is a failure, unlike the apply path, and the message
        // says the setting was written back anyway.
        return restart.Success ? UndoResult.Ok(L.T("journald önceki ayarına döndü."))
            : UndoResult.Fail(L.T($"Ayar geri yazıldı ama journald yeniden başlatılamadı: {restart.ErrorSummary}"));
    }
}
