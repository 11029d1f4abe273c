/*
 * Builds, entirely in code, the control tree for one collapsible module card. The header row holds
 * a chevron toggle, a selection checkbox, a title, a size summary and a count, and the body below
 * lists the module's findings. Each control binds by path to whatever data context reaches the
 * card, so no view model is referenced here. The chevron and the body share the IsExpanded
 * binding, so toggling the chevron shows or hides the findings.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Vallevan.App.Localization;
using Vallevan.App.Resources;
using Vallevan.App.ViewModels;

namespace Vallevan.App.Views;

/// <summary>
/// Collapsible section: header with checkbox + title + summary, body with findings.
/// </summary>
public partial class ModuleView : UserControl
{
    /// <summary>
    /// Each call returns a new, unattached tree, and its bindings resolve only once the card or an
    /// ancestor receives a data context.
    /// </summary>
    private static Control BuildModuleCard()
    {
        var card = new Border
        {
            Padding = new Thickness(0, 0, 0, 0),
            Margin = new Thickness(0, 0, 0, 12),
        };
        card.Classes.Add("card");
        card.Bind(Visual.IsVisibleProperty, new Binding("IsVisible"));

        var layout = new StackPanel();
        card.Child = layout;

        // Header row
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto,Auto"),
            ColumnSpacing = 8,
            Margin = new Thickness(12, 8, 16, 8),
        };
        // Of the five columns, only the third (the title) is star-sized, so a long name is trimmed
        // with an ellipsis instead of pushing the summary and count out of view.
        layout.Children.Add(header);

        var expander = new ToggleButton();
        expander.Classes.Add("chevron");
        // The same IsExpanded path drives the body's visibility further down, which links this
        // toggle to the findings list.
        expander.Bind(ToggleButton.IsCheckedProperty, new Binding("IsExpanded"));
        ToolTip.SetTip(expander, new TExtension("Göster / gizle").ProvideValue(null!));
        expander.Bind(AutomationProperties.NameProperty, new Binding("ExpandName"));
        expander.Content = new PathIcon
        {
            Data = Icons.ChevronDown,
            Width = 16,
            Height = 16,
        };
        header.Children.Add(expander);

        var select = new CheckBox
        {
            IsThreeState = false,
            MinWidth = 32,
            MinHeight = 32,
            Padding = new Thickness(0, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(select, 1);
        select.Bind(ToggleButton.IsCheckedProperty, new Binding("IsChecked"));
        // The checkbox is hidden when HasFixable is false, but its IsChecked binding stays in
        // place.
        select.Bind(Visual.IsVisibleProperty, new Binding("HasFixable"));
        select.Bind(AutomationProperties.NameProperty, new Binding("CheckName"));
        header.Children.Add(select);

        var title = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Grid.SetColumn(title, 2);
        title.Classes.Add("h3");
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        header.Children.Add(title);

        var summary = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(summary, 3);
        summary.Classes.Add("small");
        summary.Classes.Add("muted");
        summary.Bind(TextBlock.TextProperty, new Binding("SizeText"));
        header.Children.Add(summary);

        // The 70-unit minimum width and right alignment line the counts up in one column across
        // cards whose numbers differ in width.
        var count = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            MinWidth = 70,
            TextAlignment = TextAlignment.Right,
        };
        Grid.SetColumn(count, 4);
        count.Classes.Add("h3");
        count.Bind(TextBlock.TextProperty, new Binding("CountText"));
        count.Bind(Visual.IsVisibleProperty, new Binding("IsVisible"));
        header.Children.Add(count);

        // Body with findings
        var body = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
        };
        // A resource observable lets the divider brush follow changes to that resource, such as a
        // theme switch.
        body.Bind(Border.BorderBrushProperty, body.GetResourceObservable("VallevanDividerBrush"));
        body.Bind(Visual.IsVisibleProperty, new Binding("IsExpanded"));
        layout.Children.Add(body);

        // The template builds a fresh row for each finding in the bound Findings collection.
        var findings = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<FindingViewModel>((_, _) => BuildFindingRow(null!)),
        };
        findings.Bind(ItemsControl.ItemsSourceProperty, new Binding("Findings"));
        body.Child = findings;

        return card;
    }
}
