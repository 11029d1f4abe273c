/*
 * Scans a Linux home directory for privacy traces and removes the ones the user chooses. The scan
 * finds browser, mail, messaging and desktop data from XDG variables and fixed snap and flatpak
 * paths. It turns each group of existing caches, history files or cookie stores into a finding
 * whose payload records what to delete and which processes must be closed first. The fix step
 * switches on that payload kind after checking those processes again. When settings list cookie
 * sites to keep, cookie databases are pruned row by row through CookieStore instead of being
 * deleted as files.
 */
using System.Diagnostics.CodeAnalysis;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Platform;
using Vallevan.Core.Privacy;
using Vallevan.Core.Scanning;
using Vallevan.Linux.Native;

namespace Vallevan.Linux.Modules;

/// <summary>
/// Gizlilik izleri: tarayıcı önbellekleri ve geçmişleri, son kullanılan
/// dosyalar, zeitgeist günlüğü, kabuk geçmişleri, Thunderbird ve Telegram
/// önbellekleri.
///
/// Tarayıcı verisi profillerin *altında* kalıyor; yalnızca bilinen alt yollar
/// listeleniyor (yer imleri ve parolalar asla hedeflenmiyor).
/// Korunan siteler tanımlıysa çerez dosyası silinmek yerine
/// <see cref="CookieStore"/> ile yalnızca diğer host'ların çerezleri siliniyor.
/// </summary>
[SuppressMessage("AvaloniaTrimming", "AVLN3001:Avalonia Source Generation", Justification = "Linux'ta platform sınıfları çalışma zamanında yükleniyor; pencere kurulumu bunlara bağlı değil.")]
public sealed class PrivacyModule : CareModuleBase, ICookieSource
{
    /// <summary>
    /// Supplies the home path and the current settings; the cookie keep list is read from these
    /// settings both at scan time and again at fix time.
    /// </summary>
    private readonly PlatformServices _s;
    public PrivacyModule(PlatformServices services){ _s = services; }

    /// <summary>
    /// Stamped as ModuleId on every finding built here.
    /// </summary>
    public override string Id => "privacy";
    public override string Name => L.T("Gizlilik İzleri");
    public override string Description => L.T(
        "Tarayıcı önbellekleri, çerezler (Ayarlar'daki istisna siteler hariç) " +
        "ve form geçmişi; son kullanılan dosyalar; kabuk geçmişi. " +
        "Yer imleri ve parolalar dokunulmaz.");
    public override ModuleCategory Category => ModuleCategory.Cleanup;

    // Bulgu yükü türleri
    private enum Kind { DirectoryContents, Files, ResetRecentlyUsed, CookiesExcept }
    /// <summary>
    /// Carried on each finding from scan to fix. CookieKind and BrowserKey matter only for
    /// CookiesExcept; Processes lists the executables that must not be running when the fix runs,
    /// and an empty array means no check.
    /// </summary>
    private sealed record Payload(Kind Kind, IReadOnlyList<string> Paths, string[] Processes,
                                  CookieDbKind CookieKind = CookieDbKind.Chromium, string? BrowserKey = null);

    // BÖLÜM 1-: Tarayıcı yolları ve profil keşfi

    // Desteklenen tarayıcılar: yapılandırma (profil listesi buradan) ve önbellek dizinleri.
    private sealed record Browser(string Name, string[] ConfigDirs, string[] CacheDirs, string[] Processes);

