/*
 * Keeps a user-edited list of paths to shred and, after each change, runs the module's shredder
 * Plan off the UI thread to label every entry with its size, a refusal reason, or a note that a
 * listed folder already covers it. Shredding builds the plan again, asks for a destructive
 * confirmation through the dialog service, then runs the shredder with progress reporting and a
 * cancellation token. It records the run in the engine's journal as not reversible, fills the
 * summary, problem and warning lists, drops shredded entries and re-measures the rest. IsBusy
 * blocks adding, removing, clearing and shredding during a run, and it is what enables Cancel.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Vallevan.App.Services;
using Vallevan.Core.Engine;
using Vallevan.Core.Journal;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Modules.Common;
using Vallevan.Core.Shredding;
using Vallevan.Core.Util;

namespace Vallevan.App.ViewModels;

/// <summary>
/// Dosya Parçalayıcı sayfasının shell ile sayfa görünümü. Bu sayfa "bir butona basılıp
/// sonuç alınan" modüllerden başkadır: kullanıcının mutlaka bir <b>listesi</b> olur,
/// bu liste ekle/çıkar/kaldır ile düzenlenir, ve ancak onaydan sonra iş girer.
/// </summary>
public partial class FileShredderViewModel : ViewModelBase
{
    public const string PageKey = "shredder";

    private readonly FileShredderModule _module;
    private readonly IDialogService _dialogs;
    private readonly CareEngine _engine;
    /// <summary>
    /// Replaced, after disposing the old one, at the start of each confirmed run; Cancel signals
    /// it.
    /// </summary>
    private CancellationTokenSource? _cts;

    public FileShredderViewModel(FileShredderModule module, IDialogService dialogs, CareEngine engine)
    {
        _module = module;
        _dialogs = dialogs;
        _engine = engine;

        // HasEntries and the Shred and Clear can-execute checks depend on Entries.Count, which
        // raises no property change of its own, so list changes are forwarded here.
        Entries.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasEntries));
            ShredCommand.NotifyCanExecuteChanged();
            ClearCommand.NotifyCanExecuteChanged();
        };
    }

    public string Name => _module.Name;
    public string Description => _module.Description;
    public string CategoryName => _module.Category.DisplayName();
    public string IconKey => _module.Id;

    /// <summary>Sayfanın altındaki, sansüre kapalı açık uyarı — bütün varyantlarda aynı.</summary>
    public string HonestNote => ShredText.HonestNote;

    public ObservableCollection<ShredEntryViewModel> Entries { get; } = [];
    public ObservableCollection<string> ProblemLines { get; } = [];
    public ObservableCollection<string> Warnings { get; } = [];

    public bool HasEntries => Entries.Count > 0;

    /// <summary>
    /// Chosen when shredding starts: true gives ShredOptions 3 passes, false gives 1.
    /// </summary>
    [ObservableProperty] public partial bool ThreePasses { get; set; }

    /// <summary>
    /// Changing IsBusy also raises IsIdle and re-evaluates the Shred, Clear and Cancel commands.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsIdle))]
    [NotifyCanExecuteChangedFor(nameof(ShredCommand), nameof(ClearCommand), nameof(CancelCommand))]
    public partial bool IsBusy { get; private set; }

    public bool IsIdle => !IsBusy;

    [ObservableProperty] public partial double ProgressValue { get; private set; }
    [ObservableProperty] public partial string? ProgressText { get; private set; }

    /// <summary>Null olmayan bir özet yayımlanırken durumu okunabilsin diye ayrı tutulur.</summary>
    [NotifyPropertyChangedFor(nameof(HasSummary))]
    [ObservableProperty] public partial string? Summary { get; private set; }

    /// <summary>Bir şey eksik kaldığında hata vurgusuyla, kalan durumlarda normal metinle.</summary>
    [ObservableProperty] public partial bool SummaryIsError { get; private set; }

    public bool HasSummary => !string.IsNullOrEmpty(Summary);

    // -------------------------------------------------------------------------
    // Listeye ekleme
    // -------------------------------------------------------------------------

    /// <summary>
    /// Gelen yollar (iletme çizgisindeki parametreler, "Gönder" menüsü, bulucu sürüklemesi)
    /// buradan girer. Yinelenenler atlanır; sıra korunur.
    /// </summary>
    public void AddPaths(IEnumerable<string> paths)
    {
        // Input is ignored during a run, so the list stays as it was while the run removes
        // shredded entries.
        if (IsBusy)
            return;

        var changed = false;
        foreach (var candidate in paths)
        {
            // Whitespace is trimmed first, then quotes, so `  "C:\a b.txt" ` becomes `C:\a b.txt`.
            // A null or blank candidate is skipped.
            var path = candidate?.Trim().Trim('"');
            if (string.IsNullOrEmpty(path))
                continue;

            // The duplicate check compares the trimmed text case-insensitively, not full paths, so
            // `a.txt` and `.\a.txt` are both added.
            if (Entries.Any(e => string.Equals(e.Path, path, StringComparison.OrdinalIgnoreCase)))
                continue;

            Entries.Add(new ShredEntryViewModel(path, RemoveEntry));
            changed = true;
        }

        // Not awaited. Measurement runs only when at least one entry was actually added.
        if (changed)
            _ = MeasureAsync();
    }

    /// <summary>
    /// Her girdinin yanındaki ayrıntı, parçalamadaki sınıflandırmanın aynısı üzerinden
    /// üretilir — dokunulmayacak bir öğeye boyutu yazılmaz.
    /// </summary>
    private async Task MeasureAsync()
    {
        // This snapshot is enumerated after the await, so later edits to Entries do not disturb
        // this pass.
        var entries = Entries.ToList();

        ShredPlan plan;
        try
        {
            plan = await System.Threading.Tasks.Task.Run(
                () => _module.Shredder.Plan(entries.Select(e => e.Path)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // On an I/O or access error the entries keep whatever details they already had.
            return;
        }

        foreach (var entry in entries)
        {
            // Plan paths are matched against the normalized full path. On Windows the match
            // ignores case.
            var full = SafeFull(entry.Path);

            var target = plan.Targets.FirstOrDefault(t => Same(t.Path, full));
            if (target is not null)
            {
                entry.IsRefused = false;
                entry.Detail = target.IsDirectory
                    ? L.T($"Klasör · {target.Files} dosya · {SizeFormatter.Format(target.Bytes)}")
                    : SizeFormatter.Format(target.Bytes);
                continue;
            }

            // An entry that is not a target may be refused by the plan, and its reason is then
            // shown.
            var refused = plan.Refused.FirstOrDefault(r => Same(r.Path, full));
            if (refused is not null)
            {
                entry.IsRefused = true;
                entry.Detail = L.T($"Dokunulmayacak: {refused.Reason}");
            }
            else
            {
                entry.IsRefused = false; // başka bir satırın içinde sayılıyor; onda görünür
                entry.Detail = L.T("Listedeki bir klasörün içinde; onunla birlikte parçalanır.");
            }
        }
    }

    /// <summary>
    /// Passed to each ShredEntryViewModel as its own remove callback.
    /// </summary>
    private void RemoveEntry(ShredEntryViewModel entry)
    {
        if (IsBusy)
            return;
        Entries.Remove(entry);
    }

    // -------------------------------------------------------------------------
    // Komutlar
    // -------------------------------------------------------------------------

    [RelayCommand(CanExecute = nameof(CanClear))]
    private void Clear()
    {
        // Also drops the previous run's summary, problems and warnings, which hides the summary
        // area.
        Entries.Clear();
        Summary = null;
        ProblemLines.Clear();
        Warnings.Clear();
    }

    private bool CanClear => HasEntries && !IsBusy;

    private bool CanShred => HasEntries && !IsBusy;

    [RelayCommand(CanExecute = nameof(CanShred))]
    private async Task ShredAsync()
    {
        var options = new ShredOptions(ThreePasses ? 3 : 1);

        // Planı yürüyerek üretmek diskte gezinir; ekranı kilitlememek için arka planda.
        ShredPlan plan;
        try
        {
            // The plan is built again instead of reusing the measured one, so the confirmation
            // reflects the disk at the moment of the click.
            plan = await Task.Run(() => _module.Shredder.Plan(Entries.Select(e => e.Path)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Summary = L.T($"Parçalama sırasında beklenmeyen bir hata oluştu: {ex.Message}");
            SummaryIsError = true;
            return;
        }

        // Re-measuring here lets each entry show why nothing was left to shred.
        if (plan.IsEmpty)
        {
            Summary = L.T("Parçalanacak bir şey yok: seçilenlerin hepsi korunuyor ya da bulunamadı.");
            SummaryIsError = true;
            await MeasureAsync();
            return;
        }

        // For example, two refused items add a separate paragraph with the count 2 to the
        // confirmation text.
        var refused = plan.Refused.Count > 0 ? "\n\n" + L.T($"{plan.Refused.Count} öğeye güvenlik için dokunulmayacak.") : "";
        var confirmed = await _dialogs.ConfirmAsync(
            Name,
            ShredText.Confirmation(plan, options) + refused + "\n\n" + ShredText.HonestNote,
            L.T("Parçala"),
            destructive: true);

        if (!confirmed)
            return;

        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        IsBusy = true;
        Summary = null;
        ProblemLines.Clear();
        Warnings.Clear();
        ProgressValue = 0;
        ProgressText = L.T("Parçalanıyor…");

        // Progress<T> posts its callbacks to the context it was created on, here the UI's. A
        // fraction of 0.25 shows as 25. An empty path keeps the previous text.
        var progress = new Progress<ShredProgress>(p =>
        {
            ProgressValue = p.Fraction * 100;
            if (p.Path.Length > 0)
                ProgressText = p.Path;
        });

        try
        {
            // Task.Run with an async delegate unwraps the inner task, so the report is awaited
            // here.
            var report = await Task.Run(() => _module.Shredder.ShredAsync(plan, options, progress, _cts.Token));

            var title = ShredText.JournalTitle(report);
            // The entry counts as a success when at least one file or folder was shredded. The
            // message lists every planned target, one per line.
            _engine.RecordChange(_module, title,
                success: report.ShreddedFiles + report.ShreddedFolders > 0,
                message: string.Join(Environment.NewLine, plan.Targets.Select(t => t.Path)),
                undo: UndoInfo.NotReversible(ShredText.IrreversibleNote, title, ChangeKind.Files));

            Summary = ShredText.Summary(report);
            SummaryIsError = !report.Success;

            // Only the first 50 problems are listed.
            foreach (var problem in report.Problems.Take(50))
                ProblemLines.Add($"{problem.Path} — {ShredText.StatusName(problem.Status)}: {problem.Reason}");
            foreach (var warning in report.Warnings)
                Warnings.Add(warning);

            // Parçalanan gitmiştiyse listeden düşür: aynı liste yeniden çalıştırılınca
            // "bulunamadı" diyemez, gidenlerle ilgili şaşırtır.
            var gone = report.Items.Where(i => i.Status == ShredItemStatus.Shredded)
                .Select(i => i.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in Entries.Where(e => gone.Contains(SafeFull(e.Path))).ToList())
                Entries.Remove(entry);

            if (Entries.Count > 0)
                await MeasureAsync(); // kalanlar için "ne kadar" bilgisinin hâlâ doğru olması için
        }
        catch (Exception ex)
        {
            Summary = L.T($"Parçalama sırasında beklenmeyen bir hata oluştu: {ex.Message}");
            SummaryIsError = true;
        }
        finally
        {
            // Runs on every path, so the commands become available again and the path text is
            // cleared. ProgressValue is left at its last value.
            IsBusy = false;
            ProgressText = null;
        }
    }

    /// <summary>
    /// Normalizes a path so it can be compared with plan and report paths. For example, `C:\Temp\`
    /// becomes `C:\Temp`. The length test keeps a root such as `C:\` (3 characters) with its
    /// separator. If the path cannot be resolved, the input is returned unchanged.
    /// </summary>
    private static string SafeFull(string path)
    {
        try
        {
            var full = Path.GetFullPath(path);
            return full.Length > 3 ? full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) : full;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return path;
        }
    }

    /// <summary>
    /// Windows paths compare case-insensitively, other systems compare exactly.
    /// </summary>
    private static bool Same(string a, string b) =>
        string.Equals(a, b, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    /// <summary>
    /// Enabled only while busy. It signals the current run's token and does nothing if no run was
    /// ever started.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsBusy))]
    private void Cancel() => _cts?.Cancel();
}
