using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Platform;
using Vallevan.Linux.Native;

namespace Vallevan.Linux.Modules;

/// <summary>
/// Linux’ta yedekleme — salt okunur.
///
/// Linux’ta aynı amaca hizmet eden birkaç olağan araç var: Timeshift, Snapper, Déjà Dup, Back In Time,
/// Vorta (Borg), Pika Backup, borgmatic. Modül hiçbirini çalıştırmaz; yalnız en son yedeğin ne zaman alındığını okur.
/// </summary>
public sealed class BackupModule : CareModuleBase
{
    private readonly PlatformServices _s;

    public BackupModule(PlatformServices services) => _s = services;

    public override string Id => "backup";

    public override string Name => L.T("Yedekleme");

    public override string Description =>
        L.T("Timeshift, Snapper ya da Déjà Dup gibi bir yedeğiniz olup olmadığını ve ne kadar yeni olduğunu denetler; yalnızca okur.");

    public override ModuleCategory Category => ModuleCategory.Protection;

    // Yedekleme düzelticisi bilerek yoktur: hangi aracın hangi deposu, parolası ve zamanlaması denetleyicinin
    // bilmeyeceği bir işlerliktir; uydurup "yedek şimdi" ya da başka bir şey yapamazdık.
    public override bool SupportsFix => false;

    protected override async Task<IReadOnlyList<Finding>> ScanCoreAsync(
        IProgress<ScanProgress>? progress,
        List<string> warnings,
        CancellationToken ct)
    {
        progress?.Report(new ScanProgress(L.T("Yedekleme araçları"), 0.2));
        var probe = await CollectAsync(ct).ConfigureAwait(false);

        progress?.Report(new ScanProgress(L.T("Bitti"), 1.0));
        // The current local time is passed in so the rules themselves never read the clock; the
        // evaluation depends only on the probe and this moment.
        return LinuxBackupRules.ToFindings(LinuxBackupRules.Evaluate(probe, DateTimeOffset.Now), Id);
    }

    private async Task<LinuxBackupProbe> CollectAsync(CancellationToken ct)
    {
        var snapshot = LinuxSnapshotService.ReadProbe();
        string home = _s.Paths.Home;
        // An empty XDG variable counts as unset, just like a missing one, and falls back to the
        // default under the home directory.
        string config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") is { Length: > 0 } c
            ? c : Path.Combine(home, ".config");
        string data = Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } d
            ? d : Path.Combine(home, ".local", "share");

        // --- Déjà Dup: gsettings, ardından Flatpak ayarlar dosyası.
        DateTimeOffset? dejaLast = null;
        bool dejaPeriodic = false;
        // If gsettings is missing, both Déjà Dup values stay empty or false here, and the Flatpak
        // keyfile below is the only source.
        if (CommandRunner.IsAvailable("gsettings"))
        {
            var last = await _s.Commands.RunAsync("gsettings",
                ["get", "org.gnome.DejaDup", "last-backup"], ct,
                timeout: TimeSpan.FromSeconds(10)).ConfigureAwait(false);
            if (last.Success)
            {
                dejaLast = LinuxBackupRules.ParseDejaDupDate(last.StdOut);
                // The periodic setting is read only after last-backup has succeeded. A failed
                // first call leaves periodic false unless the keyfile says otherwise.
                var periodic = await _s.Commands.RunAsync("gsettings",
                    ["get", "org.gnome.DejaDup", "periodic"], ct,
                    timeout: TimeSpan.FromSeconds(10)).ConfigureAwait(false);
                // Only the exact word "true", ignoring surrounding whitespace, counts as enabled.
                // Any other output or a failed call counts as off.
                dejaPeriodic = periodic.Success && periodic.StdOut.Trim() == "true";
            }
        }
        // Flatpak sürümü ayarlarını kendi kum havuzundaki keyfile dosyasında tutar.
        string keyfilePath = Path.Combine(home, ".var", "app", "org.gnome.DejaDup", "config", "glib-2.0", "settings", "keyfile");
        // The keyfile is read even when gsettings gave a date, because a Flatpak install and a
        // host install can both exist.
        if (ProcFs.ReadText(keyfilePath) is { } keyfile)
        {
            var keyfileLast = LinuxBackupRules.ParseDejaDupDate(LinuxBackupRules.KeyfileValue(keyfile, "last-backup"));
            // gsettings bir tarih vermediyse ya da dosyadaki tarih daha yeniyse dosyanınki geçerli olur.
            if (keyfileLast is { } kl && (dejaLast is not { } gl || kl > gl))
                dejaLast = kl;
            // periodic: iki kaynaktan biri açık diyorsa açık sayılır; dosya gsettings'in true cevabını ezmez.
            dejaPeriodic |= LinuxBackupRules.KeyfileValue(keyfile, "periodic")?.Trim() == "true";
        }