    /// <summary>
    /// Lazy iterator, so the XDG variables are read again on every enumeration. An unset or empty
    /// XDG_CACHE_HOME or XDG_CONFIG_HOME falls back to ~/.cache and ~/.config. For example, with
    /// XDG_CONFIG_HOME unset and home /home/u, the first config dir becomes
    /// /home/u/.config/google-chrome.
    /// </summary>
    private IEnumerable<Browser> Browsers()
    {
        var h = _s.Paths.Home;
        var cache = Environment.GetEnvironmentVariable("XDG_CACHE_HOME");
        var cfg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        var cacheHome = string.IsNullOrEmpty(cache) ? Path.Combine(h, ".cache") : cache;
        var configHome = string.IsNullOrEmpty(cfg) ? Path.Combine(h, ".config") : cfg;

        yield return new Browser("Google Chrome",
            [Path.Combine(configHome, "google-chrome")],
            [Path.Combine(cacheHome, "google-chrome")],
            ["chrome"]);
        // Besides the XDG locations, this entry also lists a snap layout under ~/snap. Order
        // matters: the scan uses the first existing entry.
        yield return new Browser("Chromium",
            [Path.Combine(configHome, "chromium"), Path.Combine(h, "snap", "chromium", "common", "chromium")],
            [Path.Combine(cacheHome, "chromium"), Path.Combine(h, "snap", "chromium", "common", ".cache", "chromium")],
            ["chromium", "chrome"]);
        yield return new Browser("Brave",
            [Path.Combine(configHome, "BraveSoftware", "Brave-Browser")],
            [Path.Combine(cacheHome, "BraveSoftware", "Brave-Browser")],
            ["brave"]);
        yield return new Browser("Microsoft Edge",
            [Path.Combine(configHome, "microsoft-edge")],
            [Path.Combine(cacheHome, "microsoft-edge")],
            ["msedge"]);
        yield return new Browser("Vivaldi",
            [Path.Combine(configHome, "vivaldi")],
            [Path.Combine(cacheHome, "vivaldi")],
            ["vivaldi-bin"]);
        yield return new Browser("Opera",
            [Path.Combine(configHome, "opera")],
            [Path.Combine(cacheHome, "opera")],
            ["opera"]);
    }

