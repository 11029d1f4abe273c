/*
 * Finds folder trees that contain no files under each scan root and offers them for deletion,
 * never selecting them by default. The scan walks two levels of directories below every root,
 * skipping dot-named and excluded folders, and hands each second-level folder to the recursive
 * Collect. Collect reports only the highest folder of each fully empty tree. FixOneAsync re-checks
 * a folder for files before deleting it. The only row action opens the folder in the shell.
 */
using System.IO;
using Vallevan.Core.Localization;
using Vallevan.Core.Platform;
using Vallevan.Core.Scanning;

namespace Vallevan.Core.Modules.Common;

/// <summary>
/// Boş klasörler. Silmek kolaydır, yanlış silmek acı vericidir: Vallevan seçenek sunar ama
/// asla otomatik silmez. Boş klasör sayısının kendisi de bilgi değeri taşır.
/// </summary>
public sealed class EmptyFoldersModule : CareModuleBase
{
    /// <summary>
    /// Caps the listed findings; extra results are dropped in discovery order, not by size or
    /// depth.
    /// </summary>
    private const int MaxFindings = 400;

    private readonly PlatformServices _s;

    public EmptyFoldersModule(PlatformServices services) => _s = services;

    public override string Id => "emptyfolders";
    public override string Name => L.T("Boş Klasörler");
    public override string Description => L.T("Kalıntı boş klasörler. Ev dizininin ana klasörleri (Belgeler, Resimler...) ve gizli klasörler listelenmez.");
    public override ModuleCategory Category => ModuleCategory.Tools;
    public override bool IncludedInQuickCare => false;
    public override string FixVerb => L.T("Klasörleri sil");

    protected override Task<IReadOnlyList<Finding>> ScanCoreAsync(IProgress<ScanProgress>? progress,
        List<string> warnings, CancellationToken ct)
        => Task.Run<IReadOnlyList<Finding>>(() =>
        {
            var roots = ScanRoots.Resolve(_s);
            var options = ScanRoots.Options(_s);
            var found = new List<(string Path, int ItemCount)>();
            foreach (var root in roots)
            {
                foreach (var dir in DirectoryWalker.TopLevelDirectories(root))
                {
                    ct.ThrowIfCancellationRequested();
                    // Top-level folders of a root are never passed to Collect, so neither the root
                    // nor its immediate children can ever become a finding.
                    if (dir.Name.StartsWith('.') || options.ExcludedDirectoryNames.Contains(dir.Name) || options.IsPathExcluded(dir.FullName))
                        continue;
                    progress?.Report(new ScanProgress(_s.Paths.Shorten(dir.FullName)));
                    // Collect's return value is ignored here, because findings arrive through the
                    // shared found list.
                    foreach (var sub in DirectoryWalker.TopLevelDirectories(dir.FullName))
                        Collect(sub, options, found, ct);
                }
            }
            if (found.Count > MaxFindings)
            {
                warnings.Add(L.T($"{found.Count} boş klasör bulundu; ilk {MaxFindings} tanesi gösteriliyor."));
                found = found.Take(MaxFindings).ToList();
            }
            // ItemCount includes the folder itself, so a folder holding two empty subfolders has a
            // count of 3 and gets the "with subfolders" detail.
            return found.Select(f => new Finding
            {
                Id = f.Path,
                ModuleId = Id,
                Group = ScanRoots.GroupFor(f.Path, roots, _s.Paths),
                Title = Path.GetFileName(f.Path),
                Detail = f.ItemCount <= 1 ? L.T("boş klasör") : L.T($"{f.ItemCount} boş alt klasörle birlikte"),
                Path = f.Path,
                ItemCount = f.ItemCount,
                SelectedByDefault = false,
                Payload = f.Path,
            }).ToList();
        }, ct);

    /// <summary>Yalnızca GERÇEKTEN boş (dosyasız) klasör ağaçlarını bulur; kökün kendisi bulgu olmaz.</summary>
    private static bool Collect(DirectoryInfo dir, WalkOptions options, List<(string, int)> found, CancellationToken ct)
    {
        // Links, dot-named folders and excluded folders return false, so a parent that holds one
        // is treated as not empty and is left alone.
        ct.ThrowIfCancellationRequested();
        if (DirectoryWalker.IsLink(dir) || dir.Name.StartsWith('.') ||
            options.ExcludedDirectoryNames.Contains(dir.Name) || options.IsPathExcluded(dir.FullName))
            return false;

        // The tree stays "empty" only while every entry is a subfolder that is itself an empty
        // tree; any file clears it.
        var allEmpty = true;
        // Starts at 1 for this folder; each empty child tree adds its own count.
        var count = 1;
        var collected = new List<(string, int)>();
        try
        {
            foreach (var entry in dir.EnumerateFileSystemInfos())
            {
                if (entry is not DirectoryInfo sub) { allEmpty = false; continue; }
                // Marks where this child's entries begin in found, so they can be taken back out
                // if the child turns out to be fully empty.
                var subMark = found.Count;
                if (Collect(sub, options, found, ct))
                {
                    // A fully empty child leaves exactly its own entry after the mark. That entry
                    // moves to collected so the parent can absorb it into a single entry of its
                    // own.
                    var subEntries = found.Skip(subMark).ToList();
                    found.RemoveRange(subMark, found.Count - subMark);
                    collected.AddRange(subEntries);
                    count += subEntries.Sum(e => e.Item2);
                }
                else allEmpty = false;
            }
        }
        catch (Exception) { return false; }

        // If the whole tree is empty, one entry replaces all of its children. Otherwise the empty
        // child trees are reported separately.
        if (allEmpty) found.Add((dir.FullName, count));
        else found.AddRange(collected);
        return allEmpty;
    }

    protected override Task<FixOutcome> FixOneAsync(Finding finding, CancellationToken ct)
    {
        try
        {
            var dir = finding.Path;
            // A folder that has already disappeared counts as fixed.
            if (!Directory.Exists(dir)) return Task.FromResult(new FixOutcome(finding, true));
            // Taramadan bu yana içeri bir şey girdiyse dokunma.
            if (DirectoryWalker.EnumerateFiles(dir, ct: ct).Any())
                return Task.FromResult(new FixOutcome(finding, false, Error: L.T("Klasör artık boş değil.")));
            // Recursive delete is reached only after the file check above found no files anywhere
            // beneath the folder.
            Directory.Delete(dir, recursive: true);
            return Task.FromResult(new FixOutcome(finding, true));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors become a failed outcome; any other exception propagates
            // to the caller.
            return Task.FromResult(new FixOutcome(finding, false, Error: ex.Message));
        }
    }

    public override IReadOnlyList<FindingAction> GetActions(Finding finding)
        => new[] { new FindingAction("reveal", L.T("Aç")) };

    /// <summary>
    /// The action id is not checked, so any action opens the finding's path.
    /// </summary>
    public override Task<ActionResult> RunActionAsync(Finding finding, FindingAction action, CancellationToken ct)
        => Task.FromResult(ShellOpener.Open(finding.Path)
            ? ActionResult.Ok()
            : ActionResult.Fail(L.T("Açılamadı.")));
}
