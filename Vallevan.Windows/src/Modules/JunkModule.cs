/*
 * Builds a catalog of cleanup groups from known folders, the current settings and the Steam
 * library roots, and turns each group into at most one finding. On approval, each finding is
 * deleted or declined. Scan runs on a worker thread, walks the specs in order and dispatches by
 * kind. The Recycle Bin is queried through Win32, info-only folders are only measured, and every
 * other kind collects files through FileGroupSupport. A fixed Disk Cleanup row is appended last.
 * FixOneAsync, GetActions and RunActionAsync all switch on the payload type chosen during the
 * scan, so that payload decides what a later fix or action does.
 */
using System.Runtime.Versioning;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Platform;
using Vallevan.Core.Scanning;
using Vallevan.Windows.Interop;
using Vallevan.Windows.Platform;
using Vallevan.Windows.Rules;

namespace Vallevan.Windows.Modules;

/// <summary>
/// The junk area: temp folders, caches, logs, dumps and the Recycle Bin.
///
/// The groups come from <see cref="JunkCatalog"/>; this file only turns its rows
/// into findings and, on approval, into deletions.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class JunkModule : CareModuleBase
{
    /// <summary>
    /// These action ids are produced by GetActions and matched by RunActionAsync, so both sides
    /// must use the same constants for an offered action to dispatch.
    /// </summary>
    private const string ActionCleanmgr = "cleanmgr";
    private const string ActionReveal = "reveal";

    private readonly PlatformServices _services;
    private readonly KnownFolders _folders;
    /// <summary>
    /// This field is optional. When it is null, SteamLibraries only checks a fixed "Steam" folder
    /// under ProgramFilesX86 and skips SteamLocator.InstallRoot.
    /// </summary>
    private readonly IRegistry? _registry;

    public JunkModule(PlatformServices services, KnownFolders folders, IRegistry? registry = null)
    {
        _services = services;
        _folders = folders;
        _registry = registry;
    }

    public override string Id => "junk";
    public override string Name => L.T("Gereksiz Dosyalar");
    public override string Description => L.T("Geçici dosyaları, sistem ve uygulama önbelleklerini, eski günlükleri, çökme dökümlerini ve Geri Dönüşüm Kutusu'nu temizler.");
    public override ModuleCategory Category => ModuleCategory.Cleanup;

    protected override Task<IReadOnlyList<Finding>> ScanCoreAsync(
        IProgress<ScanProgress>? progress, List<string> warnings, CancellationToken ct)
        => Task.Run(() => Scan(progress, warnings, ct), ct);

    private IReadOnlyList<Finding> Scan(IProgress<ScanProgress>? progress, List<string> warnings, CancellationToken ct)
    {
        // The catalog is rebuilt on every scan, so a change to the settings or to the library
        // folders takes effect the next time Scan runs.
        var specs = JunkCatalog.Build(JunkCatalogContext.Real(_folders, _services.Settings.Current, SteamLibraries()));
        var findings = new List<Finding>();

        for (var i = 0; i < specs.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var spec = specs[i];
            // Progress is the fraction of specs already started. For example, with 8 specs the
            // third one reports 2/8 = 0.25, and the report after the loop sets it to 1.
            progress?.Report(new ScanProgress(spec.Title, i / (double)specs.Count));

            switch (spec.Kind)
            {
                case JunkKind.RecycleBin:
                    {
                        var b = Win32.QueryRecycleBin();
                        // A failed query returns null, and a zero or negative item count means the
                        // bin is empty; in both cases no row is produced.
                        if (b is null || b.Value.Items <= 0) continue;
                        findings.Add(new Finding
                        {
                            Id = spec.Id,
                            ModuleId = Id,
                            Group = spec.Group,
                            Title = spec.Title,
                            Detail = spec.Detail,
                            SizeBytes = b.Value.Bytes,
                            ItemCount = (int)Math.Min(int.MaxValue, b.Value.Items),
                            Severity = Severity.Medium,
                            SelectedByDefault = spec.SelectedByDefault,
                            PersonalData = true,
                            Payload = new RecycleBinPayload(b.Value.Bytes, b.Value.Items),
                        });
                        // This skips the file-collection path below. Only kinds that the switch
                        // does not handle fall through to it.
                        continue;
                    }
                case JunkKind.InfoOnly:
                    var info = InfoOnlyFinding(spec, warnings, ct);
                    if (info is not null) findings.Add(info);
                    continue;
            }

            // Collect applies the spec's MinAgeDays filter. Its error count covers folders that
            // could not be read; these only add a warning and never drop the files that were
            // collected.
            var collected = FileGroupSupport.Collect(spec.Sources, spec.MinAgeDays, ct, out var errors);
            if (errors > 0)
                warnings.Add(L.T($"{spec.Title}: {errors} klasöre erişilemedi, atlandı."));
            if (collected.Count == 0) continue;

            // The first source's directory becomes the finding's path, and GetActions offers
            // Reveal only when that path is non-empty. Empty-directory cleanup is limited to
            // recursive sources, and only applies when the spec asks for it.
            findings.Add(FileGroupSupport.ToFinding(
                Id, spec.Id, spec.Group, spec.Title, spec.Detail, collected,
                spec.SelectedByDefault, spec.RequiresElevation,
                directoriesForEmptyCleanup: spec.RemoveEmptyDirectories
                    ? spec.Sources.Where(s => s.Recursive).Select(s => s.Directory)
                    : [],
                lockingProcess: null,
                spec.Sources[0].Directory));
        }

        // This row is added after every spec, so any scan that is not cancelled returns at least
        // this one finding.
        findings.Add(DiskCleanupFinding());
        progress?.Report(new ScanProgress(L.T("Bitti"), 1));
        return findings;
    }

    /// <summary>Disk Cleanup is the supported way to reach files Vallevan will not touch itself
    /// (for instance system error dumps). One informational, unchecked row.</summary>
    private Finding DiskCleanupFinding() => new()
    {
        Id = "disk-cleanup",
        ModuleId = Id,
        Group = L.T("Disk Temizleme"),
        Title = L.T("Windows Update temizliği (Disk Temizleme)"),
        Detail = L.T("Windows'un kendi aracı: 'Windows Update Temizleme' (yerini alan güncellemelerin eski kopyaları), 'Önceki Windows yüklemeleri', 'Teslim İyileştirme dosyaları' ve sistem hata belleği dökümleri gibi yalnızca Windows'un güvenle silebileceği kategoriler buradan temizlenir. Açılan pencerede 'Sistem dosyalarını temizle' düğmesi yönetici yetkisi ister ve bu kategorileri gösterir. Vallevan bu kategorilere kendisi dokunmaz; bu satır toplu temizlemeye girmez."),
        Severity = Severity.Info,
        SelectedByDefault = false,
        CanFix = false,
        Payload = new ToolLauncherPayload("cleanmgr.exe"),
    };

    /// <summary>
    /// Only the first source is measured, and a missing folder yields no finding. Access errors are
    /// counted through the walker callback and reported as a warning, but the finding is still
    /// returned with the partial size.
    /// </summary>
    private Finding? InfoOnlyFinding(JunkGroupSpec spec, List<string> warnings, CancellationToken ct)
    {
        var dir = spec.Sources[0].Directory;
        if (!Directory.Exists(dir)) return null;
        var errors = 0;
        var size = FolderSizer.Measure(dir, new WalkOptions { OnError = (_, _) => errors++ }, ct);
        if (errors > 0) warnings.Add(L.T($"{spec.Title}: {errors} klasöre erişilemedi; boyut eksik olabilir."));

        return new Finding
        {
            Id = spec.Id,
            ModuleId = Id,
            Group = spec.Group,
            Title = spec.Title,
            Detail = spec.Detail,
            Path = dir,
            SizeBytes = size.Bytes,
            ItemCount = size.Files,
            Severity = Severity.Info,
            SelectedByDefault = false,
            CanFix = false,
            Payload = new InfoOnlyFolderPayload(dir),
        };
    }

    /// <summary>Steam library roots, handed to the catalog. Read defensively: an I/O or
    /// access error yields no libraries.</summary>
    private IReadOnlyList<string> SteamLibraries()
    {
        // Only IOException and UnauthorizedAccessException are turned into an empty list. Any
        // other exception propagates out of Scan.
        try
        {
            var probe = FileProbe.Real();
            // Without a registry, the root is the fixed ProgramFilesX86 Steam folder if it exists
            // and null otherwise. With a registry, SteamLocator resolves the root.
            var root = _registry is null
                ? Directory.Exists(Path.Combine(_folders.ProgramFilesX86, "Steam"))
                    ? Path.Combine(_folders.ProgramFilesX86, "Steam") : null
                : SteamLocator.InstallRoot(_registry, _folders, probe);
            // The library file is read only when a root was found and the file exists. In every
            // other case SteamLocator.Libraries receives a null vdf.
            string? vdf = null;
            if (root is not null)
            {
                var vdfPath = Path.Combine(root, "steamapps", "libraryfolders.vdf");
                if (File.Exists(vdfPath)) vdf = File.ReadAllText(vdfPath);
            }
            return SteamLocator.Libraries(root, vdf, probe);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    protected override async Task<FixOutcome> FixOneAsync(Finding finding, CancellationToken ct)
    {
        switch (finding.Payload)
        {
            case RecycleBinPayload:
                // On success, the bytes reported are those recorded at scan time and are not
                // re-measured, so they can differ if the bin changed since the scan. On failure,
                // the HRESULT is shown as eight hex digits.
                var (ok, hr) = await Task.Run(Win32.EmptyRecycleBin, ct).ConfigureAwait(false);
                return ok
                    ? new FixOutcome(finding, true, ((RecycleBinPayload)finding.Payload).Bytes)
                    : new FixOutcome(finding, false, 0,
                        L.T($"Geri Dönüşüm Kutusu boşaltılamadı (hata 0x{hr:X8})."));
            case FileGroupPayload payload:
                // Deletion runs on the thread pool with the same token, so a cancellation can stop
                // it mid-group.
                return await Task.Run(() => FileGroupSupport.Delete(finding, payload, ct), ct).ConfigureAwait(false);
            case InfoOnlyFolderPayload:
                // Info-only folders and the launcher row are declined with a failed outcome and
                // zero bytes instead of an exception, so bulk fixing can continue past them.
                return new FixOutcome(finding, false, 0, L.T("Bu klasörü Vallevan silmez; Disk Temizleme'yi kullanın."));
            case ToolLauncherPayload:
                return new FixOutcome(finding, false, 0, L.T("Bu satır yalnızca Disk Temizleme'yi açar; toplu temizlemeye girmez."));
            default:
                return new FixOutcome(finding, false, 0, L.T("Bu bulgunun verisi tanınmadı."));
        }
    }

    /// <summary>
    /// Info-only folders get both actions, the Disk Cleanup row gets only the launcher, and file
    /// groups get Reveal only when they have a path. Any other payload offers nothing.
    /// </summary>
    public override IReadOnlyList<FindingAction> GetActions(Finding finding) => finding.Payload switch
    {
        InfoOnlyFolderPayload => [
            new FindingAction(ActionCleanmgr, L.T("Disk Temizleme'yi aç")),
            new FindingAction(ActionReveal, L.T("Klasörü aç")),
        ],
        ToolLauncherPayload => [new FindingAction(ActionCleanmgr, L.T("Disk Temizleme'yi aç"))],
        FileGroupPayload when !string.IsNullOrEmpty(finding.Path) => [new FindingAction(ActionReveal, L.T("Klasörü aç"))],
        _ => [],
    };

    public override Task<ActionResult> RunActionAsync(Finding finding, FindingAction action, CancellationToken ct)
        => Task.FromResult(action.Id switch
        {
            ActionCleanmgr => ShellLauncher.Open(finding.Payload is ToolLauncherPayload tool ? tool.Target : "cleanmgr.exe"),
            ActionReveal => ShellLauncher.OpenFolder(finding.Path),
            _ => ActionResult.Fail(L.T("Bu modülde böyle bir eylem yok.")),
        });
}
