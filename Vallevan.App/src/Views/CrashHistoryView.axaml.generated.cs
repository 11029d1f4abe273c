/*
 * Builds one column of a crash-history bar chart: a bar whose height comes from the bound item,
 * with a small caption below it, stacked in a fixed-width panel. The bar's colour is picked by
 * local styles that key on classes toggled by bindings.
 */
namespace Vallevan.App.Views
{
    using global::Avalonia;
    using global::Avalonia.Automation;
    using global::Avalonia.Controls;
    using global::Avalonia.Data;
    using global::Avalonia.Layout;
    using global::Avalonia.Markup.Xaml.MarkupExtensions;
    using global::Avalonia.Styling;

    public partial class CrashHistoryView : UserControl
    {
        /// <summary>
        /// The bindings name no source, so they resolve against whatever DataContext the returned
        /// column receives.
        /// </summary>
        private static Control BuildHistoryBar()
        {
            var column = new StackPanel
            {
                Width = 46d,
                VerticalAlignment = VerticalAlignment.Bottom,
                Spacing = 3d
            };
            // Tooltip and accessible name share one property, so screen readers hear the same text
            // as the hover tip.
            column.Bind(ToolTip.TipProperty, new Binding("ToolTip"));
            column.Bind(AutomationProperties.NameProperty, new Binding("ToolTip"));

            var bar = new Border();
            column.Children.Add(bar);
            bar.Bind(Layoutable.HeightProperty, new Binding("Height"));
            // Only the top corners are rounded, and the bar is bottom-aligned, so bars rise from a
            // flat shared baseline.
            bar.CornerRadius = new CornerRadius(4d, 4d, 0d, 0d);
            bar.VerticalAlignment = VerticalAlignment.Bottom;
            bar.BindClass("last", new Binding("IsLast"), null);
            bar.BindClass("slow", new Binding("Degraded"), null);

            bar.Styles.Add(new Style(x => x.OfType<Border>())
            {
                Setters = { new Setter(Border.BackgroundProperty, new DynamicResourceExtension("VallevanAccentSoftBrush")) }
            });
            bar.Styles.Add(new Style(x => x.OfType<Border>().Class("last"))
            {
                Setters = { new Setter(Border.BackgroundProperty, new DynamicResourceExtension("VallevanAccentBrush")) }
            });
            // This style is added after the "last" style, so a bar that is both last and degraded
            // shows the warning brush.
            bar.Styles.Add(new Style(x => x.OfType<Border>().Class("slow"))
            {
                Setters = { new Setter(Border.BackgroundProperty, new DynamicResourceExtension("VallevanWarningBrush")) }
            });

            var caption = new TextBlock();
            column.Children.Add(caption);
            caption.Classes.Add("small");
            caption.Classes.Add("muted");
            caption.Bind(TextBlock.TextProperty, new Binding("Label"));
            caption.HorizontalAlignment = HorizontalAlignment.Center;
            caption.FontSize = 10d;

            return column;
        }
    }
}
