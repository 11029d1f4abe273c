/*
 * Installs, queries and removes a Windows Task Scheduler task that runs the CLI maintenance
 * command daily or every Sunday at 12:00, by calling schtasks through the injected command runner.
 * The argument lists and the status decision are static, so they can be checked without starting a
 * process. A status query parses schtasks LIST output and turns it, or a "task not found" error,
 * into a ScheduleStatus. Install first locates the CLI and replaces stdout with a localized
 * summary, while remove treats an already missing task as success. Each operation returns a
 * failure result on non-Windows hosts rather than throwing.
 */
using Vallevan.Core.Localization;
using System.Text;
using Vallevan.Core.Platform;
using Vallevan.Windows.Parsing;

namespace Vallevan.Windows;

/// <summary>
/// Kararlı bakım komutunu bir Windows görev zamanlayıcı görevi olarak kurar:
/// günlük 12:00 ya da haftalık (Pazar) 12:00'de çalışır.
/// </summary>
public sealed class WindowsScheduler : IMaintenanceScheduler
{
    /// <summary>
    /// The backslash places the task inside a Task Scheduler folder, and create, query and delete
    /// all use this one name so they address the same task.
    /// </summary>
    public const string TaskName = @"Vallevan\Bakim";

    /// <summary>
    /// Every schtasks call in this class shares this 45-second limit.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(45);
    private readonly CommandRunner _commands;
    /// <summary>
    /// Returns the CLI executable path or null, and falls back to CliLocator.Find when the
    /// constructor gets no locator.
    /// </summary>
    private readonly Func<string?> _locateCli;

    public WindowsScheduler(CommandRunner commands, Func<string?>? locateCli = null)
    {
        _commands = commands;
        _locateCli = locateCli ?? CliLocator.Find;
    }

    public bool IsSupported => OperatingSystem.IsWindows();

    /// <summary>Zamanlanan görevin çalıştıracağı tam komut (test edilebilir form).</summary>
    public static string TaskCommand(string cliPath) =>
        $"\"{cliPath}\" temizle junk privacy --evet --yetkisiz --bildir";

    /// <summary>/create argümanları (test edilebilir form).</summary>
    public static IReadOnlyList<string> CreateArguments(string cliPath, ScheduleInterval interval)
    {
        // Any interval other than Daily maps to WEEKLY here, but the /d SUN day is added only for
        // Weekly, e.g. Weekly gives /create /tn Vallevan\Bakim /tr <cmd> /sc WEEKLY /d SUN /st
        // 12:00 /f.
        var args = new List<string>
        {
            "/create", "/tn", TaskName, "/tr", TaskCommand(cliPath),
            "/sc", interval == ScheduleInterval.Daily ? "DAILY" : "WEEKLY",
        };
        if (interval == ScheduleInterval.Weekly)
            args.AddRange(["/d", "SUN"]);
        // /f lets create overwrite an existing task of the same name, so reinstalling with another
        // interval replaces the old schedule.
        args.AddRange(["/st", "12:00", "/f"]);
        return args;
    }

    /// <summary>
    /// /f stops schtasks from asking for confirmation before deleting.
    /// </summary>
    public static IReadOnlyList<string> DeleteArguments => ["/delete", "/tn", TaskName, "/f"];

    public async Task<ScheduleStatus> GetStatusAsync(CancellationToken ct)
    {
        if (!IsSupported)
            return new ScheduleStatus(false, null, null, L.T("Görev Zamanlayıcı yalnızca Windows'ta kullanılabilir."));

        try
        {
            // chcp 65001 çıktıyı UTF-8 yapar; LIST biçimi ayrıntılı (/v) istenir.
            var result = await _commands.RunAsync(
                "cmd.exe",
                ["/c", $"chcp 65001 >nul & schtasks /query /tn {TaskName} /fo LIST /v"],
                ct,
                timeout: Timeout).ConfigureAwait(false);

            // The process result is handed to the static decision rule so that the same logic can
            // be tested with canned output.
            return StatusFromResult(result);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so that the caller sees a cancel rather than a "not
            // installed" status.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure, such as cmd.exe failing to start, becomes a not-installed status
            // that carries the exception message.
            return new ScheduleStatus(false, null, null, L.T($"Durum okunamadı: {ex.Message}"));
        }
    }

