using CommunityToolkit.Mvvm.ComponentModel;
using Vallevan.Core.Localization;

namespace Vallevan.App.ViewModels;

/// <summary>Modül listesindeki bir onay kutusu.</summary>
public partial class ModuleToggleViewModel : ObservableObject
{
    public ModuleToggleViewModel(string id, string name, string category, bool isDefault, bool isChecked)
    {
        Id = id;
        Name = name;
        Category = category;
        IsDefault = isDefault;
        // The checked state is independent of IsDefault, so a default module can start unchecked.
        IsChecked = isChecked;
    }

    public string Id { get; }

    public string Name { get; }

    public string Category { get; }

    /// <summary>Varsayılan olarak dahil olan modül.</summary>
    public bool IsDefault { get; }

    /// <summary>Satırın altında görünen ek: kategori; varsayılan modüllerde
    /// "varsayılan olarak dahil" notuyla birlikte.</summary>
    public string Hint => IsDefault
        ? L.T($"{Category} · varsayılan olarak dahil")
        : Category;

    /// <summary>
    /// Generated property notifies bindings when the user toggles the box.
    /// </summary>
    [ObservableProperty]
    public partial bool IsChecked { get; set; }
}
