/*
 * Exports this machine's installed-program set to a JSON file, reads such a file back into an
 * import plan grouped by status, and installs the chosen missing items through the module and the
 * engine. Every long operation goes through RunAsync, which sets IsWorking to disable the export,
 * import, install and selection commands, resets progress, creates the cancellation source that
 * Cancel uses, and turns cancellation or exceptions into an error notice. Import and
 * PreviewOwnListAsync both end in ShowPlan, which rebuilds Groups and the note lists and then
 * stores Plan. Install, select-all and select-none stay disabled until Plan is set, and install
 * results are matched back to their rows by ImportItem.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Vallevan.App.Services;
using Vallevan.Core.Engine;
using Vallevan.Core.Localization;
using Vallevan.Core.Migration;
using Vallevan.Core.Modules;
using Vallevan.Core.Modules.Common;

namespace Vallevan.App.ViewModels;

/// <summary>
/// View-model for the program migration module: export the installed set to
/// JSON here, import (and install) it there — the other machine may run
/// another distribution or Windows. The import tree is grouped by status; only
/// installable items carry a check box.
/// </summary>
public partial class ProgramMigrationViewModel : ViewModelBase
{
    public const string PageKey = "migration";

    private readonly ProgramMigrationModule _module;
    private readonly IDialogService _dialogs;
    private readonly CareEngine _engine;
    /// <summary>
    /// Exists only while RunAsync is running; it is null at other times, so Cancel then does
    /// nothing.
    /// </summary>
    private CancellationTokenSource? _cts;

    public ProgramMigrationViewModel(ProgramMigrationModule module, IDialogService dialogs, CareEngine engine)
    {
        _module = module;
        _dialogs = dialogs;
        _engine = engine;
    }

    public string Name => _module.Name;
    public string Description => _module.Description;
    public string CategoryName => _module.Category.DisplayName();
    public string IconKey => _module.Id;
    public string PrivacyNote => ProgramMigrationModule.PrivacyNote;

    /// <summary>
    /// Any Os value other than "windows" gets the APT, snap and flatpak text.
    /// </summary>
    public string ExportHint => _module.Migrator.Os == "windows"
        ? L.T("winget'in tanıdığı bütün programlar sürümleriyle yazılır; winget kaynaklarında olmayanlar \"elle kurulmalı\" olarak listelenir.")
        : L.T("Elle kurulmuş APT paketleri (kurulumla gelenler dışarıda bırakılarak), snap'ler ve flatpak uygulamaları dağıtım bilgisiyle yazılır.");

    /// <summary>
    /// Raising changes for IsBusy and re-querying CanExecute on these five commands is what greys
    /// them out while work runs.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsBusy)),
     NotifyCanExecuteChangedFor(nameof(ExportCommand), nameof(ImportCommand), nameof(InstallCommand), nameof(SelectAllCommand), nameof(SelectNoneCommand))]
    public partial bool IsWorking { get; private set; }

    public bool IsBusy => IsWorking;

    [ObservableProperty] public partial string? ProgressText { get; private set; }
    [ObservableProperty] public partial double ProgressValue { get; private set; }
    /// <summary>
    /// RunAsync sets this back to true on every run; only install switches to a determinate bar.
    /// </summary>
    [ObservableProperty] public partial bool ProgressIsIndeterminate { get; private set; } = true;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasNotice))]
    public partial string? Notice { get; private set; }

    [ObservableProperty] public partial bool NoticeIsError { get; private set; }
    public bool HasNotice => !string.IsNullOrEmpty(Notice);

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasExport))]
    public partial string? ExportSummary { get; private set; }

    public bool HasExport => !string.IsNullOrEmpty(ExportSummary);

    /// <summary>Notes of the exported list (elle kurulmalı — manual).</summary>
    public ObservableCollection<string> ExportNotes { get; } = [];

    /// <summary>The import tree: every program grouped by status.</summary>
    public ObservableCollection<ImportGroupViewModel> Groups { get; } = [];

    public ObservableCollection<string> PlanNotes { get; } = [];
    public ObservableCollection<string> ManualPrograms { get; } = [];

    /// <summary>The current plan (keeps the list it came from) — install uses it.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPlan)),
     NotifyCanExecuteChangedFor(nameof(InstallCommand), nameof(SelectAllCommand), nameof(SelectNoneCommand))]
    public partial ImportPlan? Plan { get; private set; }

    public bool HasPlan => Plan != null;

    [ObservableProperty] public partial string? PlanTitle { get; private set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasManual))]
    public partial int ManualCount { get; private set; }

    public bool HasManual => ManualCount > 0;

    /// <summary>
    /// Re-evaluated on each access, so it always reflects the current Groups.
    /// </summary>
    private IEnumerable<ImportItemViewModel> AllItems => Groups.SelectMany(g => g.Items);

    private bool CanStart => !IsWorking;

    [RelayCommand(CanExecute = nameof(CanStart))]
    private async Task ExportAsync()
    {
        // The suggested name is built from an empty list that carries only the OS, because the
        // real list has not been exported yet.
        string? path = await _dialogs.PickSaveFileAsync(
            L.T("Program listesini kaydet"),
            ProgramListFile.SuggestedFileName(new ProgramList { Os = _module.Migrator.Os }, DateTimeOffset.Now),
            ProgramListFile.FileTypeName, "json");
        // A null path means the dialog was cancelled, and nothing changes.
        if (path == null) return;

        await RunAsync(async ct =>
        {
            // Progress<T> posts its callbacks to the context it was created on, so ProgressText is
            // set on the UI thread even though the export runs on a worker.
            var progress = new Progress<string>(m => ProgressText = m + "…");
            ProgramList list = await Task.Run(() => _module.ExportAsync(progress, ct), ct);
            await ProgramListFile.WriteAsync(list, path, ct);

            // The notes are rebuilt only after the file was written; if writing throws, the
            // previous notes and summary stay.
            ExportNotes.Clear();
            foreach (string note in list.Notes) ExportNotes.Add(note);
            // At most 50 manual programs are listed; with 70, the last 20 get no line.
            foreach (ManualProgram manual in list.Manual.Take(50)) ExportNotes.Add(L.T($"Elle kurulmalı: {manual.Name}"));
            ExportSummary = $"{ProgramMigrationModule.Summary(list)} → {path}";
            SetNotice(L.T($"Liste kaydedildi: {Path.GetFileName(path)}. Yeni bilgisayarda Vallevan'ı açıp bu sayfadan içe aktarın."), false);
        }, L.T("Program listesi çıkarılıyor"));
    }

    [RelayCommand(CanExecute = nameof(CanStart))]
    private async Task ImportAsync()
    {
        string? path = await _dialogs.PickOpenFileAsync(L.T("Program listesini aç"), ProgramListFile.FileTypeName, "json");
        if (path == null) return;

        // The file is read before RunAsync, so an unreadable file shows a notice and leaves the
        // current tree and Plan untouched.
        ProgramListReadResult read = await Task.Run(() => ProgramListFile.Read(path));
        if (read.List == null)
        {
            SetNotice(read.Error ?? L.T("Dosya okunamadı."), true);
            return;
        }

        await RunAsync(async ct =>
        {
            ImportPlan plan = await Task.Run(() => _module.PlanAsync(read.List, ct), ct);
            ShowPlan(plan, read.Warnings);
        }, L.T("Bu bilgisayardaki programlar okunuyor"));
    }

    private void ShowPlan(ImportPlan plan, IReadOnlyList<string> warnings)
    {
        ProgramList list = plan.Source;
        // Prefers the readable OS name and falls back to the raw Os value.
        string os = list.OsName ?? list.Os;
        PlanTitle = L.T($"{os} · {list.CreatedAt.ToLocalTime():dd.MM.yyyy HH:mm} · {ProgramMigrationModule.Summary(list)}");

        Groups.Clear();
        // Groups follow the enum order of ImportStatus, and a status with no items gets no group;
        // any status outside the three named ones falls under the other-OS title.
        foreach (var group in plan.Items.GroupBy(i => i.Status).OrderBy(g => g.Key))
        {
            string title = group.Key switch
            {
                ImportStatus.Missing => L.T("Eksik — kurulabilir"),
                ImportStatus.Installed => L.T("Zaten kurulu"),
                ImportStatus.Unavailable => L.T("Bu sistemde kurulamaz"),
                _ => L.T("Başka işletim sisteminin programları"),
            };
            // Each rebuild creates new item view-models, so the earlier check marks and install
            // results are dropped.
            Groups.Add(new ImportGroupViewModel(title, [.. group.Select(i => new ImportItemViewModel(i))]));
        }

        PlanNotes.Clear();
        // Warnings from reading the file come before the plan's own notes.
        foreach (string n in warnings.Concat(plan.Notes)) PlanNotes.Add(n);
        ManualPrograms.Clear();
        foreach (ManualProgram manual in plan.Manual)
            ManualPrograms.Add(manual.Note == null ? manual.Name : $"{manual.Name} — {manual.Note}");
        ManualCount = plan.Manual.Count;

        // Plan is assigned after the collections are filled, so the commands it enables see the
        // full tree.
        Plan = plan;
        int missing = plan.Count(ImportStatus.Missing);
        // Even when nothing is missing, the notice is informational, not an error.
        SetNotice(missing > 0
            ? L.T($"{missing} program eksik; kurmak istediklerinizi seçip \"Seçilenleri kur\"a basın.")
            : L.T("Listedeki programların kurulabilecek hepsi bu bilgisayarda zaten var."), false);
    }

    /// <summary>Reads this machine's own export into the tree.</summary>
    internal Task PreviewOwnListAsync() => RunAsync(async ct =>
    {
        // Unlike ExportAsync, this calls the module directly, with no progress reporter and no
        // Task.Run.
        ProgramList list = await _module.ExportAsync(null, ct);
        ImportPlan plan = await _module.PlanAsync(list, ct);
        ShowPlan(plan, []);
    }, L.T("Örnek liste okunuyor"));

    private bool CanInstall => !IsWorking && Plan != null;

    [RelayCommand(CanExecute = nameof(CanInstall))]
    private async Task InstallAsync()
    {
        // An item must be both checked and selectable; selection commands keep non-selectable rows
        // unchecked only through SelectNone.
        List<ImportItemViewModel> chosen = [.. AllItems.Where(i => i.IsChecked && i.CanSelect)];
        if (chosen.Count == 0)
        {
            SetNotice(L.T("Kurulacak program seçilmedi."), true);
            return;
        }

        // With 30 chosen, the dialog lists 25 and adds "… ve 5 program daha".
        List<string> list = [.. chosen.Take(25).Select(i => $"• {i.Label} ({i.Item.Entry.Source})")];
        if (chosen.Count > 25) list.Add(L.T($"… ve {chosen.Count - 25} program daha"));

        List<string> warning = [];
        // The elevation warning appears only if the migrator says at least one chosen entry needs
        // it.
        if (chosen.Any(i => _module.Migrator.NeedsElevation(i.Item.Entry)))
            warning.Add(L.T("APT ve snap kurulumu yönetici parolası ister (bir kez)."));
        if (chosen.Any(i => i.Item.Entry.Source == "winget"))
            warning.Add(L.T("winget her paketin lisans sözleşmesini sizin adınıza kabul eder (--accept-package-agreements); makine geneli kurulan programlar ayrıca Windows onayı isteyebilir."));
        // This last warning is added for every install.
        warning.Add(L.T("Paketler en güncel sürümleriyle, internetten paket yöneticisi tarafından indirilir. Kurulanlar Değişiklikler'e yazılır; kaldırmak için Program Kaldırıcı'yı kullanın."));

        bool confirmed = await _dialogs.ConfirmAsync(
            L.T($"{chosen.Count} program kurulsun mu?"),
            string.Join("\n", list) + "\n\n" + string.Join("\n", warning),
            L.T("Kur"));
        if (!confirmed) return;

        await RunAsync(async ct =>
        {
            ProgressIsIndeterminate = false;
            // Results come back as ImportItem pairs, so this map is used to find the row that
            // shows each result.
            Dictionary<ImportItem, ImportItemViewModel> lookup = chosen.ToDictionary(c => c.Item);

            IReadOnlyList<(ImportItem Item, InstallResult Result)> results = await _module.InstallAsync(
                chosen.Select(c => c.Item).ToList(), _engine,
                new Progress<MigrationProgress>(p =>
                {
                    // With Done=2 and Total=5 the text reads "[3/5] … kuruluyor…" and the bar is
                    // at 40; Done reaching Total shows "Bitti", and a zero Total keeps the bar at
                    // 0 instead of dividing by zero.
                    ProgressText = p.Done >= p.Total ? L.T("Bitti") : L.T($"[{p.Done + 1}/{p.Total}] {p.Current.Entry.Label} kuruluyor…");
                    ProgressValue = p.Total == 0 ? 0 : 100.0 * p.Done / p.Total;
                }), ct);

            foreach ((ImportItem item, InstallResult result) in results)
            {
                // A result whose item is not in the map is skipped.
                if (lookup.TryGetValue(item, out ImportItemViewModel? vm)) vm.SetResult(result);
            }

            // The notice is marked as an error as soon as one install failed.
            int ok = results.Count(r => r.Result.Success);
            SetNotice(ok == results.Count
                ? L.T($"{ok} program kuruldu.")
                : L.T($"{ok} program kuruldu, {results.Count - ok} kurulamadı (nedenleri satırlarda)."), ok < results.Count);
        }, L.T("Kuruluyor"));
    }

    [RelayCommand(CanExecute = nameof(CanInstall))]
    private void SelectAll()
    {
        // Only selectable rows are checked, while SelectNone clears every row.
        foreach (ImportItemViewModel i in AllItems.Where(i => i.CanSelect)) i.IsChecked = true;
    }

    [RelayCommand(CanExecute = nameof(CanInstall))]
    private void SelectNone()
    {
        foreach (ImportItemViewModel i in AllItems) i.IsChecked = false;
    }

    [RelayCommand]
    private void Cancel() => _cts?.Cancel();

    [RelayCommand]
    private void DismissNotice() => Notice = null;

    /// <summary>
    /// Wraps one unit of work: sets busy and progress state, supplies the token, and reports
    /// failures as notices. It always restores idle state afterwards.
    /// </summary>
    private async Task RunAsync(Func<CancellationToken, Task> work, string progressText)
    {
        IsWorking = true;
        ProgressIsIndeterminate = true;
        ProgressValue = 0;
        ProgressText = progressText + "…";
        // Clearing the old notice first means only the outcome of this run is shown.
        Notice = null;
        _cts = new CancellationTokenSource();

        try
        {
            await work(_cts.Token);
        }
        catch (OperationCanceledException)
        {
            // The same message is used for any cancelled run, not only installs.
            SetNotice(L.T("Durduruldu; o ana kadar kurulanlar Değişiklikler'de."), true);
        }
        catch (Exception ex)
        {
            // GetBaseException shows the innermost cause instead of a wrapper message.
            SetNotice(ex.GetBaseException().Message, true);
        }
        finally
        {
            // Disposing and nulling here makes a later Cancel a no-op, and resetting IsWorking
            // re-enables the commands.
            _cts.Dispose();
            _cts = null;
            IsWorking = false;
            ProgressText = null;
        }
    }

    /// <summary>
    /// Sets the text and its error flag together so the view never pairs a new message with the old
    /// styling.
    /// </summary>
    private void SetNotice(string text, bool error)
    {
        Notice = text;
        NoticeIsError = error;
    }
}