    /// <summary>
    /// Runs the whole scan on the thread pool. Warnings are appended to the shared list, and
    /// cancellation is checked per browser and passed down to folder sizing.
    /// </summary>
    protected override Task<IReadOnlyList<Finding>> ScanCoreAsync(IProgress<ScanProgress>? progress, List<string> warnings, CancellationToken ct) => Task.Run<IReadOnlyList<Finding>>(() =>
    {
        var findings = new List<Finding>();
        var h = _s.Paths.Home;

        foreach (var browser in Browsers())
        {
            ct.ThrowIfCancellationRequested();
            // Only the first existing config dir is scanned here, while FindCookieDatabases walks
            // every existing one.
            var configDir = browser.ConfigDirs.FirstOrDefault(Directory.Exists);
            if (configDir is null) continue;
            progress?.Report(new ScanProgress(browser.Name));

            // Running state is sampled once per browser. It unselects that browser's findings by
            // default, adds a note to their details, and is stored with the processes so the fix
            // can check them again.
            var running = ProcFs.IsRunning(browser.Processes);
            if (running)
                warnings.Add(L.T($"{browser.Name} açık; kapatmadan temizlenemez."));

            // May be null. In that case only the in-profile cache folders below are gathered.
            var cacheDir = browser.CacheDirs.FirstOrDefault(Directory.Exists);

            // Chromium ailesi: her profil için önbellek + geçmiş + çerezler
            using var profiles = DirectoryWalker.TopLevelDirectories(configDir)
                                                .Where(d => File.Exists(Path.Combine(d.FullName, "Preferences")))
                                                .GetEnumerator();
            // Profiles are the top-level subfolders of the config dir that contain a Preferences
            // file.
            while (profiles.MoveNext())
            {
                var profile = profiles.Current;
                // The profile named Default is labelled with the bare browser name. Any other
                // profile gets a suffix, for example "Chromium · Profile 1".
                var tag = profile.Name == "Default" ? browser.Name : $"{browser.Name} · {profile.Name}";

                // Profilin önbellek dizinleri: önbellek kökünde ve profilin içinde.
                var dirs = new List<string>();
                // The cache root mirrors profile names, so Cache, Code Cache and GPUCache are
                // looked up under cacheDir/<profile>.
                if (cacheDir is not null)
                    dirs.AddRange(new[] { "Cache", "Code Cache", "GPUCache" }.Select(n => Path.Combine(cacheDir, profile.Name, n)).Where(Directory.Exists));
                dirs.AddRange(new[] { "GPUCache", "DawnCache", "DawnGraphiteCache", "DawnWebGPUCache", "GrShaderCache", "ShaderCache" }
                    .Select(n => Path.Combine(profile.FullName, n)).Where(Directory.Exists));
                // Caches are selected by default when the browser is closed. AddDirs drops the
                // finding if no folder exists or all of them are empty.
                AddDirs(findings, browser.Name, L.T($"{tag} — önbellek"), L.T("Sayfa ve betik önbelleği; siteler biraz daha yavaş açılır, veri kaybı olmaz."),
                        dirs, true, browser.Processes, running, ct);

                // History files are never selected by default, even when the browser is closed.
                AddFiles(findings, browser.Name, L.T($"{tag} — geçmiş"), L.T("Ziyaret geçmişi ve adres çubuğu önerileri silinir."),
                         new[] { "History", "History-journal", "Visited Links", "Top Sites", "Top Sites-journal", "Shortcuts", "Shortcuts-journal" }
                             .Select(n => Path.Combine(profile.FullName, n)).Where(File.Exists).ToList(),
                         selected: false, browser.Processes, running);

                // Çerezler – kullanıcı korunan sitelere göre seçici temizleme = SQLite silmesi.
                AddCookies(findings, browser.Name, tag, L.T("Tüm sitelerdeki oturumlar kapanır; yeniden giriş yapmanız gerekir."),
                    files: new[] { "Cookies", "Cookies-journal", Path.Combine("Network", "Cookies"), Path.Combine("Network", "Cookies-journal") }
                        .Select(n => Path.Combine(profile.FullName, n)).Where(File.Exists).ToList(),
                    database: ChromiumCookieDb(profile.FullName), kind: CookieDbKind.Chromium,
                    processes: browser.Processes, running, warnings);
            }
        }

        // ---- Firefox ailesi ----
        var roots = FirefoxRoots().ToList();
        // Checked once for all roots. warnedRunning makes sure only one warning is added even if
        // several roots exist.
        var ffRunning = ProcFs.IsRunning("firefox", "firefox-bin");
        var warnedRunning = false;
        // Each root is paired with its separate cache root; cache2 lives under the cache root and
        // other caches inside the profile.
        foreach (var (root, cacheRoot) in roots)
        {
            if (!Directory.Exists(root)) continue;
            progress?.Report(new ScanProgress("Firefox"));
            if (ffRunning && !warnedRunning) { warnings.Add(L.F("{0} açık; kapatmadan temizlenemez.", "Firefox")); warnedRunning = true; }

            foreach (var profile in FirefoxProfiles(root))
            {
                var profileName = Path.GetFileName(profile);
                // The part before the first dot is dropped for display. For example,
                // "x1y2.default-release" gives "Firefox · default-release", and a name with no dot
                // is shown whole.
                var tag = "Firefox · " + (profileName.Contains('.') ? profileName[(profileName.IndexOf('.') + 1)..] : profileName);

                // Missing folders are filtered out first, so a profile with no caches adds no
                // finding.
                AddDirs(findings, "Firefox", L.T($"{tag} — önbellek"), L.T("Sayfa önbelleği; veri kaybı olmaz."),
                    new[] { Path.Combine(cacheRoot, profileName, "cache2"), Path.Combine(cacheRoot, profileName, "startupCache"),
                            Path.Combine(profile, "startupCache"), Path.Combine(profile, "shader-cache") }
                        .Where(Directory.Exists).ToList(), true, new[] { "firefox", "firefox-bin" }, ffRunning, ct);
                // Both the sqlite file and its WAL file are listed for whole-file deletion. The
                // database path is used only when a keep list applies.
                AddCookies(findings, "Firefox", tag, L.T("Tüm sitelerdeki oturumlar kapanır."),
                    files: new[] { "cookies.sqlite", "cookies.sqlite-wal" }.Select(n => Path.Combine(profile, n)).Where(File.Exists).ToList(),
                    database: FirefoxCookieDb(profile), kind: CookieDbKind.Firefox, processes: new[] { "firefox", "firefox-bin" }, ffRunning, warnings);
                AddFiles(findings, "Firefox", L.T($"{tag} — form geçmişi"), L.T("Formlara yazdığınız değerlerin önerileri silinir."),
                         new[] { "formhistory.sqlite" }.Select(n => Path.Combine(profile, n)).Where(File.Exists).ToList(),
                         false, new[] { "firefox", "firefox-bin" }, ffRunning);
                // Session backups are optional and unselected, because removing them stops closed
                // tabs from being restored.
                var backups = Path.Combine(profile, "sessionstore-backups");
                if (Directory.Exists(backups))
                    AddDirs(findings, "Firefox", L.T($"{tag} — oturum yedekleri"), L.T("Kapatılan sekmelerin geri getirilmesi için tutulan yedekler."),
                            new[] { backups }, false, new[] { "firefox", "firefox-bin" }, ffRunning, ct);
            }
        }

        // Thunderbird: yalnızca önbellekler; posta ve profil verisine dokunulmaz.
        var tbRoots = new[]
        {
            (Path.Combine(h, ".thunderbird"), Path.Combine(h, ".cache", "thunderbird")),
            (Path.Combine(h, "snap", "thunderbird", "common", ".thunderbird"),
             Path.Combine(h, "snap", "thunderbird", "common", ".cache", "thunderbird")),
            (Path.Combine(h, ".var", "app", "org.mozilla.Thunderbird", ".thunderbird"),
             Path.Combine(h, ".var", "app", "org.mozilla.Thunderbird", "cache", "thunderbird")),
        };
        // One running check covers every root. Unlike the browsers, no warning is added; the state
        // only affects selection and details.
        var tbRunning = ProcFs.IsRunning("thunderbird", "thunderbird-bin");
        foreach (var (root, cacheRoot) in tbRoots)
        {
            if (!Directory.Exists(root)) continue;
            progress?.Report(new ScanProgress("Thunderbird"));
            foreach (var profile in FirefoxProfiles(root))
            {
                var profileName = Path.GetFileName(profile);
                // Cache2 is checked both under the cache root and inside the profile. Mail and
                // profile data are never listed.
                var dirs = new[] { Path.Combine(cacheRoot, profileName, "cache2"), Path.Combine(profile, "cache2"), Path.Combine(profile, "startupCache") }
                    .Where(Directory.Exists).ToList();
                AddDirs(findings, "Thunderbird", L.T("Thunderbird — önbellek"),
                    L.T("Posta ve sayfa önbelleği; iletiler sunucudan yeniden alınır."),
                    dirs, true, new[] { "thunderbird", "thunderbird-bin" }, tbRunning, ct);
            }
        }

        // Telegram Desktop: yerel, snap ve flatpak veri kökleri.
        var tgRunning = ProcFs.IsRunning("telegram-desktop", "Telegram");
        // Covers native, snap and flatpak data roots. The first uses DataHome so XDG_DATA_HOME is
        // honoured.
        string[] telegramRoots =
        [
            Path.Combine(DataHome(h), "TelegramDesktop", "tdata"),
            Path.Combine(h, "snap", "telegram-desktop", "current", ".local", "share", "TelegramDesktop", "tdata"),
            Path.Combine(h, ".var", "app", "org.telegram.desktop", "data", "TelegramDesktop", "tdata"),
        ];
        foreach (var tg in telegramRoots)
        {
            if (!Directory.Exists(tg)) continue;
            progress?.Report(new ScanProgress("Telegram"));

            // Her profil klasöründe (`user_data*`) yalnızca medya önbellekleri alınır;
            // sohbet verisine dokunulmaz.
            var dirs = new List<string>();
            // Each user_data* folder contributes only its cache and media_cache subfolders, pooled
            // into one finding per root.
            foreach (var profileData in Directory.EnumerateDirectories(tg, "user_data*"))
                dirs.AddRange(new[] { Path.Combine(profileData, "cache"), Path.Combine(profileData, "media_cache") }
                    .Where(Directory.Exists));
            AddDirs(findings, "Telegram Desktop", L.T("Telegram — medya önbelleği"),
                L.T("İndirilen medya önbelleği; sohbetler etkilenmez, medya gerekince yeniden iner."),
                dirs, true, new[] { "telegram-desktop", "Telegram" }, tgRunning, ct);
        }

        // ---- Sistem izleri ----
        progress?.Report(new ScanProgress(L.T("Sistem izleri")));
        // Mirrors DataHome: an empty or unset XDG_DATA_HOME falls back to ~/.local/share.
        var data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        var dataHome = string.IsNullOrEmpty(data) ? Path.Combine(h, ".local", "share") : data;

        // recently-used.xbel silinmez, boş bir listeyle yeniden yazılır.
        var xbel = Path.Combine(dataHome, "recently-used.xbel");
        // This file is rewritten as an empty list rather than deleted. Its size is read
        // best-effort, and a read failure leaves 0.
        if (File.Exists(xbel))
        {
            long size = 0;
            try { size = new FileInfo(xbel).Length; } catch { }
            // Only this finding sets PersonalData. With an empty process list, the fix never waits
            // for an application to close.
            findings.Add(new Finding
            {
                Id = "recent", ModuleId = Id, Group = L.T("Sistem"), Title = L.T("Son kullanılan dosyalar listesi"),
                Detail = L.T("Dosya seçicilerdeki ve GNOME'daki 'Son' listesi boşaltılır."), Path = xbel, SizeBytes = size,
                Payload = new Payload(Kind.ResetRecentlyUsed, [xbel], Array.Empty<string>()),
                PersonalData = true,
            });
        }

        // --- Kabuk ve düzenleyici geçmişleri ---
        AddFiles(findings, L.T("Sistem"), L.T("Kabuk ve düzenleyici geçmişi"),
            L.T("bash/zsh/python/vim/mysql/psql komut geçmişi; açık terminaller kapanınca yeniden yazabilir."),
            new[] { ".bash_history", ".zsh_history", ".python_history", ".lesshst", ".wget-hsts", ".viminfo",
                    ".node_repl_history", ".mysql_history", ".psql_history", ".sqlite_history",
                    ".local/share/nvim/shada/main.shada", ".local/state/nvim/shada/main.shada" }
                .Select(n => Path.Combine(h, n)).Where(File.Exists).ToList(),
            false, Array.Empty<string>(), false);

        // Zeitgeist: masaüstü etkinlik günlüğü
        var zeitgeist = Path.Combine(dataHome, "zeitgeist");
        // The whole activity log folder is offered unselected, with no process check.
        if (Directory.Exists(zeitgeist))
            AddDirs(findings, L.T("Sistem"), L.T("Etkinlik geçmişi (Zeitgeist)"), L.T("Masaüstü etkinlik günlüğü."),
                new[] { zeitgeist }, false, Array.Empty<string>(), false, ct);

        // Findings appear in scan order: Chromium-family browsers, Firefox-family roots, mail
        // client, messaging client, then system traces.
        return findings;
    }, ct);

