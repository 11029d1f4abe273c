using System.Text.RegularExpressions;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;

namespace Vallevan.Linux.Modules;

/// <summary>
/// The pure part of the Flatpak inspector: parsing `flatpak` output and keyfile overrides, classifying
/// what is broad, and building the exact argument lists. Nothing here runs a command or touches the
/// disk; the module drives it, so it is unit-testable on any system.
/// </summary>
public static partial class FlatpakAudit
{
    /// <summary>
    /// How long a dismissed End-of-Life finding settles before asking again, in days.
    /// </summary>
    public const int EolAcknowledgeDays = 30;

    /// <summary>The finding group name.</summary>
    public static string EolGroup => L.T("Desteği biten Flatpak'lar");

    /// <summary>
    /// An app id or a runtime name: dot-separated, `[A-Za-z0-9_-]`.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9_\-]+(\.[A-Za-z0-9_\-]+)+$", RegexOptions.CultureInvariant)]
    private static partial Regex AppIdRegex();

    /// <summary>
    /// 255 characters is the upper bound; at least two dot-separated parts are required, so "org"
    /// alone is rejected.
    /// </summary>
    public static bool IsValidAppId(string id)
        => !string.IsNullOrEmpty(id) && id.Length <= 255 && AppIdRegex().IsMatch(id);

    /// <summary>
    /// Runtimes and extensions from `flatpak list --runtime --columns=application,branch,installation,options`.
    /// </summary>
    public static IReadOnlyList<FlatpakInstalled> ParseRuntimes(string output)
        => Rows(output).Where(p => p.Length >= 3).Select(p =>
        {
            // A missing options column is parsed as empty, so the entry is not end-of-life.
            var (eol, rebase) = ParseOptions(p.Length > 3 ? p[3] : "");
            return new FlatpakInstalled(p[0], p[1], p[2], null, null, eol, rebase);
        }).ToList();

    /// <summary>
    /// Applications from `flatpak list --app --columns=application,branch,runtime,installation,options,name`.
    /// Columns trail off when empty, so the count is checked rather than assumed.
    /// </summary>
    public static IReadOnlyList<FlatpakInstalled> ParseApps(string output)
        => Rows(output).Where(p => p.Length >= 4).Select(p =>
        {
            var (eol, rebase) = ParseOptions(p.Length > 4 ? p[4] : "");
            // Column 3 is the installation and column 2 the runtime, as in AppListArgs; an empty
            // runtime becomes null and a missing name column gives a null name.
            return new FlatpakInstalled(p[0], p[1], p[3], p[2].Length > 0 ? p[2] : null, p.Length > 5 ? p[5] : null, eol, rebase);
        }).ToList();

    /// <summary>
    /// Splits `flatpak list` output into rows of trimmed columns, dropping a header row and blank lines.
    /// </summary>
    private static IEnumerable<string[]> Rows(string output)
        => output.Split('\n').Select(l => l.TrimEnd('\r'))
            .Where(l => l.Trim().Length > 0).Select(l => l.Split('\t').Select(c => c.Trim()).ToArray())
            .Where(p => p.Length > 0 && p[0].Contains('.') && p[0] != "Application ID");

    /// <summary>
    /// The comma-separated tokens of the "Options" column. `eol` carries the End-of-Life reason (a fixed
    /// text when none was given), `eol-rebase` the name nominated as the successor.
    /// </summary>
    public static (string? Eol, string? Rebase) ParseOptions(string options)
    {
        string? eol = null;
        string? rebase = null;
        var text = options.Trim();

        // Both markers are found as tokens, not as substrings: "eol=" is a substring of "eol-rebase=".
        var rebaseAt = FindOption(text, "eol-rebase=");
        if (rebaseAt >= 0)
        {
            var after = rebaseAt + "eol-rebase=".Length;
            var comma = text.IndexOf(',', after);
            // The rebase value runs to the next comma or the end; an empty value is turned into
            // null so no successor is shown.
            rebase = (comma < 0 ? text[after..] : text[after..comma]).Trim();
            if (rebase.Length == 0) rebase = null;
        }

        // The value is read up to a following eol-rebase token, or to the end of the options string.
        var eolAt = FindOption(text, "eol=");
        if (eolAt >= 0)
        {
            var after = eolAt + "eol=".Length;
            // When eol-rebase follows eol, the eol value ends just before its separating comma;
            // e.g. "eol=old,eol-rebase=org.X" gives eol "old". Math.Max keeps the range valid if
            // the rebase token sits right after "eol=".
            var end = rebaseAt > eolAt ? rebaseAt - 1 : text.Length;
            eol = text[after..Math.Max(after, end)].Trim().TrimEnd(',').Trim();
            // An eol token with no reason still marks the entry end-of-life, so a fixed text
            // stands in; EolFindings compares against this same text to leave it out of the
            // detail.
            if (eol.Length == 0) eol = "desteği bitti";
        }
        return (eol, rebase);
    }

