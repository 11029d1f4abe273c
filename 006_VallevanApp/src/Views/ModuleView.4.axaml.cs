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
    private static Control BuildTemplate(IServiceProvider services)
    {
        var row = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(16, 10, 16, 10),
            [!IsVisibleProperty] = new Binding(nameof(FindingActionViewModel.IsVisible))
        };
        // Brushes come from resource observables rather than a one-off lookup, so they follow
        // theme changes while the row is alive.
        row.Bind(Border.BorderBrushProperty, row.GetResourceObservable("VallevanDividerBrush"));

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

        var check = new CheckBox
        {
            [!!CheckBox.IsCheckedProperty] = new Binding(nameof(FindingActionViewModel.IsSelected)),
            [!IsVisibleProperty] = new Binding(nameof(FindingActionViewModel.IsSelectable)),
            MinWidth = 32,
            MinHeight = 32,
            Padding = new Thickness(),
            // Hiza, metin blogunun ilk satirindaki basliga gelsin.
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, -2, 0, 0),
            [!AutomationProperties.NameProperty] = new Binding(nameof(FindingActionViewModel.SelectionLabel))
        };
        grid.Children.Add(check);

        var text = new StackPanel { Spacing = 3 };
        Grid.SetColumn(text, 1);
        text.Children.Add(new TextBlock { FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap, [!TextBlock.TextProperty] = new Binding(nameof(FindingActionViewModel.Title)) });
        text.Children.Add(new TextBlock { Classes = { "small", "muted" }, TextWrapping = TextWrapping.Wrap, [!TextBlock.TextProperty] = new Binding(nameof(FindingActionViewModel.Category)), [!TextBlock.IsVisibleProperty] = new Binding(nameof(FindingActionViewModel.HasCategory)) });
        // Detail is trimmed to one line; the tooltip carries the full text so nothing is lost.
        text.Children.Add(new TextBlock { Classes = { "mono" }, TextTrimming = TextTrimming.CharacterEllipsis, [!TextBlock.TextProperty] = new Binding(nameof(FindingActionViewModel.DisplayDetail)), [!TextBlock.IsVisibleProperty] = new Binding(nameof(FindingActionViewModel.HasDetail)), [!ToolTip.TipProperty] = new Binding(nameof(FindingActionViewModel.DisplayDetail)) });

        var explanation = new StackPanel { Spacing = 4, [!IsVisibleProperty] = new Binding(nameof(FindingActionViewModel.ShowExplanation)) };
        explanation.Children.Add(new Button { Classes = { "link" }, HorizontalAlignment = HorizontalAlignment.Left, [!ContentControl.ContentProperty] = new Binding(nameof(FindingActionViewModel.MoreInformationLabel)), [!Button.CommandProperty] = new Binding(nameof(FindingActionViewModel.OpenHelpCommand)) });
        explanation.Children.Add(new ListBox { Classes = { "details" }, [!ItemsControl.ItemsSourceProperty] = new Binding(nameof(FindingActionViewModel.Flags)), [!IsVisibleProperty] = new Binding(nameof(FindingActionViewModel.HasFlags)) });
        text.Children.Add(explanation);

        var severity = new StackPanel();
        Grid.SetColumn(severity, 2);
        // A minimum width keeps severity texts right-aligned at the same edge in rows with short
        // or missing severity.
        severity.MinWidth = 72;
        severity.VerticalAlignment = VerticalAlignment.Top;
        var severityText = new TextBlock { FontWeight = FontWeight.SemiBold, TextAlignment = TextAlignment.Right, [!TextBlock.TextProperty] = new Binding(nameof(FindingActionViewModel.SeverityText)), [!IsVisibleProperty] = new Binding(nameof(FindingActionViewModel.HasSeverity)) };
        var subject = new TextBlock { Classes = { "small", "muted" }, TextAlignment = TextAlignment.Right, [!TextBlock.TextProperty] = new Binding(nameof(FindingActionViewModel.Subject)), [!TextBlock.IsVisibleProperty] = new Binding(nameof(FindingActionViewModel.HasSubject)) };
        var applesTo = new TextBlock { Classes = { "small", "muted" }, TextAlignment = TextAlignment.Right, [!TextBlock.TextProperty] = new Binding(nameof(FindingActionViewModel.AppliesToPhrase)), [!TextBlock.IsVisibleProperty] = new Binding(nameof(FindingActionViewModel.HasAppliesTo)) };
        severity.Children.Add(severityText);
        severity.Children.Add(subject);
        severity.Children.Add(applesTo);

        var dot = new Border { Classes = { "sev" }, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 1, 0, 0), Child = new TextBlock { [!TextBlock.TextProperty] = new Binding(nameof(FindingActionViewModel.TrustText)), [!AutomationProperties.NameProperty] = new Binding(nameof(FindingActionViewModel.TrustDescription)) } };
        // At most one of the three trust flags is expected to be true; if several are, the badge
        // carries several classes and the styles decide which one shows.
        dot.BindClass("low", new Binding(nameof(FindingActionViewModel.IsLowTrust)), null);
        dot.BindClass("medium", new Binding(nameof(FindingActionViewModel.IsMediumTrust)), null);
        dot.BindClass("high", new Binding(nameof(FindingActionViewModel.IsHighTrust)), null);
        Grid.SetColumn(dot, 3);
        var lockIcon = new PathIcon { Data = Vallevan.App.Resources.Icons.ShieldLock, Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 2, 0, 0), [!IsVisibleProperty] = new Binding(nameof(FindingActionViewModel.IsElevationRequired)) };
        // The warning brush is bound the same way, so the lock icon recolours with the theme.
        lockIcon.Bind(TemplatedControl.ForegroundProperty, lockIcon.GetResourceObservable("VallevanWarningBrush"));
        // The text is looked up once, when the row is built, so it is fixed text rather than a
        // binding; the same value serves as both the tooltip and the accessible name of an icon
        // that has no visible text.
        var elevationText = new TExtension("Yetki gerektirir").ProvideValue(services);
        ToolTip.SetTip(lockIcon, elevationText);
        AutomationProperties.SetName(lockIcon, elevationText);
        Grid.SetColumn(lockIcon, 4);
        var actionButtons = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 }),
            [!ItemsControl.ItemsSourceProperty] = new Binding(nameof(FindingActionViewModel.Actions)),
            [!IsVisibleProperty] = new Binding(nameof(FindingActionViewModel.HasActions)),
            VerticalAlignment = VerticalAlignment.Top,
            ItemTemplate = new FuncDataTemplate<FindingActionViewModel>((action, _) => new Button
            {
                Content = action.Label,
                Command = action.Command,
                Classes = { action.Role == FindingAction.ActionRole.Primary ? "primary" : action.Role == FindingAction.ActionRole.Secondary ? "secondary" : "" }
            })
        };
        Grid.SetColumn(actionButtons, 5);

        var explain = new ToggleButton
        {
            Classes = { "explain" },
            Content = "?",
            VerticalAlignment = VerticalAlignment.Top,
            [!IsVisibleProperty] = new Binding(nameof(FindingActionViewModel.HasExplanation)),
            [!ToggleButton.IsCheckedProperty] = new Binding($"{nameof(FindingActionViewModel.Explanation)}.IsExpanded"),
            [!ToolTip.TipProperty] = new Binding($"{nameof(FindingActionViewModel.Explanation)}.ToggleToolTip"),
            [!AutomationProperties.NameProperty] = new Binding($"{nameof(FindingActionViewModel.Explanation)}.ToggleName")
        };
        Grid.SetColumn(explain, 6);

        // The expanded explanation sits in row 1 from column 1 across six columns, so it lines up
        // under the title and spans the badge, icon, buttons and toggle, leaving the checkbox
        // column empty.
        var explanationHost = new ContentControl { [!ContentControl.ContentProperty] = new Binding($"{nameof(FindingActionViewModel.Explanation)}.Content") };
        Grid.SetRow(explanationHost, 1);
        Grid.SetColumn(explanationHost, 1);
        Grid.SetColumnSpan(explanationHost, 6);

        // Children are added in column order, which also sets the keyboard tab order through the
        // row.
        grid.Children.Add(text);
        grid.Children.Add(severity);
        grid.Children.Add(dot);
        grid.Children.Add(lockIcon);
        grid.Children.Add(actionButtons);
        grid.Children.Add(explain);
        grid.Children.Add(explanationHost);

        return row;
    }
}
