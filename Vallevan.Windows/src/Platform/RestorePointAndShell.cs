using System.Runtime.Versioning;
using System.Text.Json;
using Vallevan.Core.Journal;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Platform;
using Vallevan.Windows.Rules;

namespace Vallevan.Windows.Platform;

/// <summary>
/// System Restore point, taken only when the session is elevated and system
/// protection is not known to be off for the system drive. The outcome is
/// read back from the machine; a throttled or unavailable point SAYS so
/// instead of claiming a rollback point exists.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class RestorePointService : ISnapshotService
{
    private readonly CommandRunner _commands;
    private readonly IPrivilegedRunner _privileged;
    private readonly IRegistry _registry;

    public RestorePointService(CommandRunner commands, IPrivilegedRunner privileged,
        IRegistry registry)
    {
        _commands = commands;
        _privileged = privileged;
        _registry = registry;
    }

    public string Name => L.T("Sistem Geri Yükleme");
    public bool OnlyForElevatedChanges => false;

    public Task<bool> IsAvailableAsync(CancellationToken ct) => Task.FromResult(true);

    public async Task<SnapshotResult> CreateAsync(CancellationToken ct)
    {
        // Without elevation the point is skipped up front instead of running the script.
        if (!_privileged.IsAlreadyElevated)
            return SnapshotResult.Skipped(
                L.T("Vallevan yönetici olarak çalışmadığı için geri yükleme noktası oluşturulmadı."));

        // Falls back to C: when SystemDrive is unset, so the protection check always gets a drive.
        var drive = Environment.GetEnvironmentVariable("SystemDrive") ?? "C:";
        var protection = SystemProtection(drive);
        // Only a definite false skips; null (state unknown) still attempts the point and lets the
        // result decide.
        if (protection == false)
            return SnapshotResult.Skipped(L.T(
                $"{drive} sürücüsünde sistem koruması kapalı; geri yükleme noktası oluşturulamadı (Yedekleme sayfasından açabilirsiniz)."));

        var result = await PowerShellRunner
            .RunAsync(_commands, RestorePointRules.Script, ct, RestorePointRules.Timeout)
            .ConfigureAwait(false);

        // A timeout returns before Interpret, since the output of an abandoned run cannot be
        // relied on.
        if (result.TimedOut)
            return new SnapshotResult(SnapshotStatus.TimedOut,
                L.T("Geri yükleme noktası 3 dakikada bitmedi; beklenmedi, değişiklikler yine uygulandı."));

        // The current UTC time is passed in so the 24-hour window is measured against the point's
        // UTC timestamp.
        return RestorePointRules.Interpret(result.StdOut, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Reads the system protection state from the registry, never assumes it.
    /// </summary>
    public bool? SystemProtection(string? drive)
    {
        const string Spp = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\SPP\Clients";
        const string Clsid = "{09F7EDC5-294E-4180-AF6A-FB0E6A0E9513}";
        // The value is read as a string array; any other type becomes null and is passed on as
        // such.
        var clients = _registry.GetValue(RegistryRoot.LocalMachine, Spp, Clsid) as string[];
        var sppPresent = _registry.KeyExists(RegistryRoot.LocalMachine, Spp);
        var disabled = _registry.GetInt32(RegistryRoot.LocalMachine,
            @"SOFTWARE\Policies\Microsoft\Windows NT\SystemRestore", "DisableSR");

        return UndoRules.SystemProtectionOn(clients, sppPresent, disabled, drive);
    }
}

public static class RestorePointRules
{
    /// <summary>How long the restore point script may run before it is given up on.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromMinutes(3);

    /// <summary>Creates a point and reports the newest point before and after it, as JSON.</summary>
    public static string Script => """
$ErrorActionPreference = 'Stop'
function Last { $p = @(Get-ComputerRestorePoint -ErrorAction SilentlyContinue) | Sort-Object SequenceNumber | Select-Object -Last 1; if ($p) { [pscustomobject]@{ seq = [int64]$p.SequenceNumber; at = ([Management.ManagementDateTimeConverter]::ToDateTime($p.CreationTime)).ToUniversalTime().ToString('o'); desc = [string]$p.Description } } else { $null } }
$before = Last
$warn = ''; $err = ''
try { Checkpoint-Computer -Description 'DESC' -RestorePointType MODIFY_SETTINGS -WarningVariable w -WarningAction SilentlyContinue; $warn = (@($w) | ForEach-Object { $_.Message }) -join ' ' } catch { $err = $_.Exception.Message }
$after = Last
[pscustomobject]@{ before = $before; after = $after; warning = $warn; error = $err } | ConvertTo-Json -Compress -Depth 3
"""
        .Replace("DESC", "Vallevan öncesi", StringComparison.Ordinal);

    /// <summary>
    /// Tells "made one" from "system did not let us", and says which. The
    /// point is only claimed when its sequence number moved — that is
    /// Windows's own counter, not a timestamp.
    /// </summary>
    public static SnapshotResult Interpret(string stdout, DateTimeOffset now)
    {
        // Warnings or other text may precede the JSON, so only the last line starting with '{' is
        // parsed. Empty or null output leaves json null and ends in the unreadable-result failure.
        var json = (stdout ?? "")
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .LastOrDefault(l => l.StartsWith('{'));
        Output? output = null;
        if (json != null)
        {
            try
            {
                // Case-insensitive matching binds the script's lower-case keys (seq, at, desc,
                // warning, error) to the record properties.
                output = JsonSerializer.Deserialize<Output>(json, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                });
            }
            catch (JsonException)
            {
                // Malformed JSON is treated like missing output rather than thrown to the caller.
                output = null;
            }
        }

        if (output == null)
            return SnapshotResult.Failed(L.T("Geri yükleme noktasının sonucu okunamadı."));

        // A point counts as made only when the newest sequence number after the call exceeds the
        // one before. With no earlier point, any point found afterwards counts. A failed or
        // throttled call leaves both numbers equal.
        var made = output.After is { } after
                   && after.Seq > (output.Before?.Seq ?? long.MinValue);
        if (made)
            return SnapshotResult.Created(L.F("Geri yükleme noktası oluşturuldu (\"{0}\").",
                "Vallevan öncesi"));

        // An error message is checked before throttling, so a real exception is never reported as
        // a frequency limit.
        if (!string.IsNullOrWhiteSpace(output.Error))
            return SnapshotResult.Failed(
                L.T($"Geri yükleme noktası oluşturulamadı: {output.Error.Trim()}"));

        var existing = ParseTime(output.Before?.At);
        // Throttling is inferred either from a warning that mentions 1440 or from an existing
        // point younger than 24 hours. Example: a point at 09:00 UTC and a run at 20:00 the same
        // day differ by 11 hours, so the run is reported as skipped, not failed.
        var throttled = (output.Warning ?? "").Contains("1440", StringComparison.Ordinal)
                        || (existing is { } before && now - before < TimeSpan.FromHours(24));
        if (throttled)
            return new SnapshotResult(SnapshotStatus.Skipped, existing is { } at
                ? L.T($"Windows son 24 saat içinde zaten bir geri yükleme noktası oluşturmuş ({at.ToLocalTime():dd.MM.yyyy HH:mm}); sıklık sınırı nedeniyle yenisi oluşturulmadı.")
                : L.T("Windows son 24 saat içinde zaten bir geri yükleme noktası oluşturmuş; sıklık sınırı nedeniyle yenisi oluşturulmadı."));

        return SnapshotResult.Failed(
            L.T("Geri yükleme noktası oluşturulmadı (Windows bir neden bildirmedi)."));
    }

    /// <summary>
    /// The script writes round-trip UTC timestamps; AssumeUniversal only matters for text without
    /// an offset. Null or unparsable text yields null, which disables the time-based throttle
    /// check.
    /// </summary>
    private static DateTimeOffset? ParseTime(string? text) =>
        DateTimeOffset.TryParse(text, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out var t)
            ? t
            : null;

    private sealed record Output(Point? Before, Point? After, string? Warning, string? Error);
    private sealed record Point(long Seq, string At, string Desc);
}

/// <summary>
/// Opens files, folders and programs through the shell, which shows
/// Windows's own prompt where elevation is needed. Every call starts the
/// target and does not wait for it.
/// </summary>
[SupportedOSPlatform("windows")]
public static class ShellLauncher
{
    public static ActionResult Open(string target, string? arguments = null)
    {
        try
        {
            var startInfo = new System.Diagnostics.ProcessStartInfo(target) { UseShellExecute = true };
            if (arguments != null) startInfo.Arguments = arguments;
            // The process handle is disposed at once; the call returns without waiting for the
            // target.
            using var _ = System.Diagnostics.Process.Start(startInfo);
            return ActionResult.Ok();
        }
        catch (Exception ex)
        {
            // Any launch error, including a cancelled elevation prompt, becomes a failed result
            // instead of an exception.
            return ActionResult.Fail(L.T($"Açılamadı: {ex.Message}"));
        }
    }

    /// <summary>Shows a file selected in Explorer, a folder, or else the nearest existing parent folder.</summary>
    public static ActionResult RevealInExplorer(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return ActionResult.Fail(L.T("Açılacak bir yol yok."));
        // A file is shown selected in its folder; the path is quoted so spaces survive.
        if (File.Exists(path)) return Open("explorer.exe", $"/select,\"{path}\"");
        if (Directory.Exists(path)) return Open("explorer.exe", $"\"{path}\"");
        // For a missing path, only the immediate parent is tried, not further ancestors.
        var parent = Path.GetDirectoryName(path);
        if (parent != null && Directory.Exists(parent))
            return Open("explorer.exe", $"\"{parent}\"");
        return ActionResult.Fail(L.T($"Yol bulunamadı: {path}"));
    }

    public static ActionResult OpenFolder(string dir)
    {
        if (string.IsNullOrWhiteSpace(dir)) return ActionResult.Fail(L.T("Klasör bilgisi yok."));
        if (!Directory.Exists(dir))
            return ActionResult.Fail(L.T($"Klasör bulunamadı: {dir}"));
        return Open("explorer.exe", $"\"{dir}\"");
    }
}
