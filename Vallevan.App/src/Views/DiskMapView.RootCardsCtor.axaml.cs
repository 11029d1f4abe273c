/*
 * Builds the disk map control by loading the layout declared in its markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Vallevan.App.ViewModels;

namespace Vallevan.App.Views;

public partial class DiskMapView : UserControl
{
    public DiskMapView()
    {
        // Child controls from the markup exist only after this call returns.
        InitializeComponent();
    }
}
