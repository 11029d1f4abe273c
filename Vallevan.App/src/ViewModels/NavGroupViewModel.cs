namespace Vallevan.App.ViewModels;

/// <summary>A sidebar section: a small caption followed by its entries.</summary>
public sealed class NavGroupViewModel
{
    /// <summary>
    /// The list is kept as given, not copied; the group never adds or removes entries itself.
    /// </summary>
    public NavGroupViewModel(string header, IReadOnlyList<NavItemViewModel> items)
    {
        Header = header;
        Items = items;
    }

    public string Header { get; }
    public IReadOnlyList<NavItemViewModel> Items { get; }
}
