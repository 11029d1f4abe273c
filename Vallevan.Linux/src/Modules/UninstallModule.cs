/*
 * Builds an uninstall list for a Linux desktop. It covers menu applications found through .desktop
 * entries, grouped by whether snap, flatpak, dpkg or no package manager owns them, plus config,
 * data and cache folders whose names match nothing on the machine, plus browser extensions.
 * ScanCoreAsync collects the entries first, classifies each by the directory it came from, and
 * asks dpkg for owners and sizes. It then fills in flatpak sizes and finally builds the set of
 * known names that decides which folders count as leftovers. Each finding carries one of the
 * private payload records at the bottom, and that record alone drives GetActions, the bulk
 * FixOneAsync and the per-row RunActionAsync.
 */
using System.Diagnostics;
using System.Globalization;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Platform;
using Vallevan.Core.Scanning;
using Vallevan.Core.Util;
using Vallevan.Linux.Native;

namespace Vallevan.Linux.Modules;

/// <summary>
/// The uninstaller: lists the applications in the system menu with their package
/// source (APT / snap / flatpak) and size, leftover folders of removed programs,
/// and browser extensions.
/// </summary>
public sealed class UninstallModule : CareModuleBase
{
    /// <summary>
    /// Shared platform services: home and path helpers, the plain and privileged command runners,
    /// and the trash used by leftover removal.
    /// </summary>
    private readonly PlatformServices _s;

    public UninstallModule(PlatformServices services)
    {
        _s = services;
    }

    /// <summary>
    /// Also stamped as ModuleId on every finding this module produces.
    /// </summary>
    public override string Id => "uninstall";
    public override string Name => L.T("Program Kaldırıcı");
    public override string Description => L.T("Menüde görünen uygulamalar, kaynakları (APT / snap / flatpak) ve kapladıkları yer; kaldırılmış programların kalıntı klasörleri; tarayıcı eklentileri. Toplu kaldırma yapılabilir.");
    public override ModuleCategory Category => ModuleCategory.Tools;
    public override bool IncludedInQuickCare => false;
    public override string FixVerb => L.T("Seçilenleri kaldır");

