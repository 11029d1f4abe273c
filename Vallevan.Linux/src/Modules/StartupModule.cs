/*
 * Lists the programs and services that start at login, drawn from two sources, and lets the user
 * disable, enable, delete or reveal them with a recorded undo. ScanCoreAsync merges XDG autostart
 * .desktop files from the system and user config directories, where a user copy shadows a system
 * file of the same name. It then adds the enabled systemd user units. Each finding carries a
 * private payload record, and GetActions and RunActionAsync switch on that record. Before an
 * action runs, CaptureBeforeAsync stores the prior file content or the unit's active state;
 * DescribeUndo decides from that record whether the change can be reversed, and UndoAsync replays
 * it.
 */
using System.Text.Json;
using Vallevan.Core.Journal;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Platform;
using Vallevan.Linux.Native;
using static Vallevan.Core.Localization.L;

namespace Vallevan.Linux.Modules;

/// <summary>
/// Otomatik başlatma yöneticisi. İki kaynağı görünür kılar:
/// XDG autostart (<c>~/.config/autostart</c> ve <c>/etc/xdg/autostart</c>) ile systemd
/// kullanıcı servisleri. Kapatmak varsayılan hedef olarak hiçbir zaman silme değildir:
/// kullanıcı kopyası yazılır (sistem girdisi üzerine biner) ya da <c>systemctl disable</c>
/// çalışır — ikisi de geri alınabilir.
/// </summary>
public sealed class StartupModule : CareModuleBase, IReversibleModule
{
    // Bu önekli birimleri "kapatmak" masaüstünün çalışmayı durdurması demektir.
    private static readonly string[] ProtectedUserUnitPrefixes =
    {
        "gnome-", "org.gnome", "pipewire", "wireplumber", "dbus", "xdg-", "at-spi", "gvfs",
        "evolution-", "tracker", "ibus", "dconf", "gcr-", "ssh-agent", "gpg-agent",
        "flatpak", "snap.", "pulseaudio", "systemd-", "app-", "dirmngr", "keyboxd", "obex",
        "speech-dispatcher"
    };

    /// <summary>
    /// Platform services; the Commands runner is used for direct systemctl calls, and Paths.Home is
    /// the fallback base for the user autostart folder.
    /// </summary>
    private readonly PlatformServices _s;
    /// <summary>
    /// Wrapper built once from the same command runner, used for listing units and reading unit
    /// properties during a scan.
    /// </summary>
    private readonly Systemctl _systemctl;

    /// <summary>Finding.Payload taşıyıcıları.</summary>
    private sealed record AutostartPayload(string FileName, string? UserFile, string? SystemFile);
    private sealed record UserUnitPayload(string Unit);

    /// <summary>
    /// <paramref name="Action"/> girdisi şimdi ne yaptı (<c>disable</c> | <c>enable</c> | <c>delete</c>):
    /// aynı maddede birkaç eylem varken gerçekleşmeyenin geri getirilmesi yanlış yöne
    /// dönmek olurdu.
    /// </summary>
    public sealed record AutostartUndo(string Action, string UserPath, string? PreviousContent, string Title);

    /// <summary>
    /// Kullanıcı servisi devre dışı: geri alış, kapatılmadan önce etkinse yeniden etkinleştirir.
    /// </summary>
    public sealed record UserUnitUndo(string Unit, bool WasActive);

    public StartupModule(PlatformServices services)
    {
        _s = services;
        // Shares services.Commands, so listing calls and the direct disable and enable calls go
        // through one runner.
        _systemctl = new Systemctl(services.Commands);
    }

    /// <summary>
    /// Stamped as ModuleId on every finding this module produces.
    /// </summary>
    public override string Id => "startup";
    public override string Name => T("Başlangıç Yöneticisi");

    public override string Description => T(
        "Oturum açılışında kendiliğinden başlayan uygulamalar ve kullanıcı servisleri. " +
        "Gereksizleri kapatmak açılışı hızlandırır.");

    public override ModuleCategory Category => ModuleCategory.Speedup;
    public override bool IncludedInQuickCare => false; // devre dışı bırakma her-bakım işi değil
    public override bool SupportsFix => false;