    // BÖLÜM 2- Çerezler

    /// <inheritdoc />
    public IReadOnlyList<CookieDatabase> FindCookieDatabases()
    {
        // Builds the cookie database list that other callers use, separately from the scan. Every
        // existing Chromium config dir and every existing Firefox root is walked, and profiles
        // without a cookie database are skipped.
        var found = new List<CookieDatabase>();
        foreach (var browser in Browsers())
        {
            foreach (var configDir in browser.ConfigDirs.Where(Directory.Exists))
                foreach (var profile in DirectoryWalker.TopLevelDirectories(configDir).Where(d => File.Exists(Path.Combine(d.FullName, "Preferences"))))
                {
                    var db = ChromiumCookieDb(profile.FullName);
                    if (db is not null)
                        found.Add(new CookieDatabase(browser.Name, profile.Name, db, CookieDbKind.Chromium, browser.Processes));
                }
        }
        // Only roots whose config folder exists are used. The cache root is ignored because
        // cookies live in the profile.
        foreach (var (root, _) in FirefoxRoots().Where(r => Directory.Exists(r.Root)))
            foreach (var profile in FirefoxProfiles(root))
            {
                var db = FirefoxCookieDb(profile);
                if (db is not null)
                    found.Add(new CookieDatabase("Firefox", Path.GetFileName(profile), db, CookieDbKind.Firefox, new[] { "firefox", "firefox-bin" }));
            }
        return found;
    }

