using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Vallevan.App.Services;
using Vallevan.Core.Downloads;
using Vallevan.Core.Localization;
using Vallevan.Core.Platform;
using Vallevan.Core.Util;
using Vallevan.Hosting;

namespace Vallevan.App.ViewModels;

/// <summary>
/// The download manager page: queue, new download form, download settings and the
/// site video download panel. The <see cref="DownloadManager"/> raises its change
/// event on background threads, so refreshes are coalesced onto the UI thread.
/// </summary>
public sealed partial class DownloadsViewModel : ViewModelBase, IDisposable
{
    public const string PageKey = "indirmeler";

    private readonly DownloadManager _manager;
    private readonly IDialogService _dialogs;
    private readonly DispatcherTimer _timer;
    private int _refreshQueued;
    private CancellationTokenSource? _videoCts;

    public DownloadsViewModel(DownloadManager manager, IDialogService dialogs)
    {
        SummaryText = "";
        VideoQualities = [];
        SubtitleOptions = [];
        YtDlpStatus = "";
        FfmpegStatus = "";
        InstallYtDlpText = "";
        _manager = manager;
        _dialogs = dialogs;
        // Polls every 700 ms while the page is shown, in addition to event-driven refreshes.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
        _timer.Tick += (_, _) => Refresh();
        _manager.Changed += OnManagerChanged;

        // The empty key stands for automatic category; ChosenFolder and the form depend on it
        // being first.
        var categories = new List<SettingOption> { new("", L.T("Otomatik (türüne göre)")) };
        categories.AddRange(DownloadCategories.All.Select(c => new SettingOption(c.Key, L.T(c.Name))));
        CategoryOptions = [.. categories];
        NewCategory = CategoryOptions[0];
        LoadSettings();
        ResetAddForm();
        Refresh();
        // A load failure reported by the manager is shown once when the page is created.
        if (manager.LoadError is { } loadError)
        {
            ShowNotice(loadError, isError: true);
        }
    }

    /// <summary>Raised with the number of running and waiting downloads after every refresh.</summary>
    public event Action<int>? ActiveCountChanged;

    public string Title => L.T("İndirme Yöneticisi");

    public string Description => L.T("Dosyaları çok bağlantıyla hızlı indirir; duraklatıp kaldığı yerden sürdürür, kuyruğa ve zamanlayıcıya alır. Tarayıcı eklentisi indirmeleri buraya gönderebilir. İndirilen dosyalar sizindir: Vallevan yalnızca iptal edilen indirmelerin kendi yarım parçalarını siler.");

    /// <summary>One row per download, newest first.</summary>
    public ObservableCollection<DownloadRowViewModel> Rows { get; } = new();

    /// <summary>Selection is UI state, so it is cleared when the selected row is gone.</summary>
    [ObservableProperty]
    private DownloadRowViewModel? _selected;

    /// <summary>One-line queue figure: downloading, waiting, speed, limit and schedule.</summary>
    [ObservableProperty]
    public partial string SummaryText { get; private set; }

    /// <summary>A short message shown under the list; blank hides the band.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNotice))]
    public partial string? Notice { get; private set; }

    /// <summary>True when <see cref="Notice"/> is a problem.</summary>
    [ObservableProperty]
    public partial bool NoticeIsError { get; private set; }

    public bool HasNotice => !string.IsNullOrEmpty(Notice);

    /// <summary>True when the list is empty: the empty state replaces it.</summary>
    public bool ShowEmpty => Rows.Count == 0;

    public bool HasSelection => Selected is not null;

    /// <summary>
    /// Showing the page restarts the periodic refresh, so speeds and progress keep moving without
    /// change events, and the tool status is probed again.
    /// </summary>
    public void OnNavigatedTo()
    {
        _timer.Start();
        Refresh();
        RefreshComponentsAsync();
    }

    /// <summary>Queues at most one refresh on the UI thread for any number of change events.</summary>
    private void OnManagerChanged()
    {
        // Exchange returns the previous flag, so only the first change event after a refresh posts
        // work; later events return here until the posted callback runs. Any number of background
        // events thus cost one UI-thread refresh.
        if (Interlocked.Exchange(ref _refreshQueued, 1) == 1)
        {
            return;
        }
        Dispatcher.UIThread.Post(() =>
        {
            // The flag is cleared before Refresh runs, not after, so a change raised during the
            // rebuild queues a fresh pass instead of being lost.
            Interlocked.Exchange(ref _refreshQueued, 0);
            Refresh();
        });
    }

