using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Vallevan.App.Views;

public partial class CrashHistoryView : UserControl
{
    /// <summary>
    /// View for the crash and startup history screen; bindings resolve against
    /// CrashHistoryViewModel.
    /// </summary>
    public CrashHistoryView()
    {
        // Loads the AXAML layout; must run before any named control is touched.
        InitializeComponent();
    }
}
