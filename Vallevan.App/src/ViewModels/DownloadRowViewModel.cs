/*
 * Holds the display state of one download-list row and rebuilds all of it from a DownloadSnapshot
 * each time Update is called. Every bound property has a private setter, so Update is the only way
 * to change the row after the constructor fixes Id. Update reads the snapshot's item for stored
 * facts (name, path, status, priority, limits) and the snapshot itself for live figures (fraction,
 * speed, remaining time, phase, active connections). HasDetail and AccessibleName are computed, so
 * their change notices are raised by hand. StatusName and PriorityName are static label helpers
 * that Update also uses.
 */
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Vallevan.Core.Downloads;
using Vallevan.Core.Localization;
using Vallevan.Core.Util;

namespace Vallevan.App.ViewModels;

/// <summary>İndirme listesindeki tek bir öğenin arayüz durumu.</summary>
public sealed partial class DownloadRowViewModel : ObservableObject
{
    /// <summary>
    /// Fixed by the constructor and never touched by Update, so it can key the row while every
    /// other property is replaced.
    /// </summary>
    public string Id { get; }

    [ObservableProperty] public partial string Name { get; private set; } = "";
    [ObservableProperty] public partial string Url { get; private set; } = "";
    [ObservableProperty] public partial string SizeText { get; private set; } = "";
    [ObservableProperty] public partial double Percent { get; private set; }       // 0-100, ilerleme çubuğu
    [ObservableProperty] public partial bool IsIndeterminate { get; private set; } // çalışıyor, boyut bilinmiyor
    [ObservableProperty] public partial string PercentText { get; private set; } = ""; // "%4" yüzde sütunu — tamamlanınca boş kalır
    [ObservableProperty] public partial string SpeedText { get; private set; } = "";
    [ObservableProperty] public partial string RemainingText { get; private set; } = "";
    [ObservableProperty] public partial string StatusText { get; private set; } = "";
    [ObservableProperty] public partial string DetailText { get; private set; } = "";
    [ObservableProperty] public partial bool DetailIsError { get; private set; }
    [ObservableProperty] public partial string FilePath { get; private set; } = "";
    [ObservableProperty] public partial string LocationText { get; private set; } = "";
    [ObservableProperty] public partial string KindText { get; private set; } = "";
    [ObservableProperty] public partial string InfoText { get; private set; } = "";
    [ObservableProperty] public partial bool IsRunning { get; private set; }
    [ObservableProperty] public partial bool IsCompleted { get; private set; }
    [ObservableProperty] public partial bool IsFailed { get; private set; }
    [ObservableProperty] public partial bool CanPause { get; private set; }
    [ObservableProperty] public partial bool CanResume { get; private set; }
    [ObservableProperty] public partial bool CanCancel { get; private set; }
    [ObservableProperty] public partial bool CanOpenFile { get; private set; }
    [ObservableProperty] public partial bool CanOpenFolder { get; private set; }
    [ObservableProperty] public partial bool IsProgram { get; private set; }
    [ObservableProperty] public partial DownloadPriority Priority { get; private set; }
    [ObservableProperty] public partial long SpeedLimit { get; private set; }
    [ObservableProperty] public partial int Connections { get; private set; }
    [ObservableProperty] public partial bool IsFinished { get; private set; }

    /// <summary>
    /// Computed from DetailText, so its change notice is raised from OnDetailTextChanged rather
    /// than by a generated setter.
    /// </summary>
    public bool HasDetail => !string.IsNullOrEmpty(DetailText);

    /// <summary>
    /// Satırın ekran okuyucu için etiketi: ad, durum/faz, ilerleme, hız ve kalan süre.
    /// </summary>
    public string AccessibleName => string.Join(
        ", ",
        new[] { Name, StatusText, PercentText, SpeedText, RemainingText }
            .Where(part => !string.IsNullOrEmpty(part)));

    public DownloadRowViewModel(string id) => Id = id;

    /// <summary>Durum → Türkçe etiket.</summary>
    public static string StatusName(DownloadStatus status) => status switch
    {
        DownloadStatus.Queued => L.T("Kuyrukta"),
        DownloadStatus.Scheduled => L.T("Zamanlanmış"),
        DownloadStatus.Running => L.T("İndiriliyor"),
        DownloadStatus.Paused => L.T("Duraklatıldı"),
        DownloadStatus.Completed => L.T("Tamamlandı"),
        DownloadStatus.Failed => L.T("Başarısız"),
        _ => L.T("İptal edildi")
    };

