using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Util;

namespace Vallevan.App.ViewModels;

/// <summary>
/// A module row on the dashboard. It shows the module's scan status and summary.
/// Once the scan has finished, the row can be ticked for the batch apply.
/// </summary>
public partial class DashboardModuleRowViewModel : ViewModelBase
{
    public DashboardModuleRowViewModel(ICareModule module, Action<DashboardModuleRowViewModel> open)
    {
        Module = module;
        IconKey = module.Id;
        OpenCommand = new RelayCommand(() => open(this));
    }

    /// <summary>The module this row represents.</summary>
    public ICareModule Module { get; }

    public string Name => Module.Name;
    public string CheckName => $"{L.T("Onarıma dahil et")}: {Name}";
    public string CategoryName => Module.Category.DisplayName();
    public string IconKey { get; }

    /// <summary>Passes this row to the open callback.</summary>
    public IRelayCommand OpenCommand { get; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsPending), nameof(IsScanning), nameof(IsDone), nameof(IsFailed))]
    private RowStatus _status = RowStatus.Pending;

    /// <summary>The scan's findings once finished or failed; null until a result is applied.</summary>
    public ScanResult? Result { get; private set; }

    [ObservableProperty]
    private string? _message;

    [ObservableProperty]
    private string _summaryText = L.T("Bekliyor");

    /// <summary>Whether this row is queued for the batch apply.</summary>
    [ObservableProperty]
    private bool _isChecked;

    /// <summary>Whether the row can be queued. Rows with nothing fixable can't.</summary>
    [ObservableProperty]
    private bool _canCheck;

    public bool IsPending => Status == RowStatus.Pending;
    public bool IsScanning => Status == RowStatus.Scanning;
    public bool IsDone => Status == RowStatus.Done;
    public bool IsFailed => Status == RowStatus.Failed;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasFixNote))]
    private string? _fixNote;

    public bool HasFixNote => !string.IsNullOrEmpty(FixNote);

    /// <summary>
    /// Result raises no change notification, so these derived values only update when other bound
    /// properties refresh.
    /// </summary>
    public int FindingCount => Result?.Findings.Count ?? 0;
    public long TotalBytes => Result?.TotalBytes ?? 0;

    /// <summary>Findings the batch apply would act on (fixable and selected by default).</summary>
    public IReadOnlyList<Finding> FixableFindings => Result == null
        ? new List<Finding>()
        : Result.Findings.Where(f => f.SelectedByDefault && f.CanFix).ToList();

    public int FixableCount => FixableFindings.Count;
    public long FixableBytes => FixableFindings.Sum(f => f.SizeBytes);
    public int ElevationCount => FixableFindings.Count(f => f.RequiresElevation);

    public void ApplyResult(ScanResult result)
    {
        // Result must be set first, because FixableCount below reads it to decide whether the row
        // can be ticked.
        Result = result;
        Message = null;
        if (result.Failed)
        {
            Status = RowStatus.Failed;
            SummaryText = result.Error ?? L.T("Tarama başarısız");
            CanCheck = false;
            // Failed rows are unticked so the batch apply skips them.
            IsChecked = false;
            return;
        }

        Status = RowStatus.Done;
        // This counts every finding, not only fixable ones, so the summary can show findings even
        // when the row cannot be ticked.
        var fixable = result.Findings.Count;
        SummaryText = fixable == 0
            ? L.T("Sorun bulunamadı")
            : result.TotalBytes > 0
                ? $"{fixable} {L.T("bulgu")} · {SizeFormatter.Format(result.TotalBytes)}"
                : $"{fixable} {L.T("bulgu")}";
        // Only findings that are both fixable and selected by default count here. For example,
        // five findings with two such ones give 2.
        var selectable = FixableCount;
        CanCheck = Module.SupportsFix && selectable > 0;
        // A checkable row starts ticked. Otherwise it is unticked, which also clears any earlier
        // tick on a rescan.
        IsChecked = CanCheck;
    }
}
