using System.Runtime.Versioning;
using Vallevan.Core.Localization;
using Vallevan.Core.Platform;
using Vallevan.Windows.Parsing;
using Vallevan.Windows.Platform;
using Vallevan.Windows.Removal;
using Vallevan.Windows.Rules;

namespace Vallevan.Windows.Modules;

/// <summary>
/// <see cref="IDriverUpdateBackend"/> on a real machine: CIM through PowerShell for devices and
/// drivers, the Windows Update Agent (Microsoft.Update.Session) for driver offers, pnputil for
/// the driver store. Windows Update installs and hides need administrator rights; their JSON
/// result is written to a file because an elevated child's output cannot be read directly.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsDriverUpdateBackend(PlatformServices services, KnownFolders folders, IRegistry registry) : IDriverUpdateBackend
{
    public static readonly TimeSpan WingetTimeout = TimeSpan.FromMinutes(10);
    static readonly TimeSpan SearchTimeout = TimeSpan.FromMinutes(3);
    static readonly TimeSpan InstallTimeout = TimeSpan.FromMinutes(20);

    // Driver updates only; the result is one JSON object the parser reads.
    const string SearchScript =
        "try { $s = (New-Object -ComObject Microsoft.Update.Session).CreateUpdateSearcher(); " +
        "$r = $s.Search(\"IsInstalled=0 and Type='Driver'\"); " +
        "$u = @($r.Updates | ForEach-Object { [ordered]@{ id = $_.Identity.UpdateID; title = $_.Title; cls = $_.DriverClass; " +
        "manufacturer = $_.DriverManufacturer; " +
        "model = $_.DriverModel; provider = $_.DriverProvider; hwid = $_.DriverHardwareID; " +
        "date = $(if ($_.DriverVerDate) { $_.DriverVerDate.ToString('yyyy-MM-dd') } else { $null }); " +
        "maxSize = [int64]$_.MaxDownloadSize; browseOnly = $_.BrowseOnly; downloaded = $_.IsDownloaded; eula = $_.EulaAccepted; " +
        "input = $_.InstallationBehavior.CanRequestUserInput; " +
        "reboot = [int]$_.InstallationBehavior.RebootBehavior; problem = [int]$_.DeviceProblemNumber } }); " +
        "[ordered]@{ ok = $true; updates = $u } | ConvertTo-Json -Depth 4 -Compress } " +
        "catch { [ordered]@{ ok = $false; hresult = $_.Exception.HResult; error = $_.Exception.Message } | ConvertTo-Json -Compress }";

    /// <summary>
    /// Produces a PowerShell single-quoted literal with embedded quotes doubled, e.g. a'b becomes
    /// 'a''b'. Update IDs and output paths are therefore taken literally and not expanded.
    /// </summary>
    static string Quote(string s) => "'" + s.Replace("'", "''") + "'";

    /// <summary>
    /// This leaves $s and $u defined for the script appended after it. $u is $null when no update
    /// has that ID, so it must come before any use of $u.
    /// </summary>
    static string FindScript(string updateId) =>
        "$s = New-Object -ComObject Microsoft.Update.Session; " +
        "$r = $s.CreateUpdateSearcher().Search(\"UpdateID=" + Quote(updateId) + "\"); $u = $r.Updates | Select-Object -First 1; ";

    /// <summary>
    /// An update whose EULA is not accepted is neither downloaded nor installed. Every branch,
    /// including the catch, sets $o, so the output file is written even when the COM calls throw.
    /// </summary>
    static string InstallScript(string updateId, string output) =>
        "try { " + FindScript(updateId) +
        "if (-not $u) { $o = [ordered]@{ found = $false } } " +
        "elseif (-not $u.EulaAccepted) { $o = [ordered]@{ found = $true; eulaBlocked = $true } } else { " +
        "$c = New-Object -ComObject Microsoft.Update.UpdateColl; [void]$c.Add($u); " +
        "$d = $s.CreateUpdateDownloader(); $d.Updates = $c; $dr = $d.Download(); " +
        "$i = $s.CreateUpdateInstaller(); $i.Updates = $c; $ir = $i.Install(); " +
        "$o = [ordered]@{ found = $true; downloadCode = [int]$dr.ResultCode; downloadHResult = $dr.HResult; " +
        "installCode = [int]$ir.ResultCode; installHResult = $ir.HResult; reboot = $ir.RebootRequired } } } " +
        "catch { $o = [ordered]@{ found = $false; hresult = $_.Exception.HResult; error = $_.Exception.Message } }; " +
        "$o | ConvertTo-Json -Compress | Set-Content -Encoding UTF8 -Path " + Quote(output);

    /// <summary>
    /// hidden is true only when the update was found and the flag reads back as set. Any exception
    /// is reported as hidden = false.
    /// </summary>
    static string HideScript(string updateId, string output) =>
        "try { " + FindScript(updateId) + "if ($u) { $u.IsHidden = $true }; " +
        "$o = [ordered]@{ hidden = [bool]($u -and $u.IsHidden) } } catch { $o = [ordered]@{ hidden = $false } }; " +
        "$o | ConvertTo-Json -Compress | Set-Content -Encoding UTF8 -Path " + Quote(output);

    public bool IsElevated => services.Privileged.IsAlreadyElevated;

    public string BackupRoot => Path.Combine(services.Paths.ConfigDir, DriverBackupRules.RootFolderName);

    /// <summary>
    /// TickCount64 is milliseconds since start, e.g. 3,600,000 puts boot one hour before now. The
    /// value is recomputed on each read, so two reads can differ slightly.
    /// </summary>
    public DateTimeOffset BootTime => DateTimeOffset.Now - TimeSpan.FromMilliseconds(Environment.TickCount64);

    /// <summary>
    /// Only standard output is returned. A timeout or a non-zero exit usually yields unparseable or
    /// empty text, which the parsers must handle. The default limit is two minutes.
    /// </summary>
    private async Task<string> PowerShellAsync(string script, CancellationToken ct, TimeSpan? timeout = null)
        => (await PowerShellRunner.RunAsync(services.Commands, script, ct, timeout ?? TimeSpan.FromMinutes(2)).ConfigureAwait(false)).StdOut;

    /// <summary>
    /// @() keeps a single device as a JSON array. A null parse becomes an empty list.
    /// </summary>
    public async Task<IReadOnlyList<PnpDevice>> ReadProblemDevicesAsync(CancellationToken ct)
        => PnpDeviceParser.Parse(await PowerShellAsync(
            "ConvertTo-Json -Compress -InputObject @(Get-PnpDevice -PresentOnly | Where-Object { $_.Status -ne 'OK' } | " +
            "Select-Object FriendlyName,InstanceId,Status,Class)", ct).ConfigureAwait(false)) ?? [];

    public async Task<DriverListRead> ReadDriversAsync(CancellationToken ct)
    {
        // Unlike the other reads, this keeps TimedOut, so callers can tell a timed-out read from
        // an empty driver list.
        var r = await PowerShellRunner.RunAsync(services.Commands,
            "ConvertTo-Json -Compress -InputObject @(Get-CimInstance Win32_PnPSignedDriver | Select-Object DeviceName,Manufacturer," +
            "DriverVersion,DriverDate,DriverProviderName,IsSigned,InfName,DeviceClass,DeviceID,HardWareID)",
            ct, TimeSpan.FromMinutes(2)).ConfigureAwait(false);
        return new DriverListRead(PnpSignedDriverParser.ParseAll(r.StdOut), r.TimedOut);
    }

    public async Task<WuSearchResult> SearchAsync(CancellationToken ct)
        => WindowsUpdateDriverParser.ParseSearch(await PowerShellAsync(SearchScript, ct, SearchTimeout).ConfigureAwait(false));

    public async Task<IReadOnlyList<PnpDeviceIds>> ReadDeviceIdsAsync(CancellationToken ct)
        => PnpEntityParser.Parse(await PowerShellAsync(
            "ConvertTo-Json -Compress -InputObject @(Get-CimInstance Win32_PnPEntity | " +
            "Select-Object DeviceID,Name,PNPClass,ConfigManagerErrorCode,HardwareID,CompatibleID)", ct).ConfigureAwait(false)) ?? [];

    public bool? SystemProtectionOn() => UndoRules.SystemProtectionOn(
        registry.GetValue(RegistryRoot.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\SPP\Clients",
            "{09F7EDC5-294E-4180-AF6A-FB0E6A0E9513}") as string[],
        registry.KeyExists(RegistryRoot.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\SPP\Clients"),
        registry.GetInt32(RegistryRoot.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows NT\SystemRestore", "DisableSR"),
        folders.SystemDrive);

    public RuntimeProbe ReadRuntime() => RuntimeComponentRules.Read(registry, File.Exists, folders.SystemRoot);

    public string? FindWinget() => WingetLocator.Find(folders);

    /// <summary>Runs a script elevated and reads the JSON it wrote to a temp file ("" when nothing was written).</summary>
    private async Task<string> ElevatedScriptAsync(Func<string, string> script, TimeSpan timeout, CancellationToken ct)
    {
        // Each call gets a new file name, so concurrent elevated runs never share an output file.
        var output = Path.Combine(Path.GetTempPath(), $"vallevan-wu-{Guid.NewGuid():N}.json");
        try
        {
            await services.Privileged.RunAsync("powershell.exe",
                ["-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-Command", script(output)], ct, timeout).ConfigureAwait(false);
            // A missing file, e.g. when elevation was declined or the script never ran, becomes
            // "". Callers treat an empty result as failure.
            return File.Exists(output) ? await File.ReadAllTextAsync(output, ct).ConfigureAwait(false) : "";
        }
        finally
        {
            // Only IOException is swallowed here. File.Delete on a file that does not exist does
            // not throw.
            try { File.Delete(output); } catch (IOException) { }
        }
    }

    public async Task<WuInstallOutcome> InstallAsync(string updateId, CancellationToken ct)
    {
        var json = await ElevatedScriptAsync(o => InstallScript(updateId, o), InstallTimeout, ct).ConfigureAwait(false);
        return json.Length == 0
            ? WuInstallOutcome.Failure(updateId, L.T("Windows Update kurulumu çalıştırılamadı (yetki yükseltme iptal edilmiş olabilir)."))
            : WindowsUpdateDriverParser.ParseInstall(updateId, json);
    }

    public async Task<bool> HideAsync(string updateId, CancellationToken ct)
        => WindowsUpdateDriverParser.ParseHidden(
            await ElevatedScriptAsync(o => HideScript(updateId, o), TimeSpan.FromMinutes(3), ct).ConfigureAwait(false));

    public async Task<IReadOnlyList<DeviceDriverState>> ReadDeviceDriversAsync(IReadOnlyList<string> deviceIds, CancellationToken ct)
    {
        // An empty ID list returns at once without starting PowerShell.
        if (deviceIds.Count == 0) return [];
        // Each device ID is quoted before the IDs are joined into a PowerShell array. This keeps
        // backslashes and apostrophes in IDs literal.
        var ids = string.Join(",", deviceIds.Select(Quote));
        return PnpEntityParser.ParseDriverStates(await PowerShellAsync(
            "$ids = @(" + ids + "); ConvertTo-Json -Compress -InputObject @(Get-CimInstance Win32_PnPSignedDriver | " +
            "Where-Object { $ids -contains $_.DeviceID } | " +
            "ForEach-Object { [ordered]@{ id = $_.DeviceID; inf = $_.InfName; version = $_.DriverVersion; " +
            "date = $(if ($_.DriverDate) { $_.DriverDate.ToString('yyyy-MM-dd') } else { $null }) } })", ct).ConfigureAwait(false)) ?? [];
    }

    /// <summary>pnputil needs administrator rights; unelevated its output goes through a file the elevated cmd writes.</summary>
    public async Task<CommandResult> PnpUtilAsync(IReadOnlyList<string> args, TimeSpan timeout, CancellationToken ct)
    {
        var pnputil = Path.Combine(folders.SystemRoot, "System32", "pnputil.exe");
        // When already elevated, pnputil runs directly and its output is captured as usual.
        if (IsElevated) return await services.Commands.RunAsync(pnputil, args, ct, timeout).ConfigureAwait(false);
        var output = Path.Combine(Path.GetTempPath(), $"vallevan-pnputil-{Guid.NewGuid():N}.txt");
        try
        {
            // 2>&1 sends pnputil's error output into the same file. The exit code and timeout flag
            // come from the cmd run, and only StdOut is replaced with the file contents.
            var r = await services.Privileged.RunAsync("cmd.exe",
                ["/c", ArgumentQuoter.Join([pnputil, .. args]) + " > " + ArgumentQuoter.Quote(output) + " 2>&1"], ct, timeout).ConfigureAwait(false);
            return r with { StdOut = Vallevan.Windows.Platform.ConsoleTextDecoder.ReadFile(output) };
        }
        finally
        {
            try { File.Delete(output); } catch (IOException) { }
        }
    }

    public Task<CommandResult> WingetAsync(string winget, IReadOnlyList<string> args, TimeSpan timeout, CancellationToken ct)
        => services.Commands.RunAsync(winget, args, ct, timeout);

    private string InfFolder => Path.Combine(folders.SystemRoot, "INF");

    public IReadOnlyList<string> ListOemInfs()
    {
        try
        {
            // Only file names are returned, sorted case-insensitively. A missing INF folder throws
            // an IOException and so gives an empty list.
            return Directory.EnumerateFiles(InfFolder, "oem*.inf").Select(Path.GetFileName).OfType<string>()
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
    }

    public string? ReadInf(string publishedName)
    {
        try
        {
            // Path.GetFileName drops any directory part, so only files directly in the INF folder
            // can be read, e.g. "..\x\oem1.inf" reads "oem1.inf".
            return Vallevan.Windows.Platform.ConsoleTextDecoder.Decode(
                File.ReadAllBytes(Path.Combine(InfFolder, Path.GetFileName(publishedName))));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// error stays "" on success. Invalid folder names raise ArgumentException, which is reported
    /// through error instead of being thrown.
    /// </summary>
    public string? CreateBackupFolder(string name, out string error)
    {
        error = "";
        try { return Directory.CreateDirectory(Path.Combine(BackupRoot, name)).FullName; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { error = ex.Message; return null; }
    }

    /// <summary>
    /// Both paths are made absolute before the containment test, so ".." segments are resolved
    /// first. The folder must also exist.
    /// </summary>
    public bool IsTrustedBackupFolder(string path)
        => RemovalSafety.IsInside(Path.GetFullPath(path), Path.GetFullPath(BackupRoot)) && Directory.Exists(path);

    public IReadOnlyList<string> FindInfFiles(string folder)
    {
        // The search is recursive. Any I/O or access error returns an empty list, never a partial
        // one.
        try { return Directory.EnumerateFiles(folder, "*.inf", SearchOption.AllDirectories).ToList(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
    }

    /// <summary>
    /// When the backup root does not exist yet, the list is empty.
    /// </summary>
    public IReadOnlyList<string> ListBackupFolders()
        => Directory.Exists(BackupRoot) ? Directory.EnumerateDirectories(BackupRoot).OrderBy(d => d, StringComparer.OrdinalIgnoreCase).ToList() : [];

    public void WriteText(string path, string content) => File.WriteAllText(path, content);

    public void DeleteFolder(string path) => Directory.Delete(path, recursive: true);
}
