/*
 * Lists every file under the resolved scan roots, passes the list to DuplicateFinder with a
 * minimum size, and turns each returned group into one finding whose payload is the group itself.
 * The first file in each group is treated as the one to keep, and FixOneAsync moves every other
 * copy to the trash while summing the bytes freed. Progress is reported per directory while
 * listing, then as a done/total fraction while DuplicateFinder works. Folders that cannot be read
 * and groups beyond the cap become warnings rather than failures.
 */
using Vallevan.Core.Localization;
using Vallevan.Core.Platform;
using Vallevan.Core.Scanning;
using Vallevan.Core.Util;

namespace Vallevan.Core.Modules.Common;

/// <summary>
/// Finds files with byte-identical content under the configured scan roots. One finding per group;
/// the file to keep is the first copy, and the rest are what would be moved to the Trash.
/// </summary>
public sealed class DuplicatesModule : CareModuleBase
{
    /// <summary>Caps found groups per scan, largest first, so the review list stays readable.</summary>
    private const int MaxGroups = 300;

    private readonly PlatformServices _services;

    public DuplicatesModule(PlatformServices services) => _services = services;

    public override string Id => "duplicates";
    public override string Name => L.T("Çift Dosyalar");
    public override string Description =>
        L.T("İçeriği birebir aynı olan dosyaları bulur (boyut → kısmi özet → tam SHA-256). " +
            "Her gruptan en eski kopya tutulur.");
    public override ModuleCategory Category => ModuleCategory.Tools;
    public override bool IncludedInQuickCare => false;
    public override string FixVerb => L.T("Kopyaları çöpe taşı");

    protected override async Task<IReadOnlyList<Finding>> ScanCoreAsync(
        IProgress<ScanProgress>? progress, List<string> warnings, CancellationToken ct)
    {
        IReadOnlyList<string> roots = ScanRoots.Resolve(_services);
        // The KB setting is clamped to at least 1 and multiplied as a long, so a setting of 0
        // gives 1024 bytes and large values cannot overflow an int.
        long minBytes = Math.Max(1, _services.Settings.Current.DuplicateMinSizeKb) * 1024L;

        WalkOptions options = ScanRoots.Options(_services, dir =>
        {
            progress?.Report(new ScanProgress(L.T($"Dosyalar listeleniyor: {_services.Paths.Shorten(dir)}")));
        });

        int errors = 0;
        // Unreadable folders are counted instead of stopping the walk; Interlocked keeps the count
        // correct if the walker calls back from more than one thread.
        options.OnError = (_, _) => Interlocked.Increment(ref errors);

        // The listing is fully built on a worker thread before hashing starts, so DuplicateFinder
        // receives a complete list.
        var files = await Task.Run(
            () => roots.SelectMany(r => DirectoryWalker.EnumerateFiles(r, options, ct)).ToList(), ct)
            .ConfigureAwait(false);

        // Progress<T> posts each report to the context it was created on; a total of zero gives no
        // fraction instead of NaN from 0/0.
        var hashProgress = new Progress<(int Done, int Total)>(p =>
        {
            progress?.Report(new ScanProgress(
                L.T($"Özetler hesaplanıyor ({p.Done}/{p.Total})"),
                p.Total == 0 ? null : (double)p.Done / p.Total));
        });

        var groups = await DuplicateFinder.FindAsync(files, minBytes, hashProgress, ct).ConfigureAwait(false);

        // Keeps the first MaxGroups groups in the order DuplicateFinder returned them and includes
        // the full count in the warning.
        if (groups.Count > MaxGroups)
        {
            warnings.Add(L.T($"{groups.Count} çift grubu bulundu; en çok yer kaplayan {MaxGroups} tanesi gösteriliyor."));
            groups = groups.Take(MaxGroups).ToList();
        }

        if (errors > 0)
            warnings.Add(L.T($"{errors} klasöre erişilemedi ve atlandı."));

        return groups.Select(CreateFinding).ToList();
    }

