/*
 * Lists the current user's Appx packages with a PowerShell script, passes them through a catalog
 * to build findings in a recommended or an optional group, and adds findings for apps it removed
 * earlier, read from a JSON log in the config directory. Both the fix path and the remove action
 * go through RemoveAsync. It re-checks the catalog match, runs the removal script, queries again
 * to confirm the package is gone, and then updates the log. The log is state shared by scanning
 * and removal: a scan reads it to offer Store restore links, and a removal rewrites it only if it
 * could first be read. Actions are chosen by the finding's payload type together with the action
 * id.
 */
using System.Runtime.Versioning;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Platform;
using Vallevan.Core.Settings;
using Vallevan.Core.Util;
using Vallevan.Windows.Parsing;
using Vallevan.Windows.Platform;
using Vallevan.Windows.Rules;

namespace Vallevan.Windows.Modules;

/// <summary>
/// Önceden yüklü Microsoft Store uygulamalarını listeler. Genellikle istenmeyenleri ve isteğe bağlı olanları ayrı
/// gruplarda gösterir. Seçilenleri yalnızca bu kullanıcı için kaldırır (Remove-AppxPackage, PowerShell).
/// Kaldırılanlar diskte kaydedilir (kaldirilan-uygulamalar.json); böylece Microsoft Store'dan geri yüklenebilirler.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class PreinstalledAppsModule : CareModuleBase
{
    private readonly PlatformServices _services;
    /// <summary>
    /// Path of the removal log. LoadLog reads it during both scan and removal, and only RemoveAsync
    /// writes it.
    /// </summary>
    private readonly string _logFile;

    /// <summary>
    /// These ids link GetActions to the tuple switch in RunActionAsync, so a change must be made in
    /// both places.
    /// </summary>
    private const string ActionRemove = "remove";
    private const string ActionStore = "store";
    private const string ActionOpenFolder = "open-folder";

    /// <summary>
    /// Expression-bodied, so L.T runs on each access instead of once at startup.
    /// </summary>
    public static string GroupRecommended => L.T("Genellikle istenmeyenler");
    public static string GroupOptional => L.T("İsteğe bağlı (işaretsiz)");
    public static string GroupRemoved => L.T("Vallevan'ın kaldırdıkları (Microsoft Store'dan geri yüklenir)");

    // Bu kullanıcının kurulu uygulamalarını sıkıştırılmış JSON olarak verir. -InputObject @(...) sayesinde
    // tek paket olduğunda da çıktı bir dizidir.
    internal const string ListScript =
        "ConvertTo-Json -Compress -InputObject @(" +
        "Get-AppxPackage | Select-Object Name,PackageFullName,@{n='Version';e={$_.Version.ToString()}}," +
        "InstallLocation,IsFramework,NonRemovable,SignatureKind)";

    public PreinstalledAppsModule(PlatformServices services)
    {
        _services = services;
        _logFile = Path.Combine(services.Paths.ConfigDir, "kaldirilan-uygulamalar.json");
    }

    public override string Id => "preinstalled";
    public override string Name => L.T("Önceden Yüklü Uygulamalar");
    public override string Description =>
        L.T("Windows'la gelen ya da kendiliğinden yüklenen, çoğu kişinin kullanmadığı uygulamalar (oyunlar, tanıtım " +
        "uygulamaları, MSN uygulamaları). Seçtiklerinizi yalnızca bu kullanıcı için kaldırır; hepsi " +
        "Microsoft Store'dan yeniden yüklenebilir.");
    public override ModuleCategory Category => ModuleCategory.Cleanup;

    /// <summary>
    /// Kept out of quick care; each removal needs an explicit choice, in line with SafeToAutoApply
    /// being false.
    /// </summary>
    public override bool IncludedInQuickCare => false;

    public override string FixVerb => L.C("program", "Kaldır");

    protected override async Task<IReadOnlyList<Finding>> ScanCoreAsync(
        IProgress<ScanProgress>? progress, List<string> warnings, CancellationToken ct)
    {
        // Progress moves through 0.2 (listing), 0.8 (log) and 1 (done).
        progress?.Report(new ScanProgress(L.T("Microsoft Store uygulamaları"), 0.2));
        CommandResult run = await PowerShellRunner.RunAsync(
            _services.Commands, ListScript, ct, timeout: TimeSpan.FromSeconds(120)).ConfigureAwait(false);

        // Hiç paket gelmediyse ve komut başarısızsa liste alınamamıştır; bu sessizce boş sonuç sayılmaz.
        IReadOnlyList<AppxPackage> packages = AppxPackageParser.Parse(run.StdOut);
        // Partial output is still used. If the command fails but stdout parses to 3 packages, the
        // scan continues with those 3; it throws only when the command failed and nothing was
        // parsed.
        if (packages.Count == 0 && !run.Success)
        {
            throw new InvalidOperationException(
                L.T($"Uygulama listesi alınamadı (Get-AppxPackage): {run.ErrorSummary}"));
        }

        // Only packages the catalog matches become findings; every other installed package is left
        // out.
        var found = PreinstalledAppCatalog.Select(packages).Select(ToFinding).ToList();

        progress?.Report(new ScanProgress(L.T("Kaldırılanlar"), 0.8));
        // An unreadable log adds a warning and is treated as empty, so the scan still returns the
        // installed-app findings.
        IReadOnlyList<RemovedApp> removed = LoadLog(out string? logError);
        if (logError != null)
        {
            warnings.Add(logError);
        }

        // The catalog gets the names of the packages installed now along with the log, so it
        // decides which logged apps to offer for restore.
        foreach (RemovedApp app in PreinstalledAppCatalog.Restorable(
                     removed, packages.Select(p => p.Name)))
        {
            // The "removed:" prefix keeps these ids apart from the "appx:" ids, even for the same
            // package name. With CanFix false, only the Store action applies.
            found.Add(new Finding
            {
                Id = "removed:" + app.Name,
                ModuleId = Id,
                Group = GroupRemoved,
                Title = L.T(app.DisplayName),
                Detail = L.T($"Vallevan {TimeFormatter.Relative(app.RemovedAt)} kaldırdı ({app.Name}). \"Geri yükle\" Microsoft Store'da uygulamanın sayfasını açar; oradan yeniden yükleyebilirsiniz."),
                Severity = Severity.Info,
                CanFix = false,
                SelectedByDefault = false,
                Timestamp = app.RemovedAt,
                Payload = app,
            });
        }

        progress?.Report(new ScanProgress(L.T("Bitti"), 1));
        return found;
    }

    /// <summary>
    /// SelectedByDefault follows the catalog's Recommended flag, so only the first group starts out
    /// ticked.
    /// </summary>
    private Finding ToFinding(PreinstalledMatch m) => new()
    {
        Id = "appx:" + m.Package.Name,
        ModuleId = Id,
        Group = m.App.Recommended ? GroupRecommended : GroupOptional,
        Title = L.T(m.App.DisplayName),
        Detail = (m.App.Note == null ? "" : L.T(m.App.Note) + " ") +
                 L.T($"Paket {m.Package.Name}, sürüm {m.Package.Version}. Yalnızca bu kullanıcı için kaldırılır (Remove-AppxPackage); Microsoft Store'dan yeniden yüklenebilir. Yeni kullanıcı hesaplarında ya da büyük Windows güncellemelerinden sonra yeniden görünebilir."),
        Path = m.Package.InstallLocation,
        Items = [m.Package.PackageFullName],
        Severity = Severity.Info,
        CanFix = true,
        SelectedByDefault = m.App.Recommended,
        // Bu bir kaldırma işlemidir; kendiliğinden uygulanmamalı.
        SafeToAutoApply = false,
        Payload = m,
    };

    /// <summary>
    /// Only PreinstalledMatch payloads can be removed. A RemovedApp finding that reaches this
    /// method gets a failed outcome.
    /// </summary>
    protected override async Task<FixOutcome> FixOneAsync(Finding finding, CancellationToken ct)
    {
        if (finding.Payload is not PreinstalledMatch m)
        {
            return new FixOutcome(finding, false, 0, L.T("Bu satır kaldırılamaz."));
        }

        ActionResult r = await RemoveAsync(m, ct).ConfigureAwait(false);
        return r.Success ? new FixOutcome(finding, true, 0) : new FixOutcome(finding, false, 0, r.Message);
    }

    // Yalnızca katalogla hâlâ eşleşen paket kaldırılır; sonuç yeniden sorgulanarak doğrulanır.
    private async Task<ActionResult> RemoveAsync(PreinstalledMatch m, CancellationToken ct)
    {
        // Taramadan bu yana durum değişmiş olabilir; eşleşmeyi yeniden denetle.
        if (PreinstalledAppCatalog.Match(m.Package) == null)
        {
            // The package no longer matches the catalog, so it is refused without running any
            // command.
            return ActionResult.Fail(L.T($"{m.Package.Name} korunan bir bileşen; kaldırılmadı."));
        }

        // The result of this command is not proof of removal; the query below decides.
        CommandResult removed = await PowerShellRunner.RunAsync(_services.Commands,
            PreinstalledAppCatalog.RemoveScript(m.Package.PackageFullName), ct,
            timeout: TimeSpan.FromMinutes(5)).ConfigureAwait(false);

        // Paketin gerçekten kalktığını doğrula; komutun başarı bildirmesi yetmez.
        CommandResult check = await PowerShellRunner.RunAsync(_services.Commands,
            PreinstalledAppCatalog.QueryScript(m.Package.Name), ct,
            timeout: TimeSpan.FromSeconds(60)).ConfigureAwait(false);
        // Packages that still carry the same Name after the removal attempt.
        IReadOnlyList<AppxPackage> left = AppxPackageParser.Parse(check.StdOut);

        // If the query succeeded, removal fails only when the exact PackageFullName, compared
        // case-insensitively, is still listed; another version under the same name does not count.
        // If the query failed, the removal command's own success decides. For example, removal
        // succeeded and the query returned nothing: success. Removal succeeded but the package is
        // still listed: the "still installed" message.
        if (check.Success
                ? left.Any(p => p.PackageFullName.Equals(
                    m.Package.PackageFullName, StringComparison.OrdinalIgnoreCase))
                : !removed.Success)
        {
            return ActionResult.Fail(removed.Success
                ? L.T("Kaldırma komutu bitti ama paket hâlâ kurulu görünüyor.")
                : L.T($"Kaldırılamadı: {removed.ErrorSummary}"));
        }

        // Geri yükleme günlüğüne yaz; yazılamaması kaldırmayı başarısız saymaz. Okunamayan günlüğün üzerine
        // yazılmaz.
        IReadOnlyList<RemovedApp> log = LoadLog(out string? logError);
        string logNote = "";
        // When the log could not be read, it is left as it is. Writing here would replace it with
        // only this record.
        if (logError == null)
        {
            // The current local time becomes RemovedAt, which later scans show as a relative time.
            var record = new RemovedApp(m.Package.Name, m.App.DisplayName, m.PackageFamilyName,
                DateTimeOffset.Now);
            // The remaining package names are passed along with the record. StateFile.Write
            // reports a problem as a returned string, which only adds a note.
            string? error = StateFile.Write(_logFile, PreinstalledAppCatalog.SerializeRemoved(
                PreinstalledAppCatalog.RecordRemoval(log, record, left.Select(p => p.Name))));
            if (error != null)
            {
                logNote = " (" + L.T($"Geri yükleme kaydı yazılamadı: {error}") + ")";
            }
        }

        // A failed log write still gives Ok; logNote just adds the reason to the message.
        return ActionResult.Ok(
            L.T($"{L.T(m.App.DisplayName)} kaldırıldı; Microsoft Store'dan yeniden yükleyebilirsiniz.{logNote}"),
            true);
    }

    /// <summary>
    /// Open-folder is offered only when InstallLocation is not null, which is what the OpenFolder
    /// case in RunActionAsync receives.
    /// </summary>
    public override IReadOnlyList<FindingAction> GetActions(Finding finding) =>
        finding.Payload switch
        {
            PreinstalledMatch m =>
            [
                new FindingAction(ActionRemove, L.C("program", "Kaldır"), true),
                new FindingAction(ActionStore, L.T("Microsoft Store'da aç")),
                ..(m.Package.InstallLocation != null
                    ? new FindingAction[] { new(ActionOpenFolder, L.T("Klasörü aç")) }
                    : [])
            ],
            RemovedApp => [new FindingAction(ActionStore, L.T("Geri yükle (Microsoft Store)"))],
            _ => [],
        };

    public override async Task<ActionResult> RunActionAsync(
        Finding finding, FindingAction action, CancellationToken ct)
    {
        // The switch matches on payload type and action id together; any other pair, including an
        // unknown payload, falls to default.
        switch (finding.Payload, action.Id)
        {
            case (PreinstalledMatch m, ActionRemove):
                return await RemoveAsync(m, ct).ConfigureAwait(false);
            case (PreinstalledMatch m, ActionStore):
                return ShellLauncher.Open(PreinstalledAppCatalog.StoreLink(m.PackageFamilyName));
            case (PreinstalledMatch m, ActionOpenFolder):
                return ShellLauncher.OpenFolder(m.Package.InstallLocation);
            case (RemovedApp a, ActionStore):
                ActionResult opened = ShellLauncher.Open(a.StoreLink);
                // A successful Store launch is replaced by a message telling the user to install
                // there and then refresh the list; a failed launch is returned as it is.
                return opened.Success
                    ? ActionResult.Ok(L.T($"Microsoft Store'da {L.T(a.DisplayName)} sayfası açıldı; \"Yükle\" ile geri yükleyebilirsiniz. Listeyi sonra yenileyin."), false)
                    : opened;
            default:
                return ActionResult.Fail(L.T("Bu modülde böyle bir eylem yok."));
        }
    }

    // Okunamayan günlük taramayı engellemez; hata uyarı olarak döner ve liste boş sayılır.
    private IReadOnlyList<RemovedApp> LoadLog(out string? error)
    {
        // The out parameter must be set before the try, so success leaves it null.
        error = null;
        try
        {
            return PreinstalledAppCatalog.DeserializeRemoved(StateFile.Read(_logFile));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                  or System.Text.Json.JsonException or NotSupportedException)
        {
            error = L.T($"Kaldırılanlar kaydı okunamadı ({_logFile}): {e.Message}");
            return [];
        }
    }
}
