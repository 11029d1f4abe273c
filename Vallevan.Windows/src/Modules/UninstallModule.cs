/*
 * Lists installed programs from the registry's uninstall entries, removable Store packages via
 * PowerShell, and browser extensions found in each browser's user-data profiles, and turns each
 * into a Finding whose Payload records which kind it is. Fixes and actions dispatch on that
 * Payload. Programs are removed by their own uninstaller or msiexec, and the result is judged by
 * whether the program's uninstall key disappears. The leftover path goes further: it backs up and
 * deletes registry keys, then moves the install folder and shortcuts to the Recycle Bin. Undo
 * rebuilds a PowerShell script from the backup files kept in the shared backup directory and runs
 * it, elevated when needed.
 */
using System.Diagnostics;
using System.Text;
using Vallevan.Core.Journal;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Platform;
using Vallevan.Core.Scanning;
using Vallevan.Core.Util;
using Vallevan.Windows.InstallMonitor;
using Vallevan.Windows.Interop;
using Vallevan.Windows.Parsing;
using Vallevan.Windows.Platform;
using Vallevan.Windows.Removal;
using Vallevan.Windows.Rules;
using Vallevan.Windows.Scanning;

namespace Vallevan.Windows.Modules;

/// <summary>
/// Yuklu programlari kaldiricilariyla toplu kaldirir; istenirse kalinti klasoru, kisayollari
/// ve kayit defteri anahtarlarini da temizler. Microsoft Store uygulamalarini ve tarayici
/// eklentilerini de listeler.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class UninstallModule : CareModuleBase, IReversibleModule
{
    /// <summary>
    /// Action ids that GetActions hands out and RunActionAsync matches on. The module Id reuses the
    /// uninstall id.
    /// </summary>
    private const string ActionUninstall = "uninstall";
    private const string ActionUninstallWithLeftovers = "uninstall-leftovers";
    private const string ActionForceRemove = "force-remove";
    private const string ActionOpenFolder = "open-folder";
    private const string ActionOpenExtensions = "ext-open";
    private const string ActionDeleteExtension = "ext-delete";
    /// <summary>
    /// Unlike the other ids this one is public, and the action carries a navigation target instead
    /// of running work here.
    /// </summary>
    public const string ActionDeepUninstall = "vallevan-ile-kaldir";

    /// <summary>
    /// Turns Version into a string before ConvertTo-Json so that it serializes as text rather than
    /// as an object. The parser then reads the compressed JSON from stdout.
    /// </summary>
    private const string AppxScript =
        "Get-AppxPackage | Select-Object Name,PackageFullName,@{n='Version';e={$_.Version.ToString()}}," +
        "InstallLocation,IsFramework,NonRemovable,SignatureKind | ConvertTo-Json -Compress";

    /// <summary>
    /// Used for both the msiexec and the direct-launch paths. The user messages for both paths
    /// state 30 minutes literally, so they must be edited together with this value.
    /// </summary>
    private static readonly TimeSpan UninstallTimeout = TimeSpan.FromMinutes(30);
    /// <summary>
    /// How long UninstallAsync keeps polling for the uninstall key to vanish after the uninstaller
    /// exits. Uninstallers may clean up their key shortly after their process ends.
    /// </summary>
    private static readonly TimeSpan KeyRemovalGrace = TimeSpan.FromSeconds(45);

    private readonly PlatformServices _services;
    private readonly IRegistry _registry;
    private readonly KnownFolders _folders;
    /// <summary>
    /// The backup and the editor are built on the same directory, and UndoAsync writes its restore
    /// script there too, so exported .reg files, deletions and restores all refer to one place.
    /// </summary>
    private readonly RegistryBackup _backup;
    private readonly RegistryEditor _editor;
    private readonly LeftoverPlanner _planner;

    /// <summary>
    /// All collaborators are created once, so every action on this module instance shares the same
    /// backup directory and leftover planner.
    /// </summary>
    public UninstallModule(PlatformServices services, IRegistry registry, KnownFolders folders)
    {
        _services = services;
        _registry = registry;
        _folders = folders;
        var dir = RegistryBackup.DefaultDirectory(services.Paths);
        _backup = new RegistryBackup(dir, services.Commands);
        _editor = new RegistryEditor(registry, services.Privileged, dir);
        _planner = LeftoverPlanner.Real(registry, folders);
    }

    public override string Id => ActionUninstall;
    public override string Name => L.T("Program Kaldırıcı");

    public override string Description => L.T(
        "Yüklü programlar, Microsoft Store uygulamaları ve tarayıcı eklentileri. Seçilenleri toplu kaldırır; istenirse kalıntı klasör, kısayol ve kayıt defteri anahtarlarını da temizler.");

    public override ModuleCategory Category => ModuleCategory.Tools;

    /// <summary>
    /// Uninstalling is never part of the quick-care sweep. The module runs only when opened
    /// directly.
    /// </summary>
    public override bool IncludedInQuickCare => false;
    public override string FixVerb => L.T("Seçilenleri kaldır");

    /// <summary>
    /// Runs three phases, reporting progress at 0.1, 0.5 and 0.8 and then 1. A failure in the Store
    /// or extension phase becomes a warning so that later phases still run, while cancellation is
    /// always rethrown.
    /// </summary>
    protected override async Task<IReadOnlyList<Finding>> ScanCoreAsync(IProgress<ScanProgress>? progress, List<string> warnings, CancellationToken ct)
    {
        progress?.Report(new ScanProgress(L.T("Yüklü programlar"), 0.1));
        var files = FileProbe.Real();
        var programs = await Task.Run(() => UninstallEntryReader.Read(_registry), ct).ConfigureAwait(false);
        var (hints, logged) = await Task.Run(() => BundleHints(programs), ct).ConfigureAwait(false);
        // Each program's hint and logged flag are looked up by its Id. The ordering puts programs
        // with a bundle hint first; OrderBy is stable, so the registry order is kept inside each
        // of the two groups.
        var findings = programs.Select(p => ToFinding(p, files, hints.GetValueOrDefault(p.Id), logged.Contains(p.Id)))
            .OrderBy(f => hints.ContainsKey(f.Id) ? 0 : 1).ToList();

        progress?.Report(new ScanProgress(L.T("Microsoft Store uygulamaları"), 0.5));
        try
        {
            // Runs with a 120-second limit. Its output is parsed even when the command reports
            // failure, because partial JSON may still list packages.
            var result = await PowerShellRunner.RunAsync(_services.Commands, AppxScript, ct,
                timeout: TimeSpan.FromSeconds(120)).ConfigureAwait(false);
            var packages = AppxPackageParser.Parse(result.StdOut);
            // Warns only when nothing was parsed and the run failed. A failed run that still
            // produced packages adds no warning.
            if (packages.Count == 0 && !result.Success)
                warnings.Add(L.T($"Store uygulamaları listelenemedi: {result.ErrorSummary}"));
            // Framework and non-removable packages are dropped by IsUserRemovable. The rest are
            // appended after the programs, sorted by name case-insensitively.
            foreach (var p in packages.Where(p => p.IsUserRemovable).OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase))
            {
                findings.Add(new Finding
                {
                    Id = "appx:" + p.PackageFullName,
                    ModuleId = Id,
                    Group = L.T("Microsoft Store uygulamaları"),
                    Title = p.Name,
                    Detail = L.T($"sürüm {p.Version} · {p.PackageFullName} · Remove-AppxPackage ile kaldırılır"),
                    Path = p.InstallLocation,
                    Severity = Severity.Medium,
                    SelectedByDefault = false,
                    CanFix = true,
                    Payload = p
                });
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // Only the Store phase is lost here. Programs already collected stay in findings.
            warnings.Add(L.T($"Store uygulamaları listelenemedi: {ex.Message}"));
        }

        progress?.Report(new ScanProgress(L.T("Tarayıcı eklentileri"), 0.8));
        // Runs on the thread pool because it walks profile folders and measures extension sizes
        // synchronously.
        try
        {
            findings.AddRange(await Task.Run(() => ScanBrowserExtensions(files, ct), ct).ConfigureAwait(false));
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            warnings.Add(L.T($"Tarayıcı eklentileri listelenemedi: {ex.Message}"));
        }

        progress?.Report(new ScanProgress(L.T("Bitti"), 1));
        return findings;
    }

    /// <summary>
    /// Returns the bundle hints per program Id, plus the set of program Ids covered by at least one
    /// monitored install log. Both are keyed case-insensitively.
    /// </summary>
    private (IReadOnlyDictionary<string, BundleHint> Hints, HashSet<string> Logged) BundleHints(
        IReadOnlyList<InstalledProgram> programs)
    {
        var lastWrites = new Dictionary<string, DateTimeOffset>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in programs)
        {
            // Programs whose key has no readable last-write time are simply absent from
            // lastWrites, and the detector receives them without a timestamp.
            if (RegistryKeyTime.LastWrite(p.Root, p.Key) is { } written)
                lastWrites[p.Id] = written;
        }

        IReadOnlyList<InstallLog> logs;
        try
        {
            // A missing or unreadable log store yields no logs rather than failing the scan. Other
            // exception types still propagate.
            logs = new InstallLogStore(_services.Paths).LoadAll();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            logs = Array.Empty<InstallLog>();
        }

        // Checks every log for every program, so the cost grows with programs × logs.
        var logged = programs.Where(p => logs.Any(l => l.Covers(p))).Select(p => p.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return (BundlewareRules.Detect(programs, lastWrites, logs), logged);
    }

    /// <summary>
    /// Builds the Detail line from whichever facts are present, joined with " · ". For example, a
    /// hint plus version 2.1 plus publisher P gives "hint · sürüm 2.1 · P", in that order.
    /// </summary>
    private Finding ToFinding(InstalledProgram p, FileProbe files, BundleHint? hint = null, bool monitored = false)
    {
        var extras = new List<string>();
        if (hint != null) extras.Add(hint.Text);
        if (monitored) extras.Add(L.T("kurulumu izlendi: kaldırırken kurulum kaydı da kullanılır"));
        if (!string.IsNullOrEmpty(p.Version)) extras.Add(L.T($"sürüm {p.Version}"));
        if (!string.IsNullOrEmpty(p.Publisher)) extras.Add(p.Publisher);
        if (p.InstallDate is { })
        {
            var installed = p.InstallDate.Value;
            extras.Add(L.T($"kuruldu: {TimeFormatter.Relative(installed)}"));
        }
        if (p.Is32Bit) extras.Add(L.T("32 bit"));
        if (p.IsPerUser) extras.Add(L.T("yalnızca bu kullanıcı"));
        if (p.WindowsInstaller) extras.Add("Windows Installer");
        // A missing uninstaller and a non-quiet command are mutually exclusive notes. The quiet
        // check runs only when the uninstaller file exists.
        if (LeftoverPlanner.IsUninstallerMissing(p, files))
            extras.Add(L.T("kaldırıcı dosyası yok: yalnızca 'Zorla kaldır' ile temizlenir"));
        else if (UninstallCommandSelector.Choose(p, files) is { Quiet: false })
            extras.Add(L.T("sessiz kaldırma yolu yok; üreticinin sihirbazı açılır"));
        // Programs with a bundle hint go to a separate group. Path falls back to the uninstaller's
        // folder when no install location is recorded. Elevation is required for every
        // machine-wide entry.
        return new Finding
        {
            Id = p.Id,
            ModuleId = Id,
            Group = hint == null ? L.T("Programlar") : L.T("Birlikte kurulmuş olabilir"),
            Title = p.DisplayName,
            Detail = string.Join(" · ", extras),
            Path = p.InstallLocation ?? UninstallerDirectory(p),
            SizeBytes = p.SizeBytes,
            Severity = Severity.Medium,
            SelectedByDefault = false,
            CanFix = true,
            RequiresElevation = !p.IsPerUser,
            Timestamp = p.InstallDate,
            Payload = p
        };
    }

    /// <summary>
    /// Yields a folder only for a non-MSI command with an absolute file path. For example, File
    /// "C:\Tools\remove.exe" gives "C:\Tools", while an msiexec command or a bare "remove.exe"
    /// gives null.
    /// </summary>
    private static string? UninstallerDirectory(InstalledProgram p)
    {
        var command = UninstallStringParser.Parse(p.UninstallString);
        return command != null && !command.IsMsi && WinPath.IsRooted(command.File)
            ? WinPath.DirectoryName(command.File)
            : null;
    }

    /// <summary>
    /// Enumerates every catalogued browser and every one of its profiles. Extension findings have
    /// CanFix false, so they are excluded from bulk fixing and are handled only through actions.
    /// </summary>
    private List<Finding> ScanBrowserExtensions(FileProbe files, CancellationToken ct)
    {
        var fs = ExtensionFileSystem.Real();
        var findings = new List<Finding>();
        foreach (var b in BrowserExtensionCatalog.Browsers(_folders))
        {
            ct.ThrowIfCancellationRequested();
            // Browsers that are not installed for this user have no data folder and are skipped
            // before any executable lookup.
            if (!Directory.Exists(b.UserDataDir)) continue;
            // Looked up once per browser and shared by all of its extensions. A null result
            // removes the "open extension page" action later.
            var executable = BrowserLocator.FindExecutable(b, _registry, files);
            // Firefox and Chromium store profiles and extensions differently, so each has its own
            // enumeration.
            var extensions = b.IsFirefox
                ? BrowserExtensionCatalog.FirefoxProfiles(b.UserDataDir, fs)
                    .SelectMany(p => BrowserExtensionCatalog.FirefoxExtensions(p, fs))
                : BrowserExtensionCatalog.ChromiumProfiles(b.UserDataDir, fs)
                    .SelectMany(p => BrowserExtensionCatalog.ChromiumExtensions(b, p, fs));
            foreach (var e in extensions)
            {
                ct.ThrowIfCancellationRequested();
                // The profile suffix is left off for the default profile, or for a profile named
                // like the data folder itself. Otherwise the title reads, for example, "Name
                // (Browser · Profile 2)".
                var profile = e.Profile.Equals("Default", StringComparison.OrdinalIgnoreCase)
                              || e.Profile.Equals(WinPath.FileName(b.UserDataDir), StringComparison.OrdinalIgnoreCase)
                    ? "" : $" · {e.Profile}";
                var off = e.Enabled ? "" : $" · {L.T("devre dışı")}";
                // The Id is prefixed with the extension's path, so the same extension in two
                // profiles produces two distinct findings.
                findings.Add(new Finding
                {
                    Id = "ext:" + e.Path,
                    ModuleId = Id,
                    Group = L.T("Tarayıcı eklentileri"),
                    Title = $"{e.Name} ({b.Name}{profile}{off})",
                    Detail = L.T($"{e.Id} · sürüm {e.Version}"),
                    Path = e.Path,
                    SizeBytes = MeasureExtension(e.Path, ct),
                    Severity = Severity.Medium,
                    SelectedByDefault = false,
                    CanFix = false,
                    Payload = new ExtensionPayload(e, b, executable)
                });
            }
        }
        return findings;
    }

    /// <summary>
    /// An extension may be a single file (for example, an archive) or an unpacked folder. Errors
    /// during the walk are ignored, so an unreadable folder yields a partial total.
    /// </summary>
    private static long MeasureExtension(string path, CancellationToken ct)
    {
        try
        {
            if (File.Exists(path)) return new FileInfo(path).Length;
            if (Directory.Exists(path))
                return FolderSizer.Measure(path, new WalkOptions { OnError = (_, _) => { } }, ct).Bytes;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        // Also reached when the path no longer exists, so a vanished extension shows size 0.
        return 0;
    }

    /// <summary>
    /// The bulk-fix entry point. It handles only programs and Store packages. On success it reports
    /// the finding's scanned size as freed, and on failure 0 bytes with the reason.
    /// </summary>
    protected override async Task<FixOutcome> FixOneAsync(Finding finding, CancellationToken ct)
    {
        switch (finding.Payload)
        {
            case InstalledProgram p:
                var (ok, message) = await UninstallAsync(p, ct).ConfigureAwait(false);
                return ok ? new FixOutcome(finding, true, finding.SizeBytes) : new FixOutcome(finding, false, 0, message);
            case AppxPackage pkg:
                var removed = await RemoveAppxAsync(pkg, ct).ConfigureAwait(false);
                return removed.Success ? new FixOutcome(finding, true, finding.SizeBytes) : new FixOutcome(finding, false, 0, removed.Message);
            default:
                // Extension findings reach this branch if they are fixed anyway, because their
                // payload matches neither case.
                return new FixOutcome(finding, false, 0, L.T("Toplu kaldırma bu satır için geçerli değil."));
        }
    }

    private async Task<ActionResult> RemoveAppxAsync(AppxPackage pkg, CancellationToken ct)
    {
        // Single quotes are doubled to keep the name inside a PowerShell single-quoted literal.
        // For example, a'b becomes 'a''b'. The limit is 5 minutes.
        var result = await PowerShellRunner.RunAsync(_services.Commands,
            $"Remove-AppxPackage -Package '{pkg.PackageFullName.Replace("'", "''")}'", ct,
            timeout: TimeSpan.FromMinutes(5)).ConfigureAwait(false);
        return result.Success
            ? ActionResult.Ok(L.T($"{pkg.Name} kaldırıldı."), true)
            : ActionResult.Fail(L.T($"Kaldırılamadı: {result.ErrorSummary}"));
    }

    /// <summary>
    /// Runs the program's own removal and reports success only if the uninstall key is gone
    /// afterwards. The exit code chooses the message but does not decide the result when the key
    /// has vanished.
    /// </summary>
    private async Task<(bool Ok, string Message)> UninstallAsync(InstalledProgram p, CancellationToken ct)
    {
        var files = FileProbe.Real();
        // Stops early with a pointer to force removal, because a missing uninstaller cannot be
        // launched.
        if (LeftoverPlanner.IsUninstallerMissing(p, files))
            return (false, L.T("Kaldırıcı dosyası bulunamadı; program muhtemelen elle silinmiş. 'Zorla kaldır' eylemi kalan klasörü, kısayolları ve kayıt defteri girdilerini temizler."));
        // A null result means no usable uninstall command is registered.
        var command = UninstallCommandSelector.Choose(p, files);
        if (command == null)
            return (false, L.T("Bu programın kaldırma komutu kayıtlı değil; Ayarlar › Uygulamalar'dan kaldırın ya da 'Zorla kaldır' ile kalıntıları temizleyin."));

        int exitCode;
        // MSI removals go through the privileged runner, which handles elevation and the timeout
        // itself.
        if (command.IsMsi)
        {
            // The elevation-cancelled code is checked before the timeout, so a declined elevation
            // prompt is never reported as a hung msiexec.
            var result = await _services.Privileged.RunAsync("msiexec.exe", command.ArgumentList, ct,
                timeout: UninstallTimeout).ConfigureAwait(false);
            if (result.ExitCode == WindowsPrivilegedRunner.ErrorCancelled) return (false, L.T("Yetki yükseltme iptal edildi."));
            if (result.TimedOut) return (false, L.T("msiexec 30 dakikada bitmedi; kaldırma yarım kalmış olabilir, Ayarlar › Uygulamalar'dan denetleyin."));
            exitCode = result.ExitCode;
        }
        else
        {
            // A launch failure, including a declined elevation prompt, returns before any waiting
            // or key polling.
            var (uninstaller, launchError) = StartUninstaller(command);
            if (launchError != null) return (false, launchError);
            using (uninstaller)
            using (var expiry = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // The linked source fires on either the caller's cancellation or the 30-minute
                // limit. The check below tells the two apart.
                expiry.CancelAfter(UninstallTimeout);
                try { await uninstaller!.WaitForExitAsync(expiry.Token).ConfigureAwait(false); }
                catch (OperationCanceledException)
                {
                    // A real cancellation propagates. Otherwise only the timer fired, and the
                    // uninstaller process is left running while the Process object is disposed.
                    if (ct.IsCancellationRequested) throw;
                    return (false, L.T("Kaldırıcı 30 dakikada bitmedi; sihirbaz hâlâ açık olabilir. Bitince listeyi yenileyin."));
                }
                // Reading ExitCode can throw InvalidOperationException. In that case -1 is used,
                // which falls into the generic failure message.
                try { exitCode = uninstaller.ExitCode; }
                catch (InvalidOperationException) { exitCode = -1; }
            }
        }

        // The registry decides success. A wizard that exits 0 but leaves its key behind is still
        // reported as a failure.
        if (await WaitForKeyRemovalAsync(p, ct).ConfigureAwait(false))
        {
            // Per the messages in this method, 1641 and 3010 mean the uninstaller asked for a
            // restart. This only changes the success text.
            var restart = exitCode is 1641 or 3010;
            return (true, restart
                ? L.T($"{p.DisplayName} kaldırıldı. Kaldırıcı yeniden başlatma istiyor.")
                : L.T($"{p.DisplayName} kaldırıldı."));
        }

        // Reached only when the key survived the grace period. Codes 0, 1641 and 3010 still count
        // as failure here, because the key remains.
        return exitCode switch
        {
            1602 => (false, L.T("Kaldırma kullanıcı tarafından iptal edildi.")),
            1605 => (false, L.T("Windows Installer bu ürünü tanımıyor (zaten kaldırılmış olabilir); Uninstall kaydı yine de duruyor. 'Zorla kaldır' kaydı ve kalıntıları temizler.")),
            0 or 1641 or 3010 => (false,
                L.T("Kaldırıcı sorunsuz bitti ama Uninstall kaydı hâlâ duruyor; kaldırma tamamlanmamış ya da yeniden başlatma bekliyor olabilir. Listeyi yenileyin; kayıt kalırsa 'Zorla kaldır' ile temizleyin.")),
            _ => (false, L.T($"Kaldırıcı {exitCode} koduyla bitti ve Uninstall kaydı hâlâ duruyor. Üreticinin sihirbazını elle çalıştırmayı deneyin."))
        };
    }

    /// <summary>
    /// Returns either a started process or a user-facing error, never both. The caller disposes the
    /// process.
    /// </summary>
    private static (Process? Process, string? Error) StartUninstaller(UninstallInvocation invocation)
    {
        ProcessStartInfo psi;
        // The command is launched directly only if its file can be found: an existing absolute
        // path, or a name resolvable as a command. Anything else falls back to cmd.exe with the
        // raw string.
        if (WinPath.IsRooted(invocation.File)
            ? File.Exists(invocation.File)
            : CommandRunner.IsAvailable(invocation.File))
        {
            psi = new ProcessStartInfo(invocation.File)
            {
                Arguments = invocation.Arguments,
                UseShellExecute = true
            };
        }
        else
        {
            // Passing the unparsed raw command through cmd /c lets cmd handle quoting or forms the
            // parser could not split into file and arguments.
            psi = new ProcessStartInfo("cmd.exe")
            {
                Arguments = "/c " + invocation.Raw,
                UseShellExecute = true
            };
        }
        // UseShellExecute is set on both branches so that Windows can show an elevation prompt for
        // uninstallers that require administrator rights.
        try
        {
            // Process.Start may return null with shell execution. That case is turned into an
            // error so the caller never waits on null.
            var process = Process.Start(psi);
            return process == null
                ? (null, L.T("Kaldırıcı başlatılamadı."))
                : (process, null);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            // Win32Exception 1223: kullanicinin yukseltme istemini reddetmesi, hata degil.
            return (null, ex is System.ComponentModel.Win32Exception { NativeErrorCode: WindowsPrivilegedRunner.ErrorCancelled }
                ? L.T("Yetki yükseltme iptal edildi.")
                : L.T($"Kaldırıcı başlatılamadı: {ex.Message}"));
        }
    }

    /// <summary>
    /// Polls every 1.5 seconds until the key vanishes or 45 seconds pass. For example, a key
    /// removed 10 seconds in is seen at the next poll, around 10.5 s.
    /// </summary>
    private async Task<bool> WaitForKeyRemovalAsync(InstalledProgram p, CancellationToken ct)
    {
        var deadline = DateTimeOffset.UtcNow + KeyRemovalGrace;
        while (true)
        {
            // The existence check runs before the deadline test, so even an expired deadline gets
            // one final look at the key.
            if (!_registry.KeyExists(p.Root, p.Key)) return true;
            if (DateTimeOffset.UtcNow >= deadline) return false;
            // The delay observes the token, so cancellation ends the wait by throwing.
            await Task.Delay(TimeSpan.FromSeconds(1.5), ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Programi kaldiricisiyla (force ise kaldiricisiz) kaldirir; ardindan kayit defteri anahtarlarini
    /// yedekleyip siler, kurulum klasorunu ve kisayollari Geri Donusum Kutusu'na tasir.
    /// </summary>
    private async Task<ActionResult> RemoveWithLeftoversAsync(InstalledProgram p, bool force, CancellationToken ct)
    {
        // Notes collect what succeeded and problems collect what did not. Both feed the final
        // message and decide between Ok and Fail.
        var notes = new List<string>();
        var problems = new List<string>();
        if (!force)
        {
            // In non-force mode, any uninstaller failure aborts before registry keys or files are
            // touched.
            var uninstall = await UninstallAsync(p, ct).ConfigureAwait(false);
            if (!uninstall.Ok)
                return ActionResult.Fail(uninstall.Message);
            notes.Add(uninstall.Message);
        }

        // Uninstall entries are read again after uninstalling, so the planner sees only the keys
        // that still exist.
        var liveKeys = await Task.Run(() => UninstallEntryReader.Read(_registry), ct).ConfigureAwait(false);
        var plan = _planner.Plan(p, liveKeys);
        var failed = new List<RegistryDeletion>();
        // Each key is exported before deletion. A key whose export fails is reported and left in
        // place. Despite its name, failed collects the keys that were backed up and will be
        // deleted.
        foreach (var entry in plan.RegistryKeys)
        {
            ct.ThrowIfCancellationRequested();
            if (await _backup.ExportAsync(entry.Root, entry.Key, ct).ConfigureAwait(false) == null)
                problems.Add(L.T($"{entry} yedeklenemedi (reg export başarısız); güvenlik için silinmedi"));
            else
                failed.Add(entry);
        }
        // Deletion runs in a single editor call for all backed-up keys. Applied counts the keys
        // actually removed, and any per-key errors join problems.
        if (failed.Count > 0)
        {
            var edit = await _editor.DeleteAsync(failed, ct).ConfigureAwait(false);
            if (edit.Applied > 0)
                notes.Add(L.T($"{edit.Applied} kayıt defteri anahtarı silindi (yedek: {_backup.Directory})"));
            problems.AddRange(edit.Errors);
        }

        // The planner gives either a folder to remove or a folder it deliberately skipped
        // (protected or shared), never acted on together.
        if (plan.LeftoverFolder is { } folder)
        {
            // The folder is measured before the move, because its size and file count cannot be
            // read from this path once it has moved.
            var folderSize = FolderSizer.Measure(folder, new WalkOptions { OnError = (_, _) => { } }, ct);
            bool moved;
            // Set when an exception already produced a problem entry, so that a false result does
            // not add a second, generic message.
            var reported = false;
            try
            {
                moved = await _services.Trash.TryMoveToTrashAsync(folder, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                moved = false;
                reported = true;
                problems.Add(L.T($"klasör taşınamadı: {ex.Message}"));
            }
            if (moved)
                notes.Add(L.T($"{folder} Geri Dönüşüm Kutusu'na taşındı ({SizeFormatter.Format(folderSize.Bytes)}, {folderSize.Files} dosya)"));
            else if (!reported)
                problems.Add(L.T($"{folder} Geri Dönüşüm Kutusu'na taşınamadı (yönetici yetkisi ister ya da bir dosya kilitli); Gezgin'den silebilirsiniz"));
        }
        else if (plan.SkippedFolder is { } skipped)
        {
            notes.Add(L.T($"{skipped} korunan ya da başka programlarla paylaşılan bir klasör olduğundan dokunulmadı"));
        }

        // Shortcuts are moved one by one. Each success counts toward the note and may leave its
        // parent folder empty.
        var removedShortcuts = 0;
        foreach (var shortcut in plan.Shortcuts)
        {
            ct.ThrowIfCancellationRequested();
            bool trashed;
            try
            {
                trashed = await _services.Trash.TryMoveToTrashAsync(shortcut, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception) { trashed = false; }
            if (trashed)
            {
                removedShortcuts++;
                // After a shortcut moves, its parent is removed only if nothing else remains in
                // it.
                TryRemoveEmptyShortcutFolder(WinPath.DirectoryName(shortcut));
            }
            else
            {
                problems.Add(L.T($"kısayol silinemedi: {shortcut}"));
            }
        }
        if (removedShortcuts > 0)
            notes.Add(L.T($"{removedShortcuts} Başlat menüsü kısayolu Geri Dönüşüm Kutusu'na taşındı"));

        // Force mode with an empty plan and no skipped folder means nothing was found. This is
        // reported as success, and a rescan is suggested.
        if (force && plan.IsEmpty && plan.SkippedFolder == null)
            return ActionResult.Ok(L.T($"{p.DisplayName} için temizlenecek kalıntı bulunamadı: Uninstall kaydı, kurulum klasörü ve " +
                $"kısayol yok."), true);

        var done = string.Join("; ", notes);
        // With no problems the notes become the message. If there are no notes either, a "nothing
        // left to do" text is used.
        if (problems.Count == 0)
            return ActionResult.Ok(done.Length > 0 ? done + "." : L.T($"{p.DisplayName} için yapılacak bir şey kalmadı."),
                rescanSuggested: true);
        var issues = string.Join("; ", problems);
        var message = done.Length > 0 ? L.T($"{done}. Sorunlar: {issues}.") : L.T($"Sorunlar: {issues}.");
        // Partial success counts as Ok. Only when nothing succeeded at all does the result become
        // Fail with the problem list.
        return notes.Count > 0
            ? ActionResult.Ok(message, true)
            : ActionResult.Fail(message);
    }

    /// <summary>Programin kisayollari siliniyor da dizin hep orada kaliniyordu; yalnizca bos dizin silinir.</summary>
    private void TryRemoveEmptyShortcutFolder(string? dir)
    {
        // The Start Menu Programs roots for the user and for all users are never removed, even
        // when empty. The comparison uses the matcher's normalized form of both paths.
        if (string.IsNullOrEmpty(dir)) return;
        var normalized = LeftoverMatcher.NormalizePath(dir);
        if (normalized == LeftoverMatcher.NormalizePath(_folders.StartMenuPrograms)
            || normalized == LeftoverMatcher.NormalizePath(_folders.CommonStartMenuPrograms))
            return;
        try
        {
            // Directory.Delete here is non-recursive and runs only after the folder is found
            // empty. Races or access errors are ignored.
            if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any())
                Directory.Delete(dir);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Any exception while listing processes counts as "not running".
    /// </summary>
    private static bool IsProcessRunning(string processName)
    {
        try
        {
            // Every returned Process object is disposed, because only the count is needed.
            var running = Process.GetProcessesByName(processName);
            var any = running.Length > 0;
            foreach (var p in running) p.Dispose();
            return any;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Marked non-destructive because it only opens the removal wizard page for the given link.
    /// </summary>
    private static FindingAction DeepUninstall(string link) => new(
        ActionDeepUninstall, L.T("Vallevan ile kaldır (A'dan Z'ye)"), IsDestructive: false)
    {
        NavigateTo = RemovalArguments.WizardPage(link)
    };

    /// <summary>
    /// The action lists differ by payload. Programs get force removal only when their uninstaller
    /// is missing, and an open-folder action only when the finding has a path. Store packages never
    /// need elevation. The extension-page action appears only when the browser executable was
    /// found.
    /// </summary>
    public override IReadOnlyList<FindingAction> GetActions(Finding finding) => finding.Payload switch
    {
        InstalledProgram p =>
        [
            DeepUninstall("kayit:" + p.Id),
            new FindingAction(ActionUninstall, L.C("program", "Kaldır"), RequiresElevation: !p.IsPerUser),
            new FindingAction(ActionUninstallWithLeftovers, L.T("Kalıntılarıyla kaldır"), RequiresElevation: !p.IsPerUser),
            .. LeftoverPlanner.IsUninstallerMissing(p, FileProbe.Real())
                ? new[] { new FindingAction(ActionForceRemove, L.T("Zorla kaldır"), RequiresElevation: !p.IsPerUser) }
                : Array.Empty<FindingAction>(),
            .. finding.Path != null ? new[] { new FindingAction(ActionOpenFolder, L.T("Klasörü aç")) } : Array.Empty<FindingAction>()
        ],
        AppxPackage p =>
        [
            DeepUninstall("appx:" + p.PackageFullName),
            new FindingAction(ActionUninstall, L.C("program", "Kaldır"), RequiresElevation: false),
            .. p.InstallLocation != null ? new[] { new FindingAction(ActionOpenFolder, L.T("Klasörü aç")) } : Array.Empty<FindingAction>()
        ],
        ExtensionPayload e => e.Executable != null
            ? new[]
            {
                new FindingAction(ActionOpenExtensions, L.T("Eklenti sayfasını aç")),
                new FindingAction(ActionDeleteExtension, L.T("Eklentiyi sil"), RequiresElevation: false),
                new FindingAction(ActionOpenFolder, L.T("Klasörü aç"))
            }
            : new[]
            {
                new FindingAction(ActionDeleteExtension, L.T("Eklentiyi sil"), RequiresElevation: false),
                new FindingAction(ActionOpenFolder, L.T("Klasörü aç"))
            },
        _ => Array.Empty<FindingAction>()
    };

    /// <summary>
    /// Open-folder for extensions is handled inside the extension branch. For other payloads it is
    /// checked before the type tests, so programs and packages share one open-folder path.
    /// </summary>
    public override async Task<ActionResult> RunActionAsync(Finding finding, FindingAction action, CancellationToken ct)
    {
        var payload = finding.Payload;
        // This action never runs here. It fails with a command-line hint made by removing the
        // length of the wizard prefix from NavigateTo. A null NavigateTo leaves the quoted
        // argument empty.
        if (action.Id == ActionDeepUninstall)
            return ActionResult.Fail(L.T($"Bu eylem kaldırma sihirbazını açar. Komut satırında: vallevan-cli kaldir \"{action.NavigateTo?["kaldirma-sihirbazi:".Length..]}\""));

        // An unknown action on an extension falls out of the switch to the final "no such action"
        // result.
        if (payload is ExtensionPayload ext)
        {
            switch (action.Id)
            {
                case ActionOpenFolder:
                    return ShellLauncher.RevealInExplorer(ext.Extension.Path);
                case ActionOpenExtensions:
                    return ext.Executable == null
                        ? ActionResult.Fail(L.T("Tarayıcının çalıştırılabilir dosyası bulunamadı."))
                        : ShellLauncher.Open(ext.Executable, ext.Browser.ExtensionsUrl);
                case ActionDeleteExtension:
                    return await DeleteExtensionAsync(ext, ct).ConfigureAwait(false);
            }
        }
        else if (action.Id == ActionOpenFolder)
        {
            // GetActions offers this action only when a path exists. For Store packages the path
            // is their install location.
            return ShellLauncher.OpenFolder(finding.Path!);
        }
        else if (payload is InstalledProgram p)
        {
            switch (action.Id)
            {
                case ActionUninstall:
                    var (ok, message) = await UninstallAsync(p, ct).ConfigureAwait(false);
                    return ok ? ActionResult.Ok(message, true) : ActionResult.Fail(message);
                case ActionUninstallWithLeftovers:
                    return await RemoveWithLeftoversAsync(p, force: false, ct).ConfigureAwait(false);
                case ActionForceRemove:
                    // Force removal is refused while the uninstaller exists, matching GetActions,
                    // in case the file reappeared after the scan.
                    if (!LeftoverPlanner.IsUninstallerMissing(p, FileProbe.Real()))
                        return ActionResult.Fail(L.T("Bu programın kaldırıcısı yerinde; önce 'Kaldır' ya da 'Kalıntılarıyla kaldır' kullanın."));
                    return await RemoveWithLeftoversAsync(p, force: true, ct).ConfigureAwait(false);
            }
        }
        else if (payload is AppxPackage pkg && action.Id == ActionUninstall)
        {
            return await RemoveAppxAsync(pkg, ct).ConfigureAwait(false);
        }

        // Also reached for Store packages with any action other than uninstall.
        return ActionResult.Fail(L.T("Bu modülde böyle bir eylem yok."));
    }

    /// <summary>
    /// Eklentiyi, tarayici kapaliyken Geri Donusum Kutusu'na tasiyarak siler.
    /// </summary>
    private async Task<ActionResult> DeleteExtensionAsync(ExtensionPayload e, CancellationToken ct)
    {
        // Refuses if any of the browser's process names is running, because an open browser keeps
        // its extension files in use.
        if (e.Browser.ProcessNames.Any(IsProcessRunning))
            return ActionResult.Fail(L.T($"{e.Browser.Name} açıkken eklenti silinmez; önce tarayıcıyı kapatın."));

        var path = e.Extension.Path;
        // Returns early when the extension vanished after the scan, instead of passing a missing
        // path to the trash.
        if (!File.Exists(path) && !Directory.Exists(path))
            return ActionResult.Fail(L.T($"Eklenti bulunamadı: {path}"));

        try
        {
            // A false return means the move did not happen. Exceptions are turned into a failure
            // result, while cancellation still propagates.
            if (!await _services.Trash.TryMoveToTrashAsync(path, ct).ConfigureAwait(false))
                return ActionResult.Fail(L.T("Geri Dönüşüm Kutusu'na taşınamadı (bir dosya kilitli olabilir)."));
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            return ActionResult.Fail(L.T($"Silinemedi: {ex.Message}"));
        }
        // The follow-up note depends on the browser family, because Chromium browsers may restore
        // a store extension whose files were removed.
        var browserNote = e.Extension.IsFirefox
            ? L.T("Firefox bir sonraki açılışta eklentiyi kaldırılmış sayar.")
            : L.T("Chromium tabanlı tarayıcılar mağazadan kurulmuş bir eklentiyi bir sonraki açılışta bozuk sayıp onarmayı önerebilir ya da yeniden indirebilir; kesin kaldırma için tarayıcının eklenti sayfasını kullanın.");
        return ActionResult.Ok(L.T($"{e.Extension.Name} Geri Dönüşüm Kutusu'na taşındı. {browserNote}"), true);
    }

    /// <summary>
    /// Returns null for every change.
    /// </summary>
    public UndoInfo? DescribeUndo(AppliedChange change) => null;

    /// <summary>
    /// Silinen kayit defteri girdilerini ve zamanlanmis gorevleri yedeklerinden bir PowerShell
    /// betigiyle geri yukler; HKLM girdisi ya da gorev varsa betik yukseltilmis calistirilir.
    /// </summary>
    public async Task<UndoResult> UndoAsync(JournalEntry entry, CancellationToken ct)
    {
        // Fails when the journal entry holds no removal record, or a record with neither registry
        // backups nor tasks.
        var undo = entry.UndoAs<RemovalUndo>();
        if (undo == null || undo.Registry.Count + undo.Tasks.Count == 0)
            return UndoResult.Fail(L.T("Geri alma kaydı okunamadı."));
        // All backup files must exist before anything runs. Only the first missing one is named.
        var missing = undo.Registry.Select(r => r.File).Concat(undo.Tasks.Select(t => t.File))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList().FirstOrDefault(f => !File.Exists(f));
        if (missing != null)
            return UndoResult.Fail(L.T($"Yedek dosyası artık yok: {missing}"));

        var script = RestoreScript(undo);
        string path;
        try
        {
            // The script is named after the journal entry and written to the backup directory,
            // overwriting the script from any earlier attempt for the same entry.
            var dir = RegistryBackup.DefaultDirectory(_services.Paths);
            Directory.CreateDirectory(dir);
            path = Path.Combine(dir, $"geri-al-{entry.Id}.ps1");
            // Written with a UTF-8 byte order mark so that Windows PowerShell reads non-ASCII
            // paths correctly instead of falling back to the ANSI code page.
            await File.WriteAllTextAsync(path, script, new UTF8Encoding(true), ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return UndoResult.Fail(L.T($"Geri alma betiği yazılamadı: {ex.Message}"));
        }

        var args = new[] { "-NoProfile", "-ExecutionPolicy", "Bypass", "-File", path };
        // Elevation is needed when any backup targets HKLM or any scheduled task is restored. An
        // already elevated process runs the script directly.
        var needsHkcuElevation = undo.Registry.Any(r => r.Root == RegistryRoot.LocalMachine) || undo.Tasks.Count > 0;
        var result = needsHkcuElevation && !_services.Privileged.IsAlreadyElevated
            ? await _services.Privileged.RunAsync("powershell.exe", args, ct, timeout: TimeSpan.FromMinutes(3)).ConfigureAwait(false)
            : await _services.Commands.RunAsync("powershell.exe", args, ct, timeout: TimeSpan.FromMinutes(3)).ConfigureAwait(false);

        // The elevation-cancelled code is checked first, so a declined elevation prompt gets its
        // own message.
        if (result.ExitCode == WindowsPrivilegedRunner.ErrorCancelled)
            return UndoResult.Fail(L.T("Yetki yükseltme iptal edildi."));

        // Each backup is verified against the live registry: by key existence when it has no value
        // name, otherwise by that value. Tasks are checked only through the script's exit code.
        var restored = undo.Registry.Count(b => b.ValueName == null
            ? _registry.KeyExists(b.Root, b.Key)
            : RegistryExtensions.ValueExists(_registry, b.Root, b.Key, b.ValueName));
        // Success requires every registry entry to be back and a successful script exit. For
        // example, 2 of 3 entries restored gives "2/3" in the failure text.
        return restored == undo.Registry.Count && result.Success
            ? UndoResult.Ok(L.T($"Yedekten geri yüklendi: {undo.Registry.Count} kayıt defteri girdisi, {undo.Tasks.Count} zamanlanmış görev."))
            : UndoResult.Fail(L.T($"Geri yükleme tamamlanamadı ({restored}/{undo.Registry.Count} kayıt defteri girdisi geri geldi): {result.ErrorSummary}"));
    }

    /// <summary>
    /// Builds a PowerShell script that imports each backup file and recreates each task from its
    /// XML. The script ends with the number of failed commands as its exit code.
    /// </summary>
    public static string RestoreScript(RemovalUndo undo)
    {
        // Wraps a value in a PowerShell single-quoted literal, doubling any embedded single quote.
        string Q(string s) => "'" + s.Replace("'", "''") + "'";
        var sb = new StringBuilder();
        // Continue keeps the script running after one failed command, so every import and task is
        // still attempted.
        sb.AppendLine("$ErrorActionPreference = 'Continue'");
        sb.AppendLine("$failed = 0");
        // Several registry entries can share one .reg file, so each distinct file is imported only
        // once.
        foreach (var file in undo.Registry.Select(r => r.File).Distinct(StringComparer.OrdinalIgnoreCase))
            sb.AppendLine($"& reg.exe import {Q(file)}; if ($LASTEXITCODE -ne 0) {{ $failed++ }}");
        // /f overwrites an existing task with the same name, so running the script again does not
        // fail on tasks that already exist.
        foreach (var t in undo.Tasks)
            sb.AppendLine($"& schtasks.exe /create /tn {Q(t.TaskName)} /xml {Q(t.File)} /f; if ($LASTEXITCODE -ne 0) {{ $failed++ }}");
        // The exit code is the failure count. For example, one failing import among three commands
        // gives exit 1, which the caller treats as failure.
        sb.AppendLine("exit $failed");
        return sb.ToString();
    }
}
