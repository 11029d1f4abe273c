using CommunityToolkit.Mvvm.ComponentModel;

namespace Vallevan.App.ViewModels;

/// <summary>Base of every page and row view model: property change notification (ViewLocator matches on it).</summary>
public abstract class ViewModelBase : ObservableObject;
