/*
 * Wraps import items for a selectable list and groups them under headers. An item starts checked
 * only when it can be installed. SetResult turns an install result into shown text and an error
 * flag. A successful install marks the item done and unchecks it, which also makes it
 * unselectable.
 */
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Vallevan.Core.Migration;
using static Vallevan.Core.Localization.L;

namespace Vallevan.App.ViewModels;

/// <summary>Bir import listesindeki tek öge.</summary>
public partial class ImportItemViewModel : ObservableObject
{
    public ImportItemViewModel(ImportItem item)
    {
        Item = item;
        IsChecked = item.CanInstall;
    }

    public ImportItem Item { get; }

    public string Label => Item.Entry.Label;

    /// <summary>Kimlik + kaynak + sürüm + kanal + not → liste altyazısı.</summary>
    public string Detail => string.Join(" · ",
        new[]
        {
            Item.Entry.Label != Item.Entry.Id ? Item.Entry.Id : null,
            Item.Entry.Source,
            Item.Entry.Version is { } v ? T($"listede {v}") : null,
            Item.Entry.Channel,
            Item.Entry.Classic ? T("klasik") : null,
            Item.Note
        }.Where(x => x != null));

    /// <summary>
    /// After a successful install the item stays unselectable even though CanInstall is still true;
    /// Done notifies this property when it changes.
    /// </summary>
    public bool CanSelect => Item.CanInstall && !Done;

    [ObservableProperty]
    private bool _isChecked;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanSelect))]
    public partial bool Done { get; private set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasResult))]
    public partial string? ResultText { get; private set; }

    [ObservableProperty]
    public partial bool ResultIsError { get; private set; }

    public bool HasResult => !string.IsNullOrEmpty(ResultText);

    public void SetResult(InstallResult r)
    {
        // On success the localized fixed label replaces the result's Message; on failure an empty
        // Message leaves HasResult false.
        ResultText = r.Success ? T("Kuruldu") : r.Message;
        ResultIsError = !r.Success;
        // A failed result leaves Done and IsChecked unchanged, so the item can be picked again.
        if (r.Success) { Done = true; IsChecked = false; }
    }
}

/// <summary>Bir başlık altında toplanan ögeler.</summary>
public sealed class ImportGroupViewModel
{
    public ImportGroupViewModel(string header, IReadOnlyList<ImportItemViewModel> items)
    {
        Header = header;
        Items = items;
    }

    public string Header { get; }

    /// <summary>Öge sayısı.</summary>
    public string CountText => Items.Count.ToString();

    public IReadOnlyList<ImportItemViewModel> Items { get; }
}