        // --- Diğer araçlar: bilinen yapılandırma dosyası ya da Flatpak yolundan denetlenir; hiçbiri çalıştırılmaz.
        var others = new List<string>();
        if (File.Exists(Path.Combine(config, "backintime", "config"))) others.Add("Back In Time");
        if (File.Exists(Path.Combine(data, "Vorta", "settings.db"))
            || File.Exists(Path.Combine(home, ".var", "app", "com.borgbase.Vorta", "data", "Vorta", "settings.db")))
            others.Add("Vorta (Borg)");
        if (File.Exists(Path.Combine(config, "pika-backup", "config.json"))
            || File.Exists(Path.Combine(home, ".var", "app", "org.gnome.World.PikaBackup", "config", "pika-backup", "config.json")))
            others.Add("Pika Backup (Borg)");
        if (File.Exists("/etc/borgmatic/config.yaml") || Directory.Exists("/etc/borgmatic.d")
            || File.Exists(Path.Combine(config, "borgmatic", "config.yaml")))
            others.Add("borgmatic");

        // A tool counts as configured only if it is also installed. Its snapshot dates are read
        // separately, so a date can be present while the tool is not configured.
        return new LinuxBackupProbe
        {
            TimeshiftConfigured = snapshot.TimeshiftInstalled
                && LinuxSnapshotRules.TimeshiftConfigured(snapshot.TimeshiftConfig),
            TimeshiftLastSnapshot = NewestTimeshiftSnapshot(),
            SnapperConfigured = snapshot.SnapperInstalled
                && (snapshot.SnapperRootConfig
                    || LinuxSnapshotRules.SnapperConfigsIncludeRoot(snapshot.SnapperSysconfig)),
            SnapperLastSnapshot = NewestSnapperSnapshot(),
            DejaDupLastBackup = dejaLast,
            DejaDupPeriodic = dejaPeriodic,
            OtherTools = others,
        };
    }

    /// <summary>Timeshift’in düzeni: /timeshift/snapshots/2026-07-01_09-00-00 — adın kendisi zaman damgası.</summary>
    private static DateTimeOffset? NewestTimeshiftSnapshot()
    {
        // Klasik yol /timeshift/snapshots; /run/timeshift/backup altındakiler bağlı yedek aygıtının düzeni.
        foreach (string root in new[]
                 {
                     "/timeshift/snapshots",
                     "/run/timeshift/backup/timeshift/snapshots",
                     "/run/timeshift/backup/timeshift-btrfs/snapshots",
                 })
        {
            // Each root has its own try, so one unreadable root does not stop the others from
            // being checked.
            try
            {
                if (!Directory.Exists(root)) continue;
                // Names that cannot be parsed give null, and Max skips nulls. If no name parses,
                // or the directory is empty, the result is null and the next root is tried.
                DateTimeOffset? newest = Directory.EnumerateDirectories(root)
                    .Select(p => LinuxBackupRules.ParseTimeshiftSnapshotName(Path.GetFileName(p)))
                    .Max();
                // The first root that yields any date wins, even if a later root holds a newer
                // snapshot.
                if (newest is not null) return newest;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return null;
    }

    /// <summary>Snapper’ın düzeni: her anlık kopya /.snapshots/&lt;n&gt;/info.xml dosyasında kendi tarihini taşır.</summary>
    private static DateTimeOffset? NewestSnapperSnapshot()
    {
        try
        {
            // A missing info.xml or an unparseable date gives null and is ignored by Max. No
            // readable date at all gives null.
            if (!Directory.Exists("/.snapshots")) return null;
            return Directory.EnumerateDirectories("/.snapshots")
                .Select(d => LinuxBackupRules.ParseSnapperInfoDate(
                    ProcFs.ReadText(Path.Combine(d, "info.xml"))))
                .Max();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }
}
