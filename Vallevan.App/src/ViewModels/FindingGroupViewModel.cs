/*
 * Groups findings under one name behind a tri-state check box. The box is true when every fixable
 * finding is selected, null when only some are, and false when none are or none are fixable.
 * Toggling the box pushes selection down to the children, and a child's change pulls the box state
 * back up through Recompute. Both paths then raise SelectionChanged. The _updating flag keeps the
 * two directions from triggering each other. Count and size texts are fixed at construction.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Vallevan.App.ViewModels;

using Vallevan.Core.Localization;
using Vallevan.Core.Util;

public partial class FindingGroupViewModel : ViewModelBase
{
    /// <summary>
    /// True while this class is itself writing child selections or IsChecked. The handlers return
    /// early while it is set, so a bulk change recomputes once instead of once per child.
    /// </summary>
    private bool _updating;

    public FindingGroupViewModel(string name, IEnumerable<FindingViewModel> findings)
    {
        Name = name;
        Findings = new ObservableCollection<FindingViewModel>(findings);

        // Every finding reports its selection changes here, even findings that cannot be fixed.
        foreach (var finding in Findings)
            finding.SelectionChanged += _ =>
            {
                OnChildSelectionChanged();
            };

        var size = Findings.Sum(f => f.Finding.SizeBytes);
        var count = Findings.Count;

        CountText = L.T($"{count} öğe");
        SizeText = size > 0 ? SizeFormatter.Format(size) : "";
        HasSize = size > 0;
        HasFixable = Findings.Any(f => f.CanFix);

        Recompute();
    }

    public string Name { get; }
    public string ExpandName => L.T($"Grubu göster / gizle: {Name}");

    public string CheckName => L.T($"Gruptakilerin hepsini seç: {Name}");
    public ObservableCollection<FindingViewModel> Findings { get; }
    public string CountText { get; }
    public string SizeText { get; }
    public bool HasSize { get; }
    public bool HasFixable { get; }

    [ObservableProperty] private bool? _isChecked;

    partial void OnIsCheckedChanged(bool? oldValue, bool? newValue)
    {
        if (_updating)
            return;

        // Only a move to false clears the selection. A click from the mixed state selects
        // everything: null to false still gives toSelect = true.
        var toSelect = oldValue is null || newValue == true;

        _updating = true;
        // Findings that cannot be fixed are skipped, so their selection is never changed by the
        // group box.
        foreach (var f in Findings.Where(f => f.CanFix))
            f.IsSelected = toSelect;
        _updating = false;

        Recompute();
        SelectionChanged?.Invoke();
    }


    [ObservableProperty] private bool _isExpanded = true;
    [ObservableProperty] private bool _isVisible = true;

    public event Action? SelectionChanged;

    private void OnChildSelectionChanged()
    {
        if (_updating)
            return;

        Recompute();
        SelectionChanged?.Invoke();
    }

    private void Recompute()
    {
        var fixable = Findings.Where(f => f.CanFix).ToList();

        // Example: three fixable findings with two selected gives null. With all three selected it
        // gives true, and with none selected it gives false.
        bool? value = fixable.Count == 0
            ? false
            : fixable.All(f => f.IsSelected)
                ? true
                : fixable.Any(f => f.IsSelected)
                    ? null
                    : false;

        // Setting IsChecked runs OnIsCheckedChanged. Raising the flag makes that handler return,
        // so the recomputed state is not pushed back onto the children. Restoring the saved value
        // keeps any outer caller's flag intact.
        var wasUpdating = _updating;
        _updating = true;
        IsChecked = value;
        _updating = wasUpdating;
    }

    /// <summary>
    /// Unlike the check box path, this does not raise SelectionChanged.
    /// </summary>
    public void SetAll(bool selected)
    {
        _updating = true;
        foreach (var f in Findings.Where(f => f.CanFix))
            f.IsSelected = selected;
        _updating = false;

        Recompute();
    }

    /// <summary>
    /// The group stays visible if at least one finding matches. A null or blank filter shows
    /// everything.
    /// </summary>
    public void ApplyFilter(string? filter)
    {
        var any = false;
        foreach (var f in Findings)
        {
            f.IsVisible = f.Matches(filter);
            any |= f.IsVisible;
        }

        IsVisible = any;
    }
}
