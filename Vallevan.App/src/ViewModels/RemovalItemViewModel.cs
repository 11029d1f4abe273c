using CommunityToolkit.Mvvm.ComponentModel;
using Vallevan.Core.Localization;
using Vallevan.Core.Util;
using Vallevan.Windows.Removal;

namespace Vallevan.App.ViewModels;

/// <summary>
/// Kaldırma listesindeki bir öğenin arayüz sarmalayıcısı (<paramref name="changed"/>: üst VM'in
/// seçim sayacını güncelleyebilmesi için seçim değiştiğinde çağrılır).
/// </summary>
public partial class RemovalItemViewModel : ObservableObject
{
    private readonly Action _changed;

    public RemovalItemViewModel(RemovalItem item, Action changed)
    {
        Item = item;
        _changed = changed;
        // Every item starts ticked. The generated setter calls _changed here because the value
        // moves from false to true, so _changed must be assigned first or this line would invoke
        // null.
        IsSelected = true;
    }

    public RemovalItem Item { get; }

    /// <summary>Registry değerlerinde (yolu, değer adıyla birleşik); diğerlerinde yol.</summary>
    public string Location => Item.Kind == RemovalItemKind.RegistryValue
        ? Item.Location + " → " + (string.IsNullOrEmpty(Item.ValueName) ? L.T("(varsayılan)") : Item.ValueName)
        : Item.Location;

    public string Reason => Item.Reason;

    /// <summary>Dosyalarda boyut (bilgi amaçlı).</summary>
    public string? SizeText => Item.SizeBytes > 0 ? SizeFormatter.Format(Item.SizeBytes) : null;

    /// <summary>
    /// This must agree with SizeText. A size of zero or below shows no size at all.
    /// </summary>
    public bool HasSize => Item.SizeBytes > 0;

    /// <summary>Dokunmak için yönetici gerekiyorsa.</summary>
    public bool NeedsAdmin => Item.RequiresElevation;

    [ObservableProperty] private bool _isSelected;

    /// <summary>
    /// This also fires once from the constructor, so the parent's callback runs for each item as it
    /// is created.
    /// </summary>
    partial void OnIsSelectedChanged(bool value) => _changed();
}

/// <summary>Kind'a göre gruplanmış kaldırma listesinin bir parçası.</summary>
public sealed class RemovalGroupViewModel
{
    public RemovalGroupViewModel(string title, IReadOnlyList<RemovalItemViewModel> items)
    {
        Title = title;
        Items = items;
    }

    public string Title { get; }
    public IReadOnlyList<RemovalItemViewModel> Items { get; }

    /// <summary>"Diskteki Dosyalar (12)" gibi kısa başlık.</summary>
    public string Header => $"{Title} ({Items.Count})";
}
