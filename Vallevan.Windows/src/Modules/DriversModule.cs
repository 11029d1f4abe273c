/*
 * Scans Windows for driver problems and related gaps, and applies or undoes the chosen fixes. Each
 * scan source is read on its own: problem devices, the signed driver list, Windows Update driver
 * offers, device ids (read only when there are offers), runtime components with winget, existing
 * full backups and the saved update state. A read failure becomes a warning and leaves that input
 * null, and the whole probe goes to DriverRules.Evaluate. FixAsync opens an AsyncLocal batch so
 * every driver install in one call shares one restore point. InstallDriverAsync records the
 * outcome in a JSON state file and in a per-finding table that DescribeDriver later reads to build
 * undo info. UndoAsync rolls back through the same updater. _gate serializes the restore-point
 * cache and the state file's read-modify-write.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using Vallevan.Core.Journal;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Platform;
using Vallevan.Core.Scanning;
using Vallevan.Core.Settings;
using Vallevan.Core.Util;
using Vallevan.Windows.Parsing;
using Vallevan.Windows.Platform;
using Vallevan.Windows.Rules;

namespace Vallevan.Windows.Modules;

/// <summary>
/// Sürücü bakımı: sorunlu aygıtlar, imzasız ya da eski sürücüler, Windows Update'in önerdiği
/// sürücü güncellemeleri, eksik çalışma zamanı bileşenleri ve sürücü dosyalarının yedeği.
/// Sürücü kurmadan önce geri yükleme noktası alınır ve şu anki sürücü yedeklenir; sürücü
/// güncellemesi geri alınabilir.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DriversModule : CareModuleBase, IReversibleModule
{
    /// <summary>
    /// Subfolder of the config dir that holds full pnputil exports. Per-update backups use
    /// _backend.BackupRoot, a separate property.
    /// </summary>
    public const string BackupFolderName = "surucu-yedek";

    private readonly PlatformServices _services;
    private readonly KnownFolders _folders;
    private readonly IDriverUpdateBackend _backend;
    private readonly DriverUpdater _updater;
    private readonly TimeProvider _time;
    /// <summary>
    /// Keyed by Finding reference, so only the same Finding instance finds its install result
    /// again. Results are kept even when the install failed; DescribeDriver checks Success itself.
    /// </summary>
    private readonly ConditionalWeakTable<Finding, object> _results = new();
    /// <summary>
    /// Guards _lastRestorePoint and UpdateState's load-modify-write within this module instance.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// UTC time and result of the last restore point that DriverUpdateRules judged usable. It stays
    /// null until such a point exists.
    /// </summary>
    private (DateTimeOffset At, SnapshotResult Snapshot)? _lastRestorePoint;

    /// <summary>
    /// Son alınan kullanılabilir geri yükleme noktasının yeni bir nokta oluşturmak yerine
    /// yeniden kullanıldığı süre.
    /// </summary>
    public static readonly TimeSpan RestorePointReuse = TimeSpan.FromHours(1);

    /// <summary>
    /// Bir toplu düzeltme çağrısının içindeki her güncelleme TEK bir geri yükleme noktası
    /// paylaşır. AsyncLocal: eş zamanlı çalışan başka çağrılar birbirine karışmaz. Oturum
    /// boyunca yalnızca ilk deneme noktayı oluşturur; sonraki denemeler onu yeniden kullanır.
    /// </summary>
    private static readonly AsyncLocal<FixBatch?> Batch = new();

    /// <summary>
    /// Per-FixAsync-call record. Once Attempted is set, later installs in the same call get
    /// RestorePoint as stored, even if it is null or failed, so a failed creation is not retried
    /// within the batch.
    /// </summary>
    private sealed class FixBatch
    {
        public bool Attempted;
        public SnapshotResult? RestorePoint;
    }

    public DriversModule(
        PlatformServices services, KnownFolders folders,
        IDriverUpdateBackend? backend = null, TimeProvider? time = null)
    {
        _services = services;
        _folders = folders;
        _time = time ?? TimeProvider.System;
        _backend = backend ?? new WindowsDriverUpdateBackend(services, folders, new WindowsRegistry());
        // Must follow the _backend and _time assignments because the updater is given those
        // fields.
        _updater = new DriverUpdater(_backend, _time);
    }

    public override string Id => "drivers";
    public override string Name => L.T("Sürücüler");
    public override string Description => L.T("Windows Update'in bu bilgisayar için önerdiği sürücüleri kurulu sürümle karşılaştırır ve kurar (önce geri yükleme noktası ve şu anki sürücünün yedeği; geri alınabilir), eksik oyun ve uygulama bileşenlerini (Visual C++, DirectX) kurar; sorunlu aygıtlar, imzasız ve eski sürücüler, tüm sürücülerin yedeği. Kaynak Windows Update'tir; Vallevan'ın kendi sürücü veritabanı yoktur.");

    // Sürücü kurmak yeniden başlatma isteyebilir; hızlı bakıma eklenmez — elle taratın.
    public override ModuleCategory Category => ModuleCategory.Protection;
    public override bool IncludedInQuickCare => false;
    public override string FixVerb => L.T("Güncelle");

    /// <summary>
    /// Root for full exports and for the backup listing shown in scans.
    /// </summary>
    private string BackupRoot => Path.Combine(_services.Paths.ConfigDir, BackupFolderName);
    /// <summary>
    /// Persisted update state: installs, guard failures and rollbacks, pruned on every load and
    /// save.
    /// </summary>
    private string StateFilePath => Path.Combine(_services.Paths.ConfigDir, "surucu-guncelleme.json");

    /// <summary>
    /// Progress runs from 0.05 to 1. Cancellation is always rethrown, while other failures of one
    /// source only add a warning so the rules still get the remaining inputs.
    /// </summary>
    protected override async Task<IReadOnlyList<Finding>> ScanCoreAsync(
        IProgress<ScanProgress>? progress, List<string> warnings, CancellationToken ct)
    {
        progress?.Report(new ScanProgress(L.T("Sorunlu aygıtlar"), 0.05));
        IReadOnlyList<PnpDevice>? problemDevices = null;
        try
        {
            problemDevices = await _backend.ReadProblemDevicesAsync(ct).ConfigureAwait(false);
            // A null return is treated like a failed read: a warning is added and the scan
            // continues without device problems.
            if (problemDevices == null)
                warnings.Add(L.T("Aygıt durumu okunamadı (Get-PnpDevice)."));
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { warnings.Add(L.T($"Aygıt durumu okunamadı: {ex.Message}")); }

        progress?.Report(new ScanProgress(L.T("Sürücü listesi (Win32_PnPSignedDriver)"), 0.15));
        IReadOnlyList<PnpDriver>? drivers = null;
        try
        {
            var read = await _backend.ReadDriversAsync(ct).ConfigureAwait(false);
            drivers = read.Drivers;
            // TimedOut picks the timeout warning over the generic one when the list is null.
            if (drivers == null)
                warnings.Add(read.TimedOut
                    ? L.T("Sürücü listesi 150 saniyede okunamadı (Win32_PnPSignedDriver yavaş).")
                    : L.T("Sürücü listesi okunamadı (Win32_PnPSignedDriver)."));
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { warnings.Add(L.T($"Sürücü listesi okunamadı: {ex.Message}")); }

        progress?.Report(new ScanProgress(L.T("Windows Update'te sürücü güncellemeleri aranıyor"), 0.3));
        WuSearchResult search;
        // Search failures are turned into a Failed result instead of a warning, so search is
        // always assigned and the rules see the failure message.
        try { search = await _backend.SearchAsync(ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { search = WuSearchResult.Failed(null, ex.Message); }

        // Aygıt kimlikleri yalnızca güncellemeleri aygıtlarla eşleştirmek için, öneri varsa okunur.
        IReadOnlyList<PnpDeviceIds>? deviceIds = null;
        // Null or empty offers skip the device-id read; deviceIds then stays null when passed to
        // the matcher.
        if (search.Offers is { Count: > 0 })
        {
            progress?.Report(new ScanProgress(L.T("Aygıt kimlikleri (Win32_PnPEntity)"), 0.75));
            try
            {
                deviceIds = await _backend.ReadDeviceIdsAsync(ct).ConfigureAwait(false);
                if (deviceIds == null)
                    warnings.Add(L.T("Aygıt kimlikleri okunamadı; güncellemeler sürücü listesindeki kimlikle eşleştirildi."));
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { warnings.Add(L.T($"Aygıt kimlikleri okunamadı: {ex.Message}")); }
        }

        progress?.Report(new ScanProgress(L.T("Oyun ve uygulama bileşenleri"), 0.85));
        RuntimeProbe? runtime = null;
        bool wingetAvailable = false;
        // If ReadRuntime throws, FindWinget is never called and wingetAvailable stays false. Only
        // IO, access and security exceptions are caught; any other exception ends the scan.
        try
        {
            runtime = _backend.ReadRuntime();
            wingetAvailable = _backend.FindWinget() != null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            warnings.Add(L.T($"Oyun ve uygulama bileşenleri okunamadı: {ex.Message}"));
        }

        progress?.Report(new ScanProgress(L.T("Sürücü yedekleri"), 0.9));
        // Listing walks and sizes folders synchronously, so it runs on the thread pool.
        IReadOnlyList<DriverBackup> backups = await Task.Run(() => ListBackups(ct), ct).ConfigureAwait(false);

        var now = _time.GetLocalNow();
        // The saved state is pruned against the current local time and the last boot time before
        // the rules see it.
        var state = LoadState().Pruned(now, _backend.BootTime);
        var probe = new DriverProbe
        {
            ProblemDevices = problemDevices,
            Drivers = drivers,
            Backups = backups,
            BackupRoot = BackupRoot,
            Now = now,
            Updates = new DriverUpdateInput
            {
                Search = search,
                Matches = search.Offers == null ? Array.Empty<DriverUpdateMatch>()
                    : DriverUpdateMatcher.Match(search.Offers, deviceIds, drivers),
                SystemProtectionOn = SafeSystemProtection(),
                State = state,
                BootTime = _backend.BootTime,
                BackupRoot = _backend.BackupRoot,
            },
            Runtime = runtime,
            WingetAvailable = wingetAvailable,
        };
        progress?.Report(new ScanProgress(L.T("Bitti"), 1));
        // FixOneAsync, GetActions and DescribeUndo later expect each finding's payload to be a
        // DriverCheck.
        return DriverRules.Evaluate(probe).Select(c => c.ToFinding(Id)).ToList();
    }

    /// <summary>
    /// Returns null on IO, access or security errors so the scan can go on with the status unknown.
    /// </summary>
    private bool? SafeSystemProtection()
    {
        try { return _backend.SystemProtectionOn(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { return null; }
    }

    /// <summary>Yedek klasörlerini listeler ve her birini ölçer.</summary>
    private IReadOnlyList<DriverBackup> ListBackups(CancellationToken ct)
    {
        var list = new List<DriverBackup>();
        // Each top-level folder under BackupRoot counts as one backup.
        foreach (var dir in DirectoryWalker.TopLevelDirectories(BackupRoot))
        {
            ct.ThrowIfCancellationRequested();
            list.Add(MeasureBackup(dir.FullName, ct));
        }
        return list;
    }

    /// <summary>Bir yedek klasörünü ölçer: alt klasör sayısı sürücü paketi adedi; bayt toplamı tüm klasörün toplamı.</summary>
    private static DriverBackup MeasureBackup(string dir, CancellationToken ct)
    {
        // Immediate subfolders are counted as packages, and the byte total covers the whole tree.
        // For example, a backup with 3 subfolders totalling 120 MB gives DriverCount 3 and about
        // 120 MB. Walk errors are ignored, so unreadable parts are simply left out of the size.
        int count = DirectoryWalker.TopLevelDirectories(dir).Count();
        var size = FolderSizer.Measure(dir, new WalkOptions { OnError = static (_, _) => { } }, ct);
        // The folder's own name is parsed by DriverRules.ParseBackupFolderName, the counterpart of
        // BackupFolderName used when exporting.
        return new DriverBackup(dir, DriverRules.ParseBackupFolderName(Path.GetFileName(dir)), count, size.Bytes);
    }

    // --- Eylemler ---

    public override async Task<FixResult> FixAsync(
        IReadOnlyList<Finding> findings, IProgress<FixProgress>? progress, CancellationToken ct)
    {
        // A fresh batch per call. The AsyncLocal value flows into the awaited base.FixAsync, so
        // EnsureRestorePointAsync sees it when FixOneAsync runs in this flow.
        Batch.Value = new FixBatch();
        try
        {
            return await base.FixAsync(findings, progress, ct).ConfigureAwait(false);
        }
        finally
        {
            // Cleared even on failure or cancellation so later single actions from RunActionAsync
            // are not treated as part of this batch. Expired update backups are then pruned after
            // every batch.
            Batch.Value = null;
            PruneUpdateBackups();
        }
    }

    protected override async Task<FixOutcome> FixOneAsync(Finding finding, CancellationToken ct)
    {
        // Findings without a DriverCheck payload fail without doing anything.
        if (finding.Payload is not DriverCheck check)
            return new FixOutcome(finding, false, 0, L.T("Bu satır için uygulanacak bir iş yok."));

        // The when guards send InstallUpdate without a plan, or InstallRuntime without a
        // component, to the generic failure after the switch.
        switch (check.Fix)
        {
            case DriverFix.ExportAll:
            {
                var (ok, message) = await ExportDriversAsync(ct).ConfigureAwait(false);
                // On success the message is dropped; only failures carry text.
                return ok ? new FixOutcome(finding, true, 0, null) : new FixOutcome(finding, false, 0, message);
            }

            case DriverFix.InstallUpdate when check.Update is { } plan:
            {
                var result = await InstallDriverAsync(finding, plan, ct).ConfigureAwait(false);
                return new FixOutcome(finding, result.Success, 0, result.Success ? null : result.Message);
            }

            case DriverFix.InstallRuntime when check.Runtime is { } component:
            {
                var result = await InstallRuntimeAsync(finding, component, ct).ConfigureAwait(false);
                return new FixOutcome(finding, result.Success, 0, result.Success ? null : result.Message);
            }
        }
        return new FixOutcome(finding, false, 0, L.T("Bu satır için uygulanacak bir iş yok."));
    }

    private async Task<DriverInstallResult> InstallDriverAsync(
        Finding finding, DriverUpdatePlan plan, CancellationToken ct)
    {
        // The restore point may be null or failed; the updater decides how to proceed with it.
        var point = await EnsureRestorePointAsync(ct).ConfigureAwait(false);
        var result = await _updater.InstallAsync(plan, point, ct).ConfigureAwait(false);
        var now = _time.GetUtcNow();
        // A guard result is recorded even if Success is set. A failure without a guard leaves the
        // state file untouched.
        if (result.Guard is { } guard)
        {
            UpdateState(s => s.WithGuardFailure(guard));
        }
        else if (result.Success)
        {
            UpdateState(s => s.WithInstalled(plan.UpdateId, InstalledTitle(plan, result.RebootRequired), result.RebootRequired, now));
        }
        // Stored for DescribeDriver, which builds the undo description from this result.
        _results.AddOrUpdate(finding, result);
        return result;
    }

    /// <summary>
    /// Bir toplu düzeltme çağrısında TEK geri yükleme noktası alır: aynı çağrıdaki ilk denemenin
    /// sonucu paylaşılır. Bunun dışında son <see cref="RestorePointReuse"/> içinde alınmış
    /// kullanılabilir bir nokta yeniden kullanılır.
    /// </summary>
    private async Task<SnapshotResult?> EnsureRestorePointAsync(CancellationToken ct)
    {
        // Inside a batch, the first attempt's outcome is returned to every later install, whatever
        // it was.
        var batch = Batch.Value;
        if (batch is { Attempted: true })
            return batch.RestorePoint;

        var now = _time.GetUtcNow();
        SnapshotResult? point;
        lock (_gate)
        {
            // Reuse window example: a point taken at 10:00 UTC is reused for a request at 10:59.
            // At 11:00 the difference equals one hour, which is not less than RestorePointReuse,
            // so a new point is made. The lock cannot span the await, so it covers only this read
            // and the later write.
            if (_lastRestorePoint is { } last && now - last.At < RestorePointReuse)
                point = last.Snapshot;
            else
                point = null;
        }
        if (point == null)
        {
            var snapshots = _services.Snapshots;
            // No snapshot service gives a null point with no error. Any exception except
            // cancellation becomes a Failed result that carries its message.
            try { point = snapshots == null ? null : await snapshots.CreateAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                point = SnapshotResult.Failed(L.T($"Geri yükleme noktası oluşturulamadı: {ex.Message}"));
            }
            // Only usable points are cached, so a failed or null attempt is retried by the next
            // call outside a batch.
            if (DriverUpdateRules.RestorePointUsable(point))
                lock (_gate) _lastRestorePoint = (now, point!);
        }
        // The batch is marked even when the point is null or failed, which stops retries within
        // the batch.
        if (batch is not null)
        {
            batch.Attempted = true;
            batch.RestorePoint = point;
        }
        return point;
    }

    private async Task<RuntimeInstallResult> InstallRuntimeAsync(Finding finding, RuntimeComponent component, CancellationToken ct)
    {
        var winget = _backend.FindWinget();
        RuntimeInstallResult result;
        // Elevation is checked before winget is looked for. Either gap yields a failure result
        // without running anything.
        if (!_backend.IsElevated)
            result = new RuntimeInstallResult(false, L.T("Bileşen kurmak için Vallevan yönetici olarak çalışmalı."), component);
        else if (winget == null)
            result = new RuntimeInstallResult(false, L.T("winget bulunamadı; Microsoft Store'dan \"Uygulama Yükleyici\"yi kurun ya da bileşeni indirme sayfasından kurun."), component);
        else
        {
            // The outcome is judged by the exit code, the timeout and the component's detected
            // status read right after the run.
            var run = await _backend.WingetAsync(winget, RuntimeComponentRules.WingetArgs(component),
                WindowsDriverUpdateBackend.WingetTimeout, ct).ConfigureAwait(false);
            // Sonuç, bileşenin kendi algılama durumuyla doğrulanır (StatusOf).
            var status = RuntimeComponentRules.StatusOf(component, _backend.ReadRuntime());
            result = !RuntimeComponentRules.Succeeded(run.ExitCode, run.TimedOut, status)
                ? new RuntimeInstallResult(false, run.TimedOut
                    ? L.T("winget 20 dakikada bitmedi; kurulum arka planda sürüyor olabilir.")
                    : L.T($"winget {RuntimeComponentRules.ExitText(run.ExitCode)}: {run.ErrorSummary}"), component)
                : new RuntimeInstallResult(true, L.T($"{component.Name} kuruldu."), component);
        }
        // Stored per finding, like driver results.
        _results.AddOrUpdate(finding, result);
        return result;
    }

    /// <summary>
    /// Süresi dolan güncelleme yedeklerini siler; toplu düzeltmenin sonunda çağrılır ve hatası
    /// düzeltmenin sonucuna yansımaz.
    /// </summary>
    private void PruneUpdateBackups()
    {
        try
        {
            // Expired folder names are judged against local time and resolved under the backend's
            // backup root.
            foreach (var expired in DriverBackupRules.Expired(_backend.ListBackupFolders(), _time.GetLocalNow()))
                _backend.DeleteFolder(Path.Combine(_backend.BackupRoot, expired));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Eski klasör silinemezse sonraki düzeltmede yeniden denenir.
        }
    }

    private DriverUpdateState LoadState()
    {
        // A missing or unreadable state file yields an empty state.
        try { return DriverUpdateState.Deserialize(StateFile.Read(StateFilePath)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return new DriverUpdateState(); }
    }

    private void UpdateState(Func<DriverUpdateState, DriverUpdateState> change)
    {
        // Loading, changing, pruning and writing all happen under _gate, so two installs in this
        // instance cannot overwrite each other's entries.
        lock (_gate)
            StateFile.Write(StateFilePath, change(LoadState()).Pruned(_time.GetLocalNow(), _backend.BootTime).Serialize());
    }

    /// <summary>Sürücü dosyalarını <c>pnputil /export-driver * &lt;klasör&gt;</c> ile yedekler.</summary>
    private async Task<(bool, string)> ExportDriversAsync(CancellationToken ct)
    {
        // Each export gets a new folder whose name comes from the current local time through
        // DriverRules.BackupFolderName.
        var folder = Path.Combine(BackupRoot, DriverRules.BackupFolderName(DateTimeOffset.Now));
        try { Directory.CreateDirectory(folder); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            bool ok = false; string msg = L.T($"Yedek klasörü oluşturulamadı: {ex.Message}");
            return ValueTuple.Create(ok, msg);
        }

        // Runs elevated through the privileged runner with a 20-minute limit.
        var run = await _services.Privileged.RunAsync(
            "pnputil.exe", new[] { "/export-driver", "*", folder }, ct, TimeSpan.FromMinutes(20)).ConfigureAwait(false);
        // When elevation is cancelled, the new folder is removed if it is still empty.
        if (run.ExitCode == WindowsPrivilegedRunner.ErrorCancelled)
        {
            TryDeleteEmpty(folder);
            bool ok = false; string msg = L.T("Yetki yükseltme iptal edildi.");
            return ValueTuple.Create(ok, msg);
        }
        // On timeout the folder is kept, since pnputil may still be writing into it.
        if (run.TimedOut)
        {
            bool ok = false; string msg = L.T("pnputil 20 dakikada bitmedi; dışa aktarma arka planda sürüyor olabilir. Yedek klasörünü açıp bakın.");
            return ValueTuple.Create(ok, msg);
        }

        var backup = MeasureBackup(folder, ct);
        // No package subfolders means failure whatever the exit code; run.Success only chooses the
        // message. TryDeleteEmpty leaves the folder if any files were written.
        if (backup.DriverCount == 0)
        {
            TryDeleteEmpty(folder);
            bool ok = false;
            string msg = run.Success
                ? L.T("pnputil bitti ama hiçbir sürücü paketi dışa aktarılmadı (makinede üçüncü taraf sürücü olmayabilir).")
                : L.T($"Dışa aktarma başarısız: {run.ErrorSummary}");
            return ValueTuple.Create(ok, msg);
        }
        // A nonzero exit with packages present still counts as success, and a note with the exit
        // code is added to the message.
        var note = run.Success ? "" : " " + L.T($"(pnputil {run.ExitCode} koduyla bitti; bazı paketler atlanmış olabilir)");
        bool success = true;
        string message = L.T($"{backup.DriverCount} sürücü paketi yedeklendi, {SizeFormatter.Format(backup.Bytes)}: {folder}{note}");
        return ValueTuple.Create(success, message);
    }

    public override IReadOnlyList<FindingAction> GetActions(Finding finding)
    {
        var check = finding.Payload as DriverCheck;
        if (check == null)
            return new List<FindingAction>();
        // Actions are copied from the rule's list, keeping their confirmation text and linked
        // finding ids.
        return check.ActionList.Select(a => new FindingAction(a.Id, a.Label, false, a.RequiresElevation)
        {
            Confirmation = a.Confirmation,
            FixFindingIds = a.FixFindingIds,
        }).ToList();
    }

    public override async Task<ActionResult> RunActionAsync(Finding finding, FindingAction action, CancellationToken ct)
    {
        var check = finding.Payload as DriverCheck;
        if (check == null) return ActionResult.Fail(L.T("Bu modülde böyle bir eylem yok."));
        // The id is looked up in this finding's own list, so an action from another finding is
        // rejected.
        var act = check.ActionList.FirstOrDefault(x => x.Id == action.Id);
        if (act == null) return ActionResult.Fail(L.T("Bu bulguda böyle bir eylem yok."));

        // Yalnızca bir sayfa ya da ayar açan eylemler.
        if (act.OpenTarget != null) return ShellLauncher.Open(act.OpenTarget);

        switch (act.Id)
        {
            case "update-driver":
            {
                // Without a plan, break falls through to the generic failure at the end.
                if (check.Update is not { } plan) break;
                var result = await InstallDriverAsync(finding, plan, ct).ConfigureAwait(false);
                return result.Success ? ActionResult.Ok(result.Message, true) : ActionResult.Fail(result.Message);
            }

            case "install-runtime":
            {
                if (check.Runtime is not { } component) break;
                var result = await InstallRuntimeAsync(finding, component, ct).ConfigureAwait(false);
                return result.Success ? ActionResult.Ok(result.Message, true) : ActionResult.Fail(result.Message);
            }

            // Bulk update is not done here; the failure text points the user to the UI selection
            // or the CLI.
            case "update-all":
                return ActionResult.Fail(L.T("\"Hepsini güncelle\" arayüzde güncellemeleri seçip toplu kurar; komut satırında: vallevan-cli suruculer --guncelle"));

            case "open-update-backups":
                // The update backup root is not created here, so a missing folder means no update
                // backup exists yet.
                return Directory.Exists(_backend.BackupRoot) ? ShellLauncher.OpenFolder(_backend.BackupRoot)
                    : ActionResult.Fail(L.T("Henüz güncelleme yedeği yok: ilk sürücü güncellemesinden önce oluşturulur."));

            case "scan-updates":
            {
                // UsoClient.exe is expected under SystemRoot\System32 and is checked before
                // anything runs elevated.
                var usoClient = Path.Combine(_folders.SystemRoot, "System32", "UsoClient.exe");
                if (!File.Exists(usoClient))
                    return ActionResult.Fail(L.T("UsoClient.exe bu Windows sürümünde bulunamadı. Ayarlar › Windows Update › Güncellemeleri denetle ile elle arayın."));
                var error = await RunPrivilegedAsync(usoClient, new[] { "StartInteractiveScan" }, TimeSpan.FromMinutes(2), ct).ConfigureAwait(false);
                return error == null
                    ? ActionResult.Ok(L.T("Windows Update taraması başlatıldı; sonuç Ayarlar › Windows Update penceresinde görünür (birkaç dakika sürebilir)."), false)
                    : ActionResult.Fail(L.T($"Tarama başlatılamadı: {error}. Ayarlar › Windows Update › Güncellemeleri denetle ile elle arayın."));
            }

            case "rescan-devices":
            {
                // pnputil /scan-devices donanım değişikliklerini yeniden tarar; Windows uygun sürücüyü bulursa kurar.
                var error = await RunPrivilegedAsync("pnputil.exe", new[] { "/scan-devices" }, TimeSpan.FromMinutes(3), ct).ConfigureAwait(false);
                return error == null
                    ? ActionResult.Ok(L.T("Donanım değişiklikleri tarandı (pnputil /scan-devices); Windows uygun sürücüyü bulursa kurar. Yeniden tarayınca aygıt satırları güncellenir."), true)
                    : ActionResult.Fail(L.T($"Yeniden tarama başarısız: {error}"));
            }

            case "export-drivers":
            {
                var (ok, message) = await ExportDriversAsync(ct).ConfigureAwait(false);
                return ok ? ActionResult.Ok(message, true) : ActionResult.Fail(message);
            }

            // The folder is created first so the shell always has something to open.
            case "open-backups":
                try { Directory.CreateDirectory(BackupRoot); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    return ActionResult.Fail(L.T($"Yedek klasörü açılamadı: {ex.Message}"));
                }
                return ShellLauncher.OpenFolder(BackupRoot);
        }
        return ActionResult.Fail(L.T("Bu modülde böyle bir eylem yok."));
    }

    /// <summary>Bir komutu yönetici olarak çalıştırır; başarıda null, aksi halde hata metni döner.</summary>
    private async Task<string?> RunPrivilegedAsync(string file, string[] args, TimeSpan timeout, CancellationToken ct)
    {
        // Checked in order: success, cancelled elevation, timeout, then the runner's error
        // summary. For example, a 2-minute timeout on UsoClient.exe gives the text "UsoClient.exe
        // 2 dakikada bitmedi."
        var run = await _services.Privileged.RunAsync(file, args, ct, timeout).ConfigureAwait(false);
        if (run.Success) return null;
        if (run.ExitCode == WindowsPrivilegedRunner.ErrorCancelled) return L.T("Yetki yükseltme iptal edildi.");
        if (run.TimedOut) return L.T($"{Path.GetFileName(file)} {timeout.TotalMinutes:0} dakikada bitmedi.");
        return run.ErrorSummary;
    }

    private static void TryDeleteEmpty(string dir)
    {
        try
        {
            // Deletes only an existing, empty folder, and never removes contents.
            if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any())
                Directory.Delete(dir);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Silinemeyen boş klasör yerinde kalır.
        }
    }

    // --- Geri alma ---

    public UndoInfo? DescribeUndo(AppliedChange change)
    {
        if (change.Finding.Payload is not DriverCheck check) return null;
        var action = change.Action?.Id;
        // A null action id counts as a fix-path change. Actions that only open pages or start
        // scans get no undo info.
        bool fixAction = action is null or "update-driver" or "install-runtime" or "export-drivers";
        if (!fixAction) return null;

        // The whole is-pattern binds to action, meaning action is null or "update-driver". A
        // driver plan takes precedence over a runtime component.
        if (check.Update is { } plan && action is null or "update-driver")
            return DescribeDriver(change, plan);

        if (check.Runtime is { } component && action is null or "install-runtime")
        {
            if (!change.Success)
                return UndoInfo.Described(L.T($"{component.Name} kurulamadı"), ChangeKind.Package);
            return UndoInfo.NotReversible(
                L.T("Çalışma zamanı bileşenleri birçok programın ortak parçasıdır; Vallevan kaldırmaz. Gerekirse Ayarlar › Uygulamalar'dan kaldırın."),
                L.T($"{component.Name} kuruldu"), ChangeKind.Package);
        }

        // Exports only add copies, so a successful one is described but cannot be undone.
        if (check.Fix == DriverFix.ExportAll || action == "export-drivers")
        {
            if (!change.Success) return UndoInfo.Described(L.T("Sürücüler yedeklenemedi"), ChangeKind.Files);
            return UndoInfo.NotReversible(
                L.T("Yedek yalnızca kopya ekler, hiçbir sürücüyü değiştirmez; gerekmezse yedek klasöründen silebilirsiniz."),
                L.T("Tüm sürücüler yedeklendi"), ChangeKind.Files);
        }
        return null;
    }

    private UndoInfo DescribeDriver(AppliedChange change, DriverUpdatePlan plan)
    {
        // A missing entry, for example from a different Finding instance, is treated like a failed
        // install.
        var result = _results.TryGetValue(change.Finding, out var stored) ? stored as DriverInstallResult : null;
        if (!change.Success || result is not { Success: true })
            return UndoInfo.Described(L.T($"{plan.DeviceName}: sürücü güncellenemedi"), ChangeKind.Package);

        var title = InstalledTitle(plan, result.RebootRequired);
        // The restore point note is appended to every description below.
        string point = result.RestorePointNote is { Length: > 0 } note ? " " + L.T($"Geri yükleme noktası: {note}") : "";
        // Firmware updates are never offered as undoable, even when undo data exists.
        if (plan.Offer.IsFirmware)
            return UndoInfo.NotReversible(
                L.T("Aygıt yazılımı (BIOS / UEFI) güncellemeleri geri alınamaz; üreticinin aracıyla eski sürüme dönmek çoğu zaman engellidir.") + point,
                title, ChangeKind.Package);

        // Undo needs at least one newly added INF. Without one, the text points to Device Manager
        // and names the previous driver's backup folder when it is known.
        if (result.Undo is not { NewInfs.Count: > 0 } undo)
        {
            string backupText = result.Undo?.BackupFolder is { } folder ? " " + L.T($"Önceki sürücünün yedeği: {folder}") : "";
            return UndoInfo.NotReversible(
                L.T("Vallevan bu kurulumla gelen paketi kesin olarak belirleyemedi; geri almak için Aygıt Yöneticisi'nde aygıta sağ tıklayıp Özellikler › Sürücü › Sürücüyü Geri Al'ı kullanın.") + backupText + point,
                title, ChangeKind.Package);
        }

        // The wording depends on whether a backup of the previous driver exists to be reinstalled.
        string text = undo.BackupFolder == null
            ? L.T($"Geri alınca yeni paket ({string.Join(", ", undo.NewInfs.Select(static i => i.Name))}) kaldırılır; Windows yerleşik ya da depodaki önceki sürücüye döner ve güncelleme Windows Update'te gizlenir. Yeniden başlatma gerekebilir.")
            : L.T($"Geri alınca yeni paket ({string.Join(", ", undo.NewInfs.Select(static i => i.Name))}) kaldırılır ve yedekteki önceki sürücü ({DriverUpdateRules.VersionText(undo.PreviousVersion, undo.PreviousDate)}) yeniden kurulur; güncelleme Windows Update'te gizlenir. Yeniden başlatma gerekebilir.");
        // This DriverUndo is what UndoAsync reads back from the journal entry.
        return UndoInfo.Undoable(undo, title, ChangeKind.Package, note: text + point);
    }

    private static string InstalledTitle(DriverUpdatePlan plan, bool reboot)
    {
        var offer = plan.Offer;
        // With no version string, the offer's driver date is formatted instead.
        string newVersion = offer.Version ?? DriverUpdateRules.VersionText(null, offer.DriverDate);
        // An arrow is shown only when a previous version is known and the comparison is neither
        // Unknown nor NoDriver. Example: previous "31.0.1" and offer "31.0.2" give "Device: 31.0.1
        // → 31.0.2 kuruldu", and a needed reboot adds " · yeniden başlatma gerekiyor".
        string version = plan.PreviousVersion is { } previous
            && plan.Comparison is not (DriverComparison.Unknown or DriverComparison.NoDriver)
                ? previous + " → " + newVersion
                : newVersion;
        string title = L.T($"{plan.DeviceName}: {version} kuruldu");
        return reboot ? title + " · " + L.T("yeniden başlatma gerekiyor") : title;
    }

    public async Task<UndoResult> UndoAsync(JournalEntry entry, CancellationToken ct)
    {
        var undo = entry.UndoAs<DriverUndo>();
        // An unreadable undo record fails before the updater is called.
        if (undo == null) return UndoResult.Fail(L.T("Geri alma kaydı okunamadı."));
        var result = await _updater.RollbackAsync(undo, ct).ConfigureAwait(false);
        // The state records the rollback only on success; the updater's inner result is returned
        // as is.
        if (result.Result.Success)
        {
            var now = _time.GetUtcNow();
            UpdateState(s => s.WithRolledBack(undo.UpdateId, undo.Title, result.RebootRequired, now));
        }
        return result.Result;
    }
}