    /// <summary>
    /// Recomputed on every access, so the current environment is always used. An empty
    /// XDG_CONFIG_HOME counts as unset; with it unset and Home "/home/u", the result is
    /// "/home/u/.config/autostart".
    /// </summary>
    private string UserAutostartDir
    {
        get
        {
            string config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") is { Length: > 0 } c
                ? c
                : Path.Combine(_s.Paths.Home, ".config");
            return Path.Combine(config, "autostart");
        }
    }

    /// <summary>
    /// XDG yapılandırma dizinlerindeki autostart klasörleri:
    /// <c>$XDG_CONFIG_DIRS</c> (varsayılan <c>/etc/xdg</c>).
    /// </summary>
    private static IEnumerable<string> SystemAutostartDirs()
    {
        // For example, "/etc/xdg:/usr/share/xdg" gives "/etc/xdg/autostart" and
        // "/usr/share/xdg/autostart", and only the folders that exist are kept. Empty segments
        // such as those from "::" are dropped.
        string dirs = Environment.GetEnvironmentVariable("XDG_CONFIG_DIRS") is { Length: > 0 } v
            ? v
            : "/etc/xdg";
        return dirs.Split(':', StringSplitOptions.RemoveEmptyEntries)
            .Select(d => Path.Combine(d, "autostart"))
            .Where(Directory.Exists);
    }

