/*
 * Builds the driver-store scan and its per-package removal. The scan first tries Get-WindowsDriver
 * through PowerShell, but only when the process is already elevated. If that gives no package
 * list, it falls back to pnputil /enum-drivers, then matches each package to its FileRepository
 * folder by INF version. It then reads which oem*.inf names devices use, measures each package
 * folder, and hands all of it to DriverStoreRules.Evaluate, whose checks become findings.
 * Cancellation always propagates, while other failures only add warnings, so a scan can finish
 * with partial data. Fixes and actions read the DriverStoreCheck payload back from each finding.
 */
using System.Runtime.Versioning;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Platform;
using Vallevan.Core.Scanning;
using Vallevan.Windows.Parsing;
using Vallevan.Windows.Platform;
using Vallevan.Windows.Rules;

namespace Vallevan.Windows.Modules;

/// <summary>
/// The driver store: every third-party driver package Windows has kept in FileRepository,
/// and whether a device still uses the build it ships. Stale builds become safe-to-remove
/// advisories (a newer build is installed alongside them); current builds and attached
/// devices are reported, never removed.
///
/// A fix removes one verified package at a time through pnputil /delete-driver.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DriverStoreModule : CareModuleBase
{
    /// <summary>
    /// These ids are produced by GetActions and matched by RunActionAsync, so both must change
    /// together.
    /// </summary>
    private const string ActionOpenFolder = "open-folder";
    private const string ActionDeviceManager = "device-manager";
    /// <summary>
    /// This is the Windows reboot-required success code; FixOneAsync counts a pnputil exit with it
    /// as a successful removal.
    /// </summary>
    private const int ErrorSuccessRebootRequired = 3010;
    /// <summary>
    /// This is the Windows cancelled code; FixOneAsync reports it as a cancelled elevation rather
    /// than a pnputil failure.
    /// </summary>
    private const int ErrorCancelled = 1223;

    private readonly PlatformServices _services;
    private readonly KnownFolders _folders;

    public DriverStoreModule(PlatformServices services, KnownFolders folders)
    {
        _services = services;
        _folders = folders;
    }

    public override string Id => "driverstore";

    public override string Name => L.T("Sürücü Deposu");

    public override string Description => L.T("Windows'un sürücü deposunda biriken eski üçüncü taraf sürücü sürümlerini bulur (ör. her ekran kartı güncellemesinden kalanlar); daha yenisi yüklü olan ve hiçbir aygıtın kullanmadığı eskileri onayla, tek tek kaldırır.");

    public override ModuleCategory Category => ModuleCategory.Cleanup;

    public override bool IncludedInQuickCare => false;

    public override string FixVerb => L.C("sürücü deposu", "Kaldır");

    /// <summary>
    /// With SystemRoot C:\Windows this yields C:\Windows\System32\DriverStore\FileRepository.
    /// </summary>
    private string FileRepository => Path.Combine(_folders.SystemRoot, "System32", "DriverStore", "FileRepository");

    protected override async Task<IReadOnlyList<Finding>> ScanCoreAsync(IProgress<ScanProgress> progress, List<string> warnings, CancellationToken ct)
    {
        var commands = _services.Commands;
        IReadOnlyList<DriverPackage>? packages = null;
        string? source = null;

        progress?.Report(new ScanProgress(L.T("Sürücü deposu (Get-WindowsDriver)"), 0.1));
        // Get-WindowsDriver is attempted only when already elevated; otherwise the scan goes
        // straight to pnputil.
        if (_services.Privileged.IsAlreadyElevated)
        {
            try
            {
                // The @() wrapper makes even one driver serialize as a JSON array, and Date is
                // normalized to yyyy-MM-dd text before conversion.
                var result = await PowerShellRunner.RunAsync(commands,
                    "ConvertTo-Json -InputObject @(Get-WindowsDriver -Online -ErrorAction Stop | Select-Object Driver,OriginalFileName,ProviderName,ClassName,ClassGuid,Version,@{n='Date';e={ if ($_.Date) { ([datetime]$_.Date).ToString('yyyy-MM-dd') } }},BootCritical,Inbox) -Depth 2",
                    ct, TimeSpan.FromSeconds(180)).ConfigureAwait(false);
                if (result.Success)
                {
                    var parsed = DriverStoreParser.ParseWindowsDriver(result.StdOut);
                    // A null parse falls through to pnputil, but a parsed empty list is kept and
                    // skips the fallback.
                    if (parsed != null)
                    {
                        packages = parsed;
                        source = "Get-WindowsDriver";
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so the general catch below cannot turn it into a
                // warning; the same pattern repeats for each external call.
                throw;
            }
            catch (Exception ex)
            {
                warnings.Add(L.T($"Get-WindowsDriver çalışmadı: {ex.Message}"));
            }
        }

        if (packages == null)
        {
            progress?.Report(new ScanProgress(L.T("Sürücü deposu (pnputil)"), 0.2));
            try
            {
                var result = await commands.RunAsync("pnputil.exe", ["/enum-drivers"], ct, TimeSpan.FromSeconds(120)).ConfigureAwait(false);
                var list = DriverStoreParser.ParsePnpUtil(result.StdOut);
                // A nonzero exit with parsable output is still used, but a failed run with no
                // packages leaves packages null.
                if (result.Success || list.Count > 0)
                {
                    // ResolveFolders reads directories and INF files, so it runs on the thread
                    // pool with the same token.
                    packages = await Task.Run(() => ResolveFolders(list, ct), ct).ConfigureAwait(false);
                    source = "pnputil";
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                warnings.Add(L.T($"pnputil /enum-drivers çalışmadı: {ex.Message}"));
            }
        }

        // The scan still continues with null packages and a null source, so the rules receive the
        // failure instead of an exception.
        if (packages == null)
            warnings.Add(L.T("Sürücü deposu okunamadı."));

        progress?.Report(new ScanProgress(L.T("Aygıtların kullandığı sürücüler (Win32_PnPSignedDriver)"), 0.4));
        IReadOnlySet<string>? inUse = null;
        // With no packages the in-use query is skipped, and inUse stays null, meaning unknown,
        // which is distinct from an empty set.
        if (packages != null && packages.Count > 0)
        {
            try
            {
                // Only oem*.inf names are kept, lowercased and deduplicated, so the set holds each
                // published name once.
                var result = await PowerShellRunner.RunAsync(commands,
                    "ConvertTo-Json -InputObject @(Get-CimInstance Win32_PnPSignedDriver -ErrorAction Stop | Where-Object { $_.InfName -like 'oem*.inf' } | ForEach-Object { $_.InfName.ToLowerInvariant() } | Sort-Object -Unique)",
                    ct, TimeSpan.FromSeconds(150)).ConfigureAwait(false);
                // A failed run or unparsable output both give null; the warning then says whether
                // the 150-second timeout caused it.
                inUse = result.Success ? DriverStoreParser.ParseInUse(result.StdOut) : null;
                if (inUse == null)
                {
                    warnings.Add(result.TimedOut
                        ? L.T("Kullanımdaki sürücüler 150 saniyede okunamadı.")
                        : L.T("Kullanımdaki sürücüler okunamadı (Win32_PnPSignedDriver)."));
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                warnings.Add(L.T($"Kullanımdaki sürücüler okunamadı: {ex.Message}"));
            }
        }

        progress?.Report(new ScanProgress(L.T("Paket boyutları"), 0.7));
        var sizes = packages == null
            ? new Dictionary<string, long>()
            : await Task.Run(() => MeasureSizes(packages, ct), ct).ConfigureAwait(false);

        var probe = new DriverStoreProbe
        {
            Packages = packages,
            InUse = inUse,
            Sizes = sizes,
            Source = source,
        };

        progress?.Report(new ScanProgress(L.T("Bitti"), 1));
        // Each check from the rules becomes one finding tagged with this module's Id.
        return DriverStoreRules.Evaluate(probe).Select(c => c.ToFinding(Id)).ToList();
    }

    /// <summary>
    /// Sizes are keyed case-insensitively by PublishedName, and packages with no folder or a
    /// missing one get no entry. The no-op OnError makes unreadable files undercount instead of
    /// failing the walk.
    /// </summary>
    private Dictionary<string, long> MeasureSizes(IReadOnlyList<DriverPackage> packages, CancellationToken ct)
    {
        var sizes = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        foreach (var package in packages)
        {
            ct.ThrowIfCancellationRequested();
            var folder = package.Folder;
            if (folder != null && Directory.Exists(folder))
            {
                sizes[package.PublishedName] = FolderSizer.Measure(folder, new WalkOptions { OnError = (_, _) => { } }, ct).Bytes;
            }
        }
        return sizes;
    }

    /// <summary>
    /// Folders are resolved only for OriginalNames shared by two or more packages. Each repository
    /// folder named name_* that holds that INF gives its DriverVer, and a package gets the folder
    /// whose version equals its own. Example: packages a.inf 1.0 and a.inf 2.0 with folders
    /// reporting 1.0 and 2.0 each get their own folder.
    /// </summary>
    private IReadOnlyList<DriverPackage> ResolveFolders(IReadOnlyList<DriverPackage> packages, CancellationToken ct)
    {
        // Without a repository the packages are returned unchanged, with folders unset.
        if (!Directory.Exists(FileRepository))
            return packages;

        var duplicated = packages
            .GroupBy(p => p.OriginalName, StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Key.Length > 0 && g.Count() > 1)
            .Select(g => g.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var versions = new Dictionary<string, List<(string Folder, string Version)>>(StringComparer.OrdinalIgnoreCase);
        foreach (var originalName in duplicated)
        {
            ct.ThrowIfCancellationRequested();
            var found = new List<(string Folder, string Version)>();
            try
            {
                foreach (var dir in Directory.EnumerateDirectories(FileRepository, originalName + "_*"))
                {
                    var inf = Path.Combine(dir, originalName);
                    if (!File.Exists(inf))
                        continue;
                    var driverVer = DriverStoreParser.ParseDriverVer(File.ReadAllText(inf));
                    if (driverVer.HasValue)
                        found.Add((dir, driverVer.Value.Item2));
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
            }
            // An IO or access error stops enumeration for this name, but folders found before it
            // are kept.
            versions[originalName] = found;
        }

        return packages.Select(p =>
        {
            if (!versions.TryGetValue(p.OriginalName, out var candidates))
                return p;
            var matches = candidates.Where(f => DriverStoreRules.CompareVersionText(f.Version, p.Version) == 0).ToList();
            // If no folder or several folders match, Folder is left as it was rather than guessed.
            if (matches.Count != 1)
                return p;
            return p with { Folder = matches[0].Folder };
        }).ToList();
    }

    /// <summary>
    /// Only checks marked Removable that carry a package are acted on. The published name must pass
    /// HasPublishedOemName before pnputil runs elevated with a two-minute limit.
    /// </summary>
    protected override async Task<FixOutcome> FixOneAsync(Finding finding, CancellationToken ct)
    {
        if (finding.Payload is not DriverStoreCheck { Removable: true, Package: { } package })
            return new FixOutcome(finding, false, 0, L.T("Bu satır kaldırılamaz."));

        if (!package.HasPublishedOemName)
            return new FixOutcome(finding, false, 0, L.T("Paket adı beklenen biçimde değil (oemNN.inf); güvenlik için kaldırılmadı."));

        var result = await _services.Privileged.RunAsync("pnputil.exe", ["/delete-driver", package.PublishedName], ct, TimeSpan.FromMinutes(2)).ConfigureAwait(false);

        // Cancellation is tested before the timeout and the general failure, so a declined
        // elevation gets its own message.
        if (result.ExitCode == ErrorCancelled)
            return new FixOutcome(finding, false, 0, L.T("Yetki yükseltme iptal edildi."));

        if (result.TimedOut)
            return new FixOutcome(finding, false, 0, L.T("pnputil 2 dakikada bitmedi."));

        // Exit 3010 falls through to success along with plain success.
        if (!result.Success && result.ExitCode != ErrorSuccessRebootRequired)
        {
            // The error summary is appended only when pnputil wrote anything.
            var detail = string.IsNullOrWhiteSpace(result.StdOut) && string.IsNullOrWhiteSpace(result.StdErr)
                ? ""
                : " (" + result.ErrorSummary + ")";
            return new FixOutcome(finding, false, 0,
                L.T($"pnputil {package.PublishedName} paketini kaldırmadı (kod {result.ExitCode}){detail}. Bir aygıt kullanıyorsa Windows paketi korur; dokunulmadı."));
        }

        // Freed bytes are claimed only when the folder is known to be gone afterward. A null
        // Folder also counts as gone, so finding.SizeBytes is reported; an existing folder reports
        // 0.
        var gone = package.Folder == null || !Directory.Exists(package.Folder);
        return new FixOutcome(finding, true, gone ? finding.SizeBytes : 0, null);
    }

    /// <summary>
    /// Open-folder is offered only when a folder was resolved, and Device Manager is offered for
    /// every driver-store finding.
    /// </summary>
    public override IReadOnlyList<FindingAction> GetActions(Finding finding)
    {
        if (finding.Payload is not DriverStoreCheck check)
            return Array.Empty<FindingAction>();

        var actions = new List<FindingAction>();
        if (check.Package?.Folder != null)
            actions.Add(new FindingAction(ActionOpenFolder, L.T("Klasörü aç"), false, false));
        actions.Add(new FindingAction(ActionDeviceManager, L.T("Aygıt Yöneticisi'ni aç"), false, false));
        return actions;
    }

    public override Task<ActionResult> RunActionAsync(Finding finding, FindingAction action, CancellationToken ct)
    {
        if (finding.Payload is not DriverStoreCheck check)
            return Task.FromResult(ActionResult.Fail(L.T("Bu modülde böyle bir eylem yok.")));

        // An unknown action id returns the same failure as a payload from another module.
        var result = action.Id switch
        {
            ActionOpenFolder => ShellLauncher.OpenFolder(check.Package?.Folder),
            ActionDeviceManager => ShellLauncher.Open("devmgmt.msc", null),
            _ => ActionResult.Fail(L.T("Bu modülde böyle bir eylem yok.")),
        };
        return Task.FromResult(result);
    }
}
