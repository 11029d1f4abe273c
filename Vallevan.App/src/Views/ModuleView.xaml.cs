/*
 * Builds a user control whose content comes from its paired XAML, loaded on construction.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Vallevan.App.Views;

public partial class ModuleView : UserControl
{
    public ModuleView()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
