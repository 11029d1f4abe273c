/*
 * Builds, in code, a reusable item template for a card that shows a labelled path with a usage
 * bar. It is a rounded border holding a header row (disk icon, label, trimmed path), a thin 0–100
 * progress bar and two rows of usage and detail text. Every shown value comes from a binding by
 * property name against the item the card is given, so any item exposing those names can use it.
 * Brushes come from dynamic resources so the card follows resource changes.
 */
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Vallevan.App.Resources;
using Vallevan.App.Services;
using Vallevan.App.ViewModels;
using Vallevan.Hosting;

namespace Vallevan.App.Views;

public partial class DashboardView : UserControl
{
    /// <summary>
    /// Both lambda parameters are ignored, so each call builds a fresh control tree whose bindings
    /// resolve against the DataContext it later receives.
    /// </summary>
    private static readonly FuncDataTemplate<object> StorageCardTemplate = new FuncDataTemplate<object>((_, _) =>
    {
        var card = new Border
        {
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12, 10, 12, 10),
            Margin = new Thickness(0, 0, 10, 0)
        };
        // A dynamic resource rather than a fixed brush, so the background updates when the
        // resource is replaced, for example on a theme change.
        card.Bind(Border.BackgroundProperty, new DynamicResourceExtension("VallevanContentBrush"));

        var stack = new StackPanel { Spacing = 5 };
        card.Child = stack;

        // Icon and title take their natural width and the path gets whatever is left, so a long
        // path is ellipsized instead of widening the card.
        var headerGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*"),
            ColumnSpacing = 6
        };
        stack.Children.Add(headerGrid);

        var icon = new PathIcon
        {
            Data = Icons.HardDisk,
            Width = 14,
            Height = 14,
            VerticalAlignment = VerticalAlignment.Center
        };
        icon.Bind(PathIcon.ForegroundProperty, new DynamicResourceExtension("VallevanMutedBrush"));
        headerGrid.Children.Add(icon);

        var title = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(title, 1);
        title.Classes.Add("h3");
        title.Bind(TextBlock.TextProperty, new Binding("Label"));
        headerGrid.Children.Add(title);

        var path = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(path, 2);
        path.Classes.Add("small");
        path.Classes.Add("muted");
        path.Bind(TextBlock.TextProperty, new Binding("Path"));
        // The tooltip shows the full path that the trimmed text above may cut off.
        path.Bind(ToolTip.TipProperty, new Binding("Path"));
        headerGrid.Children.Add(path);

        // With this range, UsagePercent is read as a percentage, so a value of 42.5 fills 42.5% of
        // the bar.
        var usage = new ProgressBar
        {
            Minimum = 0,
            Maximum = 100
        };
        usage.Classes.Add("thin");
        // Each class follows its own flag independently, so both can be present at once if both
        // flags are true.
        usage.BindClass("warning", new Binding("IsWarning"), null);
        usage.BindClass("critical", new Binding("IsCritical"), null);
        usage.Bind(ProgressBar.ValueProperty, new Binding("UsagePercent"));
        // Gives assistive technology a name and summary, since the bar itself shows no text.
        usage.Bind(AutomationProperties.NameProperty, new Binding("Label"));
        usage.Bind(AutomationProperties.HelpTextProperty, new Binding("UsageSummary"));
        stack.Children.Add(usage);

        // The percent column sizes to its text and the used text takes the remaining width on the
        // left.
        var usageGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };
        stack.Children.Add(usageGrid);

        var usedText = new TextBlock();
        usedText.Classes.Add("small");
        usedText.Classes.Add("muted");
        usedText.Bind(TextBlock.TextProperty, new Binding("UsageText"));
        usageGrid.Children.Add(usedText);

        var percentText = new TextBlock { FontWeight = FontWeight.SemiBold };
        Grid.SetColumn(percentText, 1);
        percentText.Classes.Add("small");
        percentText.Bind(TextBlock.TextProperty, new Binding("PercentText"));
        usageGrid.Children.Add(percentText);

        var detailText = new TextBlock();
        detailText.Classes.Add("small");
        detailText.Classes.Add("muted");
        detailText.Bind(TextBlock.TextProperty, new Binding("DetailText"));
        stack.Children.Add(detailText);

        // The border is the template's root control.
        return card;
    });
}
