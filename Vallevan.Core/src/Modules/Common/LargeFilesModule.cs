/*
 * Lists files under the scan roots that are at or above a size threshold from the user's settings,
 * largest first. None of them is selected by default. Fixing a finding moves the file to the
 * trash. The row actions can reveal the file in its folder or delete it permanently. Folders that
 * cannot be read are counted and reported as a warning instead of stopping the scan.
 */
using Vallevan.Core.Localization;
using Vallevan.Core.Platform;
using Vallevan.Core.Scanning;
using Vallevan.Core.Util;

namespace Vallevan.Core.Modules.Common;

/// <summary>
/// Büyük dosyalar. Bu dosyalar GERÇEK kullanıcı verisi olabilir (video yedekleri!) — bu yüzden
/// varsayılan seçim YOK ve eylem "sil" değil "çöp kutusuna taşı"dır: yanlışlıkla geri alınabilmeli.
/// </summary>
public sealed class LargeFilesModule : CareModuleBase
{
    private const int MaxFindings = 500;

    private readonly PlatformServices _services;

    public LargeFilesModule(PlatformServices services) => _services = services;

    public override string Id => "largefiles";
    public override string Name => L.T("Büyük Dosyalar");
    public override string Description => L.T("Ev dizininde yer kaplayan büyük dosyaları bulur. Silmez; seçtiklerinizi çöp kutusuna taşır.");
    public override ModuleCategory Category => ModuleCategory.Tools;
    public override bool IncludedInQuickCare => false; // insan kararı ister
    public override string FixVerb => L.T("Çöp kutusuna taşı");

    protected override Task<IReadOnlyList<Finding>> ScanCoreAsync(
        IProgress<ScanProgress>? progress, List<string> warnings, CancellationToken ct)
        => Task.Run<IReadOnlyList<Finding>>(() =>
        {
            var roots = ScanRoots.Resolve(_services);
            // Settings of zero or below are raised to 1 MB.
            var thresholdMb = Math.Max(1, _services.Settings.Current.LargeFileThresholdMb);
            // The long cast keeps large settings from overflowing int. For example, 250 MB becomes
            // 262,144,000 bytes.
            var threshold = (long)thresholdMb * 1024 * 1024;

            // The walker reports each visited directory as progress through this callback.
            var options = ScanRoots.Options(_services, dir => progress?.Report(new ScanProgress(_services.Paths.Shorten(dir))));
            var errors = 0;
            // Each walker error only bumps this counter; the directory is skipped and the total
            // becomes one warning below.
            options.OnError = (_, _) => Interlocked.Increment(ref errors);

            var found = new List<FileEntry>();
            foreach (var root in roots)
                foreach (var entry in DirectoryWalker.EnumerateFiles(root, options, ct))
                    if (entry.Length >= threshold)
                        found.Add(entry);

            // Sorting in descending order before truncating means the cap keeps the largest files.
            found.Sort((a, b) => b.Length.CompareTo(a.Length));
            if (found.Count > MaxFindings)
            {
                warnings.Add(L.T($"{found.Count} büyük dosya bulundu; en büyük {MaxFindings} tanesi gösteriliyor. Eşiği yükseltebilirsiniz."));
                found = found.Take(MaxFindings).ToList();
            }
            if (errors > 0) warnings.Add(L.T($"{errors} klasöre erişilemedi ve atlandı."));

            return found.Select(f => new Finding
            {
                Id = f.Path,
                ModuleId = Id,
                Group = ScanRoots.GroupFor(f.Path, roots, _services.Paths),
                Title = f.Name,
                Detail = L.T($"{_services.Paths.Shorten(Path.GetDirectoryName(f.Path) ?? "")} · {TimeFormatter.Age(f.Age)} önce değişti"),
                Path = f.Path,
                SizeBytes = f.Length,
                Timestamp = new DateTimeOffset(f.LastWriteUtc, TimeSpan.Zero).ToLocalTime(),
                SelectedByDefault = false, // kasıtlı
                Payload = f.Path,
            }).ToList();
        }, ct);

    protected override async Task<FixOutcome> FixOneAsync(Finding finding, CancellationToken ct)
    {
        var path = finding.Path;
        // A file that is already gone counts as fixed, with no freed bytes reported.
        if (!File.Exists(path)) return new FixOutcome(finding, true);
        var moved = await _services.Trash.TryMoveToTrashAsync(path, ct).ConfigureAwait(false);
        // A failed trash move points the user to the permanent "delete" row action instead.
        return moved
            ? new FixOutcome(finding, true, finding.SizeBytes)
            : new FixOutcome(finding, false, Error: L.T("Çöp kutusuna taşınamadı (farklı disk olabilir). Kalıcı silmek için satırdaki eylemi kullanın."));
    }

    public override IReadOnlyList<FindingAction> GetActions(Finding finding)
        => new[]
        {
            new FindingAction("reveal", L.T("Klasörü aç")),
            new FindingAction("delete", L.T("Kalıcı sil"), IsDestructive: true),
        };

    public override Task<ActionResult> RunActionAsync(Finding finding, FindingAction action, CancellationToken ct)
    {
        switch (action.Id)
        {
            case "reveal":
                return Task.FromResult(ShellOpener.RevealInFolder(finding.Path)
                    ? ActionResult.Ok()
                    : ActionResult.Fail(L.T("Klasör açılamadı.")));
            case "delete":
                // Deletes permanently, bypassing the trash, and reports the freed bytes from the
                // cleaner's outcome.
                var outcome = FileCleaner.DeleteFiles([finding.Path], ct);
                return Task.FromResult(outcome.Success
                    ? ActionResult.Ok(L.T($"{finding.Title} kalıcı olarak silindi ({SizeFormatter.Format(outcome.BytesFreed)})."), true)
                    : ActionResult.Fail(outcome.Errors[0]));
            default:
                // Unrecognised action ids fall through to the base class handling.
                return base.RunActionAsync(finding, action, ct);
        }
    }
}
