using Avalonia.Controls;
using Vallevan.App.ViewModels;

namespace Vallevan.App.Views;

/// <summary>The wizard window over its view model; the layout is built by <c>BuildLayout</c>.</summary>
public partial class RemovalWizardWindow
{
    /// <param name="autoStart">The request came confirmed (<c>--onayli</c>): removal starts on open, asking only for
    /// the elevation the plan needs; otherwise the wizard waits for the user's Kaldır.</param>
    public RemovalWizardWindow(RemovalWizardViewModel viewModel, bool autoStart)
    {
        DataContext = viewModel;
        BuildLayout(this);
        Opened += async (_, _) => await viewModel.InitializeAsync(autoStart: autoStart);
    }
}
