/*
 * Represents one shred-list row: a fixed path with observable detail and refusal state, whose
 * Remove command passes the row itself to the removal callback given at construction.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Vallevan.Core.Localization;

namespace Vallevan.App.ViewModels;

/// <summary>
/// One row of the shred list.
/// </summary>
public partial class ShredEntryViewModel : ObservableObject
{
    private readonly Action<ShredEntryViewModel> _remove;

    public ShredEntryViewModel(string path, Action<ShredEntryViewModel> remove)
    {
        Path = path;
        _remove = remove;
    }

    public string Path { get; }

    /// <summary>
    /// Begins as a localized "measuring" placeholder until something sets it.
    /// </summary>
    [ObservableProperty] public partial string Detail { get; set; } = L.T("Ölçülüyor…");
    [ObservableProperty] public partial bool IsRefused { get; set; }

    [RelayCommand]
    private void Remove() => _remove(this);
}
