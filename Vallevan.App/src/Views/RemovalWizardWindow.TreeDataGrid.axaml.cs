/*
 * Binds the removal wizard window to its view model, which closes the window through a callback
 * and is told through OnPaneClosed once it has closed.
 */
using System;
using Avalonia.Controls;
using Vallevan.ViewModels;

namespace Vallevan.App.Views;

public partial class RemovalWizardWindow : Window
{
    private readonly RemovalWizardViewModel _vm;

    public RemovalWizardWindow(RemovalWizardViewModel vm)
    {
        _vm = vm;
        DataContext = _vm;
        InitializeComponent();
        // Plain assignment, so this window's callback replaces any earlier one.
        _vm.CloseRequested = () => Close();
        Closed += OnClosed;
    }

    private void OnClosed(object? sender, EventArgs e) => _vm.OnPaneClosed();
}