    /// <summary>
    /// Index of a whole `name` token in a comma-separated options string, or -1. A bare substring search
    /// cannot tell `eol` from `eol-rebase`.
    /// </summary>
    private static int FindOption(string text, string name)
    {
        // Each retry starts one past the last hit, so overlapping occurrences are still tried and
        // the loop always ends.
        for (var i = text.IndexOf(name, StringComparison.Ordinal); i >= 0; i = text.IndexOf(name, i + 1, StringComparison.Ordinal))
            if (i == 0 || text[i - 1] == ',') return i;
        return -1;
    }

    /// <summary>
    /// A ref's id and branch: the first and third slash-separated parts.
    /// </summary>
    public static (string Id, string? Branch) SplitRef(string runtimeRef)
    {
        var parts = runtimeRef.Trim().Split('/');
        // A ref with fewer than three parts has no branch; the id is always the first part, even
        // for an empty string.
        return (parts[0], parts.Length >= 3 ? parts[2] : null);
    }

    /// <summary>
    /// Installed runtimes and applications no longer being updated, as advisory findings that are never
    /// fixed from here. Runtimes are grouped by id and branch and reported only when an app still uses them.
    /// </summary>
    public static IReadOnlyList<Finding> EolFindings(
        IReadOnlyList<FlatpakInstalled> runtimes,
        IReadOnlyList<FlatpakInstalled> apps,
        string moduleId)
    {
        var findings = new List<Finding>();

        // The same runtime can be installed in more than one installation; grouping by id and
        // branch yields one finding per pair, taken from the first row.
        foreach (var rt in runtimes.Where(r => r.IsEol)
                     .GroupBy(r => (r.Id, r.Branch)).Select(g => g.First()).ToList())
        {
            // The apps whose runtime ref names this runtime's id and branch, one line per display name.
            var users = apps
                .Where(a => a.Runtime is { } rr && SplitRef(rr) is var (ch, db) && ch == rt.Id && db == rt.Branch)
                .Select(a => a.DisplayName).Distinct(StringComparer.Ordinal).OrderBy(n => n, StringComparer.CurrentCulture).ToList();
            // No finding for an end-of-life runtime no app uses.
            if (users.Count == 0) continue; // installed but unused: `flatpak uninstall --unused` already exists

            // The fixed placeholder reason from ParseOptions is left out so only a real reason
            // appears in parentheses.
            var reason = rt.Eol is { } eol && eol != "desteği bitti" ? $" ({eol})" : "";
            var successor = rt.EolRebase is { } rebase ? " " + L.T($"Yerine geçen: {rebase}.") : "";
            findings.Add(new Finding
            {
                Id = $"flatpak-eol:{rt.Id}//{rt.Branch}",
                ModuleId = moduleId,
                Group = EolGroup,
                Title = L.T($"{rt.Id} {rt.Branch} artık güncellenmiyor"),
                Detail = L.T($"Bu çalışma zamanının desteği bitti{reason}; onu kullanan uygulamalara güvenlik düzeltmesi gelmiyor: {string.Join(", ", users)}.{successor} Uygulamaların yeni sürümü genellikle yeni bir çalışma zamanına geçer."),
                Severity = Severity.Medium,
                CanFix = false,
                SelectedByDefault = false,
                Items = users,
                ManualSteps = L.T("Bu uygulamaları güncelleyin (Yazılım Güncelleyici ya da 'flatpak update'); güncelleme gelmiyorsa geliştiricisi uygulamayı bırakmış olabilir: başka bir kaynaktan kurmayı ya da kaldırmayı düşünün."),
                AcknowledgeForDays = EolAcknowledgeDays,
                AcknowledgeAsNoUpdate = true,
            });
        }

        // An application marked end-of-life itself, one finding per app id.
        foreach (var p in apps.Where(a => a.IsEol).GroupBy(a => a.Id).Select(g => g.First()).ToList())
        {
            var reason = p.Eol is { } eol && eol != "desteği bitti" ? $" ({eol})" : "";
            findings.Add(new Finding
            {
                Id = $"flatpak-eol-app:{p.Id}",
                ModuleId = moduleId,
                Group = EolGroup,
                Title = L.T($"{p.DisplayName} artık güncellenmiyor"),
                Detail = p.EolRebase is { } rebase
                    ? L.T($"Bu uygulamanın bu adla desteği bitti{reason}; yeni adı {rebase}. 'flatpak update' yeni ada geçmeyi önerir.")
                    : L.T($"Bu uygulamanın desteği bitti{reason}; güvenlik düzeltmesi gelmiyor."),
                Severity = Severity.Medium,
                CanFix = false,
                SelectedByDefault = false,
                Items = new[] { p.Id },
                ManualSteps = p.EolRebase is null
                    ? L.T("Geliştiricinin sayfasına bakın; yerine geçen bir sürüm yoksa uygulamayı kaldırmayı ya da başka bir kaynaktan kurmayı düşünün.")
                    : L.T($"Terminalde 'flatpak update' çalıştırıp {p.EolRebase} adına geçişi onaylayın."),
                AcknowledgeForDays = EolAcknowledgeDays,
                AcknowledgeAsNoUpdate = true,
            });
        }
        return findings;
    }

