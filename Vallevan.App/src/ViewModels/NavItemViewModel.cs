using CommunityToolkit.Mvvm.ComponentModel;
using Vallevan.Core.Modules;

namespace Vallevan.App.ViewModels;

/// <summary>A sidebar entry that selects a page by key.</summary>
public partial class NavItemViewModel : ViewModelBase
{
    public NavItemViewModel(string key, string title, string iconKey, ICareModule? module = null)
    {
        Key = key;
        Title = title;
        IconKey = iconKey;
        Module = module;
    }

    /// <summary>Navigation target: "home", a scan feature key, or a built-in page.</summary>
    public string Key { get; }
    public string Title { get; }

    /// <summary>Resource key of the item's icon.</summary>
    public string IconKey { get; }

    /// <summary>The module this entry opens, if any.</summary>
    public ICareModule? Module { get; }

    /// <summary>
    /// Set by the sidebar when this entry becomes the current page.
    /// </summary>
    [ObservableProperty] private bool _isSelected;

    /// <summary>
    /// Setting Badge also raises HasBadge, so the view hides or shows the chip without a separate
    /// notification.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasBadge))]
    private string? _badge;

    [ObservableProperty] private string? _badgeDescription;

    /// <summary>The badge reports issues that were found.</summary>
    [ObservableProperty] private bool _badgeIsError;

    /// <summary>The badge means nothing was found.</summary>
    [ObservableProperty] private bool _badgeIsClean;

    /// <summary>
    /// Recomputed only when Badge changes, which the attribute on Badge announces; a null or empty
    /// badge hides the chip.
    /// </summary>
    public bool HasBadge => !string.IsNullOrEmpty(Badge);
}
