using Avalonia.Controls;

namespace Vallevan.App.Views;

// Moved out of ModuleView.Card.axaml.cs: repeat of the ctor in ModuleView.Actions.axaml.cs; left out of the build.
public partial class ModuleView : UserControl
{
    public ModuleView() => InitializeComponent();
}