    /// <summary>
    /// The permissions of a keyfile: the `[Context]` lists and the `[Session Bus Policy]` entries, last
    /// value winning per bus name.
    /// </summary>
    public static FlatpakPermissions ParsePermissions(string keyfile)
    {
        var kf = FlatpakKeyFile.Parse(keyfile);
        var bus = kf.Entries("Session Bus Policy")
            .GroupBy(e => e.Key).ToDictionary(g => g.Key, g => g.Last().Value, StringComparer.Ordinal);
        return new FlatpakPermissions(
            kf.GetList("Context", "filesystems"),
            kf.GetList("Context", "devices"),
            kf.GetList("Context", "sockets"),
            bus);
    }

    /// <summary>
    /// The name a permission token refers to, without its `!` prefix or a `:ro`/`:rw`/`:create` suffix.
    /// Used to decide that a `!item` is a removal of `item` rather than a different permission.
    /// </summary>
    public static string ItemName(string token)
    {
        var t = token.TrimStart('!');
        var colon = t.LastIndexOf(':');
        // The suffix is stripped only when it is one of the three access modes and the colon is
        // not the first character; other colons, as in a path, stay part of the name.
        return colon > 0 && t[(colon + 1)..] is "ro" or "rw" or "create" ? t[..colon] : t;
    }

    private static bool ReadOnly(string token) => token.EndsWith(":ro", StringComparison.Ordinal);

