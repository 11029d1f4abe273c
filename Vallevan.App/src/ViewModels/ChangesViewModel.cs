/*
 * Turns the change journal into day groups of undo rows and undoes one row, the ticked rows or
 * every reversible row through the engine. Each undo path sets IsBusy, runs the engine off the UI
 * thread, shows the outcome in the banner and then reloads the whole journal, so all row objects
 * are replaced after every undo. IsLoading and IsBusy together gate every command through CanRun.
 * Each row's selection change re-queries the undo-selected command.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Vallevan.App.Services;
using Vallevan.Core.Engine;
using Vallevan.Core.Journal;
using Vallevan.Core.Localization;

namespace Vallevan.App.ViewModels;

/// <summary>
/// Değişiklikler: the change journal grouped by day, newest first; one change, the ticked ones
/// or all reversible ones can be undone through the engine.
/// </summary>
public partial class ChangesViewModel : ViewModelBase
{
    private readonly CareEngine _engine;
    private readonly IDialogService _dialogs;

    public ChangesViewModel(CareEngine engine, IDialogService dialogs)
    {
        _engine = engine;
        _dialogs = dialogs;
    }

    public string Title => L.T("Değişiklikler");
    public string Subtitle => L.T("Vallevan'ın bu bilgisayarda yaptığı her değişiklik burada. Geri alınabilenleri tek tek ya da " +
        "seçerek geri alabilirsiniz.");
    public string Category => "changes";
    public string LoadingText => L.T("Değişiklikler okunuyor…");
    public string UndoSelectedLabel => L.T("Seçilenleri geri al");
    public string UndoAllLabel => L.T("Tümünü geri al");

    /// <summary>
    /// Always replaced as a whole list, never changed in place, so IsEmpty and IsReady are notified
    /// from this setter.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEmpty), nameof(IsReady))]
    public partial IReadOnlyList<ChangeDayViewModel> Days { get; private set; } = [];

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEmpty), nameof(IsReady))]
    [NotifyCanExecuteChangedFor(nameof(UndoSelectedCommand), nameof(UndoAllCommand), nameof(RefreshCommand))]
    public partial bool IsLoading { get; private set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(UndoSelectedCommand), nameof(UndoAllCommand), nameof(RefreshCommand))]
    public partial bool IsBusy { get; private set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError))]
    public partial string? ErrorMessage { get; private set; }

    /// <summary>The banner shows a failure (red) rather than an outcome note.</summary>
    [ObservableProperty] public partial bool IsErrorBanner { get; private set; }

    [ObservableProperty] public partial string SummaryText { get; private set; } = "";

    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);
    /// <summary>
    /// While loading, both IsEmpty and IsReady are false, so the view shows neither the empty state
    /// nor the list.
    /// </summary>
    public bool IsEmpty => !IsLoading && Days.Count == 0;
    public bool IsReady => !IsLoading && Days.Count > 0;

    private IEnumerable<ChangeRowViewModel> AllRows => Days.SelectMany(d => d.Rows);

    /// <summary>
    /// The task is discarded; LoadAsync handles its own IO and access failures.
    /// </summary>
    public void OnNavigatedTo() => _ = LoadAsync();

    private bool CanRun => !IsBusy && !IsLoading;

    [RelayCommand(CanExecute = nameof(CanRun))]
    private Task RefreshAsync() => LoadAsync();

    /// <summary>Reads the journal off the UI thread and groups it by local day, newest first.</summary>
    public async Task LoadAsync()
    {
        // Without a journal the page is cleared and IsLoading is never set.
        if (_engine.Journal is not { } journal)
        {
            Days = [];
            SummaryText = "";
            return;
        }
        IsLoading = true;
        try
        {
            // ReadAll runs on the thread pool to keep the UI responsive.
            var entries = await Task.Run(journal.ReadAll);
            var today = DateTime.Today;
            // Entries are sorted newest first before grouping. GroupBy keeps first-seen order, so
            // days come newest first and rows inside a day stay newest first. The key is the local
            // calendar date of At, so two entries near UTC midnight can fall on different days.
            Days = entries
                .OrderByDescending(e => e.At)
                .GroupBy(e => e.At.ToLocalTime().Date)
                .Select(g => new ChangeDayViewModel(DayHeader(g.Key, today),
                    g.Select(e => NewRow(e)).ToList()))
                .ToList();
            // The summary counts every entry, and "open" counts only those that can still be
            // undone.
            var open = entries.Count(e => e.CanUndo);
            SummaryText = L.T($"{entries.Count} değişiklik · {open} geri alınabilir");
            // A non-null LastError shows a red banner while the entries that were read stay
            // listed.
            if (journal.LastError is { } error) ShowBanner(L.T($"Günlük okunurken sorun: {error}"), true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors are caught; Days keeps its previous value, and any other
            // exception propagates.
            ShowBanner(L.T($"Değişiklikler okunamadı: {ex.Message}"), true);
        }
        finally
        {
            // Runs on failure too, so the page never stays in the loading state.
            IsLoading = false;
            UndoSelectedCommand.NotifyCanExecuteChanged();
            UndoAllCommand.NotifyCanExecuteChanged();
        }
    }

    private ChangeRowViewModel NewRow(JournalEntry entry)
    {
        // The row gets the shared undo routine and a check that is false while any undo is
        // running.
        var row = new ChangeRowViewModel(entry, UndoRowAsync, () => !IsBusy);
        row.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(row.IsSelected)) UndoSelectedCommand.NotifyCanExecuteChanged(); };
        return row;
    }

    /// <summary>
    /// "Bugün" for today, "Dün" for yesterday, otherwise day, month name, year and weekday in the
    /// app culture.
    /// </summary>
    private static string DayHeader(DateTime day, DateTime today) =>
        day == today ? L.T("Bugün")
        : day == today.AddDays(-1) ? L.T("Dün")
        : day.ToString("d MMMM yyyy, dddd", L.Culture);

    private async Task UndoRowAsync(ChangeRowViewModel row)
    {
        // Undoing a change that lowers protection needs confirmation; a refusal returns before any
        // state changes.
        if (row.LowersProtection && !await _dialogs.ConfirmAsync(L.T("Geri al"),
                L.T($"«{row.Title}» geri alınırsa koruma azalır. Yine de geri alınsın mı?"), L.T("Geri al"), true))
            return;
        row.IsRunning = true;
        IsBusy = true;
        try
        {
            // The result message fills the banner, red when the undo failed.
            var result = await Task.Run(() => _engine.UndoAsync(row.Entry, CancellationToken.None));
            ShowBanner(result.Message, !result.Success);
        }
        finally
        {
            row.IsRunning = false;
            IsBusy = false;
        }
        // Reloads after the busy flags are cleared, so the new rows see the engine as idle.
        await LoadAsync();
    }

    /// <summary>
    /// Needs at least one row that is both ticked and undoable.
    /// </summary>
    private bool CanUndoSelected => CanRun && AllRows.Any(r => r.IsSelected && r.CanUndo);

    [RelayCommand(CanExecute = nameof(CanUndoSelected))]
    private Task UndoSelectedAsync() => UndoManyAsync(AllRows.Where(r => r.IsSelected && r.CanUndo).ToList());

    private bool CanUndoAll => CanRun && AllRows.Any(r => r.CanUndo);

    [RelayCommand(CanExecute = nameof(CanUndoAll))]
    private async Task UndoAllAsync()
    {
        var rows = AllRows.Where(r => r.CanUndo).ToList();
        // The confirmation is always asked. Rows come from AllRows, which is newest first,
        // matching the message.
        if (!await _dialogs.ConfirmAsync(UndoAllLabel, L.T($"{rows.Count} değişiklik en yeniden başlayarak geri alınacak."), UndoAllLabel, true))
            return;
        await UndoManyAsync(rows);
    }

    private async Task UndoManyAsync(IReadOnlyList<ChangeRowViewModel> rows)
    {
        // An empty list does nothing and leaves the banner untouched.
        if (rows.Count == 0) return;
        IsBusy = true;
        try
        {
            // Passes no progress reporter; entries are handed over newest first.
            var results = await Task.Run(() => _engine.UndoManyAsync(rows.Select(r => r.Entry), null, CancellationToken.None));
            var failed = results.Where(r => !r.Result.Success).ToList();
            // Example: 5 results with 2 failures reads "3 undone, 2 could not be undone" followed
            // by the first failure's message, in red.
            ShowBanner(failed.Count == 0
                ? L.T($"{results.Count} değişiklik geri alındı.")
                : L.T($"{results.Count - failed.Count} değişiklik geri alındı, {failed.Count} geri alınamadı: {failed[0].Result.Message}"),
                failed.Count > 0);
        }
        finally
        {
            IsBusy = false;
        }
        await LoadAsync();
    }

    private void ShowBanner(string message, bool error)
    {
        // The colour flag is set before the message so the banner is styled correctly when it
        // appears.
        IsErrorBanner = error;
        ErrorMessage = message;
    }

    /// <summary>
    /// Only the message is cleared; IsErrorBanner keeps its last value until the next banner.
    /// </summary>
    [RelayCommand]
    private void DismissError() => ErrorMessage = null;
}