    protected override async Task<IReadOnlyList<Finding>> ScanCoreAsync(
        IProgress<ScanProgress> progress, List<string> warnings, CancellationToken ct)
    {
        var findings = new List<Finding>();

        // ---------------------------------------------------- XDG autostart
        progress?.Report(new ScanProgress(T("Otomatik başlatma girdileri")));

        // OnlyShowIn / NotShowIn bu masaüstü listesine göre değerlendirilir.
        string[] desktop = (Environment.GetEnvironmentVariable("XDG_CURRENT_DESKTOP") ?? "")
            .Split(':', StringSplitOptions.RemoveEmptyEntries);

        // Dosya adı aynıysa kullanıcınınki (~/.config/autostart) geçer — askıya almak da
        // silmek de oraya dokunur.
        var systemSource = new Dictionary<string, string>(StringComparer.Ordinal); // ad -> tam yol
        foreach (string dir in SystemAutostartDirs())
        {
            foreach (string file in Directory.EnumerateFiles(dir, "*.desktop"))
            {
                // TryAdd keeps the first directory's file when several system folders hold the
                // same name, so the earlier entry in XDG_CONFIG_DIRS wins.
                systemSource.TryAdd(Path.GetFileName(file), file);
            }
        }

        var userSource = new Dictionary<string, string>(StringComparer.Ordinal);
        if (Directory.Exists(UserAutostartDir))
        {
            foreach (string file in Directory.EnumerateFiles(UserAutostartDir, "*.desktop"))
            {
                userSource[Path.GetFileName(file)] = file;
            }
        }

        // The union yields each file name once, whether it exists on one side or both, sorted by
        // ordinal name. Every name comes from at least one dictionary, so userFile ?? systemFile
        // is never null here.
        foreach (string fileName in systemSource.Keys.Union(userSource.Keys)
                                                .OrderBy(n => n))
        {
            ct.ThrowIfCancellationRequested();

            string? userFile = userSource.GetValueOrDefault(fileName);
            string? systemFile = systemSource.GetValueOrDefault(fileName);
            // The user copy is read when one exists, because it is what takes effect at login.
            DesktopEntry? entry = DesktopEntry.Load(userFile ?? systemFile);
            // Skips unreadable entries, entries without a [Desktop Entry] section, and any
            // explicit Type other than Application. An empty Type is accepted.
            if (entry is not { HasDesktopEntrySection: true } ||
                (entry.Type.Length > 0 && entry.Type != "Application"))
            {
                continue;
            }

            bool enabled = entry.AutostartEnabled;
            // Example: with a desktop list of ["ubuntu","GNOME"], OnlyShowIn=KDE makes
            // onlyElsewhere true and hides the entry here, while NotShowIn=GNOME sets otherOut.
            bool onlyElsewhere = entry.OnlyShowIn.Count > 0
                                 && !entry.OnlyShowIn.Any(d => desktop.Contains(d, StringComparer.OrdinalIgnoreCase));
            bool otherOut = entry.NotShowIn.Any(d => desktop.Contains(d, StringComparer.OrdinalIgnoreCase));
            bool inThisDesktop = onlyElsewhere is false && otherOut is false;

            string? executable = DesktopEntry.ResolveExecutable(entry.Exec);
            // The detail is built from the cleaned command plus suffixes, e.g. "foo · program
            // bulunamadı · sistem girdisi" for a system-only entry whose executable cannot be
            // resolved.
            string detail = DesktopEntry.CleanExec(entry.Exec ?? "");
            if (!inThisDesktop)
            {
                detail += " · " + T("bu masaüstünde çalışmaz");
            }
            if (entry.Exec is not null && executable is null)
            {
                detail += " · " + T("program bulunamadı");
            }
            detail += " · " + (userFile is null
                ? T("sistem girdisi")
                : systemFile is null
                    ? T("kullanıcı girdisi")
                    : T("kullanıcı ayarıyla değiştirilmiş"));

            findings.Add(new Finding
            {
                Id = "autostart:" + fileName,
                ModuleId = Id,
                Group = enabled ? T("Açılışta başlayanlar") : T("Devre dışı bırakılmış"),
                Title = entry.Name,
                Detail = detail,
                Path = userFile ?? systemFile,
                // Başlangıç eylemleri FindingAction[] (askıya al / etkinleştir / sil + klasörü
                // aç) — Uygula düğmesi yalnız gerçek bir eylem etiketi taşır.
                CanFix = false,
                // Açılışta başlamaya ayarlı ama çalıştıramayacağı komutlu girdiler
                // gerçek bir sorun; gerisi bir oturum tercihi.
                Severity = enabled && entry.Exec is not null && executable is null
                    ? Severity.Medium
                    : Severity.Info,
                Payload = new AutostartPayload(fileName, userFile, systemFile)
            });
        }

        // ---------------------------------------------------------- systemd --user
        if (Systemctl.IsAvailable)
        {
            // Birim tarafında yalnız etkin olanlar gösterilir: orada "durmuş" demek
            // "çalışmıyor şu anda", o da bir tercih değil bir durum.
            progress?.Report(new ScanProgress(T("Kullanıcı servisleri")));

            // Only unit files in the enabled state are listed. A disabled user unit never becomes
            // a finding, so it can be restored only through the undo journal.
            IReadOnlyList<SystemdUnitFile> enabledUnits =
                await _systemctl.ListUnitFilesAsync(user: true, stateFilter: "enabled", ct).ConfigureAwait(false);

            // Durum için ayrı bir çağrı: `list-unit-files` yalnız etkin/devre dışı bilgisini verir.
            IReadOnlyList<SystemdUnit> units = await _systemctl.ListUnitsAsync(user: true, ct).ConfigureAwait(false);
            // Runtime state is keyed by unit name so each enabled file can look up its active
            // state and description.
            var loaded = units.ToDictionary(u => u.Name, StringComparer.Ordinal);

            foreach (SystemdUnitFile file in enabledUnits.OrderBy(f => f.Name))
            {
                ct.ThrowIfCancellationRequested();
                loaded.TryGetValue(file.Name, out SystemdUnit? state);

                // Matched without regard to case. The same prefix test in GetActions withholds the
                // disable action, so these units are shown but cannot be turned off here.
                bool session = ProtectedUserUnitPrefixes.Any(
                    p => file.Name.StartsWith(p, StringComparison.OrdinalIgnoreCase));

                // A unit that is not currently loaded has no state record, so its Description is
                // fetched separately with one extra systemctl call per such unit. If that also
                // gives null, the description is empty.
                string running = state?.Description
                                 ?? await _systemctl.PropertyAsync(file.Name, "Description", user: true, ct).ConfigureAwait(false)
                                 ?? "";
                // A missing state record counts as stopped, as does any state other than "active".
                string isActive = state?.Active == "active" ? T("çalışıyor") : T("durmuş");
                findings.Add(new Finding
                {
                    Id = "user-unit:" + file.Name,
                    ModuleId = Id,
                    Group = T("Kullanıcı servisleri (systemd --user)"),
                    Title = file.Name.EndsWith(".service", StringComparison.Ordinal)
                        ? file.Name[..^".service".Length]
                        : file.Name,
                    Detail = running + " · " + isActive + (session ? " · " + T("masaüstü bileşeni") : ""),
                    Path = file.Name,
                    CanFix = false,
                    Payload = new UserUnitPayload(file.Name)
                });
            }
        }

        // Autostart findings come first, in name order, followed by the user units in name order.
        return findings;
    }