    /// <summary>
    /// The Id is the content hash and SizeBytes is the group's wasted bytes. Payload carries the
    /// group so FixOneAsync can cast it back, and the category comes from the kept file's
    /// extension.
    /// </summary>
    private Finding CreateFinding(DuplicateGroup group)
    {
        var keep = group.Files[0];
        return new Finding
        {
            Id = group.Sha256,
            ModuleId = Id,
            Group = CategoryFor(keep.Extension),
            Title = L.T($"{keep.Name} ({group.Files.Count} kopya)"),
            Detail = L.T($"Her biri {SizeFormatter.Format(group.FileSize)} · tutulacak: {_services.Paths.Shorten(keep.Path)}"),
            Path = keep.Path,
            SizeBytes = group.WastedBytes,
            ItemCount = group.Files.Count,
            Items = group.Files.Select(f => f.Path).ToList(),
            Timestamp = new DateTimeOffset(keep.LastWriteUtc, TimeSpan.Zero).ToLocalTime(),
            SelectedByDefault = false,
            Payload = group,
        };
    }

    /// <summary>
    /// Extensions are lowercased first, so .JPG maps to images; any extension not listed falls into
    /// the other category.
    /// </summary>
    private static string CategoryFor(string ext) => ext.ToLowerInvariant() switch
    {
        ".jpg" or ".png" or ".svg" or ".gif" or ".bmp" or ".raw" or ".cr2" or ".jpeg" or ".webp" or ".heic" => L.T("Görseller"),
        ".mp4" or ".mkv" or ".mov" or ".wmv" or ".m4v" or ".avi" or ".webm" => L.T("Videolar"),
        ".ogg" or ".wav" or ".mp3" or ".m4a" or ".aac" or ".flac" or ".opus" => L.T("Müzik"),
        ".pdf" or ".doc" or ".xls" or ".ods" or ".ppt" or ".odt" or ".txt" or ".docx" or ".xlsx" or ".pptx" or ".md" => L.T("Belgeler"),
        ".zip" or ".bz2" or ".msi" or ".rar" or ".tar" or ".deb" or ".rpm" or ".apk" or ".iso" or ".exe" or ".7z" or ".gz" or ".xz" or ".appimage" => L.T("Arşivler ve kurulum dosyaları"),
        _ => L.T("Diğer"),
    };

    protected override async Task<FixOutcome> FixOneAsync(Finding finding, CancellationToken ct)
    {
        // Relies on the payload that CreateFinding set; a finding whose payload is not a
        // DuplicateGroup would throw here.
        var group = (DuplicateGroup)finding.Payload!;
        long freed = 0;
        var failures = new List<string>();

        // Skips index 0, the kept file, and checks for cancellation before each copy, so a
        // cancelled fix stops between moves.
        foreach (var copy in group.Files.Skip(1))
        {
            ct.ThrowIfCancellationRequested();

            // Copies that are already gone are skipped without adding to freed or to failures.
            if (!File.Exists(copy.Path))
                continue;

            if (await _services.Trash.TryMoveToTrashAsync(copy.Path, ct).ConfigureAwait(false))
                freed += copy.Length;
            else
                failures.Add(_services.Paths.Shorten(copy.Path));
        }

        // A partial success still reports the bytes freed: with three 10 MB copies, if one of the
        // two extra copies fails to move, the result is Success false with 10 MB freed.
        return failures.Count == 0
            ? new FixOutcome(finding, Success: true, BytesFreed: freed)
            : new FixOutcome(finding, Success: false, BytesFreed: freed,
                Error: L.T($"Çöp kutusuna taşınamadı: {string.Join(", ", failures)}"));
    }

    /// <summary>
    /// Only a reveal action is offered; it opens the folder of the kept file, since Path holds that
    /// copy.
    /// </summary>
    public override IReadOnlyList<FindingAction> GetActions(Finding finding) => new[]
    {
        new FindingAction("reveal", L.T("Klasörü aç"), IsDestructive: false),
    };

    public override Task<ActionResult> RunActionAsync(Finding finding, FindingAction action, CancellationToken ct)
        => Task.FromResult(action.Id switch
        {
            "reveal" => ShellOpener.RevealInFolder(finding.Path)
                ? ActionResult.Ok()
                : ActionResult.Fail(L.T("Klasör açılamadı.")),
            _ => ActionResult.Fail(L.T("Bilinmeyen eylem.")),
        });
}