    /// <summary>
    /// Which permissions reach outside the sandbox, in the meaning's own words, and which of them are broad.
    /// </summary>
    public static IReadOnlyList<FlatpakRisk> Assess(FlatpakPermissions p)
    {
        var risks = new List<FlatpakRisk>();
        // Every requested filesystem is listed; only the whole host, its system parts and the whole home are broad.
        foreach (var token in p.Filesystems.Where(t => !t.StartsWith('!')))
        {
            var name = ItemName(token);
            var readOnly = ReadOnly(token);
            var label = name switch
            {
                "host" => L.T("Tüm dosya sistemi (host)"),
                "host-os" => L.T("Sistem programları ve kitaplıkları (host-os)"),
                "host-etc" => L.T("Sistem ayarları, /etc (host-etc)"),
                "home" or "~" or "~/" => L.T("Ev dizininin tamamı (home)"),
                _ => null,
            };
            risks.Add(label is null
                ? new FlatpakRisk("filesystems", name, WithReadOnly(L.T($"Klasör: {FolderLabel(name)}"), readOnly), false)
                : new FlatpakRisk("filesystems", name, WithReadOnly(label, readOnly), true));
        }

        foreach (var d in p.Devices.Where(t => !t.StartsWith('!')))
        {
            // `dri` is not listed at all.
            if (d == "all") risks.Add(new FlatpakRisk("devices", d, L.T("Tüm aygıtlar (devices=all; kamera, USB, oyun kolu dahil)"), true));
            else if (d != "dri") risks.Add(new FlatpakRisk("devices", d, L.T($"Aygıt: {d}"), false));
        }

        // x11 is only listed when there is no Wayland socket to go with it.
        var sockets = p.Sockets.Where(t => !t.StartsWith('!')).ToHashSet(StringComparer.Ordinal);
        // Distinct keeps a socket requested twice from producing two risks; the set above only
        // answers the Wayland check.
        foreach (var name in p.Sockets.Where(t => !t.StartsWith('!')).Distinct())
        {
            var label = name switch
            {
                "session-bus" => L.T("Oturum veri yolunun tamamı (session-bus; org.freedesktop.Flatpak dahil)"),
                "system-bus" => L.T("Sistem veri yolunun tamamı (system-bus)"),
                "x11" when !sockets.Contains("wayland") => L.T("X11: diğer pencereleri ve klavyeyi görebilir"),
                "pulseaudio" => L.T("Ses (mikrofon dahil)"),
                "ssh-auth" => L.T("SSH anahtar ajanı"),
                "gpg-agent" => L.T("GPG ajanı"),
                "pcsc" => L.T("Akıllı kart"),
                _ => null,
            };
            // Of the sockets only session-bus is broad; the others are listed for information.
            if (label is not null) risks.Add(new FlatpakRisk("sockets", name, label, name == "session-bus"));
        }

        // Talking to or owning this bus name is broad even without the whole session bus; "see" or
        // "none" is not reported.
        if (p.SessionBus.TryGetValue("org.freedesktop.Flatpak", out var fpBus) && fpBus is "talk" or "own")
            risks.Add(new FlatpakRisk("talk", "org.freedesktop.Flatpak", L.T("Ana makinede komut çalıştırabilir (org.freedesktop.Flatpak)"), true));

        return risks;
    }

    private static string WithReadOnly(string label, bool readOnly) => readOnly ? L.T($"{label} (salt okunur)") : label;

    /// <summary>
    /// XDG folders have a fixed meaning worth naming; any other path is shown verbatim.
    /// </summary>
    private static string FolderLabel(string name) => name switch
    {
        "xdg-download" => L.T("İndirilenler"),
        "xdg-documents" => L.T("Belgeler"),
        "xdg-music" => L.T("Müzik"),
        "xdg-pictures" => L.T("Resimler"),
        "xdg-videos" => L.T("Videolar"),
        "xdg-desktop" => L.T("Masaüstü"),
        "xdg-public-share" => L.C("xdg", "Ortak"),
        "xdg-templates" => L.T("Şablonlar"),
        "xdg-config" => "~/.config",
        "xdg-cache" => "~/.cache",
        "xdg-data" => "~/.local/share",
        "/run/media" or "/media" => L.T($"Çıkarılabilir diskler ({name})"),
        _ when name.StartsWith("xdg-download/", StringComparison.Ordinal) => L.T($"İndirilenler/{name["xdg-download/".Length..]}"),
        _ => name,
    };

