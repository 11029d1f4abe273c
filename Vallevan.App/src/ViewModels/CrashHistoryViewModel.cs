/*
 * Reads a crash and boot history report through a module and turns it into bindable text, tiles,
 * rows and bars for one page, without changing anything on the machine. Navigation and the refresh
 * command both go through LoadAsync. LoadAsync runs the module read on the thread pool, keeps the
 * result in _report and passes it to Apply, which recomputes every displayed property from that
 * one report. The last report stays cached, so later navigations skip reading and the dump-folder
 * action can use its paths. Failures and results of user actions surface through one shared notice
 * text and its error flag.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Vallevan.Core.Diagnostics;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Modules.Common;
using Vallevan.Core.Platform;
using Vallevan.Core.Util;

namespace Vallevan.App.ViewModels;

/// <summary>
/// Shows blue screens, crash dumps, unexpected shutdowns, app crashes and the boot time trend,
/// all taken from what Windows recorded. Reading is on demand and nothing is changed.
/// </summary>
public partial class CrashHistoryViewModel : ViewModelBase
{
    public const string PageKey = "crashes";

    /// <summary>
    /// The tallest boot bar gets this height and the others scale to it. Apply keeps every bar at
    /// least 6 high, so very short boots stay visible.
    /// </summary>
    private const double BarMaxHeight = 80;

    private readonly CrashHistoryModule _module;
    /// <summary>
    /// Null until the first load succeeds. A failed reload leaves the previous report, and
    /// everything shown from it, in place.
    /// </summary>
    private CrashHistoryReport? _report;

    public CrashHistoryViewModel(CrashHistoryModule module)
    {
        _module = module;
    }

    public string Name => _module.Name;
    public string Description => _module.Description;
    public string CategoryName => _module.Category.DisplayName();
    public string IconKey => _module.Id;
    public string PrivacyNote => CrashHistoryText.PrivacyNote;

    /// <summary>
    /// The toolkit-generated IsLoading also re-raises IsBusy and ShowEmpty and re-queries the
    /// refresh command, so refresh is disabled while a load is running.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBusy))]
    [NotifyPropertyChangedFor(nameof(ShowEmpty))]
    [NotifyCanExecuteChangedFor(nameof(RefreshCommand))]
    private bool isLoading;

    public bool IsBusy => IsLoading;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowEmpty))]
    private bool hasData;

    /// <summary>
    /// True only when no load has ever succeeded and none is in progress. HasData is never reset,
    /// so a later failed refresh does not bring the empty state back.
    /// </summary>
    public bool ShowEmpty => !HasData && !IsLoading;

    /// <summary>Read time and duration, e.g. "05.03.2025 14:32 · 0.8 s"; empty until the first load finishes.</summary>
    [ObservableProperty]
    private string? readAtText;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNotice))]
    private string? notice;

    [ObservableProperty]
    private bool noticeIsError;

    /// <summary>
    /// The notice banner is hidden for both null and "".
    /// </summary>
    public bool HasNotice => !string.IsNullOrEmpty(Notice);

    // ----- Tiles. These answer "how far back does my history go, and what hurts most?" -----

    [ObservableProperty]
    private string blueScreenStat = "—";
    [ObservableProperty]
    private string blueScreenStatLabel = L.T("mavi ekran");

    /// <summary>More than one stop is worth a warning tone: repetition suggests a driver/memory problem.</summary>
    [ObservableProperty]
    private bool blueScreenStatWarning;

    [ObservableProperty]
    private string bootStat = "—";
    [ObservableProperty]
    private string bootStatLabel = L.T("son açılış");

    /// <summary>True when the boot time trend is getting worse.</summary>
    [ObservableProperty]
    private bool bootStatWarning;

    [ObservableProperty]
    private string appStat = "—";
    [ObservableProperty]
    private string appStatLabel = L.T("uygulama çökmesi");

    // ----- Blue screens -----

    [ObservableProperty]
    private string blueScreenSummary = "";

    [ObservableProperty]
    private IReadOnlyList<CrashRowViewModel> blueScreenRows = [];

    // ----- Minidumps -----

    [ObservableProperty]
    private string dumpNote = "";

    [ObservableProperty]
    private IReadOnlyList<CrashRowViewModel> dumpRows = [];

    // ----- Shutdowns -----

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasShutdowns))]
    private string? shutdownText;

    public bool HasShutdowns => !string.IsNullOrEmpty(ShutdownText);

    // ----- App crashes -----

    [ObservableProperty]
    private string appSummary = "";

    [ObservableProperty]
    private IReadOnlyList<CrashRowViewModel> appRows = [];

    // ----- Boot trend -----

    [ObservableProperty]
    private string bootSummary = "";

    [ObservableProperty]
    private IReadOnlyList<BootBarViewModel> bootBars = [];

    [ObservableProperty]
    private IReadOnlyList<CrashRowViewModel> slowRows = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNotes))]
    private string? notesText;

    public bool HasNotes => !string.IsNullOrEmpty(NotesText);

    /// <summary>
    /// This and HasSlowRows are plain computed properties, so the toolkit does not notify them when
    /// their lists change; Apply raises both by hand after replacing the lists.
    /// </summary>
    public bool HasBootBars => BootBars.Count > 0;

    public bool HasSlowRows => SlowRows.Count > 0;

    // -------- lifecycle --------

    public Task OnNavigatedToAsync() =>
        _report is not null || IsLoading ? Task.CompletedTask : LoadAsync();

    /// <summary>
    /// Refresh is allowed only while no load is running, which prevents two overlapping loads
    /// writing the same properties.
    /// </summary>
    private bool CanRefresh => !IsLoading;

    [RelayCommand(CanExecute = nameof(CanRefresh))]
    private Task RefreshAsync() => LoadAsync();

    private async Task LoadAsync()
    {
        IsLoading = true;
        Notice = null;
        // Times the whole read plus Apply; the elapsed time is shown next to the read time.
        var stopwatch = Stopwatch.StartNew();
        try
        {
            // Task.Run with an async lambda unwraps to the inner task, so the read runs off the UI
            // thread but is still awaited to completion. The token never cancels, so a started
            // read always finishes or throws.
            var report = await Task.Run(() => _module.ReadAsync(CancellationToken.None));
            _report = report;
            Apply(report);
            ReadAtText = L.T($"{report.ReadAt.ToLocalTime():dd.MM.yyyy HH:mm} · {TimeFormatter.Duration(stopwatch.Elapsed)}");
            HasData = true;
        }
        catch (Exception ex)
        {
            // GetBaseException goes to the innermost exception, so the message shown is the
            // underlying cause rather than a wrapper.
            SetNotice(L.T($"Çökme ve açılış geçmişi okunamadı: {ex.GetBaseException().Message}"), error: true);
        }
        finally
        {
            // Runs on success and on failure, so the refresh command becomes usable again in both
            // cases.
            IsLoading = false;
        }
    }

    private void Apply(CrashHistoryReport r)
    {
        var blueScreens = r.BlueScreens;
        // A null list means the source could not be read and shows "?"; an empty list shows "0".
        BlueScreenStat = blueScreens?.Count.ToString(CultureInfo.InvariantCulture) ?? "?";
        BlueScreenStatLabel = L.T($"mavi ekran · son {r.WindowDays} gün");
        // A single blue screen gets the plain tone; two or more turn it to warning. The same
        // threshold adds the extra sentence to the summary below.
        BlueScreenStatWarning = blueScreens is not null && blueScreens.Count >= 2;

        BlueScreenSummary = CrashHistoryText.BlueScreenSummary(r)
                            + (blueScreens is not null && blueScreens.Count >= 2
                                ? " " + L.T("Tekrarlayan mavi ekran çoğunlukla bir sürücüden ya da bellekten kaynaklanır; Sistem Sağlığı bunu elle yapılacak adımla gösterir.")
                                : "");
        // Every blue-screen row is marked as a warning. The detail joins meaning and advice on
        // separate lines and adds the dump path only when one was matched.
        BlueScreenRows = (blueScreens ?? [])
            .Select(b =>
            {
                // The detail row explains what the stop means and what to do about it.
                var detail = L.T($"{b.Meaning}\nNe yapılabilir: {b.Advice}");
                if (b.DumpPath is not null)
                {
                    detail += $"\n{L.T($"Döküm: {b.DumpPath}")}";
                }
                return new CrashRowViewModel(
                    CrashHistoryText.BlueScreenTitle(b),
                    CrashHistoryText.Date(b.At) + (b.Component is { } c ? $" · {L.T($"olası kaynak: {c}")}" : ""),
                    detail, b.CodeText, IsWarning: true);
            })
            .ToList();

        var shutdowns = r.UnexpectedShutdowns;
        // Null and empty lists both give null, which hides the shutdown line through HasShutdowns.
        // Max over At picks the most recent shutdown for the sentence.
        ShutdownText = shutdowns is { Count: > 0 }
            ? L.T($"Ayrıca {shutdowns.Count} beklenmedik kapanma (hata kodu yok): güç kesintisi, pilin bitmesi ya da donunca basılı tutulan güç düğmesi. En sonuncusu {CrashHistoryText.Date(shutdowns.Max(x => x.At))}.")
            : null;

        DumpRows = (r.Dumps ?? [])
            .Select(d =>
            {
                // A known code name is preferred over the raw code text; when neither is present,
                // the size is the last part.
                var detail = CrashHistoryText.Date(d.WrittenAt) + " · "
                             + SizeFormatter.Format(d.SizeBytes)
                             + (d.CodeName is not null ? $" · {d.CodeName}" : d.CodeText is not null ? $" · {L.T($"kod {d.CodeText}")}" : "");
                var status = d.Recent
                    ? L.T($"son {r.DumpKeepDays} gün · tutulur")
                    : L.T($"{r.DumpKeepDays} günden eski");
                // Backslashes become '/' so GetFileName can split a Windows path on any OS, e.g.
                // "C:\Windows\Minidump\a.dmp" gives "a.dmp". The full path goes in the detail
                // slot, and Recent sets the row's warning flag.
                return new CrashRowViewModel(Path.GetFileName(d.Path.Replace('\\', '/')), detail, d.Path, status, d.Recent);
            })
            .ToList();

        // Same null-versus-empty split as the other sections: null means the folder could not be
        // read, and empty means there are no files.
        DumpNote = r.Dumps switch
        {
            null => L.T("Döküm klasörü okunamadı."),
            { Count: 0 } => L.T("Döküm dosyası yok (Minidump klasörü boş ya da yok)."),
            var d => L.T($"{d.Count} döküm, toplam {SizeFormatter.Format(d.Sum(x => x.SizeBytes))}. Gereksiz Dosyalar yalnızca {r.DumpKeepDays} günden eski dökümleri siler; yenileri bir çökmeyi incelemek için kalır. Hata kodu dosya başlığından okunur; çöken sürücünün adı hata ayıklayıcı olmadan güvenilir biçimde çıkarılamadığı için gösterilmez.")
        };

        var appCrashes = r.AppCrashes;
        // The tile counts crash events summed over all apps, not the number of apps; that count
        // goes into the label instead.
        AppStat = appCrashes?.Sum(a => a.Total).ToString(CultureInfo.InvariantCulture) ?? "?";
        AppStatLabel = appCrashes is not null
            ? L.T($"uygulama çökmesi · {appCrashes.Count} uygulama")
            : L.T("uygulama çökmesi · okunamadı");

        AppSummary = appCrashes switch
        {
            null => L.T("Uygulama çökmeleri okunamadı."),
            { Count: 0 } => L.T($"Son {r.WindowDays} günde uygulama çökmesi ya da yanıt vermeme kaydı yok."),
            _ => L.T($"Son {r.WindowDays} gün, en çok sorun çıkaran önce. Kaynak: {r.AppCrashSource}. Aynı uygulama sık çöküyorsa güncelleyin ya da yeniden kurun; 'en sık çökme noktası' bir eklenti ya da sürücü DLL'i ise onu güncellemek yardımcı olur.")
        };
        // Only the first 25 entries are shown, in the order the report gives them. The "N×" badge
        // appears only when an app failed more than once, and five or more failures turn the row
        // into a warning.
        AppRows = (appCrashes ?? [])
            .Take(25)
            .Select(a => new CrashRowViewModel(
                a.App,
                CrashHistoryText.AppDetail(a),
                a.Path,
                a.Total > 1 ? $"{a.Total}×" : null,
                a.Total >= 5))
            .ToList();

        // A null trend resets the boot tile and clears the bars. The texts then tell an unreadable
        // log (Boots null) apart from one that holds no entries.
        var trend = CrashHistoryText.Trend(r.Boots);
        if (trend is null)
        {
            BootStat = "—";
            BootStatLabel = r.Boots is null ? L.T("açılış süresi okunamadı") : L.T("açılış kaydı yok");
            BootStatWarning = false;
            BootSummary = r.Boots is null
                ? L.T("Açılış süreleri okunamadı (Diagnostics-Performance günlüğü yönetici yetkisi ister).")
                : L.T("Açılış süresi kaydı yok. Windows açılış süresini her açılışta yazmayabilir (ör. hızlı başlatmayla açılışlar).");
            BootBars = [];
        }
        else
        {
            BootStat = CrashHistoryText.Seconds(trend.LastMs);
            // The median is added to the label only when there are at least two boots.
            BootStatLabel = trend.Count > 1
                ? L.T($"son açılış · ortanca {CrashHistoryText.Seconds(trend.MedianMs)}")
                : L.T("son açılış");
            BootStatWarning = trend.Direction == BootTrendDirection.Slower;
            BootSummary = CrashHistoryText.TrendText(trend);

            // Bars sorted by time, oldest left. Height is proportional to the slowest.
            var boots = r.Boots!.OrderBy(b => b.At).ToList();
            // The floor of 1 prevents division by zero when every recorded boot time is 0.
            var max = Math.Max(1, boots.Max(b => b.BootMs));
            BootBars = boots
                .Select((b, i) =>
                {
                    // Example with max 40000 ms: a 20000 ms boot gives 80 × 20000 / 40000 = 40,
                    // and a 1000 ms boot gives 2, which is raised to 6.
                    var height = Math.Max(6, BarMaxHeight * b.BootMs / max);
                    var label = CrashHistoryText.Seconds(b.BootMs);
                    var tooltip = $"{CrashHistoryText.Date(b.At)} · {CrashHistoryText.Seconds(b.BootMs)}"
                                  + (b.MainPathMs is { } m ? " " + L.T($"(ana yol {CrashHistoryText.Seconds(m)})") : "")
                                  + (b.Degraded ? " · " + L.T("Windows yavaş buldu") : "");
                    // Because the list is sorted oldest first, the last index is the newest boot,
                    // and only that bar is flagged as the latest.
                    return new BootBarViewModel(height, label, tooltip, b.Degraded, i == boots.Count - 1);
                })
                .ToList();
        }

        // An item seen in three or more boots is marked as a warning. A null list simply gives no
        // rows.
        SlowRows = (r.SlowBootItems ?? [])
            .Select(s => new CrashRowViewModel(
                s.DisplayName,
                L.T($"{s.Kind} · {s.Count} açılışta · en çok {CrashHistoryText.Seconds(s.MaxDegradationMs)} gecikme · son: {CrashHistoryText.Date(s.LastAt)}"),
                null,
                s.Kind,
                s.Count >= 3))
            .ToList();
        OnPropertyChanged(nameof(HasBootBars));
        OnPropertyChanged(nameof(HasSlowRows));

        // Notes go one per line; an empty list gives null, which hides the notes block through
        // HasNotes.
        NotesText = r.Notes.Count > 0 ? string.Join("\n", r.Notes) : null;
    }

    // -------- actions --------

    [RelayCommand]
    private void OpenReliabilityMonitor()
    {
        // Design mode is treated like a non-Windows host, so the designer never starts a process.
        // That case is reported as information, not as an error.
        if (!OperatingSystem.IsWindows() || AppServices.IsDesign)
        {
            SetNotice(L.T("Güvenilirlik İzleyicisi yalnızca Windows'ta açılır."), error: false);
            return;
        }
        try
        {
            // Shell execute lets the OS resolve perfmon.exe. The returned Process, which may be
            // null, is disposed at once because the monitor is never waited on.
            using (Process.Start(new ProcessStartInfo("perfmon.exe", "/rel") { UseShellExecute = true }))
            {
            }
        }
        catch (Exception ex)
        {
            SetNotice(L.T($"Güvenilirlik İzleyicisi açılamadı: {ex.Message}"), error: true);
        }
    }

    [RelayCommand]
    private void OpenDumpFolder()
    {
        // The folder comes from the first dump's path. No report, no dumps or a folder that no
        // longer exists all lead to the same informational notice.
        var dump = _report?.Dumps?.FirstOrDefault();
        var folder = dump is null ? null : Path.GetDirectoryName(dump.Path);
        if (folder is null || AppServices.IsDesign || !Directory.Exists(folder))
        {
            SetNotice(L.T("Açılacak bir döküm klasörü yok."), error: false);
            return;
        }
        // A false result from ShellOpener.Open is reported as an error notice.
        if (!ShellOpener.Open(folder))
        {
            SetNotice(L.T("Klasör açılamadı."), error: true);
        }
    }

    [RelayCommand]
    private void DismissNotice() => Notice = null;

    /// <summary>
    /// Every notice goes through here so text and error tone always change together. DismissNotice
    /// clears only the text, and the flag stays until the next call.
    /// </summary>
    private void SetNotice(string text, bool error)
    {
        Notice = text;
        NoticeIsError = error;
    }
}
