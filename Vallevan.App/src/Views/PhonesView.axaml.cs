/*
 * Avalonia user control whose constructor builds its layout from XAML.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Vallevan.App.Views;

public partial class PhonesView : UserControl
{
    public PhonesView()
    {
        // Loads the paired XAML, so named child controls exist only after this call.
        InitializeComponent();
    }
}