    // Chromium çerez veritabanı: yeni sürümlerde `Network/Cookies`, eskilerde profil kökünde `Cookies`.
    private static string? ChromiumCookieDb(string profileDir) =>
        new[] { Path.Combine(profileDir, "Network", "Cookies"), Path.Combine(profileDir, "Cookies") }
            .FirstOrDefault(File.Exists);

    /// <summary>
    /// Only the main sqlite file is returned. Its WAL file is never part of a row-level pruning
    /// target.
    /// </summary>
    private static string? FirefoxCookieDb(string profileDir)
    {
        var db = Path.Combine(profileDir, "cookies.sqlite");
        return File.Exists(db) ? db : null;
    }

    // Firefox kökleri `(yapılandırma, önbellek)`: yerel, snap ve flatpak kurulumları.
    private IEnumerable<(string Root, string CacheRoot)> FirefoxRoots()
    {
        // Each pair is (config root, cache root) for native, snap and flatpak layouts. Existence
        // is checked by the callers.
        var h = _s.Paths.Home;
        yield return (Path.Combine(h, ".mozilla", "firefox"), Path.Combine(h, ".cache", "mozilla", "firefox"));
        yield return (Path.Combine(h, "snap", "firefox", "common", ".mozilla", "firefox"),
                      Path.Combine(h, "snap", "firefox", "common", ".cache", "mozilla", "firefox"));
        yield return (Path.Combine(h, ".var", "app", "org.mozilla.firefox", ".mozilla", "firefox"),
                      Path.Combine(h, ".var", "app", "org.mozilla.firefox", "cache", "mozilla", "firefox"));
    }

