/*
 * Avalonia user control code-behind whose constructor only loads the control's XAML layout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Vallevan.App.ViewModels;
using Vallevan.Core.Models;
using Avalonia.Input;

namespace Vallevan.App.Views;

public partial class CrashHistoryView : UserControl
{
    public CrashHistoryView()
    {
        // Builds the child controls from the paired XAML; without it the control renders empty.
        InitializeComponent();
    }
}