    /// <summary>
    /// Every place a desktop entry can live, in precedence order: the user's
    /// XDG data home and its Flatpak exports, then the system Flatpak, Snap,
    /// /usr/local and /usr locations.
    /// </summary>
    private IEnumerable<string> ApplicationDirs()
    {
        string home = _s.Paths.Home;
        // An unset or empty XDG_DATA_HOME falls back to ~/.local/share, as the XDG base directory
        // rules require.
        string data = Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } dataHome
            ? dataHome : Path.Combine(home, ".local", "share");
        // Order matters: ScanCoreAsync keeps only the first file seen for each file name, so a
        // copy in the user's own applications folder hides a same-named system entry.
        yield return Path.Combine(data, "applications");
        yield return Path.Combine(data, "flatpak", "exports", "share", "applications");
        yield return "/var/lib/flatpak/exports/share/applications";
        yield return "/var/lib/snapd/desktop/applications";
        yield return "/usr/local/share/applications";
        yield return "/usr/share/applications";
    }

    protected override async Task<IReadOnlyList<Finding>> ScanCoreAsync(IProgress<ScanProgress>? progress, List<string> warnings, CancellationToken ct)
    {
        progress?.Report(new ScanProgress(L.T("Uygulama girdileri"), null));
        // Keyed by bare file name with ordinal comparison, so foo.desktop found in both
        // ~/.local/share/applications and /usr/share/applications is listed once.
        var entries = new Dictionary<string, DesktopEntry>(StringComparer.Ordinal);
        foreach (string dir in ApplicationDirs().Where(Directory.Exists))
            foreach (string file in Directory.EnumerateFiles(dir, "*.desktop"))
            {
                string fileName = Path.GetFileName(file);
                if (entries.ContainsKey(fileName)) continue; // an earlier directory wins
                var entry = DesktopEntry.Load(file);
                // Only visible entries of Type=Application are stored. A skipped entry is not
                // recorded at all, so a hidden user copy does not block a later directory's
                // visible file of the same name.
                if (entry != null && entry.HasDesktopEntrySection && entry.Type == "Application" && !entry.NoDisplay && !entry.Hidden)
                    entries[fileName] = entry;
            }

        var debEntries = new List<(string name, DesktopEntry entry)>();
        var findings = new List<Finding>();
        foreach (var (name, e) in entries)
        {
            ct.ThrowIfCancellationRequested();
            string path = e.FilePath;
            // The source is chosen from the path the entry was loaded from: the snapd desktop
            // folder means snap, any /flatpak/ segment means flatpak, and everything else is left
            // for dpkg to claim.
            if (path.Contains("/snapd/desktop/", StringComparison.Ordinal))
            {
                // Snap desktop files are named after the snap followed by an underscore, so
                // foo_bar.desktop gives the snap name foo, which is used as both package id and
                // detail.
                string snap = name.Split('_')[0];
                findings.Add(Make(e, "snap", snap, snap, SnapSize(snap), SnapInstalledAt(snap), true));
            }
            else if (path.Contains("/flatpak/", StringComparison.Ordinal))
            {
                // Flatpak exports name the desktop file after the app id, so
                // org.example.App.desktop gives org.example.App. The size starts at 0 and is
                // filled in from flatpak's own listing further down.
                string appId = Path.GetFileNameWithoutExtension(name);
                findings.Add(Make(e, "flatpak", appId, appId, 0, null, true));
            }
            else
            {
                debEntries.Add((name, e));
            }
        }

        // Without dpkg, every remaining entry falls to the else branch and becomes an unmanaged
        // row that can only be revealed.
        if (debEntries.Count > 0 && CommandRunner.IsAvailable("dpkg"))
        {
            progress?.Report(new ScanProgress(L.T("Paketler eşleştiriliyor"), null));
            // The owners map is keyed by the path string dpkg prints, and the lookup below uses
            // the entry's FilePath with ordinal comparison, so only exactly equal path strings
            // match.
            var owners = await DpkgOwnersAsync(debEntries.Select(d => d.entry.FilePath).ToList(), ct).ConfigureAwait(false);
            var sizes = await DpkgSizesAsync(ct).ConfigureAwait(false);
            foreach (var (_, e) in debEntries)
            {
                if (owners.TryGetValue(e.FilePath, out string? pkg))
                {
                    // A package missing from the size table leaves info at its default, a size of
                    // 0 and no version, so the detail is the package name followed by a space. A
                    // listed package gives a detail such as "foo 1.2-3".
                    sizes.TryGetValue(pkg, out var info);
                    findings.Add(Make(e, "apt", pkg, pkg + " " + info.version, info.size, DpkgInstalledAt(pkg), true));
                }
                else
                {
                    // An entry no package claims gets an empty source and canRemove false. Make
                    // then attaches no payload, so GetActions offers only "reveal" and bulk
                    // removal skips it.
                    findings.Add(Make(e, "", "", DesktopEntry.CleanExec(e.Exec ?? ""), 0, null, false));
                }
            }
        }
        else
        {
            foreach (var (_, e) in debEntries)
                findings.Add(Make(e, "", "", DesktopEntry.CleanExec(e.Exec ?? ""), 0, null, false));
        }

        // Flatpak entries carry no size of their own; flatpak reports it per app.
        if (findings.Any(f => f.Payload is AppPayload { Source: "flatpak" }) && CommandRunner.IsAvailable("flatpak"))
        {
            // The columns are requested in this order, so each output line reads application id,
            // tab, human-readable size.
            var res = await _s.Commands.RunAsync("flatpak", ["list", "--app", "--columns=application,size"], ct: ct).ConfigureAwait(false);
            var flatpakSizes = new Dictionary<string, long>(StringComparer.Ordinal);
            foreach (string line in res.StdOutLines)
            {
                var f = line.Split('\t');
                // A repeated application id overwrites the earlier value. The size text goes
                // through ParseHumanSize, so an unreadable value becomes 0.
                if (f.Length >= 2) flatpakSizes[f[0].Trim()] = ParseHumanSize(f[1]);
            }
            // Each matching flatpak finding is replaced in place by a copy carrying the reported
            // size.
            for (int i = 0; i < findings.Count; i++)
                if (findings[i].Payload is AppPayload { Source: "flatpak" } p && flatpakSizes.TryGetValue(p.PackageId, out long size))
                    findings[i] = CloneWithSize(findings[i], size);
        }

        progress?.Report(new ScanProgress(L.T("Kaldırılmış program kalıntıları"), null));
        // Built after the app findings, so the package ids of the listed apps also count as known
        // names when leftovers are judged.
        var known = await KnownNamesAsync(entries.Values, findings, ct).ConfigureAwait(false);
        findings.AddRange(ScanLeftovers(known, ct));
        progress?.Report(new ScanProgress(L.T("Tarayıcı eklentileri"), null));
        findings.AddRange(ScanBrowserExtensions(ct));
        // Rows sort by group name, then largest first within a group.
        return findings.OrderBy(f => f.Group).ThenByDescending(f => f.SizeBytes).ToList();
    }

    /// <summary>
    /// Collects the normalized names of everything that counts as present. Sources are menu
    /// entries, app package ids, dpkg packages, launcher and library folders, running processes,
    /// and flatpak and snap installs. ScanLeftovers treats a folder as a leftover only when
    /// LeftoverMatcher.IsKnown finds no match in this set.
    /// </summary>
    private async Task<HashSet<string>> KnownNamesAsync(IEnumerable<DesktopEntry> entries, IEnumerable<Finding> apps, CancellationToken ct)
    {
        var known = new HashSet<string>(StringComparer.Ordinal);
        void add(string? n)
        {
            if (!string.IsNullOrEmpty(n))
            {
                string k = LeftoverMatcher.Normalize(n);
                // Names shorter than three characters after Normalize are not added, so they can
                // never mark a folder as known.
                if (k.Length >= 3) known.Add(k);
            }
        }

        foreach (var e in entries)
        {
            add(e.Name);
            add(Path.GetFileNameWithoutExtension(e.FilePath));
            // Takes the first space-separated word of the cleaned Exec line and its last path
            // segment, so "/usr/bin/foo --new-window" contributes foo.
            add(Path.GetFileName(DesktopEntry.CleanExec(e.Exec ?? "").Split(' ')[0].Split('/')[^1]));
        }
        foreach (var f in apps)
            if (f.Payload is AppPayload p)
                add(p.PackageId.Split('.')[^1]); // com.spotify.Client → Client

        if (CommandRunner.IsAvailable("dpkg-query"))
        {
            var res = await _s.Commands.RunAsync("dpkg-query", ["-W", "-f=${Package}\n"], ct: ct).ConfigureAwait(false);
            // A multiarch suffix is cut off, so libfoo:amd64 contributes libfoo.
            foreach (var pkg in res.StdOutLines) add(pkg.Split(':')[0]);
        }
        // Every place a launcher, a command or a package's own files can be:
        // a leftover is a folder whose name nothing installed uses any more.
        foreach (var dir in new[] { "/usr/bin", "/usr/local/bin", "/snap/bin", "/opt", Path.Combine(_s.Paths.Home, ".local", "bin"), "/usr/lib" })
        {
            // A directory that cannot be read is skipped silently, so one unreadable location does
            // not abort the whole scan.
            try { if (Directory.Exists(dir)) foreach (var entry in Directory.EnumerateFileSystemEntries(dir)) add(System.IO.Path.GetFileName(entry)); }
            catch { }
        }
        // Everything running right now.
        foreach (var proc in ProcFs.ListProcesses())
        {
            // Both the process name and its display name are added, so a folder named after either
            // one is treated as in use.
            add(proc.Name);
            add(proc.DisplayName);
        }
        string flatpakApps = Path.Combine(_s.Paths.Home, ".local", "share", "flatpak", "app");
        foreach (var dir in new[] { "/var/lib/flatpak/app", flatpakApps })
            try
            {
                if (Directory.Exists(dir))
                    foreach (var d in Directory.EnumerateDirectories(dir))
                    {
                        add(System.IO.Path.GetFileName(d));
                        // Both the full app id and its last dotted part are added, so
                        // org.example.App contributes org.example.app-style keys for both forms
                        // after Normalize.
                        string[] p = System.IO.Path.GetFileName(d).Split('.');
                        add(p[^1]);
                    }
            }
            catch { }
        // Snap installs live under their own names; a state folder under ~/snap
        // that doesn't match one of these has nothing to belong to.
        try
        {
            if (Directory.Exists("/snap"))
                foreach (var d in Directory.EnumerateDirectories("/snap")) add(System.IO.Path.GetFileName(d));
        }
        catch { }

        return known;
    }

    /// <summary>
    /// A leftover is a folder in a config/data/cache directory that nothing on the
    /// machine claims: its name matches no package, program, process or remaining
    /// app. Dated by the newest file written inside, so a folder that is still
    /// being used is never the old one, whatever its own timestamp says.
    /// </summary>
    private IEnumerable<Finding> ScanLeftovers(HashSet<string> known, CancellationToken ct)
    {
        // The three roots searched are the XDG config, data and cache homes, each falling back to
        // its standard folder under home when the variable is unset or empty.
        string home = _s.Paths.Home;
        string confighome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") is { Length: > 0 } ch ? ch : Path.Combine(home, ".config");
        string datahome = Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } dh ? dh : Path.Combine(home, ".local", "share");
        string cachehome = Environment.GetEnvironmentVariable("XDG_CACHE_HOME") is { Length: > 0 } xch ? xch : Path.Combine(home, ".cache");
        // A folder with any file written within the last 60 days is treated as still in use and
        // not reported.
        var cutoff = TimeSpan.FromDays(60);
        foreach (string root in new[] { confighome, datahome, cachehome })
        {
            foreach (var dir in DirectoryWalker.TopLevelDirectories(root))
            {
                ct.ThrowIfCancellationRequested();
                // Hidden folders, names LeftoverMatcher classes as infrastructure, and names
                // matching the known set are skipped before any file walk, so the costly part runs
                // only for candidates.
                if (dir.Name.StartsWith('.') || LeftoverMatcher.IsInfrastructure(dir.Name) || LeftoverMatcher.IsKnown(dir.Name, known))
                    continue;

                DateTime newest;
                long size = 0;
                int files = 0;
                try
                {
                    // The date starts from the folder's own timestamp and is only ever raised by
                    // newer files inside it.
                    newest = dir.LastWriteTimeUtc;
                    foreach (var f in DirectoryWalker.EnumerateFiles(dir.FullName, new WalkOptions { MaxDepth = 6 }, ct))
                    {
                        size += f.Length;
                        files++;
                        if (f.LastWriteUtc > newest) newest = f.LastWriteUtc;
                        // The walk stops after the 5001st file. For larger folders the size, count
                        // and newest date then cover only the files seen.
                        if (files > 5000) break;
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch { continue; }

                // For example, a newest write 30 days ago is skipped, while one 90 days ago is
                // reported.
                if (DateTime.UtcNow - newest < cutoff) continue;
                // The Id embeds the full path, so it is unique per folder. The payload path is
                // what the "trash" action and bulk fix move to the trash.
                yield return new Finding
                {
                    Id = $"leftover:{dir.FullName}",
                    ModuleId = Id,
                    Group = L.T("Olası kalıntılar (kaldırılmış programlar)"),
                    Title = dir.Name,
                    Detail = L.T($"{_s.Paths.Shorten(root)} · {TimeFormatter.Age(DateTime.UtcNow - newest)} önce değişti · adıyla eşleşen kurulu program, paket ya da süreç yok. Emin değilseniz dokunmayın; çöp kutusuna gider."),
                    Path = dir.FullName,
                    SizeBytes = size,
                    ItemCount = files,
                    Timestamp = new DateTimeOffset(newest, TimeSpan.Zero).ToLocalTime(),
                    SelectedByDefault = false,
                    Payload = new LeftoverPayload(dir.FullName),
                };
            }
        }
    }

    /// <summary>Extensions of the Chromium-family browsers (every profile with a Preferences file) and of Firefox.</summary>
    private IEnumerable<Finding> ScanBrowserExtensions(CancellationToken ct)
    {
        string home = _s.Paths.Home;
        string config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") is { Length: > 0 } ch ? ch : Path.Combine(home, ".config");
        // Each row holds the display name, the profile root, the process names that mean the
        // browser is open, the launcher command, and the extensions page it opens.
        var chromiums = new (string browser, string root, string[] processes, string command, string page)[]
        {
            ("Google Chrome", Path.Combine(config, "google-chrome"), new[] { "chrome" }, "google-chrome", "chrome://extensions"),
            ("Chromium", Path.Combine(config, "chromium"), new[] { "chromium", "chrome" }, "chromium", "chrome://extensions"),
            ("Chromium", Path.Combine(home, "snap", "chromium", "common", "chromium"), new[] { "chromium", "chrome" }, "chromium", "chrome://extensions"),
            ("Brave", Path.Combine(config, "BraveSoftware", "Brave-Browser"), new[] { "brave" }, "brave-browser", "brave://extensions"),
            ("Microsoft Edge", Path.Combine(config, "microsoft-edge"), new[] { "msedge" }, "microsoft-edge", "edge://extensions"),
            ("Vivaldi", Path.Combine(config, "vivaldi"), new[] { "vivaldi-bin" }, "vivaldi", "vivaldi://extensions"),
        };

        foreach (var (browser, browserRoot, processes, command, page) in chromiums)
        {
            if (!Directory.Exists(browserRoot)) continue;
            // Only top-level folders holding a Preferences file are read as profiles.
            foreach (var profile in DirectoryWalker.TopLevelDirectories(browserRoot).Where(d => File.Exists(Path.Combine(d.FullName, "Preferences"))))
                foreach (var ext in BrowserExtensions.Chromium(browser, profile.FullName))
                {
                    ct.ThrowIfCancellationRequested();
                    long size = FolderSizer.Measure(ext.Path, null, ct).Bytes;
                    yield return new Finding
                    {
                        Id = $"ext:{ext.Path}",
                        ModuleId = Id,
                        Group = L.T("Tarayıcı eklentileri"),
                        Title = $"{ext.Name} ({browser}{(profile.Name == "Default" ? "" : " · " + profile.Name)})",
                        Detail = L.T($"{ext.Id} · sürüm {ext.Version}"),
                        Path = ext.Path,
                        SizeBytes = size,
                        CanFix = false,
                        Payload = new ExtensionPayload(ext, processes, CommandRunner.IsAvailable(command) ? command : null, page),
                    };
                }
        }

        // The regular Firefox profile root and the snap-packaged one under ~/snap are both
        // searched.
        foreach (string firefoxRoot in new[] { Path.Combine(home, ".mozilla", "firefox"), Path.Combine(home, "snap", "firefox", "common", ".mozilla", "firefox") })
        {
            if (!Directory.Exists(firefoxRoot)) continue;
            foreach (string profile in PrivacyModule.FirefoxProfiles(firefoxRoot))
                foreach (var ext in BrowserExtensions.Firefox(profile))
                {
                    long size = 0;
                    try
                    {
                        // A Firefox extension can be a single packed file or a folder, so either
                        // case is measured. Any error leaves the size at 0.
                        if (File.Exists(ext.Path)) size = new FileInfo(ext.Path).Length;
                        else if (Directory.Exists(ext.Path)) size = FolderSizer.Measure(ext.Path, null, ct).Bytes;
                    }
                    catch { }
                    string disabled = ext.Enabled ? "" : " · " + L.T("devre dışı");
                    yield return new Finding
                    {
                        Id = $"ext:{ext.Id}:{profile}",
                        ModuleId = Id,
                        Group = L.T("Tarayıcı eklentileri"),
                        Title = $"{ext.Name} (Firefox{disabled})",
                        Detail = L.T($"{ext.Id} · sürüm {ext.Version}"),
                        Path = ext.Path,
                        SizeBytes = size,
                        CanFix = false,
                        Payload = new ExtensionPayload(ext, new[] { "firefox", "firefox-bin" }, CommandRunner.IsAvailable("firefox") ? "firefox" : null, "about:addons"),
                    };
                }
        }
    }

    /// <summary>
    /// Bulk removal reports the finding's scanned size as reclaimed on success and 0 with the error
    /// on failure.
    /// </summary>
    protected override async Task<FixOutcome> FixOneAsync(Finding finding, CancellationToken ct)
    {
        switch (finding.Payload)
        {
            // Only app rows with a package source reach the removal commands.
            case AppPayload { Source.Length: > 0 } p:
            {
                var r = await RemoveAsync(p, ct).ConfigureAwait(false);
                return r.Success ? new FixOutcome(finding, true, finding.SizeBytes, null) : new FixOutcome(finding, false, 0, r.ErrorSummary);
            }
            case LeftoverPayload lp:
                return await _s.Trash.TryMoveToTrashAsync(lp.Path, ct).ConfigureAwait(false)
                    ? new FixOutcome(finding, true, finding.SizeBytes, null)
                    : new FixOutcome(finding, false, 0, L.T("Çöp kutusuna taşınamadı."));
        }
        // Extensions and unmanaged apps end up here, because they carry no payload this switch
        // handles.
        return new FixOutcome(finding, false, 0, L.T("Toplu kaldırma bu satır için geçerli değil."));
    }

    /// <summary>
    /// apt-get runs through env so DEBIAN_FRONTEND is set under the privileged runner and no prompt
    /// can stall it. Snap also runs privileged, while flatpak runs as the current user. An unknown
    /// source yields a failed CommandResult with exit code 1 and runs no command.
    /// </summary>
    private Task<CommandResult> RemoveAsync(AppPayload p, CancellationToken ct) => p.Source switch
    {
        "apt" => _s.Privileged.RunAsync("env",
            ["DEBIAN_FRONTEND=noninteractive", "apt-get", "remove", "-y", p.PackageId], ct,
            timeout: TimeSpan.FromMinutes(15)),
        "snap" => _s.Privileged.RunAsync("snap", ["remove", p.PackageId], ct,
            timeout: TimeSpan.FromMinutes(10)),
        "flatpak" => _s.Commands.RunAsync("flatpak",
            ["uninstall", "-y", "--noninteractive", p.PackageId], ct,
            timeout: TimeSpan.FromMinutes(10)),
        _ => Task.FromResult(new CommandResult(1, "", L.T("Bu uygulama bir paket yöneticisine ait değil; elle kaldırılmalı."), false)),
    };

    /// <summary>
    /// An empty source lands in the manual-install group, which is how unowned menu entries are
    /// grouped.
    /// </summary>
    private static string SourceGroup(string source) => source switch
    {
        "apt" => L.T("APT paketleri"),
        "snap" => "Snap",
        "flatpak" => "Flatpak",
        _ => L.T("Elle kurulmuş / paket dışı"),
    };

    /// <summary>
    /// The Id uses the desktop file name, the same key used to skip duplicate entries during the
    /// scan, so app Ids do not repeat. RequiresElevation is set for apt and snap, matching the
    /// sources RemoveAsync sends to the privileged runner.
    /// </summary>
    private Finding Make(DesktopEntry e, string source, string packageId, string detail, long size, DateTimeOffset? installedAt, bool canRemove = true) => new()
    {
        Id = "app:" + Path.GetFileName(e.FilePath),
        ModuleId = Id,
        Group = SourceGroup(source),
        Title = e.Name,
        Detail = detail,
        Path = e.FilePath,
        SizeBytes = size,
        Timestamp = installedAt,
        CanFix = canRemove,
        SelectedByDefault = false,
        RequiresElevation = source is "apt" or "snap",
        Payload = canRemove ? new AppPayload(source, packageId) : null,
    };

    /// <summary>
    /// Used only after the flatpak size lookup to replace a finding with one carrying the reported
    /// size. Payload is the same reference, so FixOneAsync and the actions still see the original
    /// record.
    /// </summary>
    private static Finding CloneWithSize(Finding f, long size) => new()
    {
        Id = f.Id,
        ModuleId = f.ModuleId,
        Group = f.Group,
        Title = f.Title,
        Detail = f.Detail,
        Path = f.Path,
        SizeBytes = size,
        Timestamp = f.Timestamp,
        CanFix = f.CanFix,
        RequiresElevation = f.RequiresElevation,
        Payload = f.Payload,
    };

    /// <summary>Maps each desktop file to the package owning it, asking dpkg in batches of 200.</summary>
    private async Task<Dictionary<string, string>> DpkgOwnersAsync(IReadOnlyList<string> files, CancellationToken ct)
    {
        // Files are sent at most 200 per dpkg call, so 450 desktop files take three calls of 200,
        // 200 and 50.
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        for (int i = 0; i < files.Count; i += 200)
        {
            var batch = files.Skip(i).Take(200).ToList();
            // dpkg -S prints lines like "pkgA, pkgB: /path/file"; every line of each batch's
            // output is parsed the same way.
            var res = await _s.Commands.RunAsync("dpkg", ["-S", .. batch], ct: ct).ConfigureAwait(false);
            foreach (string line in res.StdOutLines)
            {
                int sep = line.IndexOf(": ", StringComparison.Ordinal);
                // Lines with no ": " separator, or one at the very start, carry no owner and are
                // skipped.
                if (sep <= 0) continue;
                string packages = line[..sep];
                string file = line[(sep + 2)..].Trim();
                // Only the first listed package is kept and any architecture suffix is dropped, so
                // "libfoo:amd64, bar: /x.desktop" maps /x.desktop to libfoo.
                string pkg = packages.Split(',')[0].Split(':')[0].Trim();
                // When the same path appears twice, the first owner reported wins.
                map.TryAdd(file, pkg);
            }
        }
        return map;
    }

    /// <summary>
    /// Reads every installed package in one call and maps each to its installed size and version.
    /// </summary>
    private async Task<Dictionary<string, (long size, string version)>> DpkgSizesAsync(CancellationToken ct)
    {
        var map = new Dictionary<string, (long size, string version)>(StringComparer.Ordinal);
        var res = await _s.Commands.RunAsync("dpkg-query", ["-W", "-f=${Package}\t${Installed-Size}\t${Version}\n"], ct: ct).ConfigureAwait(false);
        foreach (string line in res.StdOutLines)
        {
            var f = line.Split('\t');
            if (f.Length >= 3)
                map[f[0]] = (long.TryParse(f[1], out long k) ? k * 1024L : 0L, f[2]);
        }
        return map;
    }

    private static DateTimeOffset? DpkgInstalledAt(string pkg)
    {
        // The plain list file is tried first, then the amd64 and arm64 multiarch names; the first
        // one that exists wins. Its modification time serves as the install date.
        foreach (string list in new[] { $"/var/lib/dpkg/info/{pkg}.list", $"/var/lib/dpkg/info/{pkg}:amd64.list", $"/var/lib/dpkg/info/{pkg}:arm64.list" })
            if (File.Exists(list))
                return new DateTimeOffset(File.GetLastWriteTime(list));
        return null;
    }

    private static long SnapSize(string snap)
    {
        try
        {
            // /snap/NAME/current is a link to the active revision, so a link to 123 selects
            // /var/lib/snapd/snaps/NAME_123.snap. A missing link gives an empty revision, which
            // names a file that then fails the existence check.
            string revision = new DirectoryInfo($"/snap/{snap}/current").LinkTarget ?? "";
            string file = $"/var/lib/snapd/snaps/{snap}_{revision}.snap";
            return File.Exists(file) ? new FileInfo(file).Length : 0L;
        }
        catch
        {
            // Any error reading the link or the file yields 0, so one unusual snap cannot break
            // the scan.
            return 0L;
        }
    }

    private static DateTimeOffset? SnapInstalledAt(string snap)
    {
        try
        {
            // Same revision lookup as SnapSize, but returns the snap file's modification time; it
            // is null when the file is missing or cannot be read.
            string revision = new DirectoryInfo($"/snap/{snap}/current").LinkTarget ?? "";
            string file = $"/var/lib/snapd/snaps/{snap}_{revision}.snap";
            return File.Exists(file) ? new DateTimeOffset(File.GetLastWriteTime(file)) : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Parses sizes like "1.2 GB", "350,5 MB" or "4096" into bytes; 0 when unreadable.</summary>
    public static long ParseHumanSize(string text)
    {
        // Decimal commas become dots before parsing, so "350,5 MB" becomes "350.5 MB", which
        // yields 350.5 × 10^6 = 350,500,000 bytes.
        string t = text.Trim().Replace(',', '.');
        int space = t.IndexOf(' ');
        // Text with no space must be a plain integer byte count; "1.5GB" written without a space
        // therefore gives 0.
        if (space < 0)
            return long.TryParse(t, out long plain) ? plain : 0L;
        if (!double.TryParse(t[..space], NumberStyles.Any, CultureInfo.InvariantCulture, out double value))
            return 0L;
        // KB, MB, GB and TB are taken as powers of 1000, and KiB, MiB and GiB as powers of 1024.
        // An unknown unit is treated as bytes, so "3 XB" gives 3.
        double unit = t[(space + 1)..].Trim().ToLowerInvariant() switch
        {
            "kb" => 1000d,
            "mb" => 1e6,
            "gb" => 1e9,
            "tb" => 1e12,
            "kib" => 1024d,
            "mib" => 1048576d,
            "gib" => 1073741824d,
            "bytes" or "b" => 1d,
            _ => 1d,
        };
        return (long)(value * unit);
    }

    /// <summary>
    /// Actions are chosen by payload type. The extension case that requires OpenCommand must stay
    /// above the general extension case, or "ext-open" would never be offered. Unmanaged apps have
    /// a null payload and fall through to "reveal" only.
    /// </summary>
    public override IReadOnlyList<FindingAction> GetActions(Finding finding) => finding.Payload switch
    {
        AppPayload { Source.Length: > 0 } => new FindingAction[]
        {
            new("remove", L.C("program", "Kaldır"), true),
            new("purge", L.T("Ayarlarıyla kaldır"), true),
            new("reveal", L.T("Girdiyi göster"), RequiresElevation: false),
        },
        LeftoverPayload => new FindingAction[]
        {
            new("reveal", L.T("Klasörü aç"), RequiresElevation: false),
            new("trash", L.T("Çöp kutusuna taşı")),
        },
        ExtensionPayload { OpenCommand: not null } => new FindingAction[]
        {
            new("ext-open", L.T("Eklenti sayfasını aç"), RequiresElevation: false),
            new("ext-delete", L.T("Eklentiyi sil")),
            new("reveal", L.T("Klasörü aç"), RequiresElevation: false),
        },
        ExtensionPayload => new FindingAction[]
        {
            new("ext-delete", L.T("Eklentiyi sil")),
            new("reveal", L.T("Klasörü aç"), RequiresElevation: false),
        },
        _ => new FindingAction[]
        {
            new("reveal", L.T("Girdiyi göster"), RequiresElevation: false),
        },
    };

    public override async Task<ActionResult> RunActionAsync(Finding finding, FindingAction action, CancellationToken ct)
    {
        switch (action.Id)
        {
            case "reveal":
                // "reveal" works for any finding that has a path, whatever its payload.
                return finding.Path != null && ShellOpener.RevealInFolder(finding.Path)
                    ? ActionResult.Ok()
                    : ActionResult.Fail(L.T("Açılamadı."));

            case "remove" when finding.Payload is AppPayload p:
            {
                // Uses the same commands as bulk removal, so "remove" and FixOneAsync behave
                // alike.
                var r = await RemoveAsync(p, ct).ConfigureAwait(false);
                return r.Success ? ActionResult.Ok(L.T($"{finding.Title} kaldırıldı."), true) : ActionResult.Fail(r.ErrorSummary);
            }

            case "purge" when finding.Payload is AppPayload p:
            {
                // Purge is the data-removing form for each manager: apt-get purge, snap remove
                // --purge, and flatpak uninstall --delete-data. Each uses the same runner and
                // timeout as the matching plain removal.
                var r = p.Source switch
                {
                    "apt" => await _s.Privileged.RunAsync("env",
                        ["DEBIAN_FRONTEND=noninteractive", "apt-get", "purge", "-y", p.PackageId], ct,
                        timeout: TimeSpan.FromMinutes(15)).ConfigureAwait(false),
                    "snap" => await _s.Privileged.RunAsync("snap", ["remove", "--purge", p.PackageId], ct,
                        timeout: TimeSpan.FromMinutes(10)).ConfigureAwait(false),
                    "flatpak" => await _s.Commands.RunAsync("flatpak",
                        ["uninstall", "-y", "--noninteractive", "--delete-data", p.PackageId], ct,
                        timeout: TimeSpan.FromMinutes(10)).ConfigureAwait(false),
                    _ => new CommandResult(1, "", L.T("Paket yöneticisine ait değil."), false),
                };
                return r.Success ? ActionResult.Ok(L.T($"{finding.Title} ayarlarıyla birlikte kaldırıldı."), true) : ActionResult.Fail(r.ErrorSummary);
            }

            case "trash" when finding.Payload is LeftoverPayload lp:
                return await _s.Trash.TryMoveToTrashAsync(lp.Path, ct).ConfigureAwait(false)
                    ? ActionResult.Ok(L.T("Klasör çöp kutusuna taşındı."), true)
                    : ActionResult.Fail(L.T("Taşınamadı."));

            case "ext-open" when finding.Payload is ExtensionPayload ep:
            {
                try
                {
                    // The launcher runs directly without a shell, with the extensions page passed
                    // as a single argument. OpenCommand is non-null here because GetActions offers
                    // "ext-open" only when it is set.
                    Process.Start(new ProcessStartInfo(ep.OpenCommand!) { UseShellExecute = false, ArgumentList = { ep.OpenUrl } });
                    return ActionResult.Ok();
                }
                catch (Exception ex)
                {
                    return ActionResult.Fail(ex.Message);
                }
            }

            case "ext-delete" when finding.Payload is ExtensionPayload ep:
                // Deletion is refused while any process from the finding's list is running.
                if (ProcFs.IsRunning(ep.Processes))
                    return ActionResult.Fail(L.T("Tarayıcı açıkken eklenti silinmez; önce kapatın."));
                try
                {
                    // A folder is removed recursively and a packed file is deleted. If neither
                    // exists, the action still reports success.
                    if (Directory.Exists(ep.Extension.Path)) Directory.Delete(ep.Extension.Path, true);
                    else if (File.Exists(ep.Extension.Path)) File.Delete(ep.Extension.Path);
                    return ActionResult.Ok(L.T($@"{ep.Extension.Name} silindi. Tarayıcı bir sonraki açılışta kaldırılmış sayar."), true);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    return ActionResult.Fail(ex.Message);
                }
        }
        // Also reached when an action id is paired with a payload type its guard does not accept.
        return ActionResult.Fail(L.T("Bilinmeyen eylem."));
    }

    /// <summary>
    /// Source is "apt", "snap" or "flatpak" and selects the commands used for remove and purge.
    /// PackageId is the name passed to those commands.
    /// </summary>
    private sealed record AppPayload(string Source, string PackageId);
    private sealed record LeftoverPayload(string Path);
    /// <summary>
    /// Processes lists the names that block deletion while running, OpenCommand is null when no
    /// launcher was found, and OpenUrl is the extensions page opened by "ext-open".
    /// </summary>
    private sealed record ExtensionPayload(BrowserExtension Extension, string[] Processes, string? OpenCommand, string OpenUrl);
}
