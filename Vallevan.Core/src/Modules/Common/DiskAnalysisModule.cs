/*
 * Reads volume usage and the sizes of folders under each storage root, and turns both into
 * read-only findings whose only action opens the item. A scan first asks the system-info provider
 * for volumes and adds one finding per volume, graded by how full it is. It then resolves the scan
 * roots and options from the shared platform services, measures each root's folders on the thread
 * pool, and adds one finding per non-empty folder.
 */
using Vallevan.Core.Localization;
using Vallevan.Core.Platform;
using Vallevan.Core.Scanning;
using Vallevan.Core.Util;

namespace Vallevan.Core.Modules.Common;

/// <summary>
/// Read-only disk analysis: lists each volume, its usage, and sizes every storage root's top-level
/// folders. Helps the user understand where space goes without offering any deletion action — the only
/// action opens the item so the user can explore and decide.
/// </summary>
public sealed class DiskAnalysisModule : CareModuleBase
{
    private readonly PlatformServices _services;
    /// <summary>
    /// Kept as a factory and called at each scan, so no provider is obtained at construction.
    /// </summary>
    private readonly Func<ISystemInfoProvider> _systemInfo;

    public DiskAnalysisModule(PlatformServices services, Func<ISystemInfoProvider> systemInfo)
    {
        _services = services;
        _systemInfo = systemInfo;
    }

    public override string Id => "disk";
    public override string Name => L.T("Disk Analizi");
    public override string Description => L.T(
        "Disk bölümlerinin doluluğunu ve ev dizinindeki klasörlerin boyutlarını gösterir.");
    public override ModuleCategory Category => ModuleCategory.Tools;
    public override bool IncludedInQuickCare => false;
    public override bool SupportsFix => false;

    protected override async Task<IReadOnlyList<Finding>> ScanCoreAsync(
        IProgress<ScanProgress>? progress, List<string> warnings, CancellationToken ct)
    {
        var findings = new List<Finding>();

        progress?.Report(new ScanProgress(L.T("Diskler okunuyor")));
        var system = await _systemInfo().GetAsync(ct).ConfigureAwait(false);
        foreach (var volume in system.Volumes)
        {
            var used = volume.UsedFraction;
            // Severity follows the used fraction: 0.96 gives High, 0.92 gives Medium and 0.5 gives
            // Info. The "volume:" and "folder:" id prefixes keep the two kinds of finding apart.
            findings.Add(new Finding
            {
                Id = "volume:" + volume.MountPoint,
                ModuleId = Id,
                Group = L.T("Diskler"),
                Title = volume.MountPoint == volume.Name
                    ? volume.MountPoint
                    : $"{volume.Name} ({volume.MountPoint})",
                Detail = L.T($"{SizeFormatter.Format(volume.UsedBytes)} kullanılıyor / " +
                             $"{SizeFormatter.Format(volume.TotalBytes)} · " +
                             $"{SizeFormatter.Format(volume.FreeBytes)} boş · {volume.FileSystem}"),
                Path = volume.MountPoint,
                SizeBytes = volume.UsedBytes,
                Severity = used >= 0.95 ? Severity.High
                    : used >= 0.90 ? Severity.Medium
                    : Severity.Info,
                CanFix = false,
                Payload = volume
            });
        }

        var roots = ScanRoots.Resolve(_services);
        // Each directory the sizer reports is shown as shortened progress text; with no progress
        // sink the callback does nothing.
        var options = ScanRoots.Options(_services, dir => progress?.Report(
            new ScanProgress(L.T($"Ölçülüyor: {_services.Paths.Shorten(dir)}"))));

        // Roots are measured one after another. The token goes to both Task.Run and the sizer, so
        // cancellation can stop either.
        foreach (var root in roots)
        {
            // Folder sizing touches the disk heavily, so it is pushed off the caller's context.
            var children = await Task.Run(() => FolderSizer.MeasureChildren(root, options, ct), ct)
                .ConfigureAwait(false);
            foreach (var (dir, size) in children)
            {
                // Folders measuring zero bytes produce no finding.
                if (size.Bytes == 0)
                    continue;

                // Grouped by the shortened root path, so each folder appears under the root it was
                // found in.
                findings.Add(new Finding
                {
                    Id = "folder:" + dir.FullName,
                    ModuleId = Id,
                    Group = _services.Paths.Shorten(root),
                    Title = dir.Name,
                    Detail = L.T($"{size.Files:N0} dosya"),
                    Path = dir.FullName,
                    SizeBytes = size.Bytes,
                    ItemCount = size.Files,
                    CanFix = false
                });
            }
        }

        // Volume findings come before folder findings, and folder findings follow root order.
        return findings;
    }

    public override IReadOnlyList<FindingAction> GetActions(Finding finding) =>
        [new FindingAction("open", L.T("Aç"))];

    /// <summary>
    /// A failed open becomes a failed result rather than an exception; the work is synchronous,
    /// hence Task.FromResult.
    /// </summary>
    public override Task<ActionResult> RunActionAsync(Finding finding, FindingAction action, CancellationToken ct) =>
        Task.FromResult(ShellOpener.Open(finding.Path)
            ? ActionResult.Ok()
            : ActionResult.Fail(L.T("Açılamadı.")));
}
