/*
 * Loads the window's XAML layout and closes the window with a boolean result telling whoever
 * opened it whether to proceed.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using CommunityToolkit.Mvvm.ComponentModel;
using Vallevan.App.Resources;
using Vallevan.App.ViewModels;
using Vallevan.Core.Removal;

namespace Vallevan.App.Views;

public partial class RemovalWizardWindow : Window
{
    public RemovalWizardWindow() { InitializeComponent(); }

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);

    /// <summary>
    /// A ShowDialog caller awaiting a bool receives false here and true from Execute.
    /// </summary>
    private void Close_Click(object? sender, RoutedEventArgs e) => Close(false);
    private void Execute_Click(object? sender, RoutedEventArgs e) => Close(true);
}
