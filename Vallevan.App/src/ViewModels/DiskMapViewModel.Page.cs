/*
 * Drives a disk-map page: the selected root is scanned on the thread pool, the result is kept in
 * _result, and navigation moves a current node through that tree. Each move rebuilds the
 * breadcrumb, the sorted entry list, the treemap tiles and the legend from the scanned node. It
 * then lists that level's files in the background and rebuilds again when they arrive. State gates
 * the commands so a new scan cannot start while one is running. Trashing an entry edits _result in
 * place, and the totals and views are then rebuilt without a rescan.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Vallevan.App.Controls;
using Vallevan.App.Services;
using Vallevan.Core.DiskMap;
using Vallevan.Core.Engine;
using Vallevan.Core.Platform;
using Vallevan.Core.Util;
using Vallevan.Hosting;
using Avalonia.Media;
using static Vallevan.Core.Localization.L;

namespace Vallevan.App.ViewModels;

/// <summary>Disk haritası: bir kökü tarar, klasör ve dosya boyutlarını treemap olarak gösterir.</summary>
public partial class DiskMapViewModel : ViewModelBase
{
    /// <summary>
    /// Passed as the page key to the care engine's trash move in TrashAsync.
    /// </summary>
    public const string PageKey = "disk";

    /// <summary>Çizime giren en çok yer kaplayan öğe sayısı; kalanı tek dilime katılır.</summary>
    private const int MaxTiles = 150;
    /// <summary>Bir klasörün kutusu içinde çizilen en büyük alt klasör sayısı; kalanı tek dilim.</summary>
    private const int MaxNestedTiles = 40;
    /// <summary>Bir düzeyde listelenen en çok dosya sayısı.</summary>
    private const int MaxListedFiles = 200;

    private readonly IDiskMapScanner _scanner;
    private readonly ITrashService _trash;
    /// <summary>
    /// Optional; when present, trash moves go through it instead of _trash.
    /// </summary>
    private readonly CareEngine? _engine;
    private readonly IDialogService _dialogs;
    private readonly ProtectedPathRules _rules;
    private readonly ISystemInfoProvider _systemInfo;
    /// <summary>
    /// Shorten replaces this prefix with ~ in every path shown on the page.
    /// </summary>
    private readonly string _home;
    /// <summary>
    /// Opens a path in the file manager; Reveal shows an error notice when it returns false.
    /// </summary>
    private readonly Func<string, bool> _reveal;

    /// <summary>
    /// Scan and file-listing tokens are separate: a new scan replaces _scanCts, while each
    /// navigation cancels and replaces _filesCts without touching the scan.
    /// </summary>
    private CancellationTokenSource? _scanCts;
    private CancellationTokenSource? _filesCts;

    /// <summary>Son taramanın sonucu; çöpe taşınanlar çıkarılarak güncellenir.</summary>
    private DiskMapResult? _result;
    /// <summary>
    /// Folder being shown; null until the first result is loaded, so the rebuild methods return
    /// early before then.
    /// </summary>
    private DiskMapNode? _current;
    /// <summary>Düzeyin dosyaları — taranan ağacın parçası değil, o düzey açılınca okunur.</summary>
    private DiskMapFolderFiles? _currentFiles;
    /// <summary>
    /// Set on the first OnNavigatedTo so that volumes are detected only once per instance.
    /// </summary>
    private bool _rootsLoaded;

    public ObservableCollection<DiskMapRootViewModel> Roots { get; } = new();
    public ObservableCollection<string> Warnings { get; } = new();

    /// <summary>Treemap'te bir öğenin üstünde değilken görünen ipucu.</summary>
    private static string DefaultHint => T("Bir klasöre tıklayarak içine girin; sağ tık: Klasörde göster / Çöp kutusuna taşı.");

    public DiskMapViewModel(IDiskMapScanner scanner, ITrashService trash, IDialogService dialogs,
        ProtectedPathRules rules, ISystemInfoProvider systemInfo, string home,
        Func<string, bool> reveal, CareEngine? engine = null)
    {
        _scanner = scanner;
        _trash = trash;
        _engine = engine;
        _dialogs = dialogs;
        _rules = rules;
        _systemInfo = systemInfo;
        _home = home;
        _reveal = reveal;
        // Önce ev klasörü; algılanan diskler sayfa açılınca arka planda eklenir.
        var homeRoot = DiskMapRootViewModel.ForHome(home);
        // The home root is both added and selected, so ScanCommand can run before any volume has
        // been detected.
        Roots.Add(homeRoot);
        SelectedRoot = homeRoot;
        HoverText = DefaultHint;
    }

    [RelayCommand]
    private void NavigateCrumb(DiskMapCrumbViewModel? crumb)
    {
        // Clicking the last crumb is ignored, since that folder is already open.
        if (crumb is null || crumb.IsLast) return;
        // The node that follows the clicked crumb on the path from the root is selected, so going
        // back up highlights the branch just left; e.g. at /a/b/c, clicking a opens a with b
        // selected.
        NavigateTo(crumb.Node, select: _current?.PathFromRoot().SkipWhile(n => n != crumb.Node).Skip(1).FirstOrDefault());
    }

    [RelayCommand]
    private void ShowMapTab() => ShowLargestFiles = false;

    [RelayCommand]
    private void ShowFilesTab() => ShowLargestFiles = true;

    public static DiskMapViewModel Create(IPlatform platform, IDialogService dialogs, CareEngine? engine = null)
    {
        // The design-time platform gets a design scanner, fixed rules, a fixed home and a reveal
        // that always reports success.
        if (platform is Design.DesignPlatform)
        {
            return new DiskMapViewModel(new Design.DesignDiskMapScanner(), platform.Services.Trash, dialogs,
                Design.DesignDiskMapScanner.Rules, platform.SystemInfo, "/home/kullanici", p => true, engine: engine);
        }
        var paths = platform.Services.Paths;
        return new DiskMapViewModel(DiskMapFactory.CreateScanner(100), platform.Services.Trash, dialogs,
            DiskMapFactory.CreateRules(paths), platform.SystemInfo, paths.Home, ShellOpener.RevealInFolder, engine: engine);
    }

    /// <summary>
    /// Changing State refreshes the derived flags and the enabled state of the scan, pick, cancel
    /// and trash commands.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmpty), nameof(IsScanning), nameof(HasResults), nameof(IsBusy))]
    [NotifyCanExecuteChangedFor(nameof(ScanCommand), nameof(ScanRootCommand), nameof(PickFolderCommand), nameof(CancelCommand), nameof(TrashCommand))]
    public partial DiskMapState State { get; private set; }

    public bool IsEmpty => State == DiskMapState.Empty;
    public bool IsScanning => State == DiskMapState.Scanning;
    public bool HasResults => State == DiskMapState.Results;
    /// <summary>
    /// Commands check IsBusy for their enabled state; it follows the same Scanning value as
    /// IsScanning.
    /// </summary>
    public bool IsBusy => State == DiskMapState.Scanning;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ScanCommand))]
    public partial DiskMapRootViewModel? SelectedRoot { get; set; }

    [ObservableProperty]
    public partial string? ProgressText { get; private set; }

    [ObservableProperty]
    public partial string? ScanInfoText { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNotice))]
    public partial string? Notice { get; private set; }

    [ObservableProperty]
    public partial bool NoticeIsError { get; private set; }

    public bool HasNotice => !string.IsNullOrEmpty(Notice);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasWarnings))]
    public partial string? WarningsTitle { get; private set; }

    public bool HasWarnings => !string.IsNullOrEmpty(WarningsTitle);

    /// <summary>
    /// Computed from Warnings, which raises no change for this property, so Load notifies it by
    /// hand after refilling the list.
    /// </summary>
    public string WarningsHeader => T($"{Warnings.Count} yol");

    [ObservableProperty]
    public partial bool ShowWarnings { get; set; }

    [ObservableProperty]
    public partial IReadOnlyList<TreemapTile> Tiles { get; private set; } = Array.Empty<TreemapTile>();

    [ObservableProperty]
    public partial IReadOnlyList<DiskMapEntryViewModel> Entries { get; private set; } = Array.Empty<DiskMapEntryViewModel>();

    [ObservableProperty]
    public partial IReadOnlyList<DiskMapEntryViewModel> LargestFiles { get; private set; } = Array.Empty<DiskMapEntryViewModel>();

    [ObservableProperty]
    public partial IReadOnlyList<DiskMapCrumbViewModel> Breadcrumb { get; private set; } = Array.Empty<DiskMapCrumbViewModel>();

    [ObservableProperty]
    public partial IReadOnlyList<DiskMapLegendItem> Legend { get; private set; } = Array.Empty<DiskMapLegendItem>();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MapCaption))]
    public partial string? CurrentTitle { get; private set; }

    public string MapCaption => CurrentTitle is not null ? T($"Disk haritası: {CurrentTitle}") : T("Disk haritası");

    [ObservableProperty]
    public partial string? CurrentSummary { get; private set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GoUpCommand))]
    public partial bool CanGoUp { get; private set; }

    [ObservableProperty]
    public partial bool IsLoadingFiles { get; private set; }

    [ObservableProperty]
    public partial DiskMapEntryViewModel? SelectedEntry { get; set; }

    [ObservableProperty]
    public partial TreemapTile? HoveredTile { get; set; }

    [ObservableProperty]
    public partial string? HoverText { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowMap))]
    public partial bool ShowLargestFiles { get; set; }

    public bool ShowMap => !ShowLargestFiles;

    /// <summary>
    /// Refreshed from OnLargestFilesChanged, because the text depends on the list's count.
    /// </summary>
    public string LargestFilesHeader => LargestFiles.Count != 0
        ? T($"En büyük {LargestFiles.Count} dosya")
        : T("En büyük dosyalar");

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(TrashCommand))]
    public partial bool IsTrashing { get; private set; }

    /// <summary>Sayfa ilk açıldığında algılanan diskleri kök listesine ekler.</summary>
    public void OnNavigatedTo()
    {
        if (_rootsLoaded) return;
        _rootsLoaded = true;
        // Not awaited; LoadRootsAsync catches and logs its own failures, so the page works with
        // the home root alone until detection ends.
        _ = LoadRootsAsync();
    }

    private async Task LoadRootsAsync()
    {
        try
        {
            // The system-info call runs on the thread pool; its volumes are inserted into Roots
            // after the await.
            var info = await Task.Run(() => _systemInfo.GetAsync(CancellationToken.None));
            // Volumes go after the built-in roots but before a picked custom folder; insertAt
            // grows with each insert, so volumes keep their reported order.
            var insertAt = Roots.Count(r => !r.IsCustom);
            foreach (var v in info.Volumes)
            {
                // A volume whose mount point already matches a root, such as a home folder that is
                // itself a mount point, is skipped.
                if (Roots.Any(r => SamePath(r.Path, v.MountPoint))) continue;
                Roots.Insert(insertAt++, DiskMapRootViewModel.ForVolume(v));
            }
        }
        catch (Exception e) { Console.Error.WriteLine($"[vallevan] disk haritası: diskler okunamadı: {e.Message}"); }
    }

    /// <summary>Tarama sürmüyorsa ve bir kök seçiliyse taranabilir.</summary>
    private bool CanScan => !IsBusy && SelectedRoot is not null;

    /// <summary>Tarama sürerken yeni tarama başlatılmaz.</summary>
    private bool CanStart => !IsBusy;

    /// <summary>Seçili kökü tarar.</summary>
    [RelayCommand(CanExecute = nameof(CanScan))]
    private Task ScanAsync()
    {
        var root = SelectedRoot;
        // Without a selection nothing is scanned and an already completed task is returned.
        return root is null ? Task.CompletedTask : ScanPathAsync(root.Path);
    }

    /// <summary>Verilen kökü seçer ve tarar.</summary>
    [RelayCommand(CanExecute = nameof(CanStart))]
    private Task ScanRootAsync(DiskMapRootViewModel? root)
    {
        if (root is null) return Task.CompletedTask;
        // The root is selected first, so the root list shows which root is being scanned.
        SelectedRoot = root;
        return ScanPathAsync(root.Path);
    }

    /// <summary>Klasör seçip yoluna gidilir.</summary>
    [RelayCommand(CanExecute = nameof(CanStart))]
    private async Task PickFolderAsync()
    {
        var path = await _dialogs.PickFolderAsync(T("Haritası çıkarılacak klasörü seçin")).ConfigureAwait(true);
        if (string.IsNullOrWhiteSpace(path)) return;
        // Matching uses SamePath, so picking a folder that is already a root, even with a trailing
        // separator, reuses it instead of adding a custom entry.
        var existing = Roots.FirstOrDefault(r => SamePath(r.Path, path));
        if (existing is null)
        {
            // Ekleme yalnızca seçim için; her seçimde biriktirip listeyi uzatmaz — yalnız son eklenen tutulur.
            foreach (var stale in Roots.Where(r => r.IsCustom).ToList()) Roots.Remove(stale);
            existing = DiskMapRootViewModel.ForFolder(path);
            Roots.Add(existing);
        }
        SelectedRoot = existing;
        await ScanPathAsync(existing.Path).ConfigureAwait(true);
    }

    /// <summary>
    /// Enabled only while a scan runs; it cancels only the scan token, not a running file listing.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsBusy))]
    private void Cancel() => _scanCts?.Cancel();

    /// <summary>Tarar ve sonucu haritaya koyar. İptal edilince ya da hata olunca önceki sonuç
    /// silinmez.</summary>
    private async Task ScanPathAsync(string path)
    {
        // Each scan gets a fresh token, so a cancellation requested on an earlier scan cannot stop
        // this one.
        _scanCts?.Dispose();
        _scanCts = new CancellationTokenSource();
        var ct = _scanCts.Token;

        Notice = null;
        ProgressText = T("Tarama başlıyor…");
        State = DiskMapState.Scanning;

        // Progress<T> posts reports to the context it was created on; reports that arrive after
        // the state has left Scanning are dropped so they cannot overwrite the final text.
        var progress = new Progress<DiskScanProgress>(p =>
        {
            if (State != DiskMapState.Scanning) return;
            var at = p.CurrentPath is null ? "" : $" · {PathUtil.Ellipsize(Shorten(p.CurrentPath), 70)}";
            ProgressText = T($"{DiskMapEntryViewModel.Count(p.Files)} dosya · {SizeFormatter.Format(p.Bytes)}") + at;
        });

        try
        {
            // Passing ct to Task.Run as well means a cancellation before the work starts also
            // lands in the OperationCanceledException branch.
            var result = await Task.Run(() => _scanner.ScanAsync(path, progress, ct), ct);
            Load(result);
        }
        catch (OperationCanceledException)
        {
            // Önceki sonuç (varsa) korunur; yoksa Empty'ye döner.
            State = _result is null ? DiskMapState.Empty : DiskMapState.Results;
            SetNotice(T("Tarama iptal edildi."), error: false);
        }
        catch (Exception e)
        {
            // Same fallback as for cancellation, but the notice is marked as an error and carries
            // the exception message.
            State = _result is null ? DiskMapState.Empty : DiskMapState.Results;
            SetNotice(T($"Taranamadı: {e.Message}"), error: true);
        }
    }

    /// <summary>Taramanın sonucunu haritaya koyar ve kökten başlar.</summary>
    private void Load(DiskMapResult result)
    {
        _result = result;

        Warnings.Clear();
        // Only sampled unreadable paths are listed; e.g. 12 unreadable folders with 5 samples give
        // five lines plus one line reporting 7 more folders.
        foreach (var s in result.UnreadableSamples) Warnings.Add(T($"Okunamadı: {Shorten(s)}"));
        if (result.UnreadableCount > result.UnreadableSamples.Count)
            Warnings.Add(T($"… ve {DiskMapEntryViewModel.Count(result.UnreadableCount - result.UnreadableSamples.Count)} klasör daha"));
        foreach (var m in result.SkippedMounts) Warnings.Add(T($"Başka bir disk, girilmedi: {Shorten(m)}"));
        var reasons = new List<string>();
        if (result.UnreadableCount > 0) reasons.Add(T($"{DiskMapEntryViewModel.Count(result.UnreadableCount)} klasör okunamadı (izin yok); boyutları toplama girmedi"));
        if (result.SkippedMounts.Count > 0) reasons.Add(T($"{result.SkippedMounts.Count} bağlama noktasına (başka disk) girilmedi"));
        // A null title makes HasWarnings false, which hides the warning bar when nothing was
        // skipped.
        WarningsTitle = reasons.Count == 0 ? null : string.Join(" · ", reasons) + ".";
        OnPropertyChanged(nameof(WarningsHeader));
        // A new result starts with the warning list collapsed and the map tab shown.
        ShowWarnings = false;
        ShowLargestFiles = false;
        State = DiskMapState.Results;
        UpdateScanInfo();
        // The largest-files list covers the whole tree, so it is built once per result here rather
        // than on each navigation.
        RebuildLargest();
        // Every new result opens at its root with nothing selected.
        NavigateTo(result.Root);
    }

    private void UpdateScanInfo()
    {
        if (_result is not { } result) return;
        ScanInfoText = T($"{SizeFormatter.Format(result.TotalBytes)} · {DiskMapEntryViewModel.Count(result.TotalFiles)} dosya · {DiskMapEntryViewModel.Count(result.TotalFolders)} klasör · {TimeFormatter.Duration(result.Duration)} sürdü");
    }

    /// <summary>Klasöre tıklayınca içine girilir; dosya ve diğer yapraklar seçilir.</summary>
    [RelayCommand]
    private void Open(DiskMapEntryViewModel? entry)
    {
        if (entry is null) return;
        // Yalnızca taranan ağaçta bulunan ve şu an açık olmayan bir klasörün içine girilir.
        var node = entry.Node;
        // Only an entry whose node lies inside the current result's tree opens as a folder; files,
        // the summary entry for other files and the folder already open are selected instead.
        if (node is not null && _result is { } r && r.Root.Contains(node) && !ReferenceEquals(node, _current))
        {
            NavigateTo(node);
            return;
        }
        SelectedEntry = entry;
    }

    [RelayCommand(CanExecute = nameof(CanGoUp))]
    private void GoUp()
    {
        // The folder being left is passed as select, so it comes back highlighted in its parent.
        if (_current?.Parent is { } parent) NavigateTo(parent, select: _current);
    }

    /// <summary>Verilen klasöre gider; `select` verilmişse o alt öğe seçili gelir.</summary>
    private void NavigateTo(DiskMapNode node, DiskMapNode? select = null)
    {
        _current = node;
        // Dropping the old level's file listing first makes RebuildView use the scanned OwnBytes
        // until the new listing arrives.
        _currentFiles = null;
        RebuildBreadcrumb();
        RebuildView();
        // RebuildView creates new entry objects, so the node to select is found by reference among
        // the new ones.
        SelectedEntry = select is null ? null : Entries.FirstOrDefault(e => ReferenceEquals(e.Node, select));
        // Not awaited; the listing finishes later and rebuilds the view only if this node is still
        // current.
        LoadFilesAsync(node);
    }

    /// <summary>Düzeyin dosyalarını arka planda okur; gelince görünüm yeniden kurulur. Başka bir
    /// düzeye geçilince önceki okuma iptal edilir.</summary>
    private async Task LoadFilesAsync(DiskMapNode node)
    {
        // Any listing for the previous level is cancelled first, even when the new level has no
        // files of its own.
        _filesCts?.Cancel();
        _filesCts?.Dispose();
        _filesCts = null;
        // A level without its own files needs no listing; the flag is cleared here because the
        // cancelled listing's finally no longer matches _filesCts and will not clear it.
        if (node.OwnFileCount == 0)
        {
            IsLoadingFiles = false;
            return;
        }
        var cts = _filesCts = new CancellationTokenSource();
        IsLoadingFiles = true;
        try
        {
            var files = await _scanner.ListFilesAsync(node.FullPath, MaxListedFiles, cts.Token).ConfigureAwait(true);
            // After the await the user may have moved on; a listing for another node, or one whose
            // token was cancelled, is discarded.
            if (!ReferenceEquals(_current, node) || cts.IsCancellationRequested) return; // arada gidildi
            _currentFiles = files;
            // Seçili öğe yoluyla yeniden eşlenir.
            var selectedPath = SelectedEntry?.Path;
            // Rebuilding replaces the entry objects, so the selection is restored by matching
            // paths.
            RebuildView();
            if (selectedPath is not null)
                SelectedEntry = Entries.FirstOrDefault(e => e.Path == selectedPath);
        }
        catch (OperationCanceledException) { }
        catch (Exception e) { Console.Error.WriteLine($"[vallevan] disk haritası: dosyalar okunamadı: {e.Message}"); }
        finally { if (ReferenceEquals(_filesCts, cts)) IsLoadingFiles = false; }
    }

    /// <summary>İlk kırıntı taranan kökün kısaltılmış yoludur.</summary>
    private void RebuildBreadcrumb()
    {
        if (_current is not { } current) return;
        // chain runs from the scanned root to the current folder; only the first crumb shows a
        // shortened full path, the others show names, and the last is marked so clicking it does
        // nothing.
        var chain = current.PathFromRoot();
        Breadcrumb = chain
            .Select((n, i) => new DiskMapCrumbViewModel(n,
                i == 0 ? PathUtil.Ellipsize(Shorten(n.FullPath), 36) : n.Name,
                isLast: i == chain.Count - 1))
            .ToList();
        CanGoUp = current.Parent is not null;
    }

    private void RebuildView()
    {
        if (_current is not { } current) return;

        // Düzeyin okunmuş dosyaları varsa toplam onlardan kurulur, yoksa taramadaki kendi boyutundan.
        var frontFiles = _currentFiles is { } f && !(f.Unreadable && f.Files.Count == 0) ? f : null;
        // frontBytes is what the entries will actually add up to: all subfolders plus either the
        // listed files and the unlisted rest, or the scanned own bytes.
        var frontBytes = current.Children.Sum(c => c.Bytes)
            + (frontFiles is null ? current.OwnBytes : frontFiles.Files.Sum(x => x.Bytes) + frontFiles.OtherBytes);

        // Oranlar, klasörün boyutu ile gösterilenlerin toplamından büyük olanına göre.
        var total = Math.Max(1L, Math.Max(current.Bytes, frontBytes));

        var entries = new List<DiskMapEntryViewModel>();
        var folderIndex = 0;
        // Folder colours come from each folder's position in Children, taken before the sort
        // below.
        foreach (var child in current.Children)
            entries.Add(DiskMapEntryViewModel.ForFolder(child, total, DiskMapPalette.Folder(folderIndex++), Why(child.FullPath)));
        if (frontFiles is not null)
        {
            foreach (var file in frontFiles.Files)
                entries.Add(DiskMapEntryViewModel.ForFile(file, total, Why(file.Path)));
            // Files beyond the listing limit are shown together as one summarised entry.
            if (frontFiles.OtherCount > 0)
                entries.Add(DiskMapEntryViewModel.ForOtherFiles(frontFiles.OtherBytes, frontFiles.OtherCount, total, listed: true));
        }
        else if (current.OwnFileCount > 0)
        {
            // Liste yükleniyor (ya da açılamadı): toplam yine de görünür olsun.
            entries.Add(DiskMapEntryViewModel.ForOtherFiles(current.OwnBytes, current.OwnFileCount, total, listed: false));
        }

        // Entries are ordered largest first; BuildTiles relies on this order when it keeps the
        // biggest tiles and folds the rest into one.
        entries.Sort((a, b) => b.Bytes.CompareTo(a.Bytes));
        Entries = entries;
        Tiles = BuildTiles(entries);
        // The legend names each file kind present at this level once, ordered by kind, with its
        // palette colour.
        Legend = entries.Where(e => e.IsFile).Select(e => e.FileKind).Distinct()
            .OrderBy(k => k)
            .Select(k => new DiskMapLegendItem(FileKinds.DisplayName(k), DiskMapPalette.File(k)))
            .ToList();

        // The root shows its shortened path; any deeper folder shows only its name.
        CurrentTitle = current.Parent is null ? Shorten(current.FullPath) : current.Name;
        {
            var parts = T($"{SizeFormatter.Format(current.Bytes)} · {DiskMapEntryViewModel.Count(current.FileCount)} dosya · {DiskMapEntryViewModel.Count(current.FolderCount)} klasör");
            // The share of the parent is shown only when the parent has bytes; at the root the
            // unreadable-folder count is shown instead.
            if (current.Parent is { Bytes: > 0 } parent)
                parts += " · " + T($"üst klasöre göre {SizeFormatter.Percent((double)current.Bytes / parent.Bytes)}");
            else if (_result is { } result && current.IsRoot && result.UnreadableCount > 0)
                parts += " · " + T($"{DiskMapEntryViewModel.Count(result.UnreadableCount)} klasör okunamadı");
            CurrentSummary = parts;
        }
    }

    private List<TreemapTile> BuildTiles(List<DiskMapEntryViewModel> entries)
    {
        var tiles = new List<TreemapTile>();
        long restBytes = 0;
        var restCount = 0;
        foreach (var entry in entries)
        {
            var bytes = entry.Bytes;
            // Zero-size entries get no tile, since they would have no area.
            if (bytes <= 0) continue;
            // Once MaxTiles tiles exist, each further entry is only summed; e.g. with 170 sized
            // entries, 150 get tiles and the last 20 form one rest tile.
            if (tiles.Count >= MaxTiles) { restBytes += bytes; restCount++; continue; }
            // Klasör kutularının içinde alt klasörleri de kendi kutularıyla çizilir.
            tiles.Add(new TreemapTile(entry.Name, bytes, entry.SizeText, entry.Color, entry, entry.IsFolder,
                entry.Node is { } node ? NestedTiles(node, entry) : null));
        }
        // The rest tile carries no entry tag, which the hover handler uses to show its "too small
        // to draw" hint.
        if (restBytes > 0)
            tiles.Add(new TreemapTile(T($"{DiskMapEntryViewModel.Count(restCount)} öğe daha"), restBytes,
                SizeFormatter.Format(restBytes), DiskMapPalette.Rest));
        return tiles;
    }

    /// <summary>Bir klasörün kutusu içinde çizilen alt klasörlerden en çok yer kaplayanlar
    /// (ebeveynin renginin tonlarıyla); kalanı "diğer klasörler" tek diliminde, klasörün kendi
    /// dosyaları ayrı bir dilimde.</summary>
    private List<TreemapTile> NestedTiles(DiskMapNode node, DiskMapEntryViewModel parent)
    {
        var tiles = new List<TreemapTile>();
        long restBytes = 0;
        var i = 0;
        foreach (var child in node.Children)
        {
            if (child.Bytes <= 0) break; // Children boyuta göre büyükten küçüğe
            // Past MaxNestedTiles, subfolders are summed into one "other folders" slice; shades
            // follow the running index i, so that slice takes the next shade.
            if (i >= MaxNestedTiles) { restBytes += child.Bytes; continue; }
            // A nested entry measures its share against this folder's bytes (floored at 1), not
            // against the level total.
            var entry = DiskMapEntryViewModel.ForFolder(child, Math.Max(1L, node.Bytes),
                DiskMapPalette.Shade(parent.Color, i++), Why(child.FullPath));
            tiles.Add(new TreemapTile(child.Name, child.Bytes, entry.SizeText, entry.Color, entry, isFolder: true));
        }
        // The rest slice and the own-files slice are tagged with the parent entry, so hover and
        // click treat them as that folder; because their label differs from its name, the hover
        // text reads as part of the parent.
        if (restBytes > 0)
            tiles.Add(new TreemapTile(T("diğer klasörler"), restBytes, SizeFormatter.Format(restBytes),
                DiskMapPalette.Shade(parent.Color, i), parent, isFolder: true));
        if (node.OwnBytes > 0)
            tiles.Add(new TreemapTile(T($"{DiskMapEntryViewModel.Count(node.OwnFileCount)} dosya"), node.OwnBytes,
                SizeFormatter.Format(node.OwnBytes), DiskMapPalette.FilesOf(parent.Color), parent));
        return tiles;
    }

    partial void OnLargestFilesChanged(IReadOnlyList<DiskMapEntryViewModel> value) => OnPropertyChanged(nameof(LargestFilesHeader));

    partial void OnSelectedEntryChanged(DiskMapEntryViewModel? oldValue, DiskMapEntryViewModel? newValue)
    {
        // Moves the IsSelected flag from the previous selection to the new one, so only the
        // selected entry is marked.
        if (oldValue is not null) oldValue.IsSelected = false;
        if (newValue is not null) newValue.IsSelected = true;
    }

    /// <summary>Treemap'te üstüne gelinen öğeyi ipucu satırında anlatır; hiçbirinin üstünde
    /// değilken varsayılan ipucu görünür.</summary>
    partial void OnHoveredTileChanged(TreemapTile? value) => HoverText = value is null ? DefaultHint
        : value.Tag is DiskMapEntryViewModel e
            ? e.Name != value.Label
                ? T($"{value.Label} ({e.Name} içinde) — {value.SizeText}")
                : e.IsFolder
                    ? T($"{Shorten(e.Path ?? e.Name)} — {e.SizeText} · {e.DetailText} · tıklayın: içine girin")
                    : $"{Shorten(e.Path ?? e.Name)} — {e.SizeText} · {e.DetailText}"
        : T($"{value.Label} — {value.SizeText} (haritada tek tek gösterilemeyecek kadar küçükler)");

    /// <summary>Taranan ağacın tamamındaki en büyük dosyalar.</summary>
    private void RebuildLargest()
    {
        if (_result is not { } result) return;
        // Shares are measured against the whole scan; each file's detail shows its shortened
        // directory, or the path itself when it has no directory.
        var total = Math.Max(1L, result.TotalBytes);
        LargestFiles = result.LargestFiles
            .Select(f => DiskMapEntryViewModel.ForFile(f, total, Why(f.Path), Shorten(Path.GetDirectoryName(f.Path) ?? f.Path)))
            .ToList();
    }

    [RelayCommand]
    private void Reveal(DiskMapEntryViewModel? entry)
    {
        if (entry?.Path is not { } path) return;
        if (!_reveal(path)) SetNotice(T("Dosya yöneticisi açılamadı."), error: true);
    }

    /// <summary>
    /// Trash moves are blocked during a scan and while another trash move is running.
    /// </summary>
    private bool CanModify => !IsBusy && !IsTrashing;

    /// <summary>Dosyayı ya da klasörü onay alarak çöp kutusuna taşır ve haritadaki toplamları
    /// günceller. Korunan yollar taşınmaz.</summary>
    [RelayCommand(CanExecute = nameof(CanModify))]
    private async Task TrashAsync(DiskMapEntryViewModel? entry)
    {
        if (entry?.Path is not { } path || _result is not { } result) return;
        // Protected paths, judged against the scanned root, are refused with an explanation before
        // any confirmation is asked.
        if (Why(path) is { } reason)
        {
            await _dialogs.ShowMessageAsync(T("Çöp kutusuna taşınamaz"), $"{entry.Name}\n\n{reason}");
            return;
        }

        // For folders the confirmation also states how many files go with them.
        var what = entry.Node is { } node
            ? T($"\"{entry.Name}\" klasörü ve içindeki {DiskMapEntryViewModel.Count(node.FileCount)} dosya ({entry.SizeText})")
            : $"\"{entry.Name}\" ({entry.SizeText})";
        if (!await _dialogs.ConfirmAsync(
                T("Çöp kutusuna taşı"),
                T($"{what} çöp kutusuna taşınacak:\n{path}\n\nÇöp kutusundan geri alabilirsiniz; yer, çöp kutusu boşaltılınca açılır."),
                T("Çöp kutusuna taşı"), destructive: true)) return;

        IsTrashing = true;
        bool moved;
        try
        {
            // With a care engine the move goes through it under PageKey with the entry's size;
            // without one, the trash service is called directly.
            moved = await Task.Run(() => _engine is not null
                ? _engine.MoveToTrashAsync(PageKey, path, entry.Bytes)
                : _trash.TryMoveToTrashAsync(path, CancellationToken.None));
        }
        catch (Exception e)
        {
            // The finally below still clears IsTrashing when this branch returns.
            SetNotice(T($"\"{entry.Name}\" taşınamadı: {e.Message}"), error: true);
            return;
        }
        finally { IsTrashing = false; }

        // A false result means nothing was moved, so the tree is left as it was.
        if (!moved)
        {
            SetNotice(T($"\"{entry.Name}\" çöp kutusuna taşınamadı: izin yok, dosya kullanımda ya da bu diskte çöp kutusu yok."), error: true);
            return;
        }

        // The open folder is captured before the result is edited, because the removal may take it
        // out of the tree.
        var current = _current;
        var folder = entry.Node;
        if (folder is not null)
        {
            // Bulunulan klasör taşınan klasörün içindeyse onun üstüne çıkılır.
            var parent = folder.Parent;
            result.RemoveFolder(folder);
            // If the removed folder contains the open one, the view moves to the removed folder's
            // parent.
            if (current is not null && folder.Contains(current)) current = parent;
        }
        else if (entry.File is { } file)
        {
            // Sabit bağlı dosyanın yeri açılmadığından toplamdan düşülmez; listeden yoluyla çıkarılır.
            result.RemoveFile(file.Path, file.IsHardLinked ? 0L : file.Bytes);
            // The current listing is copied with `with` and the file filtered out, so RebuildView
            // stops showing it without another disk read.
            var frontFiles = _currentFiles;
            if (frontFiles is not null && frontFiles.Files.Any(f => f.Path == file.Path))
                _currentFiles = frontFiles with { Files = frontFiles.Files.Where(f => f.Path != file.Path).ToList() };
        }

        SetNotice(entry.File is { IsHardLinked: true }
            ? T($"\"{entry.Name}\" çöp kutusuna taşındı. Bu dosyanın başka adları da var (sabit bağ); onlar durdukça yer açılmaz.")
            : T($"\"{entry.Name}\" çöp kutusuna taşındı ({entry.SizeText}). Yer, çöp kutusu boşaltılınca açılır."), error: false);
        // Totals and the largest-files list are recomputed from the edited result, so no rescan is
        // needed.
        UpdateScanInfo();
        RebuildLargest();
        // Navigating also reloads the level's file listing; staying put only rebuilds from the
        // edited data and clears the selection, whose entry is gone.
        if (current is not null && !ReferenceEquals(current, _current)) NavigateTo(current);
        else { RebuildBreadcrumb(); RebuildView(); SelectedEntry = null; }
    }

    [RelayCommand]
    private void DismissNotice() => Notice = null;

    [RelayCommand]
    private void ToggleWarnings() => ShowWarnings = !ShowWarnings;

    /// <summary>
    /// The rules decide protection with the scanned root passed along; a null result means the path
    /// may be trashed.
    /// </summary>
    private string? Why(string path) => _rules.WhyProtected(path, _result?.Root.FullPath);

    /// <summary>Ev klasörü altında olanı ~ ile kısaltır; yalnızca tam klasör sınırında eşleşir.</summary>
    private string Shorten(string path) => path == _home
        ? "~"
        : path.StartsWith(_home + "/", StringComparison.Ordinal) || path.StartsWith(_home + @"\", StringComparison.Ordinal)
        ? "~" + path[_home.Length..]
        : path;

    private void SetNotice(string text, bool error)
    {
        // NoticeIsError is assigned first, so the flag already matches the new text by the time
        // Notice changes.
        NoticeIsError = error;
        Notice = text;
    }

    /// <summary>Windows'ta büyük/küçük harf duyarsız, başka sistemlerde duyarlı karşılaştırır;
    /// sondaki ayraçlar yok sayılır.</summary>
    private static bool SamePath(string a, string b)
    {
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        // Trailing separators are trimmed first, so "/home/u/" equals "/home/u"; the second test
        // compares short root strings such as "/" or "C:\" untrimmed.
        return string.Equals(a.TrimEnd('/', '\\'), b.TrimEnd('/', '\\'), comparison)
            || (a.Length <= 3 && b.Length <= 3 && string.Equals(a, b, comparison)); // köklerin kendisi ("/" ya da "C:\")
    }
}
