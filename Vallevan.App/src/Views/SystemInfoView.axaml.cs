using Avalonia.Controls;

namespace Vallevan.App.Views;

/// <summary>Read-only dashboard for the hardware inventory.</summary>
public partial class SystemInfoView : UserControl
{
    public SystemInfoView()
    {
        // Loads the controls declared in SystemInfoView.axaml before any binding resolves.
        InitializeComponent();
    }
}
