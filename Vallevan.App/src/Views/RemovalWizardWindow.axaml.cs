/*
 * Builds the whole removal wizard window in code rather than markup, binding every changing text,
 * flag, list and command by name to the window's DataContext. A single static BuildLayout call
 * assembles a three-row layout: a fixed header, a scrolling body and a fixed footer. The body
 * holds a progress area, an error banner and one panel per wizard step (confirm, uninstaller
 * failed, leftovers, done), plus a skipped-items expander and an info banner. Each step panel and
 * each footer button shows or hides through its own boolean binding, so the view model picks the
 * visible step by raising those flags. The small static helpers keep the repeated binding,
 * template, banner and button shapes consistent.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Vallevan.App.Localization;
using Vallevan.App.Resources;

namespace Vallevan.App.Views;

public partial class RemovalWizardWindow : Window
{
	/// <summary>
	/// Returns a Binding whose converter turns the string at path into true only when it is neither
	/// null nor empty. It is used for IsVisible, so a null or empty string ("") removes the element
	/// and its spacing from the StackPanel instead of leaving a blank line.
	/// </summary>
	private static Binding NotEmpty (string path)
	{
		return new Binding (path) { Converter = StringConverters.IsNotNullOrEmpty };
	}

	/// <summary>
	/// Renders each string item of an ItemsControl as a wrapping TextBlock. A new template is
	/// created per call, so each list gets its own instance.
	/// </summary>
	private static FuncDataTemplate<string> TextItemTemplate ()
	{
		return new FuncDataTemplate<string> ((text, _) => new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap });
	}

	/// <summary>
	/// Lays out a banner as an icon in an Auto column and bound text in the star column. The icon
	/// is top-aligned so it stays beside the first line when long text wraps. Because the text is
	/// bound by path, the same helper serves ErrorMessage, StatusDetail, ResultMessage and
	/// InfoMessage.
	/// </summary>
	private static Grid BannerContent (Geometry icon, double iconSize, string textPath)
	{
		Grid grid = new Grid { ColumnDefinitions = new ColumnDefinitions ("Auto,*"), ColumnSpacing = 10D };
		grid.Children.Add (new PathIcon { Data = icon, Width = iconSize, Height = iconSize, VerticalAlignment = VerticalAlignment.Top });
		TextBlock text = new TextBlock { TextWrapping = TextWrapping.Wrap };
		Grid.SetColumn (text, 1);
		text.Bind (TextBlock.TextProperty, new Binding (textPath));
		grid.Children.Add (text);
		return grid;
	}

	/// <summary>
	/// Creates a footer button whose command and visibility both come from bindings. A null
	/// className adds no style class. Visibility is bound directly to a boolean step flag, so the
	/// button appears only while that flag is true.
	/// </summary>
	private static Button FooterButton (string className, string visiblePath, string commandPath)
	{
		Button button = new Button { Padding = new Thickness (16D, 6D, 16D, 6D) };
		if (className != null)
			button.Classes.Add (className);
		button.Bind (Button.CommandProperty, new Binding (commandPath));
		button.Bind (Visual.IsVisibleProperty, new Binding (visiblePath));
		return button;
	}

	/// <summary>
	/// Takes the window as a parameter and mutates it in place. Every Binding below has no explicit
	/// source, so it resolves against the window's DataContext, and whatever object is assigned
	/// there must expose the named properties and commands.
	/// </summary>
	private static void BuildLayout (RemovalWizardWindow window)
	{
		window.Bind (Window.TitleProperty, new Binding ("Title"));
		window.Width = 780D;
		window.Height = 680D;
		window.MinWidth = 560D;
		window.MinHeight = 460D;
		window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
		// GetResourceObservable keeps the background tied to the resource, so it updates if the
		// resource changes, for example on a theme switch. The same pattern is used for the badge,
		// icon and footer border brushes.
		window.Bind (TemplatedControl.BackgroundProperty, window.GetResourceObservable ("VallevanContentBrush"));

		// Rows are Auto, star, Auto: the header and footer take their natural height, and the
		// ScrollViewer in the middle row gets all remaining space and scrolls when the body is
		// taller.
		Grid root = new Grid
		{
			RowDefinitions = new RowDefinitions ("Auto,*,Auto"),
			Margin = new Thickness (24D, 20D, 24D, 16D)
		};
		window.Content = root;

		// Header
		Grid header = new Grid
		{
			ColumnDefinitions = new ColumnDefinitions ("Auto,*"),
			ColumnSpacing = 14D,
			Margin = new Thickness (0D, 0D, 0D, 16D)
		};
		root.Children.Add (header);

		Border badge = new Border
		{
			Width = 48D,
			Height = 48D,
			CornerRadius = new CornerRadius (12D, 12D, 12D, 12D),
			VerticalAlignment = VerticalAlignment.Top
		};
		// The badge is a fixed 48x48 rounded square. The 24x24 icon is centered inside it by the
		// Border's default child alignment.
		badge.Bind (Border.BackgroundProperty, badge.GetResourceObservable ("VallevanAccentSoftBrush"));
		header.Children.Add (badge);
		PathIcon badgeIcon = new PathIcon { Data = Icons.DeleteSweep, Width = 24D, Height = 24D };
		badgeIcon.Bind (TemplatedControl.ForegroundProperty, badgeIcon.GetResourceObservable ("VallevanAccentTextBrush"));
		badge.Child = badgeIcon;

		StackPanel titleStack = new StackPanel { Spacing = 2D };
		Grid.SetColumn (titleStack, 1);
		header.Children.Add (titleStack);

		TextBlock caption = new TextBlock ();
		caption.Classes.Add ("small");
		caption.Classes.Add ("muted");
		// The caption repeats the window Title above the heading, so the same Title property feeds
		// both the OS title bar and the in-window caption.
		caption.Bind (TextBlock.TextProperty, new Binding ("Title"));
		titleStack.Children.Add (caption);

		TextBlock heading = new TextBlock { TextWrapping = TextWrapping.Wrap };
		heading.Classes.Add ("h1");
		heading.Bind (TextBlock.TextProperty, new Binding ("Heading"));
		heading.Bind (Visual.IsVisibleProperty, NotEmpty ("Heading"));
		titleStack.Children.Add (heading);

		TextBlock subtitle = new TextBlock { TextWrapping = TextWrapping.Wrap };
		subtitle.Classes.Add ("muted");
		subtitle.Bind (TextBlock.TextProperty, new Binding ("Subtitle"));
		subtitle.Bind (Visual.IsVisibleProperty, NotEmpty ("Subtitle"));
		titleStack.Children.Add (subtitle);

		// Body
		ScrollViewer scrollViewer = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
		Grid.SetRow (scrollViewer, 1);
		root.Children.Add (scrollViewer);

		// The 14 right margin keeps a gap between the content and the vertical scroll bar when the
		// scroll bar appears.
		StackPanel body = new StackPanel { Spacing = 14D, Margin = new Thickness (0D, 0D, 14D, 0D) };
		scrollViewer.Content = body;

		// Progress
		StackPanel progressPanel = new StackPanel { Spacing = 8D };
		// The whole progress area is visible only while IsBusy is true. It sits above the step
		// panels, so it shows alongside whichever step is active.
		progressPanel.Bind (Visual.IsVisibleProperty, new Binding ("IsBusy"));
		body.Children.Add (progressPanel);

		TextBlock statusText = new TextBlock { TextWrapping = TextWrapping.Wrap };
		statusText.Bind (TextBlock.TextProperty, new Binding ("StatusText"));
		progressPanel.Children.Add (statusText);

		// The range is 0 to 100, so Progress is read as a percentage; for example, 42.5 fills
		// 42.5% of the bar. Values outside the range are clamped by RangeBase. While
		// IsProgressIndeterminate is true, the bar animates and the value does not show.
		ProgressBar progressBar = new ProgressBar { Minimum = 0D, Maximum = 100D, Height = 6D };
		progressBar.Bind (ProgressBar.IsIndeterminateProperty, new Binding ("IsProgressIndeterminate"));
		progressBar.Bind (RangeBase.ValueProperty, new Binding ("Progress"));
		progressPanel.Children.Add (progressBar);

		TextBlock statusDetail = new TextBlock { TextWrapping = TextWrapping.Wrap };
		statusDetail.Classes.Add ("small");
		statusDetail.Classes.Add ("muted");
		statusDetail.Bind (TextBlock.TextProperty, new Binding ("StatusDetail"));
		statusDetail.Bind (Visual.IsVisibleProperty, NotEmpty ("StatusDetail"));
		progressPanel.Children.Add (statusDetail);

		// Error banner
		Border errorBanner = new Border ();
		errorBanner.Classes.Add ("banner");
		errorBanner.Classes.Add ("error");
		// The error banner depends only on HasError, not on any step flag, so an error can be
		// shown together with any step.
		errorBanner.Bind (Visual.IsVisibleProperty, new Binding ("HasError"));
		errorBanner.Child = BannerContent (Icons.Alert, 18D, "ErrorMessage");
		body.Children.Add (errorBanner);

		// Confirmation step
		StackPanel confirmPanel = new StackPanel { Spacing = 14D };
		// The four step panels below each bind to their own flag, and nothing here prevents two
		// from showing at once. Keeping exactly one flag true is left to the bound object.
		confirmPanel.Bind (Visual.IsVisibleProperty, new Binding ("IsConfirmStep"));
		body.Children.Add (confirmPanel);

		Border detailsCard = new Border ();
		detailsCard.Classes.Add ("card");
		confirmPanel.Children.Add (detailsCard);

		Grid details = new Grid
		{
			ColumnDefinitions = new ColumnDefinitions ("Auto,*"),
			RowDefinitions = new RowDefinitions ("Auto,Auto,Auto"),
			ColumnSpacing = 16D,
			RowSpacing = 6D
		};
		detailsCard.Child = details;

		TextBlock folderLabel = new TextBlock { Text = LocalizationHelpers.Resolve ("Kurulum klasörü") };
		folderLabel.Classes.Add ("muted");
		details.Children.Add (folderLabel);

		TextBlock folderValue = new TextBlock { TextWrapping = TextWrapping.Wrap };
		Grid.SetColumn (folderValue, 1);
		folderValue.Classes.Add ("mono");
		// TargetNullValue applies only to null, so a null InstallLocation shows the dash while an
		// empty string shows blank. SizeText below behaves the same way.
		folderValue.Bind (TextBlock.TextProperty, new Binding ("InstallLocation") { TargetNullValue = "—" });
		details.Children.Add (folderValue);

		TextBlock sizeLabel = new TextBlock { Text = LocalizationHelpers.Resolve ("Boyut") };
		Grid.SetRow (sizeLabel, 1);
		sizeLabel.Classes.Add ("muted");
		details.Children.Add (sizeLabel);

		TextBlock sizeValue = new TextBlock ();
		Grid.SetRow (sizeValue, 1);
		Grid.SetColumn (sizeValue, 1);
		sizeValue.Bind (TextBlock.TextProperty, new Binding ("SizeText") { TargetNullValue = "—" });
		details.Children.Add (sizeValue);

		TextBlock invokedLabel = new TextBlock { Text = LocalizationHelpers.Resolve ("Sağ tıklanan") };
		Grid.SetRow (invokedLabel, 2);
		invokedLabel.Classes.Add ("muted");
		// Both the label and the value in row 2 hide when InvokedPath is null or empty, so the
		// third row of the details grid collapses to nothing.
		invokedLabel.Bind (Visual.IsVisibleProperty, NotEmpty ("InvokedPath"));
		details.Children.Add (invokedLabel);

		TextBlock invokedValue = new TextBlock { TextWrapping = TextWrapping.Wrap };
		Grid.SetRow (invokedValue, 2);
		Grid.SetColumn (invokedValue, 1);
		invokedValue.Classes.Add ("mono");
		invokedValue.Bind (TextBlock.TextProperty, new Binding ("InvokedPath"));
		invokedValue.Bind (Visual.IsVisibleProperty, NotEmpty ("InvokedPath"));
		details.Children.Add (invokedValue);

		// Notices and PlannedSteps are shown as plain wrapped string lists via TextItemTemplate.
		// Notices also has its own HasNotices visibility flag.
		ItemsControl notices = new ItemsControl { ItemTemplate = TextItemTemplate () };
		notices.Bind (ItemsControl.ItemsSourceProperty, new Binding ("Notices"));
		notices.Bind (Visual.IsVisibleProperty, new Binding ("HasNotices"));
		confirmPanel.Children.Add (notices);

		StackPanel plannedPanel = new StackPanel { Spacing = 6D };
		confirmPanel.Children.Add (plannedPanel);

		TextBlock plannedHeader = new TextBlock { Text = LocalizationHelpers.Resolve ("'Kaldır'a basınca") };
		plannedHeader.Classes.Add ("h3");
		plannedPanel.Children.Add (plannedHeader);

		ItemsControl plannedSteps = new ItemsControl { ItemTemplate = TextItemTemplate () };
		plannedSteps.Bind (ItemsControl.ItemsSourceProperty, new Binding ("PlannedSteps"));
		plannedPanel.Children.Add (plannedSteps);

		TextBlock confirmNote = new TextBlock { TextWrapping = TextWrapping.Wrap };
		confirmNote.Classes.Add ("small");
		confirmNote.Classes.Add ("muted");
		// The note text and its visibility both come from ConfirmNote, so an empty note takes no
		// space.
		confirmNote.Bind (TextBlock.TextProperty, new Binding ("ConfirmNote"));
		confirmNote.Bind (Visual.IsVisibleProperty, NotEmpty ("ConfirmNote"));
		confirmPanel.Children.Add (confirmNote);

		// Uninstaller failed step
		StackPanel failedPanel = new StackPanel { Spacing = 10D };
		failedPanel.Bind (Visual.IsVisibleProperty, new Binding ("IsUninstallerFailedStep"));
		body.Children.Add (failedPanel);

		Border warningBanner = new Border ();
		warningBanner.Classes.Add ("banner");
		warningBanner.Classes.Add ("warning");
		// The warning banner reuses StatusDetail, the same property shown under the progress bar,
		// and has no visibility binding of its own. It shows whenever the failed-step panel does.
		warningBanner.Child = BannerContent (Icons.Alert, 18D, "StatusDetail");
		failedPanel.Children.Add (warningBanner);

		TextBlock failedHint = new TextBlock
		{
			TextWrapping = TextWrapping.Wrap,
			Text = LocalizationHelpers.Resolve ("Programı kaldırmaktan vazgeçtiyseniz Kapat'a basın; hiçbir şey silinmez. Program artık çalışmıyorsa ve kalanlarını silmek istiyorsanız kalıntıları tarayın (zorla kaldırma).")
		};
		failedHint.Classes.Add ("muted");
		failedPanel.Children.Add (failedHint);

		// Leftovers step
		StackPanel leftoversPanel = new StackPanel { Spacing = 10D };
		leftoversPanel.Bind (Visual.IsVisibleProperty, new Binding ("IsLeftoversStep"));
		body.Children.Add (leftoversPanel);

		TextBlock leftoversSummary = new TextBlock { TextWrapping = TextWrapping.Wrap };
		leftoversSummary.Bind (TextBlock.TextProperty, new Binding ("LeftoversSummary"));
		leftoversPanel.Children.Add (leftoversSummary);

		TextBlock leftoversNote = new TextBlock { TextWrapping = TextWrapping.Wrap };
		leftoversNote.Classes.Add ("small");
		leftoversNote.Classes.Add ("muted");
		leftoversNote.Bind (TextBlock.TextProperty, new Binding ("LeftoversNote"));
		leftoversNote.Bind (Visual.IsVisibleProperty, NotEmpty ("LeftoversNote"));
		leftoversPanel.Children.Add (leftoversNote);

		// Star, Auto, Auto columns push the two selection buttons to the right edge. The selection
		// summary takes the remaining width on the left.
		Grid selectionBar = new Grid { ColumnDefinitions = new ColumnDefinitions ("*,Auto,Auto"), ColumnSpacing = 8D };
		leftoversPanel.Children.Add (selectionBar);

		TextBlock selectionSummary = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
		selectionSummary.Classes.Add ("h3");
		selectionSummary.Bind (TextBlock.TextProperty, new Binding ("SelectionSummary"));
		selectionBar.Children.Add (selectionSummary);

		Button selectAll = new Button { Content = LocalizationHelpers.Resolve ("Tümünü seç") };
		Grid.SetColumn (selectAll, 1);
		selectAll.Classes.Add ("compact");
		selectAll.Bind (Button.CommandProperty, new Binding ("SelectAllCommand"));
		selectionBar.Children.Add (selectAll);

		Button selectNone = new Button { Content = LocalizationHelpers.Resolve ("Hiçbirini seçme") };
		Grid.SetColumn (selectNone, 2);
		selectNone.Classes.Add ("compact");
		selectNone.Bind (Button.CommandProperty, new Binding ("SelectNoneCommand"));
		selectionBar.Children.Add (selectNone);

		// No ItemTemplate is set here, unlike the other lists, so how each leftover group appears
		// depends on Avalonia's data template lookup for the group item type.
		ItemsControl leftoverGroups = new ItemsControl ();
		leftoverGroups.Bind (ItemsControl.ItemsSourceProperty, new Binding ("LeftoverGroups"));
		leftoversPanel.Children.Add (leftoverGroups);

		// Done step
		StackPanel donePanel = new StackPanel { Spacing = 10D };
		donePanel.Bind (Visual.IsVisibleProperty, new Binding ("IsDoneStep"));
		body.Children.Add (donePanel);

		Border resultBanner = new Border ();
		resultBanner.Classes.Add ("banner");
		resultBanner.Classes.Add ("success");
		// The success class is always present, and BindClass adds error while DoneWithErrors is
		// true. With errors, the border carries both classes, and the style definitions decide
		// which look wins. The icon stays CheckCircle in either case.
		resultBanner.BindClass ("error", new Binding ("DoneWithErrors"), null);
		resultBanner.Child = BannerContent (Icons.CheckCircle, 18D, "ResultMessage");
		donePanel.Children.Add (resultBanner);

		StackPanel failuresPanel = new StackPanel { Spacing = 4D };
		failuresPanel.Bind (Visual.IsVisibleProperty, new Binding ("HasFailures"));
		donePanel.Children.Add (failuresPanel);

		TextBlock failuresHeader = new TextBlock { Text = LocalizationHelpers.Resolve ("Silinemeyenler") };
		failuresHeader.Classes.Add ("h3");
		failuresPanel.Children.Add (failuresHeader);

		// The failures list is wrapped in a panel gated by HasFailures, so the header and list
		// appear or disappear together.
		ItemsControl failures = new ItemsControl { ItemTemplate = TextItemTemplate () };
		failures.Bind (ItemsControl.ItemsSourceProperty, new Binding ("Failures"));
		failuresPanel.Children.Add (failures);

		TextBlock changesHint = new TextBlock
		{
			TextWrapping = TextWrapping.Wrap,
			Text = LocalizationHelpers.Resolve ("Yapılanlar Değişiklikler sayfasında; kayıt defteri girdileri ve zamanlanmış görevler oradan geri alınabilir.")
		};
		changesHint.Classes.Add ("small");
		changesHint.Classes.Add ("muted");
		donePanel.Children.Add (changesHint);

		// Skipped items
		Expander skippedExpander = new Expander
		{
			HorizontalAlignment = HorizontalAlignment.Stretch,
			Header = new TextBlock { Text = LocalizationHelpers.Resolve ("Güvenlik için dokunulmayanlar") }
		};
		// The skipped-items expander and the info banner below sit outside every step panel. They
		// show in any step whenever HasSkipped or a non-empty InfoMessage holds.
		skippedExpander.Bind (Visual.IsVisibleProperty, new Binding ("HasSkipped"));
		body.Children.Add (skippedExpander);

		ItemsControl skipped = new ItemsControl { ItemTemplate = TextItemTemplate () };
		skipped.Bind (ItemsControl.ItemsSourceProperty, new Binding ("Skipped"));
		skippedExpander.Content = skipped;

		// Info banner
		Border infoBanner = new Border ();
		infoBanner.Classes.Add ("banner");
		infoBanner.Bind (Visual.IsVisibleProperty, NotEmpty ("InfoMessage"));
		infoBanner.Child = BannerContent (Icons.Info, 16D, "InfoMessage");
		body.Children.Add (infoBanner);

		// Footer
		Border footer = new Border
		{
			BorderThickness = new Thickness (0D, 1D, 0D, 0D),
			Padding = new Thickness (0D, 12D, 0D, 0D),
			Margin = new Thickness (0D, 12D, 0D, 0D)
		};
		Grid.SetRow (footer, 2);
		footer.Bind (Border.BorderBrushProperty, footer.GetResourceObservable ("VallevanCardBorderBrush"));
		root.Children.Add (footer);

		// All seven footer buttons live in one right-aligned horizontal panel, and each one's
		// visibility comes from a step flag. Hidden buttons take no space, so with one step active
		// only its pair (or single close button) remains. Within each pair the secondary action is
		// added first, so the primary action sits at the right end.
		StackPanel buttons = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			HorizontalAlignment = HorizontalAlignment.Right,
			Spacing = 8D
		};
		footer.Child = buttons;

		// Cancel, closeFailed and closeDone all run CloseCommand and differ only in the flag that
		// shows them.
		Button cancel = FooterButton (null, "IsConfirmStep", "CloseCommand");
		cancel.Content = LocalizationHelpers.Resolve ("İptal");
		buttons.Children.Add (cancel);

		Button confirm = FooterButton ("danger", "IsConfirmStep", "ConfirmCommand");
		// Unlike the other buttons, the confirm label is bound via ConfirmButtonText rather than
		// set once, so the bound object can change it.
		confirm.Bind (ContentControl.ContentProperty, new Binding ("ConfirmButtonText"));
		buttons.Children.Add (confirm);

		Button closeFailed = FooterButton (null, "IsUninstallerFailedStep", "CloseCommand");
		closeFailed.Content = LocalizationHelpers.Resolve ("Kapat");
		buttons.Children.Add (closeFailed);

		Button scanAnyway = FooterButton ("accent", "IsUninstallerFailedStep", "ScanLeftoversCommand");
		scanAnyway.Content = LocalizationHelpers.Resolve ("Yine de kalıntıları tara");
		buttons.Children.Add (scanAnyway);

		Button skipLeftovers = FooterButton (null, "IsLeftoversStep", "SkipLeftoversCommand");
		skipLeftovers.Content = LocalizationHelpers.Resolve ("Kalıntıları silme");
		buttons.Children.Add (skipLeftovers);

		Button deleteSelected = FooterButton ("danger", "IsLeftoversStep", "DeleteSelectedCommand");
		deleteSelected.Content = LocalizationHelpers.Resolve ("Seçilenleri sil");
		buttons.Children.Add (deleteSelected);

		// This button is gated by IsCompleted, not IsDoneStep, so its visibility follows a
		// separate property from the done panel's.
		Button closeDone = FooterButton ("accent", "IsCompleted", "CloseCommand");
		closeDone.Content = LocalizationHelpers.Resolve ("Kapat");
		buttons.Children.Add (closeDone);
	}
}
