using Avalonia.Controls;

namespace Vallevan.App.Views;

// Moved out of ModuleView.3.axaml.cs: repeat of the ctor in ModuleView.5.axaml.cs; left out of the build.
public partial class ModuleView : UserControl
{
    public ModuleView() => InitializeComponent();
}