    /// <summary>Uzlaştırılmış çıktı → durum (test edilebilir karar kuralı).</summary>
    public static ScheduleStatus StatusFromResult(CommandResult result)
    {
        // A timeout is reported before parsing, whatever output came back.
        if (result.TimedOut)
            return new ScheduleStatus(false, null, null, L.T("schtasks zaman aşımına uğradı."));

        // Başarı da hata da çıktıdan öğrenilir.
        SchtasksTaskInfo? info = SchtasksListParser.Parse(result.StdOut);
        // Without parsed info there are three cases: the task is missing, the command succeeded
        // but its output could not be parsed, or the command failed with its error summary.
        if (info is null)
        {
            if (IsNotFound(result))
                return new ScheduleStatus(false, null, null, L.T("Zamanlanmış bakım kurulu değil."));
            return new ScheduleStatus(false, null, null,
                result.Success ? L.T("Görev bilgisi çözümlenemedi.") : L.T($"Durum okunamadı: {result.ErrorSummary}"));
        }

        // When the parsed interval is neither Daily nor Weekly, the raw schedule type text is
        // shown as it is, or a placeholder if it is empty.
        string scheduleText = info.Interval switch
        {
            ScheduleInterval.Daily => L.T("her gün 12:00"),
            ScheduleInterval.Weekly => L.T("her Pazar 12:00"),
            _ => string.IsNullOrEmpty(info.ScheduleTypeRaw) ? L.T("aralık bilinmiyor") : info.ScheduleTypeRaw,
        };

        // Status and command segments are appended only when present, e.g. "Görev Zamanlayıcı
        // görevi Vallevan\Bakim · her gün 12:00 · durum: Ready".
        var sb = new StringBuilder(L.T($"Görev Zamanlayıcı görevi {TaskName} · {scheduleText}"));
        if (!string.IsNullOrEmpty(info.Status))
            sb.Append(" · " + L.T($"durum: {info.Status}"));
        if (!string.IsNullOrEmpty(info.TaskToRun))
            sb.Append(" · " + L.T($"komut: {info.TaskToRun}"));

        // Only a successfully parsed task yields an installed status.
        return new ScheduleStatus(true, info.Interval, info.NextRun, sb.ToString());
    }

    /// <summary>Görev yok kanıtı: başarısız sonucun çıktısında "cannot find", "does not exist", "bulam" ya da "bulunam" geçer.</summary>
    public static bool IsNotFound(CommandResult result)
    {
        // A successful result never counts as not-found, even if its output contains one of the
        // phrases.
        if (result.Success)
            return false;

        // Both streams are searched case-insensitively, and the Turkish fragments match messages
        // on a Turkish-language Windows.
        string combined = result.StdErr + "\n" + result.StdOut;
        return combined.Contains("cannot find", StringComparison.OrdinalIgnoreCase)
            || combined.Contains("does not exist", StringComparison.OrdinalIgnoreCase)
            || combined.Contains("bulam", StringComparison.OrdinalIgnoreCase)
            || combined.Contains("bulunam", StringComparison.OrdinalIgnoreCase);
    }

    public async Task<CommandResult> InstallAsync(ScheduleInterval interval, CancellationToken ct)
    {
        if (!IsSupported)
            return new CommandResult(1, "", L.T("Görev Zamanlayıcı yalnızca Windows'ta kullanılabilir."), false);

        // The CLI is located at install time, not at construction, so its current location is what
        // ends up in the task command.
        string? cliPath = _locateCli();
        if (cliPath is null)
            return new CommandResult(1, "", L.T("Komut satırı aracı (vallevan-cli.exe) bulunamadı; zamanlanmış bakım kurulamadı. vallevan-cli.exe uygulamanın yanında ya da PATH üzerinde olmalı."), false);

        CommandResult result = await _commands.RunAsync(
            "schtasks.exe",
            CreateArguments(cliPath, interval),
            ct,
            timeout: Timeout).ConfigureAwait(false);

        // A failed schtasks result is returned unchanged, keeping its exit code and stderr for the
        // caller.
        if (!result.Success)
            return result;

        string scheduleText = interval == ScheduleInterval.Daily ? L.T("her gün 12:00") : L.T("her Pazar 12:00");
        // The `with` copy keeps the exit code, stderr and timeout flag and swaps only stdout for
        // the human-readable summary.
        return result with { StdOut = L.T($"Zamanlanmış bakım kuruldu: {TaskName}, {scheduleText}, komut: {TaskCommand(cliPath)}") };
    }

    public async Task<CommandResult> RemoveAsync(CancellationToken ct)
    {
        if (!IsSupported)
            return new CommandResult(1, "", L.T("Görev Zamanlayıcı yalnızca Windows'ta kullanılabilir."), false);

        CommandResult result = await _commands.RunAsync("schtasks.exe", DeleteArguments, ct, timeout: Timeout).ConfigureAwait(false);

        // Görev zaten yoksa kaldırma başarılı sayılır.
        if (!result.Success && IsNotFound(result))
            return new CommandResult(0, L.T("Zamanlanmış bakım zaten kurulu değildi."), "", false);

        // On success stdout becomes a confirmation message, while a failure that is not "not
        // found" passes through unchanged.
        return result with { StdOut = result.Success ? L.F("Zamanlanmış bakım kaldırıldı: {0}", TaskName) : result.StdOut };
    }
}
