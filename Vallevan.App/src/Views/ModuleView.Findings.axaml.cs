/*
 * Builds, in code instead of markup, the control tree for one row of the findings list; every
 * binding in it has no explicit source and resolves against the row's data context, which the
 * bound property names show to be a FindingViewModel. A seven-column, two-row grid holds the row's
 * parts: a selection checkbox, a text block, right-aligned values, a severity badge, an elevation
 * lock icon, action buttons and an explanation toggle. The second grid row holds the expanded
 * explanation under all columns but the first. The only outside dependency is the service
 * provider, used once to resolve the lock icon's label.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Vallevan.App.Localization;
using Vallevan.App.Resources;
using Vallevan.App.ViewModels;

namespace Vallevan.App.Views;

public partial class ModuleView : UserControl
{
    /// <summary>
    /// Returns the outer border as the row's root; the caller assigns its data context. The
    /// services argument is used only to provide the elevation text.
    /// </summary>
    private static Control BuildFindingRow(IServiceProvider services)
    {
        // The bottom-only border draws a divider between consecutive rows. The whole row collapses
        // when IsVisible is false.
        var row = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(16, 10, 16, 10),
            [!IsVisibleProperty] = new Binding(nameof(FindingViewModel.IsVisible))
        };
        // Bound to the resource observable rather than read once, so the divider brush follows
        // resource changes such as a theme switch.
        row.Bind(Border.BorderBrushProperty, row.GetResourceObservable("VallevanDividerBrush"));

        // Column 0 is a fixed 28 pixels for the checkbox, column 1 takes all remaining width for
        // the text, and columns 2 to 6 size to their content, in the order values, badge, lock,
        // actions, explain.
        var grid = new Grid
        {
            ColumnDefinitions =
            [
                new ColumnDefinition(28, GridUnitType.Pixel),
                new ColumnDefinition(1, GridUnitType.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
            ],
            ColumnSpacing = 12,
            RowDefinitions = [new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto)]
        };
        row.Child = grid;

        // The double-bang binding is two-way, so ticking the box writes IsSelected back to the
        // view model. The box is hidden for findings with no fix, and its accessible name comes
        // from CheckName.
        var check = new CheckBox
        {
            [!!CheckBox.IsCheckedProperty] = new Binding(nameof(FindingViewModel.IsSelected)),
            [!IsVisibleProperty] = new Binding(nameof(FindingViewModel.CanFix)),
            MinWidth = 32,
            MinHeight = 32,
            Padding = new Thickness(),
            // Hiza, metin blogunun ilk satirindaki basliga gelsin.
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, -2, 0, 0),
            [!AutomationProperties.NameProperty] = new Binding(nameof(FindingViewModel.CheckName))
        };
        grid.Children.Add(check);

        var text = new StackPanel { Spacing = 3 };
        Grid.SetColumn(text, 1);
        text.Children.Add(new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            [!TextBlock.TextProperty] = new Binding(nameof(FindingViewModel.Title))
        });
        text.Children.Add(new TextBlock
        {
            Classes = { "small", "muted" },
            TextWrapping = TextWrapping.Wrap,
            [!TextBlock.TextProperty] = new Binding(nameof(FindingViewModel.Detail)),
            [!TextBlock.IsVisibleProperty] = new Binding(nameof(FindingViewModel.HasDetail))
        });
        // Long paths are cut with an ellipsis on one line, and the tooltip carries the same Path
        // so the full text stays reachable.
        text.Children.Add(new TextBlock
        {
            Classes = { "mono" },
            TextTrimming = TextTrimming.CharacterEllipsis,
            [!TextBlock.TextProperty] = new Binding(nameof(FindingViewModel.Path)),
            [!TextBlock.IsVisibleProperty] = new Binding(nameof(FindingViewModel.HasPath)),
            [!ToolTip.TipProperty] = new Binding(nameof(FindingViewModel.Path))
        });

        // The expandable list shows only when HasItems is true. The header button runs
        // ToggleItemsCommand, and the list's own visibility follows ShowItems.
        var items = new StackPanel { Spacing = 4, [!IsVisibleProperty] = new Binding(nameof(FindingViewModel.HasItems)) };
        items.Children.Add(new Button
        {
            Classes = { "link" },
            HorizontalAlignment = HorizontalAlignment.Left,
            [!ContentControl.ContentProperty] = new Binding(nameof(FindingViewModel.ItemsHeader)),
            [!Button.CommandProperty] = new Binding(nameof(FindingViewModel.ToggleItemsCommand))
        });
        items.Children.Add(new ListBox
        {
            Classes = { "details" },
            [!ItemsControl.ItemsSourceProperty] = new Binding(nameof(FindingViewModel.Items)),
            [!IsVisibleProperty] = new Binding(nameof(FindingViewModel.ShowItems))
        });
        text.Children.Add(items);

        // Size, item count and timestamp stack vertically in column 2, each hidden by its own
        // flag.
        var values = new StackPanel();
        Grid.SetColumn(values, 2);
        // A minimum width keeps the value texts right-aligned at the same edge in rows with short
        // or missing values.
        values.MinWidth = 72;
        values.VerticalAlignment = VerticalAlignment.Top;
        var size = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextAlignment = TextAlignment.Right,
            [!TextBlock.TextProperty] = new Binding(nameof(FindingViewModel.SizeText)),
            [!IsVisibleProperty] = new Binding(nameof(FindingViewModel.HasSize))
        };
        var itemCount = new TextBlock
        {
            Classes = { "small", "muted" },
            TextAlignment = TextAlignment.Right,
            [!TextBlock.TextProperty] = new Binding(nameof(FindingViewModel.ItemCountText)),
            [!TextBlock.IsVisibleProperty] = new Binding(nameof(FindingViewModel.HasItemCount))
        };
        var timestamp = new TextBlock
        {
            Classes = { "small", "muted" },
            TextAlignment = TextAlignment.Right,
            [!TextBlock.TextProperty] = new Binding(nameof(FindingViewModel.TimestampText)),
            [!TextBlock.IsVisibleProperty] = new Binding(nameof(FindingViewModel.IsVisible))
        };
        values.Children.Add(size);
        values.Children.Add(itemCount);
        values.Children.Add(timestamp);

        // Badge showing SeverityText, with SeverityName as its accessible name.
        var dot = new Border
        {
            Classes = { "sev" },
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 1, 0, 0),
            Child = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding(nameof(FindingViewModel.SeverityText)),
                [!AutomationProperties.NameProperty] = new Binding(nameof(FindingViewModel.SeverityName))
            }
        };
        // Each class is added or removed as its boolean changes; if more than one flag is true,
        // every matching class is applied at once.
        dot.BindClass("low", new Binding(nameof(FindingViewModel.IsLow)), null);
        dot.BindClass("medium", new Binding(nameof(FindingViewModel.IsMedium)), null);
        dot.BindClass("high", new Binding(nameof(FindingViewModel.IsHigh)), null);
        Grid.SetColumn(dot, 3);
        var lockIcon = new PathIcon
        {
            Data = Vallevan.App.Resources.Icons.ShieldLock,
            Width = 16,
            Height = 16,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 0, 0),
            [!IsVisibleProperty] = new Binding(nameof(FindingViewModel.RequiresElevation))
        };
        lockIcon.Bind(TemplatedControl.ForegroundProperty, lockIcon.GetResourceObservable("VallevanWarningBrush"));
        // The provided value is stored once and reused as both tooltip and accessible name, so the
        // two always match.
        var elevationText = new TExtension("Yetki gerektirir").ProvideValue(services);
        ToolTip.SetTip(lockIcon, elevationText);
        AutomationProperties.SetName(lockIcon, elevationText);
        Grid.SetColumn(lockIcon, 4);
        // One button per entry in Actions, laid out horizontally. Label, command and the danger or
        // secondary class are read once when each button is built, not bound, so later changes to
        // an action object do not restyle its button.
        var actionButtons = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 }),
            [!ItemsControl.ItemsSourceProperty] = new Binding(nameof(FindingViewModel.Actions)),
            [!IsVisibleProperty] = new Binding(nameof(FindingViewModel.HasActions)),
            VerticalAlignment = VerticalAlignment.Top,
            ItemTemplate = new FuncDataTemplate<FindingActionViewModel>((action, _) => new Button
            {
                Content = action.Label,
                Command = action.RunCommand,
                Classes = { action.IsDestructive ? "danger" : "secondary" }
            })
        };
        Grid.SetColumn(actionButtons, 5);

        // IsChecked, tooltip and accessible name all bind through the Explanation property path,
        // so toggling reads and sets Explanation.IsExpanded.
        var explain = new ToggleButton
        {
            Classes = { "explain" },
            Content = "?",
            VerticalAlignment = VerticalAlignment.Top,
            [!IsVisibleProperty] = new Binding(nameof(FindingViewModel.HasExplanation)),
            [!ToggleButton.IsCheckedProperty] = new Binding($"{nameof(FindingViewModel.Explanation)}.IsExpanded"),
            [!ToolTip.TipProperty] = new Binding($"{nameof(FindingViewModel.Explanation)}.ToggleToolTip"),
            [!AutomationProperties.NameProperty] = new Binding($"{nameof(FindingViewModel.Explanation)}.ToggleName")
        };
        Grid.SetColumn(explain, 6);

        // Placed in row 1 from column 1 across six columns, so the explanation lines up under the
        // text and not under the checkbox.
        var explanationHost = new ContentControl
        {
            [!ContentControl.ContentProperty] = new Binding($"{nameof(FindingViewModel.Explanation)}.Content")
        };
        Grid.SetRow(explanationHost, 1);
        Grid.SetColumn(explanationHost, 1);
        Grid.SetColumnSpan(explanationHost, 6);

        // The checkbox was already added; these join the grid after it, and their grid positions
        // were all set above.
        grid.Children.Add(text);
        grid.Children.Add(values);
        grid.Children.Add(dot);
        grid.Children.Add(lockIcon);
        grid.Children.Add(actionButtons);
        grid.Children.Add(explain);
        grid.Children.Add(explanationHost);

        return row;
    }
}
