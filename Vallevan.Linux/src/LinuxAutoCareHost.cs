/*
 * Installs, inspects and removes a systemd user timer and service that run the app headless once a
 * day, plus an optional desktop autostart entry that starts it in background mode. All files go
 * under the config directory chosen in the constructor, and every systemctl call uses --user, so
 * no administrator rights are involved. Setup writes the unit files, clears the older scheduler's
 * files, reloads systemd and enables the timer before touching autostart. Status is read back from
 * the files on disk and from systemctl is-enabled.
 */
using Vallevan.Core.Localization;
using Vallevan.Core.Platform;

namespace Vallevan.Linux;

/// <summary>
/// Linux'un otonom bakımı: okunaklı, revize edilebilir bir systemd kullanıcı
/// zamanlayıcısı (.timer/.service) + arka plan otostartı — her ikisi de <c>~/.config</c>
/// altında, yönetici hakkı gerektirmez. Eski zamanlayıcının dosyaları kurulumda kaldırılır.
/// </summary>
public sealed class LinuxAutoCareHost : IAutoCareHost
{
    /// <summary>
    /// Base name shared by both unit files and every systemctl call, so changing it leaves units
    /// installed under the old name behind.
    /// </summary>
    public const string UnitName = "vallevan-otonom";
    public const string AutostartName = "com.evvozo.Vallevan.arka-plan.desktop";
    /// <summary>
    /// These switches are written into the service's ExecStart and the autostart Exec line, so the
    /// program must recognise exactly these strings.
    /// </summary>
    public const string HeadlessFlag = "--otonom-bakim";
    public const string BackgroundFlag = "--arka-plan";

    private readonly CommandRunner _commands;
    private readonly LinuxScheduler _oldScheduler;
    private readonly string _unitDir;
    private readonly string _autostartDir;
    private readonly Func<string?> _locateApp;

    public LinuxAutoCareHost(CommandRunner commands, AppPaths paths, string? configHome = null,
        Func<string?>? locateApp = null)
    {
        _commands = commands;
        // Precedence is an explicit configHome, then XDG_CONFIG_HOME when set and non-empty, then
        // Home/.config; e.g. XDG_CONFIG_HOME=/tmp/c puts units in /tmp/c/systemd/user and
        // autostart in /tmp/c/autostart.
        var config = configHome
                     ?? (Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") is { Length: > 0 } xdg
                         ? xdg
                         : Path.Combine(paths.Home, ".config"));
        _unitDir = Path.Combine(config, "systemd", "user");
        _autostartDir = Path.Combine(config, "autostart");
        _oldScheduler = new LinuxScheduler(commands, paths, _unitDir);
        _locateApp = locateApp ?? LocateApp;
    }

    public bool IsSupported => Native.Systemctl.IsAvailable;

    public string TimerFile => Path.Combine(_unitDir, UnitName + ".timer");
    public string ServiceFile => Path.Combine(_unitDir, UnitName + ".service");
    public string AutostartFile => Path.Combine(_autostartDir, AutostartName);

    /// <summary>Çalışan programın yolu (ya da yanındaki "vallevan" dosyası).</summary>
    public static string? LocateApp()
    {
        var self = Environment.ProcessPath;
        if (string.IsNullOrEmpty(self))
            return null;
        // The running binary is used as is only when it is named "vallevan". Otherwise a "vallevan" file
        // in the same directory is tried, and null means neither was found.
        if (Path.GetFileName(self) == "vallevan")
            return self;
        var beside = Path.Combine(Path.GetDirectoryName(self) ?? "", "vallevan");
        return File.Exists(beside) ? beside : null;
    }

    /// <summary>
    /// The quoted path survives systemd's splitting of paths with spaces, and Nice=10 with the idle
    /// I/O class keeps the one-shot run at low CPU and disk priority.
    /// </summary>
    public static string RenderService(string app) =>
        $"""
         [Unit]
         Description=Vallevan otonom bakım

         [Service]
         Type=oneshot
         ExecStart="{app}" {HeadlessFlag}
         Nice=10
         IOSchedulingClass=idle
         """;

    /// <summary>
    /// Runs daily at 12:00 and 15 minutes after boot; Persistent=true catches up a missed noon run
    /// at next start, and up to 30 minutes of random delay is added.
    /// </summary>
    public static string RenderTimer() =>
        """
        [Unit]
        Description=Vallevan otonom bakım zamanlayıcısı

        [Timer]
        OnCalendar=*-*-* 12:00:00
        OnStartupSec=15min
        Persistent=true
        RandomizedDelaySec=30min

        [Install]
        WantedBy=timers.target
        """;

    public static string RenderAutostart(string app) =>
        $"""
        [Desktop Entry]
        Type=Application
        Name=Vallevan
        Comment=Vallevan arka planda: otonom bakım
        Exec="{app}" {BackgroundFlag}
        Icon=com.evvozo.Vallevan
        NoDisplay=true
        X-GNOME-Autostart-enabled=true
        """;