    /// <summary>Rebuilds the rows from the manager's snapshot, keeping surviving rows
    /// (with their selection) in place, then refreshes the summary.</summary>
    public void Refresh()
    {
        var settings = _manager.Settings.Current;
        var window = settings.ScheduleStart + "–" + settings.ScheduleStop;
        // Highest Order comes first, so the list shows newest first as long as Order grows with
        // each added item.
        var snapshots = _manager.Snapshot().OrderByDescending(s => s.Item.Order).ToList();
        var existing = Rows.ToDictionary(r => r.Id);
        var ids = new HashSet<string>(snapshots.Select(s => s.Id));
        // Rows that left the snapshot are removed first, walking backwards so RemoveAt does not
        // shift the indexes still to visit. After this pass every remaining row is also in the
        // snapshot, so position i below always exists or equals Count when inserting.
        for (var i = Rows.Count - 1; i >= 0; i--)
        {
            if (!ids.Contains(Rows[i].Id))
            {
                Rows.RemoveAt(i);
            }
        }
        // Each snapshot position is filled in order: a new row is inserted at i, and a known row
        // is moved to i. Rows keep their identity, so the bound view and the selection survive a
        // refresh. Example: rows [B, A] with snapshot [C, A, B] become [C, B, A] after the insert,
        // then [C, A, B] after the move.
        for (var i = 0; i < snapshots.Count; i++)
        {
            var snapshot = snapshots[i];
            if (!existing.TryGetValue(snapshot.Id, out var row))
            {
                row = new DownloadRowViewModel(snapshot.Id);
                Rows.Insert(i, row);
            }
            else
            {
                var index = Rows.IndexOf(row);
                if (index != i)
                {
                    Rows.Move(index, i);
                }
            }
            row.Update(snapshot, window);
        }
        // Selection is cleared only when its row is gone; a row that just moved keeps it.
        if (Selected is not null && !ids.Contains(Selected.Id))
        {
            Selected = null;
        }

        var downloading = snapshots.Count(s => s.Item.Status == DownloadStatus.Running);
        var waiting = snapshots.Count(s => s.Item.Status is DownloadStatus.Queued or DownloadStatus.Scheduled);
        var speed = snapshots.Sum(s => s.BytesPerSecond);
        var parts = new List<string>();
        if (downloading > 0)
        {
            parts.Add(L.T($"{downloading} indiriliyor"));
        }
        if (waiting > 0)
        {
            parts.Add(L.T($"{waiting} bekliyor"));
        }
        if (speed > 0)
        {
            parts.Add(L.T($"{SizeFormatter.Format(speed)}/sn"));
        }
        if (settings.GlobalSpeedLimit > 0)
        {
            parts.Add(L.T($"hız sınırı {SizeFormatter.Format(settings.GlobalSpeedLimit)}/sn"));
        }
        if (settings.ScheduleEnabled)
        {
            parts.Add(L.T($"zamanlayıcı {window}"));
        }
        SummaryText = parts.Count == 0 ? L.T("Çalışan indirme yok.") : string.Join(" · ", parts);
        OnPropertyChanged(nameof(ShowEmpty));
        // Waiting counts both queued and scheduled items, so the figure raised is running plus
        // not-yet-started downloads.
        ActiveCountChanged?.Invoke(downloading + waiting);
    }

    /// <summary>Shows a short message under the list.</summary>
    private void ShowNotice(string text, bool isError = false)
    {
        NoticeIsError = isError;
        Notice = text;
    }

    [RelayCommand]
    private void DismissNotice() => Notice = null;

    /// <summary>Pauses a running or waiting download.</summary>
    [RelayCommand]
    private void Pause(DownloadRowViewModel? row)
    {
        if (row is not null && _manager.Pause(row.Id))
        {
            Refresh();
        }
    }

    /// <summary>Resumes a paused or failed download.</summary>
    [RelayCommand]
    private void Resume(DownloadRowViewModel? row)
    {
        if (row is not null && _manager.Resume(row.Id))
        {
            Refresh();
        }
    }

    /// <summary>Cancels an unfinished download after confirmation; the manager deletes
    /// its own partial piece.</summary>
    [RelayCommand]
    private async System.Threading.Tasks.Task CancelAsync(DownloadRowViewModel? row)
    {
        if (row is null)
        {
            return;
        }
        if (!await _dialogs.ConfirmAsync(L.T("İndirme iptal edilsin mi?"),
                L.T($"{row.Name}: Vallevan'ın yarım parçası silinir; sonra baştan indirmek gerekir."),
                L.T("İptal et"), true))
        {
            return;
        }
        _manager.Cancel(row.Id);
        Refresh();
    }

    /// <summary>Removes a row from the list; asks first when the file has not finished.</summary>
    [RelayCommand]
    private async System.Threading.Tasks.Task RemoveAsync(DownloadRowViewModel? row)
    {
        if (row is null)
        {
            return;
        }
        // Finished rows are removed without asking; unfinished ones need confirmation.
        if (!row.IsFinished
            && !await _dialogs.ConfirmAsync(L.T("Listeden kaldırılsın mı?"),
                L.T($"{row.Name} henüz bitmedi: indirme durur ve Vallevan'ın yarım parçası silinir."),
                L.T("Kaldır"), true))
        {
            return;
        }
        _manager.Remove(row.Id);
        Refresh();
        // The notice is shown only for completed files, whose file is left in place.
        if (row.IsCompleted)
        {
            ShowNotice(L.T("Listeden kaldırıldı; dosya yerinde duruyor."));
        }
    }

    /// <summary>Reveals the finished file in the file manager, or its folder while the
    /// file does not exist.</summary>
    [RelayCommand]
    private void OpenFolder(DownloadRowViewModel? row)
    {
        // An existing file is revealed itself. Otherwise its folder is opened; a null path ends in
        // the failure notice.
        var path = row?.FilePath is { } file && File.Exists(file) ? file : Path.GetDirectoryName(row?.FilePath);
        if (path is null || !ShellOpener.RevealInFolder(path))
        {
            ShowNotice(L.T("Klasör açılamadı."), isError: true);
        }
    }

    /// <summary>Opens the finished file with the app registered for its type; programs
    /// and installers are confirmed first.</summary>
    [RelayCommand]
    private async System.Threading.Tasks.Task OpenFileAsync(DownloadRowViewModel? row)
    {
        if (row?.FilePath is not { } path || !File.Exists(path))
        {
            ShowNotice(L.T("Dosya bulunamadı (taşınmış ya da silinmiş olabilir)."), isError: true);
            return;
        }
        // Programs and installers need confirmation before they are opened; other files open
        // directly.
        if (row.IsProgram && !await _dialogs.ConfirmAsync(L.T("Program çalıştırılsın mı?"),
            L.T($"{row.Name} bir program ya da kurulum dosyası. Yalnızca güvendiğiniz bir kaynaktan geldiyse açın."),
            L.T("Aç"), false))
        {
            return;
        }
        if (!DownloadHosting.OpenDownloadedFile(path))
        {
            ShowNotice(L.T("Dosya açılamadı."), isError: true);
        }
    }

