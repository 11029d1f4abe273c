/*
 * Installs, inspects and removes scheduled maintenance as a systemd user timer and its oneshot
 * service, writing both unit files under the user's systemd config directory and driving
 * `systemctl --user` through the shared CommandRunner. InstallAsync renders the two units, reloads
 * systemd and enables the timer; RemoveAsync runs the reverse. GetStatusAsync treats the timer
 * file on disk as proof of installation, then reads the interval back from its OnCalendar line and
 * asks systemctl for the live state. The static Render and Parse helpers are paired so that an
 * interval written by RenderTimer is recovered by ParseInterval.
 */
using Vallevan.Core.Localization;
using Vallevan.Core.Platform;
using static Vallevan.Core.Localization.L;
using System.Globalization;
using Vallevan.Linux.Native;

namespace Vallevan.Linux;

/// <summary>
/// Otomatik bakımı bir systemd kullanıcı zamanlayıcısı olarak kurar
/// (<c>~/.config/systemd/user</c>). İki dosya oluşur: zamanlayıcı ve onu tetikleyen
/// tek seferlik hizmet. Hizmet <c>vallevan-cli</c>'yi yetkisiz kipte çalıştırır.
/// </summary>
public sealed class LinuxScheduler : IMaintenanceScheduler
{
    public const string UnitName = "vallevan-bakim";

    private readonly CommandRunner _commands;
    private readonly string _unitDir;

    /// <summary>
    /// The unit directory is resolved once: an explicit unitDir wins, otherwise a non-empty
    /// XDG_CONFIG_HOME, otherwise Home/.config, each with systemd/user appended.
    /// </summary>
    public LinuxScheduler(CommandRunner commands, AppPaths paths, string? unitDir = null)
    {
        _commands = commands;
        var xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        var configHome = !string.IsNullOrEmpty(xdg) ? xdg : Path.Combine(paths.Home, ".config");
        _unitDir = unitDir ?? Path.Combine(configHome, "systemd", "user");
    }

    public bool IsSupported => Systemctl.IsAvailable;

    public string TimerFile => Path.Combine(_unitDir, UnitName + ".timer");

    public string ServiceFile => Path.Combine(_unitDir, UnitName + ".service");

    public async Task<ScheduleStatus> GetStatusAsync(CancellationToken ct)
    {
        // The timer file alone decides whether anything is installed; a missing file skips the
        // systemctl call entirely.
        if (!File.Exists(TimerFile))
            return new ScheduleStatus(false, null, null, T("Zamanlayıcı kurulu değil."));

        var file = await File.ReadAllTextAsync(TimerFile, ct).ConfigureAwait(false);
        var interval = ParseInterval(file);

        var result = await _commands.RunAsync(
            "systemctl",
            new[] { "--user", "show", UnitName + ".timer", "-p", "ActiveState", "-p", "NextElapseUSecRealtime" },
            ct).ConfigureAwait(false);

        // Each output line is split at its first '=' only, so values that contain '=' stay whole,
        // and lines without '=' are dropped.
        var props = result.StdOutLines
            .Select(l => l.Split('=', 2))
            .Where(p => p.Length == 2)
            .ToDictionary(p => p[0], p => p[1]);

        props.TryGetValue("ActiveState", out var active);
        // A missing NextElapseUSecRealtime becomes an empty string below, which ParseNextElapse
        // turns into a null next-run time.
        props.TryGetValue("NextElapseUSecRealtime", out var next);

        return new ScheduleStatus(
            true,
            interval,
            ParseNextElapse(next ?? ""),
            active == "active"
                ? F("Etkin · systemd kullanıcı zamanlayıcısı ({0}.timer)", UnitName)
                : F("Kurulu ama etkin değil · systemd kullanıcı zamanlayıcısı ({0}.timer)", UnitName));
    }

