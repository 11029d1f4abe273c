/*
 * Builds the pieces for showing a row of action buttons: a horizontal stack panel to lay the items
 * out and a data template that makes one compact button per item, with its style class, content,
 * command and tooltip bound to the item's IsDanger, Label, RunCommand and Tip.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Threading;
using Vallevan.App.ViewModels;
namespace Vallevan.App.Views
{
    public partial class ModuleView : UserControl
    {
        private static readonly FuncTemplate<Panel?> ActionsPanelTemplate =
            new FuncTemplate<Panel?>(CreateActionsPanel);

        /// <summary>
        /// The item and namespace arguments are ignored, so the bindings resolve against the
        /// button's DataContext rather than the passed item.
        /// </summary>
        private static readonly FuncDataTemplate<object> ActionButtonTemplate =
            new FuncDataTemplate<object>((_, _) => CreateActionButton());

        public ModuleView()
        {
            InitializeComponent();
        }

        private static Panel CreateActionsPanel()
        {
            return new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6
            };
        }

        private static Control CreateActionButton()
        {
            var button = new Button();
            button.Classes.Add("compact");
            // The "danger" class is applied only while IsDanger evaluates to true, so it is added
            // and removed as that value changes.
            button.BindClass("danger", new Binding("IsDanger"), null);
            button.Bind(ContentControl.ContentProperty, new Binding("Label"));
            button.Bind(Button.CommandProperty, new Binding("RunCommand"));
            button.Bind(ToolTip.TipProperty, new Binding("Tip"));
            return button;
        }
    }
}