    [RelayCommand]
    private async System.Threading.Tasks.Task CopyUrlAsync(DownloadRowViewModel? row)
    {
        if (row is not null && await _dialogs.CopyTextAsync(row.Url))
        {
            ShowNotice(L.T("Adres panoya kopyalandı."));
        }
    }

    /// <summary>Pauses every download that has not finished.</summary>
    [RelayCommand]
    private void PauseAll()
    {
        _manager.PauseAll();
        Refresh();
    }

    /// <summary>Resumes every paused download.</summary>
    [RelayCommand]
    private void ResumeAll()
    {
        _manager.ResumeAll();
        Refresh();
    }

    /// <summary>Removes finished downloads from the list; the files stay in place.</summary>
    [RelayCommand]
    private void ClearFinished()
    {
        var cleared = _manager.ClearFinished();
        Refresh();
        ShowNotice(cleared != 0
            ? L.T($"{cleared} bitmiş indirme listeden kaldırıldı; dosyalar yerinde.")
            : L.T("Listede bitmiş indirme yok."));
    }

    /// <summary>The per-row queue priority options.</summary>
    public static IReadOnlyList<SettingOption> PriorityOptions { get; } =
    [
        new("High", L.T("Yüksek")),
        new("Normal", L.T("Normal")),
        new("Low", L.T("Düşük")),
    ];

    /// <summary>Queue priority of the selected row.</summary>
    [ObservableProperty]
    private SettingOption? _selectedPriority = PriorityOptions[1];

    /// <summary>Per-row speed cap in KB/s for the selected row (0 = unlimited).</summary>
    [ObservableProperty]
    private decimal _selectedSpeedLimitKb;

    partial void OnSelectedChanged(DownloadRowViewModel? value)
    {
        OnPropertyChanged(nameof(HasSelection));
        if (value is null)
        {
            return;
        }
        // First throws if the row's priority has no matching option; the list covers High, Normal
        // and Low.
        SelectedPriority = PriorityOptions.First(o => o.Value == value.Priority.ToString());
        // The stored cap is in bytes/s, and the field shows KB/s, so 2048 shows as 2.
        SelectedSpeedLimitKb = value.SpeedLimit / 1024m;
    }

    /// <summary>Applies the priority and speed cap to the selected row.</summary>
    [RelayCommand]
    private void ApplySelected()
    {
        if (Selected is null)
        {
            return;
        }
        // A null or unknown option leaves the priority unchanged; the speed cap is still applied.
        if (Enum.TryParse<DownloadPriority>(SelectedPriority?.Value, out var priority))
        {
            _manager.SetPriority(Selected.Id, priority);
        }
        // The decimal is truncated to whole KB before scaling, so 1.5 KB/s is stored as 1024
        // bytes/s. A negative entry becomes 0, which means unlimited.
        _manager.SetSpeedLimit(Selected.Id, (long)Math.Max(0m, SelectedSpeedLimitKb) * 1024);
        Refresh();
        ShowNotice(L.T("Uygulandı."));
    }

    /// <summary>Automatic plus the category catalogue.</summary>
    public IReadOnlyList<SettingOption> CategoryOptions { get; }

    /// <summary>True while the new download form is expanded.</summary>
    [ObservableProperty]
    private bool _isAddOpen;

    /// <summary>New download form: address.</summary>
    [ObservableProperty]
    private string _newUrl = "";

    /// <summary>New download form: file name (empty = from the server).</summary>
    [ObservableProperty]
    private string _newFileName = "";

    /// <summary>New download form: destination folder (null = automatic).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NewFolderText), nameof(HasNewFolder))]
    private string? _newFolder;

    /// <summary>New download form: category (empty key = automatic).</summary>
    [ObservableProperty]
    private SettingOption? _newCategory;

    /// <summary>New download form: requested connection count (clamped 1-16).</summary>
    [ObservableProperty]
    private decimal _newConnections = 8;

    /// <summary>New download form: speed cap in KB/s for this download (0 = unlimited).</summary>
    [ObservableProperty]
    private decimal _newSpeedLimitKb;

    /// <summary>New download form: optional hex SHA-256 to verify the finished file.</summary>
    [ObservableProperty]
    private string _newSha256 = "";

    /// <summary>New download form: start only within the schedule window.</summary>
    [ObservableProperty]
    private bool _newScheduled;

    /// <summary>New download form: queue without starting yet.</summary>
    [ObservableProperty]
    private bool _newStartPaused;

    /// <summary>New download form: remux HLS streams to MP4.</summary>
    [ObservableProperty]
    private bool _newRemuxToMp4 = true;

    /// <summary>New download form: validation or add failure shown inside the form.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAddError))]
    public partial string? AddError { get; private set; }

    public bool HasAddError => !string.IsNullOrEmpty(AddError);

    /// <summary>Folder line of the form: the chosen path, or the automatic-folder hint.</summary>
    public string NewFolderText => NewFolder ?? L.T("Otomatik: İndirilenler (ya da ayarlardaki klasör) + kategori klasörü");

    public bool HasNewFolder => NewFolder is not null;

