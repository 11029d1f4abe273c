/*
 * Scans the downloads directory up to three levels deep without following symlinks, places each
 * file in an installer, old-archive or old-file group, and drops files that match no group. Each
 * finding carries the full path as both Id and Payload. FixOneAsync later moves that path to the
 * trash, while RunActionAsync can reveal the folder or delete the file permanently through
 * FileCleaner. Nothing is preselected, so the user must pick items before a fix runs.
 */
using Vallevan.Core.Localization;
using Vallevan.Core.Platform;
using Vallevan.Core.Scanning;
using Vallevan.Core.Util;

namespace Vallevan.Core.Modules.Common;

/// <summary>
/// Reviews the Downloads folder: installer packages (<c>.deb</c>/<c>.rpm</c>/<c>.AppImage</c>/<c>.exe</c>/
/// <c>.msix</c>…) and anything older than the configured age gets flagged for review; the rest of the
/// folder is left alone. Installers are likely already installed; old archives may no longer be needed.
/// Irreversible permanent deletion is available too, so finished items can really leave the disk.
/// </summary>
public sealed class DownloadsModule : CareModuleBase
{
    /// <summary>
    /// Supplies the downloads path, settings, path shortening and the trash that both the scan and
    /// the fix use.
    /// </summary>
    private readonly PlatformServices _s;

    public DownloadsModule(PlatformServices services) => _s = services;

    public override string Id => "downloads";
    public override string Name => L.T("İndirilenler");
    public override string Description =>
        L.T("İndirilenler klasöründeki kurulum dosyaları, arşivler ve uzun süredir dokunulmamış dosyalar. " +
            "Gözden geçirip seçtiklerinizi çöp kutusuna taşıyın.");
    public override ModuleCategory Category => ModuleCategory.Cleanup;
    public override bool IncludedInQuickCare => false;
    public override string FixVerb => L.T("Çöp kutusuna taşı");

    /// <summary>
    /// Matched case-insensitively against the file's extension, so .AppImage and .appimage both
    /// count; installers are flagged at any age.
    /// </summary>
    private static readonly HashSet<string> InstallerExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".deb", ".rpm", ".appimage", ".exe", ".msi", ".msix", ".dmg", ".pkg", ".apk", ".aab", ".iso", ".img",
        ".flatpak", ".snap", ".run", ".bin",
    };

    /// <summary>
    /// Archives are only flagged once old; a recent archive matches no group and is skipped.
    /// </summary>
    private static readonly HashSet<string> ArchiveExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".zip", ".rar", ".7z", ".tar", ".gz", ".tgz", ".xz", ".bz2", ".zst", ".cab",
    };

    protected override Task<IReadOnlyList<Finding>> ScanCoreAsync(IProgress<ScanProgress>? progress, List<string> warnings, CancellationToken ct)
        => Task.Run<IReadOnlyList<Finding>>(() =>
        {
            string dir = _s.Paths.DownloadsDirectory;
            // A missing folder is not treated as an error: the scan ends with a warning and no
            // findings.
            if (!Directory.Exists(dir))
            {
                warnings.Add(L.T($"İndirilenler klasörü bulunamadı: {dir}"));
                return Array.Empty<Finding>();
            }

            // A setting of zero or below is raised to one day, so any file at least one day old
            // then counts as old.
            int oldDays = Math.Max(1, _s.Settings.Current.OldDownloadDays);
            var findings = new List<Finding>();
            progress?.Report(new ScanProgress(_s.Paths.Shorten(dir)));

            foreach (var file in DirectoryWalker.EnumerateFiles(dir, new WalkOptions { MaxDepth = 3, FollowSymlinks = false }, ct))
            {
                string ext = file.Extension;
                bool old = file.Age.TotalDays >= oldDays;

                string? group = null;
                // The checks run in order, so an installer always lands in the installer group
                // even when it is old. With oldDays = 30, a 10-day-old .zip gets no group, a
                // 45-day-old .zip goes to old archives and a 45-day-old .txt goes to old files.
                if (InstallerExtensions.Contains(ext))
                    group = L.T("Kurulum dosyaları");
                else if (ArchiveExtensions.Contains(ext) && old)
                    group = L.T($"Eski arşivler ({oldDays}+ gün)");
                else if (old)
                    group = L.T($"Eski dosyalar ({oldDays}+ gün)");

                // Recent files that are not installers are left out of the results.
                if (group == null)
                    continue;

                findings.Add(new Finding
                {
                    Id = file.Path,
                    ModuleId = Id,
                    Group = group,
                    Title = file.Name,
                    Detail = L.T($"{TimeFormatter.Age(file.Age)} önce değişti · {_s.Paths.Shorten(Path.GetDirectoryName(file.Path) ?? "")}"),
                    Path = file.Path,
                    SizeBytes = file.Length,
                    Timestamp = new DateTimeOffset(file.LastWriteUtc, TimeSpan.Zero).ToLocalTime(),
                    SelectedByDefault = false,
                    Payload = file.Path,
                });
            }

            // Sorted by group name, then by largest file first within each group.
            return findings.OrderBy(f => f.Group).ThenByDescending(f => f.SizeBytes).ToList();
        }, ct);

    protected override async Task<FixOutcome> FixOneAsync(Finding finding, CancellationToken ct)
    {
        // A file that is already gone counts as done with nothing freed, so a stale finding does
        // not show up as a failure.
        if (!File.Exists(finding.Path))
            return new FixOutcome(finding, true, 0, null);

        // Only a successful trash move reports the finding's recorded size as freed.
        bool moved = await _s.Trash.TryMoveToTrashAsync(finding.Path, ct).ConfigureAwait(false);
        return moved
            ? new FixOutcome(finding, true, finding.SizeBytes, null)
            : new FixOutcome(finding, false, 0, L.T("Çöp kutusuna taşınamadı."));
    }

    public override IReadOnlyList<FindingAction> GetActions(Finding finding) => new[]
    {
        new FindingAction("reveal", L.T("Klasörü aç"), IsDestructive: false),
        new FindingAction("delete", L.T("Kalıcı sil"), IsDestructive: true),
    };

    /// <summary>
    /// Both actions run synchronously on the caller's thread and are wrapped with Task.FromResult;
    /// an unknown action id returns a failure instead of throwing.
    /// </summary>
    public override Task<ActionResult> RunActionAsync(Finding finding, FindingAction action, CancellationToken ct)
        => Task.FromResult(action.Id switch
        {
            "reveal" => ShellOpener.RevealInFolder(finding.Path) ? ActionResult.Ok() : ActionResult.Fail(L.T("Açılamadı.")),
            "delete" => PermanentDelete(finding, ct),
            _ => ActionResult.Fail(L.T("Bilinmeyen eylem.")),
        });

    private static ActionResult PermanentDelete(Finding finding, CancellationToken ct)
    {
        // Deletes the single path through FileCleaner; only a non-null outcome with Success true
        // produces the success message with the freed size.
        var outcome = FileCleaner.DeleteFiles(new[] { finding.Path }, ct);
        return outcome is { Success: true }
            ? ActionResult.Ok(L.T($"{finding.Title} silindi ({SizeFormatter.Format(outcome.BytesFreed)})."), true)
            : ActionResult.Fail(L.T("Silinemedi."));
    }
}