    /// <summary>A finding for one app, whether or not its permissions are broad or Vallevan already narrowed them.</summary>
    public static Finding PermissionFinding(FlatpakInstalled app, IReadOnlyList<FlatpakRisk> risks,
                                            FlatpakRestoreEntry? restore, string moduleId)
    {
        var broad = risks.Where(r => r.Broad).ToList();
        var rest = risks.Where(r => !r.Broad).Select(r => r.Label).ToList();
        var check = new FlatpakPermissionCheck(app.Id, app.Installation, app.DisplayName, broad, NarrowedByVallevan: restore is not null);

        // Broad permissions take priority: an app that was narrowed but is broad again gets a
        // fixable finding, not the narrowed one.
        if (broad.Count > 0)
        {
            return new Finding
            {
                Id = $"flatpak-perm:{app.Id}",
                ModuleId = moduleId,
                Group = L.T("Geniş erişimli uygulamalar"),
                Path = app.Id,
                Title = L.T($"{app.DisplayName}: korumalı alanın dışına erişebilir"),
                Detail = L.T($"Erişebildikleri: {string.Join("; ", broad.Select(b => b.Label))}.")
                       + " " + L.T("Bu çoğu zaman uygulamanın işi için gereklidir (geliştirme araçları, dosya yöneticileri, oyunlar).")
                       + " " + L.T("Gerekmiyorsa \"Erişimi daralt\" bu izinleri yalnızca sizin kullanıcınız için kapatır (flatpak override --user); bu, dosya açma/kaydetme, yerleşik terminal ya da oyun kolu gibi özellikleri bozabilir.")
                       + " " + L.T("Bozulursa \"Geri al\" yalnızca Vallevan'ın yaptığını geri çevirir. Uygulama açıksa değişiklik yeniden açınca geçerli olur."),
                Severity = Severity.Medium,
                CanFix = true,
                SelectedByDefault = false,
                SafeToAutoApply = false,
                Items = broad.Select(b => b.Label).Concat(rest).ToList(),
                Payload = check,
            };
        }

        // No broad permission remains and Vallevan has a restore record, so the finding shows what
        // was closed and cannot be fixed again.
        if (restore is not null)
        {
            return new Finding
            {
                Id = $"flatpak-perm:{app.Id}",
                ModuleId = moduleId,
                Group = L.T("Vallevan'ın daralttıkları"),
                Path = app.Id,
                Title = L.T($"{app.DisplayName}: erişim daraltıldı"),
                Detail = L.T($"Vallevan {restore.NarrowedAt.ToLocalTime():dd.MM.yyyy} tarihinde şunları kapattı: "
                                 + $"{string.Join(", ", restore.Changes.Select(DescribeChange))}.") + " "
                       + L.T("\"Geri al\" yalnızca bunları eski hâline getirir; sizin kendi ayarlarınıza dokunmaz."),
                CanFix = false,
                SelectedByDefault = false,
                Items = rest,
                Payload = check,
            };
        }

        return new Finding
        {
            Id = $"flatpak-perm:{app.Id}",
            ModuleId = moduleId,
            Group = rest.Count > 0 ? L.T("Diğer izinler") : L.T("Dar izinli uygulamalar"),
            Path = app.Id,
            Title = app.DisplayName,
            Detail = rest.Count > 0
                ? L.T("Korumalı alanın dışına çıkmıyor; dikkat edilecek izinleri aşağıda.")
                : L.T("Yalnızca kendi klasörüne ve kapılar (portal) üzerinden seçtiğiniz dosyalara erişir."),
            CanFix = false,
            SelectedByDefault = false,
            Items = rest,
            Payload = check,
        };
    }

    /// <summary>A narrowing change described in purpose words rather than as `--nofilesystem=host`.</summary>
    private static string DescribeChange(FlatpakOverrideChange c)
        => c is { Key: "devices", Entry: "dri" }
            ? L.T("yalnızca ekran kartı (dri) bırakıldı")
            : c.Item;

    /// <summary>
    /// The override entries that take the broad risks away, each with the user's previous entry for the
    /// same item so it can be restored.
    /// </summary>
    public static IReadOnlyList<FlatpakOverrideChange> PlanNarrow(
        IReadOnlyList<FlatpakRisk> broad, FlatpakPermissions effective, FlatpakKeyFile userOverride)
    {
        var changes = new List<FlatpakOverrideChange>();
        // Only broad risks are planned, once per kind and item, so a repeated risk gives one
        // change.
        foreach (var r in broad.Where(r => r.Broad).DistinctBy(r => (r.Kind, r.Item)))
            switch (r.Kind)
            {
                case "filesystems":
                case "devices":
                case "sockets":
                    // The previous user entry for the same item is stored so undo can put it back;
                    // null means the user had none.
                    changes.Add(new FlatpakOverrideChange("Context", r.Kind, r.Item,
                        "!" + r.Item, PreviousUserOverride(r.Kind, r.Item)));
                    // Removing `all` also takes the graphics card; `dri` is granted in its place when the
                    // app did not already have it.
                    if (r is { Kind: "devices", Item: "all"}
                        && !effective.Devices.Contains("dri"))
                    {
                        changes.Add(new FlatpakOverrideChange("Context",
                            "devices", "dri", "dri",
                            PreviousUserOverride("devices", "dri")));
                    }
                    break;
                case "talk":
                    // Bus policy has no list; the key is the bus name and "none" overrides talk or
                    // own. The previous value is read exactly.
                    changes.Add(new FlatpakOverrideChange(
                        "Session Bus Policy", r.Item, r.Item, "none",
                        userOverride.Get("Session Bus Policy", r.Item)));
                    break;
            }
        return changes;

        string? PreviousUserOverride(string key, string item)
            => userOverride.GetList("Context", key)
                .LastOrDefault(t => ItemName(t) == item);
    }