    /// <summary>True when ffmpeg is available.</summary>
    public bool FfmpegAvailable => MediaTools.FindFfmpeg() is not null;

    private void ResetAddForm()
    {
        var settings = _manager.Settings.Current;
        NewUrl = "";
        NewFileName = "";
        NewFolder = null;
        NewCategory = CategoryOptions[0];
        NewConnections = settings.Connections;
        NewSpeedLimitKb = 0;
        NewSha256 = "";
        NewScheduled = settings.ScheduleEnabled;
        NewStartPaused = false;
        NewRemuxToMp4 = settings.HlsRemuxToMp4;
        AddError = null;
        // Resetting the form also drops any fetched video and cancels a fetch still running.
        ClearVideo();
    }

    /// <summary>Opens the new download form with the given address filled in.</summary>
    public void OpenAddWith(string url)
    {
        ResetAddForm();
        NewUrl = url;
        IsAddOpen = true;
    }

    [RelayCommand]
    private void ToggleAdd()
    {
        // Opening the form always starts from the defaults; closing it keeps the entered values
        // until the next open.
        if (!IsAddOpen)
        {
            ResetAddForm();
        }
        IsAddOpen = !IsAddOpen;
    }

    [RelayCommand]
    private async System.Threading.Tasks.Task PickFolderAsync()
    {
        var picked = await _dialogs.PickFolderAsync(L.T("İndirmenin kaydedileceği klasörü seçin"));
        if (picked is not null)
        {
            NewFolder = picked;
        }
    }

    /// <summary>Returns to the automatic folder (base + category folder).</summary>
    [RelayCommand]
    private void ClearFolder() => NewFolder = null;

    private string? ChosenFolder()
    {
        if (NewFolder is not null)
        {
            return NewFolder;
        }
        // An automatic category returns null so the manager picks the folder. A chosen category is
        // placed under the base folder, or under the system Downloads folder when none is set.
        if (NewCategory is not { Value.Length: > 0 })
        {
            return null;
        }
        var settings = _manager.Settings.Current;
        return Path.Combine(settings.BaseFolder ?? AppServices.Platform.Services.Paths.DownloadsDirectory,
            DownloadCategories.FolderName(NewCategory.Value, settings));
    }

    /// <summary>Queues the download; on success the form closes and the new row is selected.</summary>
    [RelayCommand]
    private void AddDownload()
    {
        AddError = null;
        try
        {
            var item = _manager.Add(new DownloadRequest
            {
                Url = NewUrl.Trim(),
                FileName = string.IsNullOrWhiteSpace(NewFileName) ? null : NewFileName.Trim(),
                Folder = ChosenFolder(),
                Connections = (int)Math.Clamp(NewConnections, 1, 16),
                SpeedLimit = (long)Math.Max(0m, NewSpeedLimitKb) * 1024,
                Sha256 = string.IsNullOrWhiteSpace(NewSha256) ? null : NewSha256,
                Scheduled = NewScheduled,
                StartPaused = NewStartPaused,
                RemuxToMp4 = NewRemuxToMp4,
                Source = DownloadSources.Manual,
            });
            IsAddOpen = false;
            Refresh();
            // Refresh has just rebuilt the rows, so the new item's row can be found and selected
            // here.
            Selected = Rows.FirstOrDefault(r => r.Id == item.Id);
            ShowNotice(L.T($"Kuyruğa eklendi: {item.SuggestedFileName ?? item.Url}"));
        }
        catch (ArgumentException ex)
        {
            AddError = ex.Message;
        }
    }

    /// <summary>Disclaimer under the video panel.</summary>
    public string VideoLegalNote => L.T("Yalnızca indirme hakkınız olan içerik için; sitelerin kullanım koşulları geçerlidir. Kopya korumalı (DRM) içerik indirilmez.");

    /// <summary>True while video metadata or a playlist is being fetched.</summary>
    [ObservableProperty]
    public partial bool IsVideoBusy { get; private set; }

    /// <summary>Metadata returned by the most recent successful Find.</summary>
    [ObservableProperty]
    public partial VideoInfo? Video { get; private set; }

    /// <summary>Playlist returned by the most recent successful Find.</summary>
    [ObservableProperty]
    public partial VideoPlaylist? Playlist { get; private set; }

    /// <summary>Selectable quality presets for the fetched video or playlist.</summary>
    [ObservableProperty]
    public partial IReadOnlyList<SettingOption> VideoQualities { get; private set; }

    /// <summary>Preset chosen for the fetched video or playlist.</summary>
    [ObservableProperty]
    private SettingOption? _selectedVideoQuality;

    /// <summary>Subtitle language choices: none plus the video's available languages.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSubtitles))]
    public partial IReadOnlyList<SettingOption> SubtitleOptions { get; private set; }

    /// <summary>Chosen subtitle language for a video download (empty = none).</summary>
    [ObservableProperty]
    private SettingOption? _selectedSubtitle;

    /// <summary>The fetched playlist's entries with their selection.</summary>
    public ObservableCollection<PlaylistEntryViewModel> PlaylistEntries { get; } = new();

    partial void OnVideoChanged(VideoInfo? value) => NotifyVideo();

    partial void OnPlaylistChanged(VideoPlaylist? value) => NotifyVideo();

    public bool HasVideo => Video is not null;
    public bool HasPlaylist => Playlist is not null;
    public bool HasVideoChoice => Video is not null || Playlist is not null;
    public bool HasSubtitles => SubtitleOptions.Count > 1;

    public string VideoTitle => Video?.Title ?? Playlist?.Title ?? "";

