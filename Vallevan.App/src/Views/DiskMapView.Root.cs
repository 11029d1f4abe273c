/*
 * Builds the template for one scan target: a bold name, a trimmed detail line and a thin usage
 * bar, all bound by property name to the item's data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;

namespace Vallevan.App.Views;

/// <summary>One scan target (a disk, the home folder or a picked folder): name, path and how full it is.</summary>
public partial class DiskMapView
{
    private static Control Root()
    {
        // The 0 to 100 range matches a percentage in UsedPercent; the bar hides when HasUsage is
        // false and takes warning or critical styling from the matching flags.
        var usage = new ProgressBar { Classes = { "thin" }, Minimum = 0, Maximum = 100, Margin = new Thickness(0, 4, 0, 0) };
        usage.Bind(ProgressBar.ValueProperty, new Binding("UsedPercent"));
        usage.Bind(IsVisibleProperty, new Binding("HasUsage"));
        usage.BindClass("warning", new Binding("IsWarning"), null!);
        usage.BindClass("critical", new Binding("IsCritical"), null!);
        var name = new TextBlock { FontWeight = FontWeight.SemiBold };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        var detail = new TextBlock { Classes = { "small", "muted" }, TextTrimming = TextTrimming.CharacterEllipsis };
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        return new StackPanel { Children = { name, detail, usage } };
    }
}
