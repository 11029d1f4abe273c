/*
 * Builds one download entry in code as a three-column grid: a selection checkbox, the item name
 * and a size label. Each binding has only a path, so it reads from the DataContext the row
 * inherits, which must offer IsSelected, Name and SizeText.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Vallevan.App.ViewModels;

namespace Vallevan.App.Views;

public partial class DownloadsView : UserControl
{
    public DownloadsView()
    {
        InitializeComponent();
    }

    private static Grid BuildDownloadRow()
    {
        // The star column takes the leftover width, so a long name is cut with an ellipsis while
        // the checkbox and size keep their natural widths.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 8
        };

        var selected = new CheckBox();
        selected.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected"));
        // The checkbox has no content, so the item name becomes its accessible name.
        selected.Bind(AutomationProperties.NameProperty, new Binding("Name"));
        row.Children.Add(selected);

        var name = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The checkbox stays in the default column 0.
        Grid.SetColumn(name, 1);
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        row.Children.Add(name);

        var detail = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(detail, 2);
        detail.Classes.Add("small");
        detail.Classes.Add("muted");
        detail.Bind(TextBlock.TextProperty, new Binding("SizeText"));
        row.Children.Add(detail);

        return row;
    }
}