    public string VideoDetails
    {
        get
        {
            if (Video is not { } video)
            {
                return Playlist is { } list
                    ? L.T($"Oynatma listesi · {list.Entries.Count} video")
                    : "";
            }
            return string.Join(" · ", new[] { video.Site, video.Uploader,
                YtDlpJson.FormatDuration(video.Duration),
                video.MaxHeight is { } height ? $"{height}p" : null }
                .Where(s => !string.IsNullOrEmpty(s)));
        }
    }

    private void NotifyVideo()
    {
        OnPropertyChanged(nameof(HasVideo));
        OnPropertyChanged(nameof(HasPlaylist));
        OnPropertyChanged(nameof(HasVideoChoice));
        OnPropertyChanged(nameof(VideoTitle));
        OnPropertyChanged(nameof(VideoDetails));
    }

    private void ClearVideo()
    {
        // Cancelling first makes any fetch still running discard its result when it returns.
        _videoCts?.Cancel();
        Video = null;
        Playlist = null;
        PlaylistEntries.Clear();
        VideoQualities = [];
        SubtitleOptions = [];
        SelectedVideoQuality = null;
        SelectedSubtitle = null;
        IsVideoBusy = false;
    }

    private static SettingOption QualityOption(VideoQuality quality) =>
        new(VideoQualityRules.Key(quality), VideoQualityRules.DisplayName(quality));

