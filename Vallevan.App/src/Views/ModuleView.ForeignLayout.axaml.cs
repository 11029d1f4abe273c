/*
 * Builds the module view in code as one horizontal row: a toggle button, then summary and platform
 * text, all bound to the data context.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Vallevan.App.Views;

public partial class ModuleView : UserControl
{
    /// <summary>
    /// Bindings resolve by property name at runtime, so renaming a bound property breaks them
    /// without a compile error.
    /// </summary>
    private void InitializeComponent()
    {
        Content = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                new Button
                {
                    [!Button.ContentProperty] = new Avalonia.Data.Binding("ActiveToggleLabel"),
                    [!Button.CommandProperty] = new Avalonia.Data.Binding("ActiveToggleCommand"),
                    [!ToolTip.TipProperty] = new Avalonia.Data.Binding("Summary"),
                    [!Avalonia.Automation.AutomationProperties.NameProperty] = new Avalonia.Data.Binding("Name"),
                },
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Avalonia.Data.Binding("Summary"),
                    Classes = { "small" },
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                },
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Avalonia.Data.Binding("Platform"),
                    Classes = { "small" },
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                },
            },
        };
    }
}