    public async Task<AutoCareHostStatus> GetStatusAsync(CancellationToken ct)
    {
        var background = File.Exists(AutostartFile);
        if (!File.Exists(TimerFile))
            return new AutoCareHostStatus(false, false, background,
                L.T("Otonom bakım zamanlayıcısı kurulu değil."));
        var app = _locateApp();
        // A missing service file reads as empty, so when the app is located it fails the path
        // check below and is reported as needing reinstall.
        var service = File.Exists(ServiceFile)
            ? await File.ReadAllTextAsync(ServiceFile, ct).ConfigureAwait(false)
            : "";
        // Matching the quoted path detects a binary that moved since setup; when no app is located
        // the check is skipped and only the enabled state decides.
        if (app != null && !service.Contains("\"" + app + "\"", StringComparison.Ordinal))
            return new AutoCareHostStatus(false, false, background,
                L.T("Zamanlayıcı eski bir yolu çalıştırıyor; yeniden kurulmalı."));
        var enabled = await _commands.RunAsync("systemctl",
            new[] { "--user", "is-enabled", UnitName + ".timer" }, ct).ConfigureAwait(false);
        return enabled.Success
            ? new AutoCareHostStatus(true, false, background,
                L.F("Etkin · systemd kullanıcı zamanlayıcısı ({0}.timer)", UnitName))
            : new AutoCareHostStatus(false, false, background,
                L.F("Kurulu ama etkin değil · systemd kullanıcı zamanlayıcısı ({0}.timer)", UnitName));
    }

    public async Task<CommandResult> SetUpAsync(bool background, CancellationToken ct)
    {
        var app = _locateApp();
        if (app == null)
            return new CommandResult(1, "",
                L.T("Vallevan'ın programı bulunamadı; otonom bakım kurulamadı."), false);
        try
        {
            // An I/O or permission failure while writing stops setup before any systemctl call is
            // made.
            Directory.CreateDirectory(_unitDir);
            await File.WriteAllTextAsync(ServiceFile, RenderService(app), ct).ConfigureAwait(false);
            await File.WriteAllTextAsync(TimerFile, RenderTimer(), ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new CommandResult(1, "", ex.Message, false);
        }
        // Eski zamanlayıcının dosyaları temiz kalsın.
        if (File.Exists(_oldScheduler.TimerFile))
            await _oldScheduler.RemoveAsync(ct).ConfigureAwait(false);
        // daemon-reload must come before enable so systemd reads the freshly written units; the
        // first failing systemctl result is returned unchanged.
        var reload = await _commands.RunAsync("systemctl", new[] { "--user", "daemon-reload" },
            ct).ConfigureAwait(false);
        if (!reload.Success)
            return reload;
        var enable = await _commands.RunAsync("systemctl",
            new[] { "--user", "enable", "--now", UnitName + ".timer" }, ct).ConfigureAwait(false);
        if (!enable.Success)
            return enable;
        // Autostart is handled last, so if it fails the timer stays enabled while the returned
        // result carries the autostart error.
        var bg = await SetBackgroundAsync(background, ct).ConfigureAwait(false);
        return bg.Success
            ? new CommandResult(0,
                L.F("Otonom bakım kuruldu: {0}.timer (her gün; kaçırılan telafi edilir).", UnitName),
                "", false)
            : bg;
    }

    public async Task<CommandResult> RemoveAsync(CancellationToken ct)
    {
        // The autostart result is ignored, and disable --now stops the timer before its files are
        // deleted.
        await SetBackgroundAsync(false, ct).ConfigureAwait(false);
        var disable = await _commands.RunAsync("systemctl",
            new[] { "--user", "disable", "--now", UnitName + ".timer" }, ct).ConfigureAwait(false);
        try
        {
            if (File.Exists(TimerFile)) File.Delete(TimerFile);
            if (File.Exists(ServiceFile)) File.Delete(ServiceFile);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new CommandResult(1, "", ex.Message, false);
        }
        await _commands.RunAsync("systemctl", new[] { "--user", "daemon-reload" }, ct)
            .ConfigureAwait(false);
        // A failed disable still yields exit code 0, so only file deletion errors are reported as
        // failures.
        return disable.Success ? disable : new CommandResult(0, "", "", false);
    }

    public async Task<CommandResult> SetBackgroundAsync(bool enabled, CancellationToken ct)
    {
        try
        {
            if (enabled)
            {
                // Enabling rewrites the entry with the current binary path each time; disabling
                // with no file present succeeds as a no-op.
                var app = _locateApp();
                if (app == null)
                    return new CommandResult(1, "", L.T("Vallevan'ın programı bulunamadı."), false);
                Directory.CreateDirectory(_autostartDir);
                await File.WriteAllTextAsync(AutostartFile, RenderAutostart(app), ct)
                    .ConfigureAwait(false);
            }
            else if (File.Exists(AutostartFile))
                File.Delete(AutostartFile);
            return new CommandResult(0, "", "", false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new CommandResult(1, "", ex.Message, false);
        }
    }

    /// <summary>Bakım servisini beklemeden hemen başlatır.</summary>
    public Task<CommandResult> StartNowAsync(CancellationToken ct) =>
        _commands.RunAsync("systemctl", new[] { "--user", "start", "--no-block", UnitName + ".service" },
            ct);

    // --- koşullu çalışma için sensörler (Linux) -----------------------------------
    // Linux'ta bu sensörler sağlanmaz; null/0 döner.
    public TimeSpan? GetIdleTime() => null;

    public double? GetMemoryUsedPercent() => null;

    public Task<int> TrimMemoryAsync(CancellationToken ct) => Task.FromResult(0);
}