    // `profiles.ini` içindeki her bölümün `Path=` değeri bir profildir; `IsRelative=0` ise
    // yol mutlaktır, değilse köke görelidir.
    public static IEnumerable<string> FirefoxProfiles(string root)
    {
        // The file is parsed line by line. A section header closes the previous section, so its
        // Path is added with the IsRelative state that applied within it. Sections without Path=
        // add nothing.
        var iniPath = Path.Combine(root, "profiles.ini");
        var profiles = new List<string>();
        if (File.Exists(iniPath))
        {
            string? path = null;
            var rel = true;
            foreach (var line in File.ReadLines(iniPath))
            {
                // Lines are trimmed, and keys are matched with ordinal, case-sensitive prefixes.
                var t = line.Trim();
                if (t.StartsWith('['))
                {
                    // Example: "[Profile0]", "IsRelative=1", "Path=ab.default" followed by the
                    // next header adds root/ab.default. With IsRelative=0 the Path is used as it
                    // stands.
                    if (path is not null) profiles.Add(rel ? Path.Combine(root, path) : path);
                    // Relative is the default for each new section when IsRelative is missing.
                    path = null; rel = true;
                }
                else if (t.StartsWith("Path=", StringComparison.Ordinal)) path = t[5..];
                else if (t.StartsWith("IsRelative=", StringComparison.Ordinal)) rel = t[11..] != "0";
            }
            // Flushes the last section, which has no following header to close it.
            if (path is not null) profiles.Add(rel ? Path.Combine(root, path) : path);
        }
        // Also used when profiles.ini is missing. The fallback matches "default" with case
        // sensitivity anywhere in the folder name.
        if (profiles.Count == 0) // profil kaydı yoksa adında 'default' geçen dizinler
            profiles.AddRange(Directory.EnumerateDirectories(root).Where(d => Path.GetFileName(d).Contains("default")));
        // Profiles whose folder is missing are dropped, and duplicate path strings appear only
        // once.
        return profiles.Where(Directory.Exists).Distinct();
    }

    // --- Bulgu öğesi üretimi ---

    private void AddDirs(List<Finding> findings, string group, string title, string detail, IReadOnlyList<string> dirs,
                         bool selected, string[] processes, bool running, CancellationToken ct)
    {
        // Returns when there is nothing to measure. Callers pass lists already filtered to
        // existing folders.
        if (dirs.Count == 0) return;
        var size = default(FolderSize);
        foreach (var d in dirs)
        {
            // Sizes are summed across all folders. For example, 3 MB in 120 files plus 2 MB in 80
            // files gives one finding of 5 MB and 200 files.
            var s = FolderSizer.Measure(d, ct: ct);
            size = new FolderSize(size.Bytes + s.Bytes, size.Files + s.Files);
        }
        // Folders that exist but hold no bytes produce no finding.
        if (size.Bytes == 0) return;
        // The first folder gives both the Id and the displayed Path, while the payload keeps all
        // folders for the fix.
        findings.Add(new Finding
        {
            Id = "dir:" + dirs[0], ModuleId = Id, Group = group, Title = title, Detail = WhileOpen(detail, running),
            Path = dirs[0], SizeBytes = size.Bytes, ItemCount = size.Files,
            // Uygulama açıkken varsayılan olarak seçilmez.
            SelectedByDefault = selected && !running,
            Payload = new Payload(Kind.DirectoryContents, dirs, processes),
        });
    }