    /// <summary>
    /// The arguments that apply a narrowing: `override --user --nofilesystem=host ... <id>`, always for
    /// the user installation.
    /// </summary>
    public static IReadOnlyList<string> NarrowArgs(string appId, IReadOnlyList<FlatpakOverrideChange> changes)
    {
        // Always --user: the override lands in the user file that PlanUndo reads, never in a
        // system one.
        var open = new List<string> { "override", "--user" };
        foreach (var c in changes)
            open.Add(c switch
            {
                { Group: "Session Bus Policy" } => $"--no-talk-name={c.Item}",
                { Key: "filesystems" } => $"--nofilesystem={c.Item}",
                // A `!` entry removes the device, a plain one grants it.
                { Key: "devices" } =>
                    c.Entry.StartsWith('!') ? $"--nodevice={c.Item}" : $"--device={c.Item}",
                { Key: "sockets" } => $"--nosocket={c.Item}",
                _ => throw new ArgumentException($"Bilinmeyen değişiklik: {c}"),
            });
        // The app id must be the final argument, after all option flags.
        open.Add(appId);
        return open;
    }

    /// <summary>
    /// The app's user override after removing the recorded changes, whether it is empty afterwards, and
    /// the changes that no longer match the file and were left alone.
    /// </summary>
    public sealed record UndoPlan(FlatpakKeyFile Result, bool Reset, IReadOnlyList<FlatpakOverrideChange> Skipped);

    public static UndoPlan PlanUndo(FlatpakKeyFile current, IReadOnlyList<FlatpakOverrideChange> changes)
    {
        // The current override is cloned so a plan can be built and inspected without changing the
        // caller's file.
        var result = current.Clone();
        var skipped = new List<FlatpakOverrideChange>();
        foreach (var c in changes)
        {
            if (c.Group == "Session Bus Policy")
            {
                // Exact, not ItemName-normalized.
                if (result.Get(c.Group, c.Key) != c.Entry) skipped.Add(c);
                else result.Set(c.Group, c.Key, c.Previous);
                continue;
            }
            var list = result.GetList(c.Group, c.Key).ToList();
            var index = list.FindIndex(t => ItemName(t) == c.Item);
            // A change is undone only if the file still holds exactly the entry Vallevan wrote;
            // anything else is the user's and stays.
            if (index < 0 || list[index] != c.Entry) { skipped.Add(c); continue; }
            // With no earlier user entry the token is removed; otherwise the user's previous token
            // takes its place.
            if (c.Previous is null) list.RemoveAt(index);
            else list[index] = c.Previous;
            result.SetList(c.Group, c.Key, list);
        }
        // Reset is true when nothing remains, so the caller can drop the whole override instead of
        // writing an empty file.
        return new UndoPlan(result, result.IsEmpty, skipped);
    }

    /// <summary>The user installation's override file for an app.</summary>
    public static string UserOverridePath(string home, string appId, string flatpakUserDir, string xdgDataHome)
        => Path.Combine(
            !string.IsNullOrEmpty(flatpakUserDir)
                ? flatpakUserDir
                : Path.Combine(!string.IsNullOrEmpty(xdgDataHome) ? xdgDataHome : Path.Combine(home, ".local", "share"), "flatpak"),
            "overrides", appId);

    /// <summary>
    /// The installation flag for an installation name.
    /// </summary>
    public static string InstallationArg(string installation) => installation switch
    {
        "system" or "" => "--system",
        "user" => "--user",
        _ => $"--installation={installation}",
    };

    public static IReadOnlyList<string> RuntimeListArgs { get; } = ["list", "--runtime", "--columns=application,branch,installation,options"];

    public static IReadOnlyList<string> AppListArgs { get; } = ["list", "--app", "--columns=application,branch,runtime,installation,options,name"];
}
