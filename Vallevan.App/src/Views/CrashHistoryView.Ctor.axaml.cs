/*
 * Loads the control's markup, then replaces its templates with code-built ones: crash rows become
 * entries, and the bar list gets its own panel and bar items.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;

namespace Vallevan.App.Views;

public partial class CrashHistoryView : UserControl
{
    public CrashHistoryView()
    {
        InitializeComponent();
        // The row, bar and bar-panel templates are built in code (CrashHistoryView.Rows.axaml.cs, .axaml.generated.cs).
        DataTemplates.Clear();
        DataTemplates.Add(new FuncDataTemplate<ViewModels.CrashRowViewModel>((_, _) => BuildCrashEntry()));
        // BootBarList is set up by InitializeComponent, so these assignments must come after that
        // call.
        BootBarList.ItemsPanel = new FuncTemplate<Panel?>(BuildBarPanel);
        BootBarList.ItemTemplate = new FuncDataTemplate<ViewModels.BootBarViewModel>((_, _) => BuildHistoryBar());
    }
}