    public async Task<CommandResult> InstallAsync(ScheduleInterval interval, CancellationToken ct)
    {
        // Without the CLI the service would have nothing to run, so no files are written and exit
        // code 1 is returned.
        var cli = CliLocator.Find();
        if (cli == null)
            return new CommandResult(1, "",
                T("vallevan-cli bulunamadı; zamanlanmış bakım komut satırı aracını çalıştırır."), false);

        try
        {
            // The service is written before the timer so that a timer file never exists without
            // the unit it triggers; only IO and access errors become an exit-code-1 result, and
            // others propagate.
            Directory.CreateDirectory(_unitDir);
            await File.WriteAllTextAsync(ServiceFile, RenderService(cli), ct).ConfigureAwait(false);
            await File.WriteAllTextAsync(TimerFile, RenderTimer(interval), ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new CommandResult(1, "", ex.Message, false);
        }

        // daemon-reload must precede enable so systemd sees the freshly written units; if it
        // fails, its own result is returned and the timer is left unenabled.
        var reload = await _commands.RunAsync("systemctl", new[] { "--user", "daemon-reload" }, ct)
            .ConfigureAwait(false);
        if (!reload.Success) return reload;

        return await _commands.RunAsync(
            "systemctl",
            new[] { "--user", "enable", "--now", UnitName + ".timer" },
            ct).ConfigureAwait(false);
    }

    public async Task<CommandResult> RemoveAsync(CancellationToken ct)
    {
        // The timer is disabled and stopped before its files are deleted; this result is kept and
        // only consulted at the end.
        var disable = await _commands
            .RunAsync("systemctl", new[] { "--user", "disable", "--now", UnitName + ".timer" }, ct)
            .ConfigureAwait(false);

        try
        {
            if (File.Exists(TimerFile)) File.Delete(TimerFile);
            if (File.Exists(ServiceFile)) File.Delete(ServiceFile);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new CommandResult(1, "", ex.Message, false);
        }

        // The reload result is ignored; the files are already gone at this point.
        await _commands.RunAsync("systemctl", new[] { "--user", "daemon-reload" }, ct)
            .ConfigureAwait(false);

        // A failed disable still yields a zero-exit result, so removal is reported by the file
        // deletion rather than by systemctl.
        return disable.Success ? disable : new CommandResult(0, "", "", false);
    }

    public static string RenderService(string cli)
    {
        // The CLI path is quoted in ExecStart so a path with spaces stays one argument; Nice=10
        // and the idle IO class keep the run at low priority.
        return "[Unit]\n"
             + "Description=Vallevan otomatik bakım\n"
             + "\n"
             + "[Service]\n"
             + "Type=oneshot\n"
             + "ExecStart=\"" + cli + "\" temizle junk privacy --evet --yetkisiz --bildir\n"
             + "Nice=10\n"
             + "IOSchedulingClass=idle\n";
    }

    public static string RenderTimer(ScheduleInterval interval)
    {
        // Any interval other than Daily gets the Sunday schedule, which ParseInterval recognises
        // by its leading "Sun".
        var takvim = interval == ScheduleInterval.Daily ? "*-*-* 12:00:00" : "Sun *-*-* 12:00:00";
        return "[Unit]\n"
             + "Description=Vallevan otomatik bakım zamanlayıcısı\n"
             + "\n"
             + "[Timer]\n"
             + "OnCalendar=" + takvim + "\n"
             + "Persistent=true\n"
             + "RandomizedDelaySec=30min\n"
             + "\n"
             + "[Install]\n"
             + "WantedBy=timers.target\n";
    }

    public static ScheduleInterval? ParseInterval(string timerFile)
    {
        // Only the first OnCalendar line counts; a file with none yields null. For "OnCalendar=Sun
        // *-*-* 12:00:00" the expression starts with "Sun" and gives Weekly, while anything
        // unrecognised falls back to Daily.
        var takvim = timerFile.Split('\n')
            .Select(l => l.Trim())
            .FirstOrDefault(l => l.StartsWith("OnCalendar=", StringComparison.Ordinal));
        if (takvim == null) return null;

        var ifade = takvim["OnCalendar=".Length..].Trim();
        return ifade.StartsWith("Sun", StringComparison.Ordinal)
            || ifade.Equals("weekly", StringComparison.OrdinalIgnoreCase)
            ? ScheduleInterval.Weekly
            : ScheduleInterval.Daily;
    }

    /// <summary>
    /// systemctl'in <c>NextElapseUSecRealtime</c> değerini (ör. <c>Wed 2026-07-15 13:08:36 EEST</c>)
    /// çözer; baştaki gün adı atlanır. Değer boşsa, <c>n/a</c> ise ya da çözülemezse null döner.
    /// </summary>
    public static DateTimeOffset? ParseNextElapse(string value)
    {
        var v = value.Trim();
        if (v.Length == 0 || v.Equals("n/a", StringComparison.OrdinalIgnoreCase)) return null;

        // A leading three-character token that starts with a letter is taken as the weekday name
        // and removed before parsing.
        var tokens = v.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
        if (tokens.Count > 0 && tokens[0].Length == 3 && char.IsLetter(tokens[0][0]))
            tokens.RemoveAt(0);

        var damga = string.Join(' ', tokens);
        var bicimler = new[] { "yyyy-MM-dd HH:mm:ss zz", "yyyy-MM-dd HH:mm:ss zzz",
                             "yyyy-MM-dd HH:mm:ss 'UTC'", "yyyy-MM-dd HH:mm:ss" };

        // The four exact formats are tried first, then a general invariant-culture parse; a time
        // without a zone is taken as local time.
        return DateTimeOffset.TryParseExact(damga, bicimler, CultureInfo.InvariantCulture,
                   DateTimeStyles.AssumeLocal, out var kesin)
            ? kesin
            : DateTimeOffset.TryParse(damga, CultureInfo.InvariantCulture,
                  DateTimeStyles.AssumeLocal, out var genel) ? genel : null;
    }
}