    private void AddFiles(List<Finding> findings, string group, string title, string detail, IReadOnlyList<string> files,
                          bool selected, string[] processes, bool running)
    {
        // Unlike AddDirs, zero-byte files still produce a finding as long as at least one path is
        // given.
        if (files.Count == 0) return;
        long size = 0;
        // Files that cannot be read add nothing to the size, but they still count in ItemCount and
        // stay in the payload.
        foreach (var f in files) { try { size += new FileInfo(f).Length; } catch { } }
        findings.Add(new Finding
        {
            Id = "files:" + files[0], ModuleId = Id, Group = group, Title = title, Detail = WhileOpen(detail, running),
            Path = files[0], SizeBytes = size, ItemCount = files.Count, Items = files, SelectedByDefault = selected && !running,
            Payload = new Payload(Kind.Files, files, processes),
        });
    }

    // --- Temizleme ---

    protected override Task<FixOutcome> FixOneAsync(Finding finding, CancellationToken ct)
    {
        // Every fixable finding built here carries a Payload. The informational cookie finding
        // without one is marked CanFix = false.
        var p = (Payload)finding.Payload!;
        // Checked again at fix time, because the application may have been opened since the scan.
        // If it runs, nothing is deleted.
        if (p.Processes.Length > 0 && ProcFs.IsRunning(p.Processes))
            return Task.FromResult(new FixOutcome(finding, false, 0, L.T("Tarayıcı açıkken temizlenmez; önce kapatın.")));

        switch (p.Kind)
        {
            // Results from all folders are combined. Any deleted file counts the finding as fixed,
            // and the message gives the number of errors.
            case Kind.DirectoryContents:
            {
                var total = CleanupOutcome.Nothing;
                foreach (var d in p.Paths)
                    total = total.Plus(FileCleaner.DeleteDirectoryContents(d, ct: ct));
                return Task.FromResult(new FixOutcome(finding,
                    total.Success || total.FilesDeleted > 0, total.BytesFreed,
                    total.Success ? null : L.T($"{total.Errors.Count} dosya silinemedi")));
            }
            case Kind.Files:
            {
                // All files are deleted in one call, and only the first error message is shown.
                var outcome = FileCleaner.DeleteFiles(p.Paths, ct);
                return Task.FromResult(new FixOutcome(finding, outcome.Success, outcome.BytesFreed,
                    outcome.Success ? null : outcome.Errors[0]));
            }
            case Kind.CookiesExcept:
                return Task.FromResult(CleanCookiesExcept(finding, p));
            // The file is overwritten with an empty xbel document. The old file length is reported
            // as bytes freed.
            case Kind.ResetRecentlyUsed:
                try
                {
                    var size = new FileInfo(p.Paths[0]).Length;
                    // WriteAllText truncates and replaces the existing file in place.
                    File.WriteAllText(p.Paths[0],
                        "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<xbel version=\"1.0\"\n" +
                        "      xmlns:bookmark=\"http://www.freedesktop.org/standards/desktop-bookmarks\"\n" +
                        "      xmlns:mime=\"http://www.freedesktop.org/standards/shared-mime-info\"\n" +
                        ">\n</xbel>\n");
                    return Task.FromResult(new FixOutcome(finding, true, size, null));
                }
                catch (Exception ex) { return Task.FromResult(new FixOutcome(finding, false, 0, ex.Message)); }
            // Reached only if a payload carries a kind that is not handled above.
            default:
                return Task.FromResult(new FixOutcome(finding, false, 0, L.T("Bilinmeyen tür.")));
        }
    }

    // --- Yardımcılar ---

