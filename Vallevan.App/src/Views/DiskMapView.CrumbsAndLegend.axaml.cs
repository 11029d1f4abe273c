/*
 * Builds in code the item templates and items panels for the disk map view's breadcrumb and legend
 * lists. Each item builder returns a horizontal StackPanel whose children bind to properties of
 * the item it shows: Name, IsLast and ShowChevron for crumbs, Brush and Label for legend entries.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Vallevan.App.Resources;

namespace Vallevan.App.Views;

public partial class DiskMapView : UserControl
{
    private Control BuildBreadcrumbItem(object? item, INameScope scope)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };

        var crumb = new Button();
        crumb.Classes.Add("crumb");
        // Adds the "last" style class while the item's IsLast is true.
        crumb.BindClass("last", new Binding("IsLast"), null!);
        crumb.Bind(ContentControl.ContentProperty, new Binding("Name"));
        // Source is the view, so the command resolves on the view's DataContext rather than on the
        // crumb item the button inherits as its own.
        crumb.Bind(Button.CommandProperty, new Binding("DataContext.NavigateCrumbCommand")
        {
            Source = this
        });
        // A pathless binding passes the whole crumb item as the command parameter.
        crumb.Bind(Button.CommandParameterProperty, new Binding());
        panel.Children.Add(crumb);

        var chevron = new PathIcon
        {
            Data = Icons.ChevronRight,
            Width = 12,
            Height = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Follows the resource, so the colour updates if the brush resource changes.
        chevron.Bind(TemplatedControl.ForegroundProperty, chevron.GetResourceObservable("VallevanMutedBrush"));
        chevron.Bind(Visual.IsVisibleProperty, new Binding("ShowChevron"));
        panel.Children.Add(chevron);

        return panel;
    }

    /// <summary>
    /// Wrapping lets a long path flow onto further lines.
    /// </summary>
    private static Panel BuildBreadcrumbItemsPanel() => new WrapPanel();

    private static Control BuildLegendItem(object? item, INameScope scope)
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            Margin = new Thickness(0, 0, 12, 0)
        };

        var swatch = new Border
        {
            Width = 10,
            Height = 10,
            CornerRadius = new CornerRadius(2)
        };
        swatch.Bind(Border.BackgroundProperty, new Binding("Brush"));
        swatch.VerticalAlignment = VerticalAlignment.Center;
        panel.Children.Add(swatch);

        var label = new TextBlock();
        label.Classes.Add("small");
        label.Classes.Add("muted");
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        label.VerticalAlignment = VerticalAlignment.Center;
        panel.Children.Add(label);

        return panel;
    }

    /// <summary>
    /// Only visible list items get realized.
    /// </summary>
    private static Panel BuildListItemsPanel() => new VirtualizingStackPanel();
}
