using Avalonia.Controls;

namespace Vallevan.App.Views;

public partial class DiskMapView : UserControl
{
    /// <summary>
    /// Each new view starts with an empty VirtualizingStackPanel as its content.
    /// </summary>
    public DiskMapView() => Content = new VirtualizingStackPanel();
}
