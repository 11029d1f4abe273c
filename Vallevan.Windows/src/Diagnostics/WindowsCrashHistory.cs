/*
 * Gathers crash and boot history into one CrashHistoryReport. ReadAsync reads the sources one
 * after another: the System log, the Application log (or the reliability records in its place),
 * two Diagnostics-Performance queries, and then the dump files. Each log read goes through
 * QueryAsync, which hands back either parsed records or an error text and never both. A failed
 * source adds a line to the shared warnings list, which becomes Notes. Cancellation is always
 * rethrown rather than recorded. ReadBlueScreensAsync runs the System-log read on its own with a
 * caller-supplied runner and warnings list.
 */
using System.Security;
using Vallevan.Core.Diagnostics;
using Vallevan.Core.Localization;
using Vallevan.Core.Platform;
using Vallevan.Windows.Parsing;
using Vallevan.Windows.Platform;
using Vallevan.Windows.Rules;

namespace Vallevan.Windows.Diagnostics;

/// <summary>
/// Mavi ekranları, beklenmedik kapanmaları, minidump'ları, uygulama çökme/askıda kalmalarını ve
/// açılış sürelerini/yavaşlamalarını okur. Olay günlükleri <c>wevtutil qe … /f:xml</c> ile okunur;
/// uygulama günlüğü okunamazsa Güvenilirlik İzleyicisi (<see cref="CrashEventRules"/>) yedek olarak girer.
/// Her veri kaynağı bağımsız okunur: biri düşerse notlara yazılır, diğerleri sürer.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsCrashHistory : ICrashHistoryProvider
{
    public const int WindowDays = 30;
    /// <summary>
    /// The XPath timediff filter compares milliseconds, so days are multiplied by this value. For
    /// example, 30 days gives 2,592,000,000. Because DayMs is a long, the product cannot overflow
    /// int.
    /// </summary>
    private const long DayMs = 86_400_000;
    private readonly CommandRunner _commands;
    private readonly KnownFolders _folders;

    /// <summary>
    /// Only the two crash sources are kept, capped at 500 rows, with each time in UTC round-trip
    /// format. @() together with -InputObject makes a single record still serialize as a JSON
    /// array. -ErrorAction Stop makes a CIM failure fail the whole command.
    /// </summary>
    private const string ReliabilityScript =
        "$r = @(Get-CimInstance -ClassName Win32_ReliabilityRecords -Filter \"SourceName='Application Error' or SourceName='Application Hang'\" -ErrorAction Stop | Select-Object -First 500 SourceName, EventIdentifier, ProductName, @{ n = 'Time'; e = { $_.TimeGenerated.ToUniversalTime().ToString('o') } }); ConvertTo-Json -InputObject $r -Depth 2";

    public WindowsCrashHistory(CommandRunner commands, KnownFolders folders)
    {
        _commands = commands;
        _folders = folders;
    }

    /// <summary>BugCheck (1001) ve Kernel-Power 41 sorgusu; mavi ekran ve donanım kapanmaları.</summary>
    public static string BlueScreenQuery(int days) =>
        $"/q:*[System[((EventID=1001 and Provider[@Name='Microsoft-Windows-WER-SystemErrorReporting']) or (EventID=41 and Provider[@Name='Microsoft-Windows-Kernel-Power'])) and TimeCreated[timediff(@SystemTime) <= {days * DayMs}]]]";

    /// <summary>Application Error 1000 ve Application Hang 1002 sorgusu.</summary>
    public static string AppCrashQuery(int days) =>
        $"/q:*[System[((EventID=1000 and Provider[@Name='Application Error']) or (EventID=1002 and Provider[@Name='Application Hang'])) and TimeCreated[timediff(@SystemTime) <= {days * DayMs}]]]";

    /// <summary>Açılış için 100 (açılış süresi, süre aralığı olmadan) ya da 101–110 (yavaşlama, son <paramref name="days"/> gün).</summary>
    public static string BootQuery(bool degradations, int days) =>
        degradations
            ? $"/q:*[System[({string.Join(" or ", Enumerable.Range(101, 10).Select(i => $"EventID={i}"))}) and TimeCreated[timediff(@SystemTime) <= {days * DayMs}]]]"
            : "/q:*[System[EventID=100]]";

    public async Task<CrashHistoryReport> ReadAsync(CancellationToken ct)
    {
        // Now is captured once, so the event cutoff, the dump ages and ReadAt all share one
        // instant.
        var now = DateTimeOffset.Now;
        var cutoff = now.AddDays(-WindowDays);
        var warnings = new List<string>();

        var system = await QueryAsync("System", BlueScreenQuery(WindowDays), 300, ct).ConfigureAwait(false);
        IReadOnlyList<BlueScreenRecord>? blueScreens = null;
        IReadOnlyList<UnexpectedShutdownRecord>? shutdowns = null;
        // Null Records means the query failed. An empty list is a successful read that found no
        // events.
        if (system.Records is not null)
        {
            (blueScreens, shutdowns) = CrashEventRules.BlueScreens(system.Records, cutoff);
        }
        else
        {
            warnings.Add(L.T($"Sistem günlüğü okunamadı (wevtutil): {system.Error}"));
        }

        var application = await QueryAsync("Application", AppCrashQuery(WindowDays), 1000, ct).ConfigureAwait(false);
        IReadOnlyList<AppCrashSummary>? apps = null;
        string? appsSource = null;
        if (application.Records is not null)
        {
            apps = CrashEventRules.AppCrashes(application.Records, cutoff);
            appsSource = L.T("Uygulama olay günlüğü (Application Error 1000, Application Hang 1002)");
        }
        else
        {
            // The reliability records are tried only when the Application log read itself failed,
            // not when it returned no events.
            var reliability = await ReliabilityAsync(ct).ConfigureAwait(false);
            if (reliability is not null)
            {
                apps = CrashEventRules.AppCrashes(reliability, cutoff);
                appsSource = L.T("Güvenilirlik İzleyicisi (Win32_ReliabilityRecords)");
            }
            else
            {
                warnings.Add(L.T($"Uygulama günlüğü ve Güvenilirlik İzleyicisi okunamadı: {application.Error}"));
            }
        }

        // With degradations false the query has no time filter and days is unused, so this takes
        // the newest 10 boot-duration events. The slowdown query looks back 90 days, which is
        // wider than WindowDays.
        var bootLog = await QueryAsync("Microsoft-Windows-Diagnostics-Performance/Operational", BootQuery(false, 0), 10, ct).ConfigureAwait(false);
        var slowLog = await QueryAsync("Microsoft-Windows-Diagnostics-Performance/Operational", BootQuery(true, 90), 400, ct).ConfigureAwait(false);
        var boots = bootLog.Records is not null ? CrashEventRules.Boots(bootLog.Records, 10) : null;
        var slow = slowLog.Records is not null ? CrashEventRules.SlowItems(slowLog.Records, 10) : null;
        // Only a failed boot-duration read adds a note here.
        if (boots is null)
        {
            warnings.Add(L.T($"Açılış performansı günlüğü okunamadı (Diagnostics-Performance/Operational; yönetici yetkisi gerekir): {bootLog.Error}"));
        }

        var (dumps, dumpError) = ReadDumps(now);
        if (dumpError is not null)
        {
            warnings.Add(dumpError);
        }

        return new CrashHistoryReport
        {
            ReadAt = now,
            WindowDays = WindowDays,
            DumpKeepDays = 7,
            BlueScreens = blueScreens,
            UnexpectedShutdowns = shutdowns,
            Dumps = dumps,
            AppCrashes = apps,
            AppCrashSource = appsSource,
            Boots = boots,
            SlowBootItems = slow,
            Notes = warnings
        };
    }

    /// <summary>
    /// Uses a 45-second timeout and a 300-event cap. The cutoff is taken at parse time, and only
    /// the blue-screen list (Item1) is returned; the shutdown records are dropped.
    /// </summary>
    public static async Task<IReadOnlyList<BlueScreenRecord>?> ReadBlueScreensAsync(CommandRunner commands, List<string> warnings, CancellationToken ct, int days = WindowDays)
    {
        try
        {
            var result = await commands.RunAsync(
                "wevtutil.exe",
                ["qe", "System", BlueScreenQuery(days), "/f:xml", "/rd:true", "/c:300"],
                ct,
                TimeSpan.FromSeconds(45)).ConfigureAwait(false);
            if (!result.Success)
            {
                warnings.Add(L.T($"Mavi ekran kayıtları okunamadı: {result.ErrorSummary}"));
                return null;
            }
            return CrashEventRules.BlueScreens(EventXmlParser.Parse(result.StdOut), DateTimeOffset.Now.AddDays(-days)).Item1;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            warnings.Add(L.T($"Mavi ekran kayıtları okunamadı: {ex.Message}"));
            return null;
        }
    }

    private async Task<(IReadOnlyList<EventRecord>? Records, string? Error)> QueryAsync(string log, string query, int max, CancellationToken ct)
    {
        try
        {
            var result = await _commands.RunAsync(
                "wevtutil.exe",
                ["qe", log, query, "/f:xml", "/rd:true", $"/c:{max}"],
                ct,
                TimeSpan.FromSeconds(60)).ConfigureAwait(false);
            if (!result.Success)
            {
                // On a timeout, a fixed message replaces whatever error summary the runner
                // produced.
                return (null, result.TimedOut ? L.T("60 saniyede yanıt vermedi") : result.ErrorSummary);
            }
            // /rd:true reads newest first, so /c:max keeps the most recent max events.
            return (EventXmlParser.Parse(result.StdOut), null);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            return (null, ex.Message);
        }
    }

    private async Task<IReadOnlyList<EventRecord>?> ReliabilityAsync(CancellationToken ct)
    {
        try
        {
            var result = await PowerShellRunner.RunAsync(_commands, ReliabilityScript, ct, TimeSpan.FromSeconds(90)).ConfigureAwait(false);
            if (!result.Success)
            {
                return null;
            }
            var records = CrashEventRules.FromReliabilityJson(result.StdOut);
            // An empty result counts as success only when the output starts with '['. For example,
            // "[]" yields an empty list, while output that parses to nothing but is not an array
            // yields null, so ReadAsync records a warning.
            return records.Count > 0 || result.StdOut.TrimStart().StartsWith('[') ? records : null;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Collects *.dmp files from the Minidump folder plus MEMORY.DMP, both under SystemRoot, and
    /// returns them newest first. An I/O, access or security error anywhere discards every dump
    /// gathered so far and returns only the error text.
    /// </summary>
    private (IReadOnlyList<DumpFileRecord>? Dumps, string? Error) ReadDumps(DateTimeOffset now)
    {
        var dumps = new List<DumpFileRecord>();
        try
        {
            var files = new List<FileInfo>();
            var minidumpDir = new DirectoryInfo(Path.Combine(_folders.SystemRoot, "Minidump"));
            if (minidumpDir.Exists)
            {
                files.AddRange(minidumpDir.EnumerateFiles("*.dmp"));
            }
            var memoryDump = new FileInfo(Path.Combine(_folders.SystemRoot, "MEMORY.DMP"));
            if (memoryDump.Exists)
            {
                files.Add(memoryDump);
            }
            foreach (var file in files)
            {
                // LastWriteTimeUtc has Utc kind, so it needs a zero offset. Converting to local
                // time puts it on the same footing as the local now passed to
                // CrashEventRules.Dump.
                var writtenAt = new DateTimeOffset(file.LastWriteTimeUtc, TimeSpan.Zero).ToLocalTime();
                dumps.Add(CrashEventRules.Dump(file.FullName, writtenAt, file.Length, ReadHeader(file.FullName), now));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            return (null, L.T($"Döküm klasörü okunamadı ({Path.Combine(_folders.SystemRoot, "Minidump")}): {ex.Message}"));
        }
        return (dumps.OrderByDescending(d => d.WrittenAt).ToList(), null);
    }

    private static byte[] ReadHeader(string path)
    {
        try
        {
            // The wide FileShare flags let the open succeed while another process still has the
            // file open for writing or deletion.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            var header = new byte[96];
            int read = stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false);
            // A file shorter than 96 bytes yields only the bytes actually read. For example, a
            // 40-byte file returns a 40-byte copy taken from the header buffer.
            return read == header.Length ? header : header[..read];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable file gives an empty header, so the dump is still listed instead of
            // aborting ReadDumps.
            return Array.Empty<byte>();
        }
    }
}