    /// <summary>Fetches the pasted address's video or playlist metadata and offers the
    /// quality presets available for it.</summary>
    [RelayCommand]
    private async System.Threading.Tasks.Task FindVideoAsync()
    {
        AddError = null;
        ClearVideo();
        var url = NewUrl.Trim();
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || !DownloadHttp.IsSupported(uri))
        {
            AddError = L.T("Geçerli bir http ya da https adresi girin.");
            return;
        }
        // Each Find gets its own source. ClearVideo above has already cancelled the previous one,
        // so at most one fetch result is applied.
        var cts = new CancellationTokenSource();
        _videoCts = cts;
        IsVideoBusy = true;
        try
        {
            // Task.Run starts the fetch from a pool thread, but the await resumes on the UI
            // thread, so the property writes below run there.
            var result = await System.Threading.Tasks.Task.Run(() => _manager.FetchVideoInfoAsync(url, cts.Token));
            // A newer Find, a form reset or Dispose may have cancelled this token while the fetch
            // was finishing. The result is then dropped so it cannot overwrite the newer state.
            if (cts.IsCancellationRequested)
            {
                return;
            }
            var hasFfmpeg = MediaTools.FindFfmpeg() is not null;
            if (result is VideoInfo video)
            {
                VideoQualities = [.. VideoQualityRules.Available(video, hasFfmpeg).Select(QualityOption)];
                var preferred = VideoQualityRules.Parse(_manager.Settings.Current.VideoQuality);
                // The saved default quality is used when this video offers it; otherwise the first
                // offered preset is chosen. Indexing [0] assumes Available returns at least one
                // preset.
                SelectedVideoQuality = VideoQualities.FirstOrDefault(o => o.Value == VideoQualityRules.Key(preferred))
                    ?? VideoQualities[0];
                // The first entry, with an empty key, means no subtitles; HasSubtitles therefore
                // needs more than one entry.
                SubtitleOptions = [new SettingOption("", L.T("Altyazı yok")), .. video.SubtitleLanguages.Select(l => new SettingOption(l, l))];
                SelectedSubtitle = SubtitleOptions[0];
                // Video is set last, after its choices are filled, so the views that appear when
                // HasVideo turns true already have their lists.
                Video = video;
                return;
            }
            if (result is VideoPlaylist playlist)
            {
                foreach (var entry in playlist.Entries)
                {
                    PlaylistEntries.Add(new PlaylistEntryViewModel(entry));
                }
                // A playlist gets a fixed preset list instead of per-video presets. Mp3 is offered
                // only when ffmpeg is found.
                VideoQuality[] videoQualities = [VideoQuality.Best, VideoQuality.Up1080, VideoQuality.Up720];
                IEnumerable<VideoQuality> audioQualities = hasFfmpeg
                    ? [VideoQuality.AudioMp3, VideoQuality.AudioM4a]
                    : [VideoQuality.AudioM4a];
                VideoQualities = [.. videoQualities.Concat(audioQualities).Select(QualityOption)];
                SelectedVideoQuality = VideoQualities[0];
                Playlist = playlist;
                // An empty playlist is still shown, along with an error message.
                if (playlist.Entries.Count == 0)
                {
                    AddError = L.T("Listede indirilebilecek video bulunamadı.");
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (DownloadException ex)
        {
            AddError = ex.Message;
        }
        catch (Exception ex) when (ex is FormatException or IOException or InvalidOperationException)
        {
            AddError = ex.Message;
        }
        finally
        {
            // Only the run that still owns _videoCts clears the busy flag. A superseded run leaves
            // it alone, because the newer run is still fetching.
            if (_videoCts == cts)
            {
                IsVideoBusy = false;
            }
        }
    }

    /// <summary>Selects every entry, or clears everything when all are already set.</summary>
    [RelayCommand]
    private void SelectAllPlaylist()
    {
        // If every entry is set, all are cleared; otherwise all are set. An empty list counts as
        // all set, so nothing changes.
        var all = PlaylistEntries.All(e => e.IsSelected);
        foreach (var entry in PlaylistEntries)
        {
            entry.IsSelected = !all;
        }
    }

    /// <summary>Queues the fetched video or the selected playlist entries with the chosen
    /// options. Connections and speed cap apply to single videos only.</summary>
    [RelayCommand]
    private void DownloadVideo()
    {
        AddError = null;
        var quality = SelectedVideoQuality?.Value;
        try
        {
            if (Video is { } video)
            {
                _manager.Add(new DownloadRequest
                {
                    Url = video.WebpageUrl ?? NewUrl.Trim(),
                    IsPage = true,
                    VideoQuality = quality,
                    SubtitleLanguage = string.IsNullOrEmpty(SelectedSubtitle?.Value) ? null : SelectedSubtitle.Value,
                    Title = video.Title,
                    Folder = NewFolder,
                    Connections = (int)Math.Clamp(NewConnections, 1, 16),
                    SpeedLimit = (long)Math.Max(0m, NewSpeedLimitKb) * 1024,
                    Scheduled = NewScheduled,
                    StartPaused = NewStartPaused,
                });
                ShowNotice(L.T($"Kuyruğa eklendi: {video.Title}"));
            }
            else if (Playlist is not null)
            {
                // An empty selection stops here before anything is queued, and the form stays
                // open.
                var chosen = PlaylistEntries.Where(e => e.IsSelected).ToList();
                if (chosen.Count == 0)
                {
                    AddError = L.T("Listeden en az bir video seçin.");
                    return;
                }
                // Each entry is added on its own. If an add throws partway, the entries already
                // added stay queued and the error is shown.
                foreach (var entry in chosen)
                {
                    _manager.Add(new DownloadRequest
                    {
                        Url = entry.Entry.Url,
                        IsPage = true,
                        VideoQuality = quality,
                        Title = entry.Entry.Title,
                        Folder = NewFolder,
                        Scheduled = NewScheduled,
                        StartPaused = NewStartPaused,
                    });
                }
                ShowNotice(L.T($"{chosen.Count} video kuyruğa eklendi."));
            }
            // Closing the form and clearing the video state happen only after every add has
            // succeeded.
            IsAddOpen = false;
            ClearVideo();
            Refresh();
        }
        catch (ArgumentException ex)
        {
            AddError = ex.Message;
        }
    }

    /// <summary>True while the settings panel is expanded.</summary>
    [ObservableProperty]
    private bool _isSettingsOpen;

    /// <summary>How many downloads run at once.</summary>
    [ObservableProperty]
    private decimal _settingMaxConcurrent;

    /// <summary>Default connection count per download.</summary>
    [ObservableProperty]
    private decimal _settingConnections;

    /// <summary>Overall speed limit in KB/s (0 = unlimited); stored in bytes/s.</summary>
    [ObservableProperty]
    private decimal _settingGlobalLimitKb;

    /// <summary>Scheduler on/off.</summary>
    [ObservableProperty]
    private bool _settingScheduleEnabled;

    /// <summary>Window start, wall clock HH:mm.</summary>
    [ObservableProperty]
    private string _settingScheduleStart = "02:00";

    /// <summary>Window end, wall clock HH:mm.</summary>
    [ObservableProperty]
    private string _settingScheduleStop = "07:00";

    /// <summary>Sorts new downloads into category folders under the base folder.</summary>
    [ObservableProperty]
    private bool _settingUseCategoryFolders;

    /// <summary>Base folder; null means the system Downloads folder.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BaseFolderText))]
    private string? _settingBaseFolder;

    /// <summary>Clipboard monitoring for download addresses.</summary>
    [ObservableProperty]
    private bool _settingClipboard;

    /// <summary>Notification when a download completes.</summary>
    [ObservableProperty]
    private bool _settingNotify;

    /// <summary>Remux HLS streams to MP4 by default.</summary>
    [ObservableProperty]
    private bool _settingRemux;

    /// <summary>Default quality preset for video downloads.</summary>
    [ObservableProperty]
    private SettingOption? _settingVideoQuality = QualityOption(default);

    /// <summary>All quality presets.</summary>
    public static IReadOnlyList<SettingOption> VideoQualityOptions { get; } =
        Enum.GetValues<VideoQuality>().Select(QualityOption).ToList();

    public string BaseFolderText => SettingBaseFolder ?? L.T($"Sistemin İndirilenler klasörü ({AppServices.Platform.Services.Paths.DownloadsDirectory})");

    private void LoadSettings()
    {
        var settings = _manager.Settings.Current;
        SettingMaxConcurrent = settings.MaxConcurrent;
        SettingConnections = settings.Connections;
        SettingGlobalLimitKb = settings.GlobalSpeedLimit / 1024m;
        SettingScheduleEnabled = settings.ScheduleEnabled;
        SettingScheduleStart = settings.ScheduleStart;
        SettingScheduleStop = settings.ScheduleStop;
        SettingUseCategoryFolders = settings.UseCategoryFolders;
        SettingBaseFolder = settings.BaseFolder;
        SettingClipboard = settings.ClipboardMonitoring;
        SettingNotify = settings.NotifyOnComplete;
        SettingRemux = settings.HlsRemuxToMp4;
        SettingVideoQuality = VideoQualityOptions.FirstOrDefault(o => o.Value == settings.VideoQuality)
            ?? VideoQualityOptions[0];
    }

    [RelayCommand]
    private void ToggleSettings()
    {
        // The fields are reloaded only when the panel opens, so unsaved edits are discarded on
        // reopen.
        if (!IsSettingsOpen)
        {
            LoadSettings();
        }
        IsSettingsOpen = !IsSettingsOpen;
        if (IsSettingsOpen)
        {
            RefreshComponentsAsync();
        }
    }

    [RelayCommand]
    private async System.Threading.Tasks.Task PickBaseFolderAsync()
    {
        var picked = await _dialogs.PickFolderAsync(L.T("İndirmelerin ana klasörünü seçin"));
        if (picked is not null)
        {
            SettingBaseFolder = picked;
        }
    }

    [RelayCommand]
    private void ResetBaseFolder() => SettingBaseFolder = null;

    /// <summary>Whether <paramref name="text"/> names a wall-clock time (HH:mm, 24h; single-digit
    /// hour accepted).</summary>
    internal static bool IsTime(string? text) =>
        TimeOnly.TryParseExact(text?.Trim(), ["HH:mm", "H:mm"], System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out _);

    /// <summary>Saves the download settings and reloads the normalized values.</summary>
    [RelayCommand]
    private void SaveSettings()
    {
        // The times are checked before Update, so a bad entry saves nothing.
        if (!IsTime(SettingScheduleStart) || !IsTime(SettingScheduleStop))
        {
            ShowNotice(L.T("Saatleri SS:dd biçiminde yazın (ör. 02:00)."), isError: true);
            return;
        }
        var error = _manager.Settings.Update(s =>
        {
            // The decimals are cast to int without clamping here.
            s.MaxConcurrent = (int)SettingMaxConcurrent;
            s.Connections = (int)SettingConnections;
            s.GlobalSpeedLimit = (long)Math.Max(0m, SettingGlobalLimitKb) * 1024;
            s.ScheduleEnabled = SettingScheduleEnabled;
            s.ScheduleStart = SettingScheduleStart;
            s.ScheduleStop = SettingScheduleStop;
            s.UseCategoryFolders = SettingUseCategoryFolders;
            s.BaseFolder = SettingBaseFolder;
            s.ClipboardMonitoring = SettingClipboard;
            s.NotifyOnComplete = SettingNotify;
            s.HlsRemuxToMp4 = SettingRemux;
            // SettingVideoQuality is dereferenced without a null check; LoadSettings always gives
            // it a value.
            s.VideoQuality = SettingVideoQuality.Value;
        });
        // Reloading shows the values as the settings store now holds them, including any it
        // normalized, and restores the stored values if saving failed.
        LoadSettings();
        Refresh();
        ShowNotice(error is not null
            ? L.T($"Ayarlar kaydedilemedi: {error}")
            : L.T("İndirme ayarları kaydedildi."), error is not null);
    }

    [ObservableProperty]
    public partial string? YtDlpStatus { get; private set; }

    [ObservableProperty]
    public partial string? FfmpegStatus { get; private set; }

    /// <summary>True while a tool install is running.</summary>
    [ObservableProperty]
    public partial bool IsComponentBusy { get; private set; }

    /// <summary>Progress text for the running tool download.</summary>
    [ObservableProperty]
    public partial string? ComponentProgress { get; private set; }

    /// <summary>True when yt-dlp can be installed or updated by the app.</summary>
    [ObservableProperty]
    public partial bool CanInstallYtDlp { get; private set; }

    /// <summary>Install button text: download, or check for updates.</summary>
    [ObservableProperty]
    public partial string? InstallYtDlpText { get; private set; }

    [ObservableProperty]
    public partial bool CanInstallFfmpeg { get; private set; }

    public bool YtDlpMissing => MediaTools.FindYtDlp() is null;

    /// <summary>Probes the installed yt-dlp and ffmpeg and updates the tool status lines.</summary>
    private async System.Threading.Tasks.Task RefreshComponentsAsync()
    {
        var ytDlp = MediaTools.FindYtDlp();
        var ffmpeg = MediaTools.FindFfmpeg();
        string? version = null;
        if (ytDlp is not null)
        {
            try
            {
                // A failed version probe leaves the version null, and the status line shows "?".
                version = await VideoComponentInstaller.InstalledVersionAsync(ytDlp, CancellationToken.None);
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException)
            {
                // The version stays unknown.
            }
        }
        YtDlpStatus = ytDlp is not null
            ? L.T($"yt-dlp {version ?? "?"} · {(MediaTools.IsOwnCopy(ytDlp) ? L.T("Vallevan'ın kopyası") : L.T("sistemdeki"))} · {ytDlp}")
            : L.T("yt-dlp kurulu değil: sitelerdeki videolar indirilemez (doğrudan dosya bağlantıları ve HLS yine çalışır).");
        FfmpegStatus = ffmpeg is not null
            ? L.T($"ffmpeg · {ffmpeg}")
            : OperatingSystem.IsWindows()
                ? L.T("ffmpeg yok: görüntü + ses ayrı gelen videolar tek dosyalı en iyi biçimle iner, MP3'e dönüştürme yapılmaz.")
                : L.T("ffmpeg yok: paket yöneticisiyle kurun (ör. sudo apt install ffmpeg).");
        // Installing or updating is offered only when a release asset matches this platform, and
        // only when yt-dlp is absent or the app's own copy. A system-wide copy is left alone.
        CanInstallYtDlp = MediaTools.YtDlpAssetName() is not null && (ytDlp is null || MediaTools.IsOwnCopy(ytDlp));
        InstallYtDlpText = ytDlp is null ? L.T("yt-dlp'yi indir…") : L.T("Güncellemeyi denetle");
        // ffmpeg can be installed only while none is found, and only on platforms with an asset.
        CanInstallFfmpeg = ffmpeg is null && MediaTools.FfmpegAssetName() is not null;
        OnPropertyChanged(nameof(YtDlpMissing));
        OnPropertyChanged(nameof(FfmpegAvailable));
    }

    private Progress<(long Received, long? Total)> ComponentProgressReporter() => new(ReportComponentProgress);

    private void ReportComponentProgress((long Received, long? Total) progress)
    {
        // A known positive total gives "received / total". A missing or zero total shows only the
        // received size.
        ComponentProgress = progress.Total is { } total && total > 0
            ? L.T($"İndiriliyor: {SizeFormatter.Format(progress.Received)} / {SizeFormatter.Format(total)}")
            : SizeFormatter.Format(progress.Received);
    }

    /// <summary>Installs or updates yt-dlp after confirmation; the release is verified
    /// against its published SHA-256 list.</summary>
    [RelayCommand]
    private async System.Threading.Tasks.Task InstallYtDlpAsync()
    {
        // This flag blocks a second install while one is running, because both installs share it.
        if (IsComponentBusy)
        {
            return;
        }
        IsComponentBusy = true;
        ComponentProgress = null;
        try
        {
            var installer = new VideoComponentInstaller(_manager.HttpClient, null, null);
            var latest = await installer.LatestYtDlpVersionAsync(CancellationToken.None);
            var current = MediaTools.FindYtDlp();
            var installed = current is not null
                ? await VideoComponentInstaller.InstalledVersionAsync(current, CancellationToken.None)
                : null;
            // An installed copy that is not older than the latest release stops here, with no
            // prompt or download.
            if (installed is not null && !VideoComponentInstaller.IsOlder(installed, latest))
            {
                ShowNotice(L.T($"yt-dlp güncel ({installed})."));
                return;
            }
            var asset = MediaTools.YtDlpAssetName();
            var intro = installed is not null
                ? L.T($"yt-dlp'nin yeni sürümü var: {installed} → {latest}. Siteler sık değiştiği için güncel tutmak önerilir. Resmi GitHub sürümü indirilip SHA-256 listesiyle doğrulanacak:")
                : L.T($"Sitelerdeki videoları indirmek için açık kaynaklı yt-dlp (Unlicense) gerekiyor. Vallevan, resmi GitHub sürümünü ({latest}, {asset}) indirecek, sürümle yayımlanan SHA-256 listesiyle doğrulayacak ve kendi klasörüne koyacak:");
            var message = intro + "\n\n" + MediaTools.ToolsDirectory
                + "\n\nhttps://github.com/yt-dlp/yt-dlp/releases/tag/" + latest;
            if (!await _dialogs.ConfirmAsync(
                    installed is null ? L.T("Video indirme bileşeni indirilsin mi?") : L.T("yt-dlp güncellensin mi?"),
                    message,
                    installed is null ? L.T("İndir ve kur") : L.T("Güncelle"),
                    false))
            {
                return;
            }
            var result = await installer.InstallYtDlpAsync(ComponentProgressReporter(), CancellationToken.None);
            // Only the first 12 characters of the hash are shown; Substring throws if the string
            // is shorter.
            ShowNotice(L.T($"yt-dlp {result.Version} kuruldu ve doğrulandı (SHA-256 {result.Sha256.Substring(0, 12)}…)."));
        }
        catch (Exception ex) when (ex is DownloadException or IOException or UnauthorizedAccessException or HttpRequestException)
        {
            ShowNotice(L.T($"yt-dlp kurulamadı: {ex.Message}"), isError: true);
        }
        finally
        {
            // The finally block runs even after an early return (up to date, or declined). The
            // busy state is always reset, and the status lines are re-probed.
            IsComponentBusy = false;
            ComponentProgress = null;
            await RefreshComponentsAsync();
        }
    }

    /// <summary>Downloads and installs ffmpeg after confirmation; the archive is verified
    /// against its checksum list.</summary>
    [RelayCommand]
    private async System.Threading.Tasks.Task InstallFfmpegAsync()
    {
        // ffmpeg is installed only when an asset exists for this platform; otherwise the command
        // does nothing.
        if (IsComponentBusy || MediaTools.FfmpegAssetName() is not { } asset)
        {
            return;
        }
        if (!await _dialogs.ConfirmAsync(L.T("ffmpeg indirilsin mi?"),
                L.T($"Görüntü ile sesi birleştirmek ve MP3'e dönüştürmek için ffmpeg gerekiyor. Vallevan, BtbN/FFmpeg-Builds'in GitHub sürümünü ({asset}, ~150 MB) indirecek, checksums.sha256 ile doğrulayacak ve yalnızca ffmpeg.exe ile ffprobe.exe'yi kendi klasörüne çıkaracak:")
                    + "\n\n" + MediaTools.ToolsDirectory,
                L.T("İndir ve kur"), false))
        {
            return;
        }
        // Busy is set only after confirmation. Declining the prompt leaves the flags untouched.
        IsComponentBusy = true;
        try
        {
            var result = await new VideoComponentInstaller(_manager.HttpClient, null, null)
                .InstallFfmpegAsync(ComponentProgressReporter(), CancellationToken.None, null);
            ShowNotice(L.T($"ffmpeg kuruldu ve doğrulandı: {result.Path}"));
        }
        catch (Exception ex) when (ex is DownloadException or IOException or UnauthorizedAccessException or HttpRequestException or InvalidDataException)
        {
            ShowNotice(L.T($"ffmpeg kurulamadı: {ex.Message}"), isError: true);
        }
        finally
        {
            IsComponentBusy = false;
            ComponentProgress = null;
            await RefreshComponentsAsync();
        }
    }

    public void Dispose()
    {
        // Unsubscribing stops background change events from reaching this view model after
        // disposal. Cancelling makes a pending Find drop its result.
        _timer.Stop();
        _manager.Changed -= OnManagerChanged;
        _videoCts?.Cancel();
    }
}
