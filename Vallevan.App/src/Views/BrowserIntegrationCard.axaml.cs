using Avalonia.Controls;

namespace Vallevan.App.Views;
public partial class BrowserIntegrationCard : UserControl
{
    /// <summary>
    /// Loads the markup; bindings expect a BrowserIntegrationViewModel as DataContext.
    /// </summary>
    public BrowserIntegrationCard() => InitializeComponent();
}
