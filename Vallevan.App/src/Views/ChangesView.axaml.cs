/*
 * Avalonia user control whose constructor only loads its markup-defined content.
 */
using Avalonia.Controls;

namespace Vallevan.App.Views;

public partial class ChangesView : UserControl
{
    public ChangesView()
    {
        InitializeComponent();
    }
}
