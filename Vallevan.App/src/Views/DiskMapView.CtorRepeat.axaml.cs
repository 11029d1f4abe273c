/*
 * Avalonia user control code-behind whose constructor builds the XAML-declared layout.
 */
using Avalonia.Controls;

namespace Vallevan.App.Views;

public partial class DiskMapView : UserControl
{
    public DiskMapView()
    {
        // Runs first so XAML-defined child controls exist before any use.
        InitializeComponent();
    }
}