    public override IReadOnlyList<FindingAction> GetActions(Finding finding)
    {
        if (finding.Payload is AutostartPayload entry)
        {
            // If the entry can no longer be read, enabled defaults to true, so "disable" is
            // offered.
            bool enabled = DesktopEntry.Load(entry.UserFile ?? entry.SystemFile!)?.AutostartEnabled ?? true;

            // Sırayla: Devre dışı bırak / Etkinleştir → Sil → Klasörü aç.
            var actions = new List<FindingAction>
            {
                enabled
                    ? new FindingAction("disable", T("Devre dışı bırak"))
                    : new FindingAction("enable", T("Etkinleştir"))
            };

            // Silme yalnız girdinin sistem karşılığı yokken sunulur.
            if (entry.SystemFile is null)
            {
                // A user-only entry can be deleted outright. When a system file exists, deleting
                // the user copy would only re-expose it, so enable or disable is offered instead.
                actions.Add(new FindingAction("delete", T("Sil"), IsDestructive: true));
            }

            actions.Add(new FindingAction("reveal", T("Klasörü aç")));
            return actions;
        }

        // A unit whose name starts with a protected prefix falls through to the empty action list.
        if (finding.Payload is UserUnitPayload unit &&
            !ProtectedUserUnitPrefixes.Any(
                p => unit.Unit.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
        {
            return new[] { new FindingAction("unit-disable", T("Devre dışı bırak"), IsDestructive: true) };
        }

        return Array.Empty<FindingAction>();
    }

    public override async Task<ActionResult> RunActionAsync(
        Finding finding, FindingAction action, CancellationToken ct)
    {
        // Only IO and access errors are turned into a failed result; other exceptions propagate to
        // the caller.
        try
        {
            switch (finding.Payload)
            {
                case AutostartPayload entry when action.Id == "disable":
                {
                    // Sistem girdisi üzerine kullanıcının kendi kopyası biner (Hidden=true,
                    // X-GNOME-Autostart-enabled=false). Böylece dosyalar sistemin kurulum
                    // güncellemelerine bırakılır, geri alma da bir dosya SİLMEK olur.
                    DesktopEntry? desktopEntry = DesktopEntry.Load(entry.UserFile ?? entry.SystemFile!);
                    // Loading happens again here rather than reusing scan data, so the copy
                    // written reflects the file's current content.
                    if (desktopEntry is null) { throw new IOException(T("Girdi okunamadı.")); }

                    desktopEntry.Set("Hidden", "true");
                    desktopEntry.Set("X-GNOME-Autostart-enabled", "false");
                    // The write always targets the user folder under the same file name, so
                    // disabling a system-only entry creates a new user file.
                    desktopEntry.Save(Path.Combine(UserAutostartDir, entry.FileName));
                    return ActionResult.Ok(T($"{finding.Title} artık açılışta başlamayacak."),
                        rescanSuggested: true);
                }

                case AutostartPayload entry when action.Id == "enable":
                {
                    string userPath = Path.Combine(UserAutostartDir, entry.FileName);
                    // When both files exist, the enabled state comes from the system entry, so
                    // removing the shadowing user copy is enough.
                    if (entry.SystemFile is not null && entry.UserFile is not null)
                    {
                        // Kullanıcı kopyası sistem girdisinin üzerine biniyor; silinince
                        // sistem girdisi yeniden geçerli olur.
                        File.Delete(userPath);
                    }
                    else
                    {
                        // With only one source present, a user copy is written with Hidden removed
                        // and the GNOME flag set true. For a system-only entry this creates a new
                        // user file.
                        DesktopEntry? desktopEntry = DesktopEntry.Load(entry.UserFile ?? entry.SystemFile!);
                        if (desktopEntry is null) { throw new IOException(T("Girdi okunamadı.")); }

                        desktopEntry.Remove("Hidden");
                        desktopEntry.Set("X-GNOME-Autostart-enabled", "true");
                        desktopEntry.Save(userPath);
                    }
                    return ActionResult.Ok(T($"{finding.Title} açılışta başlayacak."),
                        rescanSuggested: true);
                }

                case AutostartPayload entry when action.Id == "delete":
                {
                    if (entry.UserFile is not null)
                    {
                        // Only the user file is removed; a system entry is never touched.
                        File.Delete(entry.UserFile);
                    }

                    return ActionResult.Ok(T("Girdi silindi."), true);
                }

                case AutostartPayload entry when action.Id == "reveal":
                    // Reveals the user file if present, otherwise the system file. Nothing
                    // changes, so no rescan is suggested.
                    return ShellOpener.RevealInFolder(entry.UserFile ?? entry.SystemFile!)
                        ? ActionResult.Ok(rescanSuggested: false)
                        : ActionResult.Fail(T("Açılamadı."));

                case UserUnitPayload unit when action.Id == "unit-disable":
                {
                    // --now: yalnız açılışı kapatmak yetmez, servis oturum boyunca çalışmaya devam eder.
                    CommandResult result = await _s.Commands.RunAsync(
                        "systemctl", new[] { "--user", "disable", "--now", unit.Unit }, ct).ConfigureAwait(false);
                    return result.Success
                        ? ActionResult.Ok(T($"{unit.Unit} devre dışı bırakıldı."), true)
                        : ActionResult.Fail(result.ErrorSummary);
                }

                // Reached for any action id that does not match the payload type, such as
                // "unit-disable" on an autostart finding.
                default:
                    return ActionResult.Fail(T("Bilinmeyen eylem."));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return ActionResult.Fail(ex.Message);
        }
    }

    // ------------------------------------------------------------------ geri alma

    public async Task<JsonElement?> CaptureBeforeAsync(Finding finding, FindingAction action, CancellationToken ct)
    {
        // Only the three file-changing autostart actions and unit-disable get a before-state;
        // "reveal" and anything else return null and so have no undo.
        if (finding.Payload is AutostartPayload entry && action?.Id is "disable" or "enable" or "delete")
        {
            string userPath = Path.Combine(UserAutostartDir, entry.FileName);
            // Eylemin dokunacağı dosyanın önceki içeriği saklanır; geri alma onu geri yazar
            // ya da dosya önceden yoksa siler.
            string path = action.Id == "delete" ? (entry.UserFile ?? userPath) : userPath;

            string? previous = File.Exists(path)
                ? await File.ReadAllTextAsync(path, ct).ConfigureAwait(false)
                : null;

            // The action id is stored with the content so the undo can tell a delete from a
            // disable or enable.
            return JournalJson.ToElement(new AutostartUndo(action.Id!, path, previous, finding.Title));
        }

        if (finding.Payload is UserUnitPayload unit && action?.Id == "unit-disable")
        {
            // The current active state is taken before disabling, with a 15-second limit. Only an
            // exact trimmed output of "active" counts as active.
            CommandResult wasActive = await _s.Commands.RunAsync(
                "systemctl", new[] { "--user", "is-active", unit.Unit }, ct, TimeSpan.FromSeconds(15)).ConfigureAwait(false);

            return JournalJson.ToElement(new UserUnitUndo(unit.Unit, wasActive.StdOut.Trim() == "active"));
        }

        return null;
    }

    public UndoInfo? DescribeUndo(AppliedChange change)
    {
        // Failed changes, changes without an action, and changes without a captured before-state
        // are not offered for undo.
        if (!change.Success || change.Action is null || change.Before is null)
        {
            return null;
        }

        if (change.Finding.Payload is AutostartPayload &&
            change.Action.Id is "disable" or "enable" or "delete" &&
            JournalJson.FromElement<AutostartUndo>(change.Before) is { } a)
        {
            // Any id other than disable or enable reaching here is "delete", given the guard
            // above.
            string verb = change.Action!.Id switch
            {
                "disable" => T($"{change.Finding.Title} açılışta başlamayacak"),
                "enable" => T($"{change.Finding.Title} açılışta başlayacak"),
                _ => T($"{change.Finding.Title} başlangıç girdisi silindi")
            };

            // For a delete, null content means there is nothing to restore. For disable or enable,
            // null means the file did not exist before, and deleting it is a valid undo.
            if (change.Action.Id == "delete" && a.PreviousContent is null)
            {
                return UndoInfo.NotReversible(
                    T("Silinen girdinin içeriği okunamamıştı."), verb, ChangeKind.Startup);
            }

            return new UndoInfo { Reversible = true, Payload = change.Before, Title = verb, Kind = ChangeKind.Startup };
        }

        // A unit disable is always reported as reversible; the stored active state only decides
        // whether the undo also starts the unit.
        if (change.Finding.Payload is UserUnitPayload u &&
            change.Action.Id == "unit-disable")
        {
            return new UndoInfo
            {
                Reversible = true, Payload = change.Before,
                Title = T($"{u.Unit} kullanıcı servisi devre dışı bırakıldı"),
                Kind = ChangeKind.Startup
            };
        }

        return null;
    }

    public async Task<UndoResult> UndoAsync(JournalEntry entry, CancellationToken ct)
    {
        UserUnitUndo? unit = entry.UndoAs<UserUnitUndo>();
        // Only a record with a non-empty Unit and the unit-disable action id is treated as a
        // service undo; anything else falls through to the autostart record.
        if (unit is not null && unit.Unit is { Length: > 0 } && entry.ActionId == "unit-disable")
        {
            // --now: aksi hâlde birim açılışta başlayacak ama bu oturumda kapalı kalacak.
            string[] args = unit.WasActive
                ? ["--user", "enable", "--now", unit.Unit]
                : ["--user", "enable", unit.Unit];

            CommandResult result = await _s.Commands.RunAsync("systemctl", args, ct).ConfigureAwait(false);
            return result.Success
                ? UndoResult.Ok(T($"{unit.Unit} yeniden etkinleştirildi."))
                : UndoResult.Fail(result.ErrorSummary);
        }

        AutostartUndo? autostart = entry.UndoAs<AutostartUndo>();
        if (autostart is null)
        {
            return UndoResult.Fail(T("Geri alma kaydı okunamadı."));
        }

        try
        {
            // This branch covers disable or enable of an entry that had no user copy beforehand.
            // An already-missing file is not an error, so repeating the undo still succeeds.
            if (autostart.PreviousContent is null)
            {
                // Önceki içerik yok: dosya eylemden önce yoktu, onu silmek eski hâle
                // döndürür. Kullanıcı kopyası gidince sistem girdisi yeniden geçerli olur.
                if (File.Exists(autostart.UserPath))
                {
                    File.Delete(autostart.UserPath);
                }

                return UndoResult.Ok(T($"{autostart.Title}: önceki hâline döndü."));
            }

            // This check applies only to deletes. For disable and enable the current user file is
            // the one the action wrote, so overwriting it is the intended restore.
            if (autostart.Action == "delete" && File.Exists(autostart.UserPath))
            {
                // Aynı yerde sonradan yeni bir dosya oluşmuş; sessizce üzerine yazılmaz.
                return UndoResult.Fail(T($"Aynı adla yeni bir girdi var; üzerine yazılmadı: {autostart.UserPath}"));
            }

            // The directory is created first so the write succeeds even if the autostart folder
            // was removed in the meantime.
            Directory.CreateDirectory(Path.GetDirectoryName(autostart.UserPath)!);
            await File.WriteAllTextAsync(autostart.UserPath, autostart.PreviousContent, ct).ConfigureAwait(false);

            // The restored text is exactly the captured snapshot, including any keys the action
            // had changed.
            return UndoResult.Ok(autostart.Action == "delete"
                ? T($"{autostart.Title}: girdi geri getirildi.")
                : T($"{autostart.Title}: önceki hâline döndü."));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Disk errors become a failed undo instead of an exception, matching how
            // RunActionAsync reports them.
            return UndoResult.Fail(ex.Message);
        }
    }
}
