using System.IO;
using System.Runtime.Versioning;
using System.Security.Principal;
using Vallevan.Core.Localization;
using Vallevan.Core.Platform;
using Microsoft.Win32;

namespace Vallevan.Windows;

/// <summary>
/// Where Vallevan's automatic care is hosted on Windows — two Task Scheduler
/// tasks, both registered with the highest available run level:
///
/// <para>
/// • <see cref="TaskName"/> — the engine, headless: daily, on idle and after a
/// logon; definition lives in <see cref="AutoCareTaskDefinition"/>.
/// </para>
/// <para>
/// • <see cref="BackgroundTaskName"/> — the tray, at logon, with nothing else;
/// replaces the former HKCU Run value.
/// </para>
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsAutoCareHost(
    CommandRunner commands,
    IPrivilegedRunner privileged,
    Func<string?>? locateApp = null) : IAutoCareHost
{
    /// <summary>
    /// Must equal AutoCareTaskDefinition.TaskName, since the XML's URI is built from that name
    /// while queries and deletes here use this one.
    /// </summary>
    public const string TaskName = @"Vallevan\Otonom";

    /// <summary>The tray-only startup task; see the class summary.</summary>
    public const string BackgroundTaskName = @"Vallevan\ArkaPlan";

    /// <summary>The pre-task presence, migrated away.</summary>
    public const string RunValueName = "Vallevan";
    public const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// Applies to queries, deletes and starts; registration gets its own two-minute limit to leave
    /// time for the elevation prompt.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(45);

    private readonly Func<string?> _locateApp = locateApp ?? LocateApp;

    public bool IsSupported => OperatingSystem.IsWindows();

    public static string? LocateApp()
    {
        var self = Environment.ProcessPath;
        if (string.IsNullOrEmpty(self))
        {
            return null;
        }

        // When running as vallevan.exe the process itself is the app the tasks must launch.
        if (string.Equals(Path.GetFileName(self), "vallevan.exe", StringComparison.OrdinalIgnoreCase))
        {
            return self;
        }

        // The headless runner is always a renamed copy; its sibling is the app.
        var sibling = Path.Combine(Path.GetDirectoryName(self) ?? "", "vallevan.exe");
        return File.Exists(sibling) ? sibling : null;
    }

    /// <summary>
    /// Queries one task's XML with the console code page forced to 65001 so
    /// non-ASCII text survives the OEM code page.
    /// </summary>
    private Task<CommandResult> QueryAsync(string taskName, CancellationToken ct) =>
        commands.RunAsync("cmd.exe", ["/c", "chcp 65001 >nul & schtasks /query /tn " + taskName + " /xml"], ct, timeout: Timeout);

    /// <summary>
    /// Registers a task from a temporary UTF-16 XML file through the privileged
    /// runner; the file is removed afterwards.
    /// </summary>
    private async Task<CommandResult> RegisterAsync(string taskName, string xml, CancellationToken ct)
    {
        // A unique name per call keeps concurrent registrations from overwriting each other's
        // file.
        var xmlFile = Path.Combine(Path.GetTempPath(), $"vallevan-gorev-{Guid.NewGuid():N}.xml");
        File.WriteAllText(xmlFile, xml, new System.Text.UnicodeEncoding());
        CommandResult result;
        try
        {
            result = await privileged.RunAsync(
                "schtasks.exe", ["/create", "/tn", taskName, "/xml", xmlFile, "/f"],
                ct, TimeSpan.FromMinutes(2)).ConfigureAwait(false);
        }
        finally
        {
            // Cleanup failures are swallowed so they cannot mask the registration result.
            try { File.Delete(xmlFile); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        // 1223 is the exit code returned when the user declines the elevation prompt, so it is
        // turned into a plain message.
        return !result.Success && result.ExitCode == Platform.WindowsPrivilegedRunner.ErrorCancelled
            ? result with { StdErr = L.T("Yönetici izni verilmedi; otonom bakım görevi kurulmadı.") }
            : result;
    }

    private static string? CurrentUserSid() => WindowsIdentity.GetCurrent().User?.Value;

    public async Task<CommandResult> SetUpAsync(bool background, CancellationToken ct)
    {
        var app = _locateApp();
        if (app is null)
        {
            return new CommandResult(1, "", L.T("vallevan.exe bulunamadı; otonom bakım kurulamadı."), false);
        }

        var sid = CurrentUserSid();
        if (sid is null)
        {
            return new CommandResult(1, "", L.T("Kullanıcı kimliği okunamadı; otonom bakım kurulamadı."), false);
        }

        // The engine task is registered first; on failure nothing else is touched, so an existing
        // setup is left as it was.
        var registered = await RegisterAsync(
            TaskName,
            AutoCareTaskDefinition.TaskXml(app, sid, DateTime.Now),
            ct).ConfigureAwait(false);
        if (!registered.Success)
        {
            return registered;
        }

        // The older scheduler entry is removed so two engines never run side by side.
        try
        {
            await commands.RunAsync("schtasks.exe", WindowsScheduler.DeleteArguments, ct, timeout: Timeout)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Already gone is the state being established.
        }

        var bg = await SetBackgroundAsync(background, ct).ConfigureAwait(false);
        // A background failure is reported even though the engine task is by then registered.
        return bg.Success
            ? new CommandResult(0, L.F("Otonom bakım kuruldu: {0} (yönetici yetkisiyle, günlük ve bilgisayar boştayken).", TaskName), "", false)
            : bg;
    }

    public async Task<CommandResult> RemoveAsync(CancellationToken ct)
    {
        // The tray task first, then the engine task.
        await SetBackgroundAsync(false, ct).ConfigureAwait(false);

        var ok = await privileged.RunAsync(
            "schtasks.exe", ["/delete", "/tn", TaskName, "/f"], ct, Timeout).ConfigureAwait(false);
        // A task that never existed counts as removed.
        if (!ok.Success && WindowsScheduler.IsNotFound(ok))
        {
            return new CommandResult(0, L.T("Otonom bakım görevi zaten kurulu değildi."), "", false);
        }

        return !ok.Success ? ok : ok with { StdOut = L.T("Otonom bakım görevi kaldırıldı.") };
    }

    public async Task<AutoCareHostStatus> GetStatusAsync(CancellationToken ct)
    {
        string? app = _locateApp();
        try
        {
            var engine = AutoCareTaskDefinition.ParseQuery(await QueryAsync(TaskName, ct).ConfigureAwait(false));
            var background = AutoCareTaskDefinition.ParseQuery(await QueryAsync(BackgroundTaskName, ct).ConfigureAwait(false));
            // A null app or null Command cannot be compared, so either one leaves the background
            // task counted as fine.
            var backgroundOk = background.Ok
                && (app is null || background.Command is null
                    || string.Equals(background.Command, app, StringComparison.OrdinalIgnoreCase));
            // A task registered by a copy at another path runs that path; report it
            // as not set up, naming the path, so it gets registered again.
            if (engine.Ok && app is not null && engine.Command is not null
                && !string.Equals(engine.Command, app, StringComparison.OrdinalIgnoreCase))
            {
                return new AutoCareHostStatus(false, engine.Highest, backgroundOk,
                    L.T($"Görev eski bir yolu çalıştırıyor ({engine.Command}); yeniden kurulmalı."));
            }

            var text = engine.Ok
                ? L.F("Görev Zamanlayıcı görevi {0}", TaskName) + (engine.Highest ? L.T(" · yönetici yetkisiyle") : L.T(" · yetkisiz"))
                : L.T("Otonom bakım görevi kurulu değil.");
            return new AutoCareHostStatus(engine.Ok, engine.Highest, backgroundOk, text);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new AutoCareHostStatus(false, false, false, L.T($"Durum okunamadı: {ex.Message}"));
        }
    }

    public async Task<CommandResult> SetBackgroundAsync(bool enabled, CancellationToken ct)
    {
        // The former HKCU Run value goes whatever the new state, so it can never
        // start a second tray next to the task.
        RemoveLegacyRunValue();

        if (!enabled)
        {
            var off = await privileged.RunAsync(
                "schtasks.exe", ["/delete", "/tn", BackgroundTaskName, "/f"], ct, Timeout).ConfigureAwait(false);
            // Disabling succeeds when the task is deleted or was never there.
            return off.Success || WindowsScheduler.IsNotFound(off)
                ? new CommandResult(0, "", "", false)
                : off;
        }

        var app = _locateApp();
        if (app is null)
        {
            return new CommandResult(1, "", L.T("vallevan.exe bulunamadı."), false);
        }

        var sid = CurrentUserSid();
        return sid is null
            ? new CommandResult(1, "", L.T("Kullanıcı kimliği okunamadı; otonom bakım kurulamadı."), false)
            : await RegisterAsync(BackgroundTaskName, AutoCareTaskDefinition.BackgroundTaskXml(app, sid), ct).ConfigureAwait(false);
    }

    private static void RemoveLegacyRunValue()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, true);
            // Only a value carrying the tray flag is removed, so an unrelated "Vallevan" Run entry
            // survives.
            if (key?.GetValue(RunValueName) is string value
                && value.Contains(AutoCareTaskDefinition.BackgroundFlag, StringComparison.OrdinalIgnoreCase))
            {
                key.DeleteValue(RunValueName, throwOnMissingValue: false);
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            // Best effort only.
        }
    }

    public async Task<CommandResult> StartNowAsync(CancellationToken ct) =>
        await commands.RunAsync("schtasks.exe", ["/run", "/tn", TaskName], ct, timeout: Timeout).ConfigureAwait(false);

    public TimeSpan? GetIdleTime() => Interop.Win32.GetIdleTime();

    public double? GetMemoryUsedPercent()
    {
        var m = Interop.Win32.GetMemoryStatus();
        // Null when the status can't be read or reports zero total, avoiding a division by zero.
        return m is null || m.TotalPhysical <= 0
            ? null
            : 100d * m.UsedPhysical / m.TotalPhysical;
    }

    public Task<int> TrimMemoryAsync(CancellationToken ct) =>
        Task.Run(
            () =>
            {
                var freed = Interop.Win32.TrimProcessWorkingSets(ct);
                // The cache trim result is dropped; only the freed count from the working-set trim
                // is reported.
                _ = Interop.Win32.TrimSystemFileCache();
                return freed;
            },
            ct);
}