    /// <summary>
    /// scheduleText is read only when the item is Scheduled, where it goes inside the status
    /// label's parentheses.
    /// </summary>
    public void Update(DownloadSnapshot s, string scheduleText)
    {
        var d = s.Item;
        // Takes the first non-null of FileName, Title, SuggestedFileName and a name built from the
        // URL, falling back to the raw URL text.
        Name = d.FileName ?? d.Title ?? d.SuggestedFileName
               ?? DownloadFileNames.FromUrl(new System.Uri(d.Url)) ?? d.Url;
        Url = d.Url;
        FilePath = d.FilePath;
        // Before a file path exists the row shows the target folder, or empty text if that is null
        // too; afterwards it shows the path passed through Ellipsize with a limit of 90.
        LocationText = d.FilePath is null ? d.Folder ?? "" : PathUtil.Ellipsize(d.FilePath, 90);
        IsRunning = d.Status == DownloadStatus.Running;
        IsCompleted = d.Status == DownloadStatus.Completed;
        IsFailed = d.Status == DownloadStatus.Failed;
        IsFinished = DownloadManager.IsFinished(d.Status);
        Priority = d.Priority;
        SpeedLimit = d.SpeedLimit;
        Connections = d.Connections;
        IsProgram = d.Category == "programlar";

        // Fraction is multiplied by 100 for the bar, so 0.25 becomes 25.
        if (s.Fraction is double f)
        {
            Percent = f * 100;
            IsIndeterminate = false;
        }
        else
        {
            // An unknown size only animates the bar while running; a paused or queued item with no
            // fraction shows an empty bar instead.
            Percent = 0;
            IsIndeterminate = IsRunning; // çalışıyor ama boyut bilinmiyor
        }

        // Blank when completed or when the fraction is unknown.
        PercentText = IsCompleted ? "" : (s.Fraction is double fr ? SizeFormatter.Percent(fr) : "");

        // A known positive total shows "downloaded / total" until completion. A completed item
        // with a known total shows that total alone. Otherwise the downloaded count appears only
        // if it is above zero.
        SizeText = d.TotalBytes is { } total && total > 0 && !IsCompleted
            ? $"{SizeFormatter.Format(d.DownloadedBytes)} / {SizeFormatter.Format(total)}"
            : d.TotalBytes is { } done && IsCompleted
                ? SizeFormatter.Format(done)
                : (d.DownloadedBytes > 0 ? SizeFormatter.Format(d.DownloadedBytes) : "");

        // Speed and remaining time show only while running, so a stalled download at 0 bytes/s or
        // with no estimate leaves them blank.
        SpeedText = IsRunning && s.BytesPerSecond > 0
            ? L.T($"{SizeFormatter.Format(s.BytesPerSecond)}/sn") : "";
        RemainingText = IsRunning && s.Remaining is { } rem
            ? L.T($"{TimeFormatter.Duration(rem)} kaldı") : "";

        // Labels are layered: the base status name first, then a running phase replaces it, then
        // Scheduled gets the schedule text. Finally a running item with more than one active
        // connection gets a count appended, e.g. a phase with 3 connections reads "phase · 3
        // bağlantı".
        string status = StatusName(d.Status);
        if (d.Status == DownloadStatus.Running && !string.IsNullOrEmpty(s.Phase))
            status = s.Phase!; // "Sunucu indiriyor", "Oynatıcı indiriyor"…
        if (d.Status == DownloadStatus.Scheduled) status = L.T($"Zamanlanmış ({scheduleText})");
        if (d.Status == DownloadStatus.Running && s.ActiveConnections > 1)
            status = $"{status} · {L.T($"{s.ActiveConnections} bağlantı")}";
        StatusText = status;

        // A failed item shows its error marked as an error; any other status shows its note, which
        // may be null or empty and so hide the detail.
        DetailIsError = d.Status == DownloadStatus.Failed;
        DetailText = d.Status == DownloadStatus.Failed ? d.Error : d.Note;

        // Only HLS and Video items get a kind label; a video with a stored quality shows that
        // quality's display name after parsing it.
        string kind = d.Kind switch
        {
            DownloadKind.Hls => "HLS",
            DownloadKind.Video => d.VideoQuality is string q
                ? L.T($"Video · {VideoQualityRules.DisplayName(VideoQualityRules.Parse(q))}")
                : L.T("Video"),
            _ => ""
        };
        KindText = kind;

        // Order of parts: kind (if any), source, non-normal priority, a positive speed limit, then
        // the scheduler marker.
        var info = new System.Collections.Generic.List<string>();
        if (KindText.Length > 0) info.Add(KindText);
        info.Add(L.T($"kaynak: {L.T(d.Source)}"));
        if (d.Priority != DownloadPriority.Normal) info.Add(PriorityName(d.Priority));
        if (d.SpeedLimit > 0) info.Add(L.T($"sınır {SizeFormatter.Format(d.SpeedLimit)}/sn"));
        // The scheduler marker is dropped once the item is completed or canceled.
        if (d.Scheduled && d.Status is not (DownloadStatus.Completed or DownloadStatus.Canceled))
            info.Add(L.T("zamanlayıcıyla"));
        InfoText = string.Join(" · ", info);

        // Scheduled allows both pause and resume, while Paused allows only resume.
        CanPause = d.Status is DownloadStatus.Queued or DownloadStatus.Scheduled or DownloadStatus.Running;
        CanResume = d.Status is DownloadStatus.Paused or DownloadStatus.Failed
            or DownloadStatus.Canceled or DownloadStatus.Scheduled;
        CanCancel = !IsFinished;
        // Checks the disk on every Update, so a completed file deleted afterwards disables the
        // open button on the next refresh.
        CanOpenFile = IsCompleted && d.FilePath is { } ofp && System.IO.File.Exists(ofp);
        CanOpenFolder = d.FilePath is not null || d.Folder is not null;
        // Raised last so listeners read AccessibleName after all of its parts have their new
        // values.
        OnPropertyChanged(nameof(AccessibleName));
    }
    /// <summary>Önceliğin Türkçe adı.</summary>
    public static string PriorityName(DownloadPriority p) => p switch
    {
        DownloadPriority.Low => L.T("Düşük öncelik"),
        DownloadPriority.High => L.T("Yüksek öncelik"),
        _ => L.T("Normal öncelik")
    };

    /// <summary>
    /// Generated hook for DetailText changes; it keeps HasDetail in step with DetailText.
    /// </summary>
    partial void OnDetailTextChanged(string value) => OnPropertyChanged(nameof(HasDetail));
}
