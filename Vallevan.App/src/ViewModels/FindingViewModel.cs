/*
 * Presents one finding for display. It formats the finding's size, item count, time, severity and
 * item list. It builds one action wrapper per action, all sharing the same run and can-run
 * delegates. It also tracks selection, visibility and item expansion. Every IsSelected change
 * raises SelectionChanged with this instance, which FindingGroupViewModel subscribes to in order
 * to update its tri-state box.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Vallevan.Core.Modules;

namespace Vallevan.App.ViewModels;

using Vallevan.Core.Localization;
using Vallevan.Core.Util;
using System.Globalization;

public partial class FindingViewModel : ViewModelBase
{
    /// <summary>
    /// Read on each access, so a culture change applies to the next filter match.
    /// </summary>
    static CompareInfo Compare => L.Culture.CompareInfo;

    public FindingViewModel(
        Finding finding,
        IReadOnlyList<FindingAction> actions,
        Func<FindingActionViewModel, Task> runAction,
        Func<bool> canRunAction)
    {
        Finding = finding;
        // A finding that cannot be fixed never starts selected, even if it is marked as selected
        // by default. This assignment runs before anyone can subscribe, so it raises no
        // SelectionChanged.
        IsSelected = finding.SelectedByDefault && finding.CanFix;

        // ToList creates the wrappers once. Each action therefore keeps one command and one
        // IsRunning state for as long as this finding exists.
        Actions = actions
            .Select(a => new FindingActionViewModel(a, this, runAction, canRunAction))
            .ToList();
    }

    public Finding Finding { get; }
    public string Title => Finding.Title;
    public string Detail => Finding.Detail;
    public bool HasDetail => !string.IsNullOrWhiteSpace(Finding.Detail);
    public string Path => Finding.Path;
    public bool HasPath => !string.IsNullOrWhiteSpace(Finding.Path);
    public bool HasSize => Finding.SizeBytes > 0;
    public string SizeText => HasSize ? SizeFormatter.Format(Finding.SizeBytes) : "";
    /// <summary>
    /// The count shows only for two or more items; a count of 0 or 1 hides it.
    /// </summary>
    public bool HasItemCount => Finding.ItemCount > 1;
    public string ItemCountText => L.T($"{Finding.ItemCount:N0} öğe");

    /// <summary>
    /// Empty when the finding has no timestamp.
    /// </summary>
    public string TimestampText => Finding.Timestamp is { } t ? TimeFormatter.Relative(t) : "";

    public bool RequiresElevation => Finding.RequiresElevation;
    public bool CanFix => Finding.CanFix;

    public IReadOnlyList<string> Items => Finding.Items;
    public bool HasItems => Finding.Items.Count > 0;
    public string ItemsHeader => L.T($"Ayrıntı ({Finding.Items.Count})");

    public IReadOnlyList<FindingActionViewModel> Actions { get; }
    public bool HasActions => Actions.Count > 0;

    public ExplanationViewModel? Explanation { get; init; }
    public bool HasExplanation => Explanation is not null;


    /// <summary>
    /// Info, and any other value not listed, falls to the default label.
    /// </summary>
    public string SeverityText => Finding.Severity switch
    {
        Severity.Low    => L.T("Düşük"),
        Severity.Medium => L.T("Orta"),
        Severity.High   => L.T("Yüksek"),
        _               => L.T("Bilgi"),
    };

    public string SeverityName => L.T($"Önem: {SeverityText}");

    public string CheckName => L.T($"Seç: {Title}");

    public bool IsInfo   => Finding.Severity == Severity.Info;
    public bool IsLow    => Finding.Severity == Severity.Low;
    public bool IsMedium => Finding.Severity == Severity.Medium;
    public bool IsHigh   => Finding.Severity == Severity.High;

    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private bool _isVisible = true;
    [ObservableProperty] private bool _showItems;

    public event Action<FindingViewModel>? SelectionChanged;

    [RelayCommand]
    private void ToggleItems() => ShowItems = !ShowItems;

    /// <summary>
    /// A null or whitespace filter matches everything. Otherwise this does a case-insensitive
    /// substring search over title, detail, path and group, stopping at the first hit.
    /// </summary>
    public bool Matches(string? filter)
    {
        if (string.IsNullOrWhiteSpace(filter))
            return true;

        return Contains(Finding.Title, filter)
            || Contains(Finding.Detail, filter)
            || Contains(Finding.Path, filter)
            || Contains(Finding.Group, filter);
    }
    

    /// <summary>
    /// Null fields never match. IndexOf returns -1 when the text is absent, so &gt;= 0 means it was
    /// found anywhere. An empty filter never reaches here because Matches returns first.
    /// </summary>
    static bool Contains(string? text, string filter)
        => text is not null && Compare.IndexOf(text, filter, CompareOptions.IgnoreCase) >= 0;

    /// <summary>
    /// Raised on every change, including changes made by the group's bulk loops. The group ignores
    /// those through its _updating flag.
    /// </summary>
    partial void OnIsSelectedChanged(bool value) => SelectionChanged?.Invoke(this);
}
