/*
 * Builds in code the visual tree for one crash entry, whose texts and severity badge are bound by
 * name to the Title, Subtitle, Detail, HasDetail, IsWarning, HasBadge and Badge members of the
 * entry's DataContext, plus a plain horizontal bar panel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Vallevan.App.Views;

public partial class CrashHistoryView : UserControl
{
	private static Control BuildCrashEntry()
	{
		// The star column gives the text stack all remaining width, while the Auto column only
		// fits the badge.
		var grid = new Grid
		{
			ColumnDefinitions = new ColumnDefinitions("*,Auto"),
			ColumnSpacing = 10,
			Margin = new Thickness(0, 4, 0, 4)
		};

		var texts = new StackPanel { Spacing = 2 };
		grid.Children.Add(texts);

		var title = new SelectableTextBlock
		{
			FontWeight = FontWeight.SemiBold,
			TextWrapping = TextWrapping.Wrap
		};
		title.Bind(TextBlock.TextProperty, new Binding("Title"));
		texts.Children.Add(title);

		var summary = new TextBlock { TextWrapping = TextWrapping.Wrap };
		summary.Classes.Add("small");
		summary.Classes.Add("muted");
		summary.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
		texts.Children.Add(summary);

		var details = new SelectableTextBlock
		{
			FontSize = 12,
			TextWrapping = TextWrapping.Wrap,
			Margin = new Thickness(0, 2, 0, 0)
		};
		details.Bind(TextBlock.TextProperty, new Binding("Detail"));
		// The detail block is shown only while HasDetail is true.
		details.Bind(Visual.IsVisibleProperty, new Binding("HasDetail"));
		texts.Children.Add(details);

		var severityBadge = new Border { VerticalAlignment = VerticalAlignment.Top };
		Grid.SetColumn(severityBadge, 1);
		severityBadge.Classes.Add("sev");
		// While IsWarning is true the badge carries both the sev and medium classes, so styles can
		// target warning badges separately.
		severityBadge.BindClass("medium", new Binding("IsWarning"), null);
		severityBadge.Bind(Visual.IsVisibleProperty, new Binding("HasBadge"));
		grid.Children.Add(severityBadge);

		var severityText = new TextBlock();
		severityText.Bind(TextBlock.TextProperty, new Binding("Badge"));
		severityBadge.Child = severityText;

		return grid;
	}

	private static Panel BuildBarPanel()
	{
		return new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = 6
		};
	}
}
