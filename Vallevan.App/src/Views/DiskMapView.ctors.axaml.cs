using Avalonia.Controls;

namespace Vallevan.App.Views;

// Moved out of DiskMapView.axaml.cs and DiskMapView.Rows.axaml.cs: repeats of the constructor, which
// DiskMapView.Layout.axaml.cs builds in code (it also subscribes the map's TileContextRequested); left out of the build.
public partial class DiskMapView : UserControl
{
    /// <summary>
    /// Subscribes to the map's own tile event, so the menu is built per right-click instead of
    /// being declared once in markup.
    /// </summary>
    public DiskMapView()
    {
        InitializeComponent();
        Map.TileContextRequested += OnTileContextRequested;
    }

    public DiskMapView()
    {
        InitializeComponent();
    }
}
