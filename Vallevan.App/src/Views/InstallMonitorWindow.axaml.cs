using Vallevan.App.ViewModels;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace Vallevan.App.Views;

/// <summary>
/// Kurulum sihirbazı çalışırken açılan izleme penceresi. Pencere kapatılırsa
/// ViewModel üzerinden izleme iptal edilir — kurulum arka planda sürer ama
/// kayıt (journal delta) tutulmaz.
/// </summary>
public partial class InstallMonitorWindow : Window
{
    public InstallMonitorWindow() => InitializeComponent();

    /// <summary>
    /// DataContext is set before wiring events so compiled bindings resolve against this view
    /// model.
    /// </summary>
    public InstallMonitorWindow(InstallMonitorViewModel viewModel) : this()
    {
        DataContext = viewModel;
        viewModel.CloseRequested += Close;
        // Closing the window by any route, including the close button or CloseRequested, cancels
        // monitoring; the installer itself keeps running.
        Closed += (_, _) => viewModel.Cancel();
    }
}