    // Korunan sitelere göre çerezleri SQLite silmesiyle temizleyen bulgu öğesi.
    private void AddCookies(List<Finding> findings, string group, string label, string detail,
        IReadOnlyList<string> files, string? database, CookieDbKind kind, string[] processes,
        bool running, List<string> warnings)
    {
        // The keep list is filtered for this browser, whose key is derived from the group name.
        // With no entries, or with no database found, the code falls back to deleting the whole
        // file.
        var keep = CookieFilter.KeepDomainsFor(_s.Settings.Current.CookieKeepList, CookieBrowsers.KeyOf(group));
        if (keep.Count == 0 || database is null)
        {
            // İstisna yoksa çerez dosyaları bütünüyle silinir.
            AddFiles(findings, group, L.T($"{label} — çerezler"), detail, files, false, processes, running);
            return;
        }

        var title = L.T($"{label} — çerezler (istisnalar hariç)");
        // Pruning needs the system SQLite library. Without it, an unfixable and unselected notice
        // is added, because deleting the file would also remove the cookies the user wants to
        // keep.
        if (!SqliteDatabase.IsAvailable)
        {
            findings.Add(new Finding
            {
                Id = "cookies:" + database, ModuleId = Id, Group = group, Title = title, Path = database,
                Detail = L.T($"Çerez istisnası tanımlı ({string.Join(", ", keep)}) ama sistemin SQLite kitaplığı bulunamadı; istisnalar korunarak temizlenemiyor. Dosyayı bütünüyle silmek istisnaları da sileceği için dokunulmadı."),
                CanFix = false, SelectedByDefault = false,
            });
            return;
        }

        CookiePreview preview;
        // Only the listed database errors become a warning with no finding; any other exception
        // propagates out of the scan.
        try { preview = CookieStore.Preview(database, kind, keep); }
        catch (Exception ex) when (ex is SqliteException or IOException or UnauthorizedAccessException)
        {
            warnings.Add(L.T($"{label}: çerez veritabanı okunamadı ({ex.Message})."));
            return;
        }
        // A preview with nothing to delete means every stored cookie belongs to a kept site.
        if (preview.DeleteCount == 0) return; // sadece korunan siteler var, silinecek bir çerez yok

        // The Id is keyed by database path. At most 500 hosts are listed, while ItemCount holds
        // the full count to delete.
        findings.Add(new Finding
        {
            Id = "cookies:" + database, ModuleId = Id, Group = group, Title = title, Path = database,
            Detail = WhileOpen(preview.Describe(keep), running),
            ItemCount = preview.DeleteCount, Items = preview.DeleteHosts.Take(500).ToList(),
            SelectedByDefault = false, // varsayılan olarak seçili gelmez
            Payload = new Payload(Kind.CookiesExcept, [database], processes, kind, CookieBrowsers.KeyOf(group)),
        });
    }

    /// <summary>
    /// The keep list is read again from the current settings, so edits made after the scan apply. A
    /// null BrowserKey is passed as an empty string.
    /// </summary>
    private FixOutcome CleanCookiesExcept(Finding finding, Payload p)
    {
        var keep = CookieFilter.KeepDomainsFor(_s.Settings.Current.CookieKeepList, p.BrowserKey ?? "");
        try
        {
            // Zero bytes are reported because rows are removed in place and the file is not shrunk
            // here.
            CookieStore.DeleteExcept(p.Paths[0], p.CookieKind, keep);
            return new FixOutcome(finding, true, 0);
        }
        catch (SqliteException ex)
        {
            // A locked database gets a specific close-and-retry message; other SQLite errors show
            // their own text.
            return new FixOutcome(finding, false, 0,
                ex.IsLocked ? L.T("Çerez veritabanı kilitli; tarayıcıyı kapatıp yeniden deneyin.") : L.T($"Çerezler temizlenemedi: {ex.Message}"));
        }
    }

    /// <summary>
    /// Adds a note that the application is open, so the user knows why the finding is unselected.
    /// </summary>
    private static string WhileOpen(string detail, bool running) =>
        running ? L.T($"{detail} (uygulama açık — kapatınca temizlenebilir)") : detail;

    /// <summary>
    /// Returns XDG_DATA_HOME when it is set and non-empty, otherwise home/.local/share.
    /// </summary>
    private static string DataHome(string home) =>
        Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } d ? d : Path.Combine(home, ".local", "share");
}
