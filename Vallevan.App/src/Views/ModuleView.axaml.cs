/*
 * Builds the module page's whole visual tree in code instead of markup: a five-row grid holding a
 * header, a toolbar, a status area of progress and banners, a results region and a footer. Each
 * Build method returns a new control subtree that its caller places, ending in the root grid that
 * InitializeComponent creates. Almost all text, commands and visibility come from string-named
 * bindings resolved against the view's DataContext, so the view keeps no state of its own. Fixed
 * labels go through T, and lists hand each item to a per-item builder through FuncDataTemplate.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Vallevan.App.Localization;
using Vallevan.App.Resources;
using Vallevan.App.ViewModels;

namespace Vallevan.App.Views;

public partial class ModuleView : UserControl
{
    /// <summary>
    /// Creates the localization markup extension in code and reads its value with a null service
    /// provider, so fixed labels here go through the same lookup as markup. The argument is the key
    /// itself, so changing a label's wording means changing the key it looks up.
    /// </summary>
    private static string T(string key) => new TExtension(key).ProvideValue(null!);

    /// <summary>
    /// The rows are Auto for the header, toolbar and status area, star for the results so they take
    /// the leftover height, and Auto for the footer. Each builder places its control with
    /// Grid.SetRow, not through the order of Add. The header sets no row and so sits in row 0 by
    /// default.
    /// </summary>
    private void InitializeComponent()
    {
        var root = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*,Auto"),
            Margin = new Thickness(28, 24, 28, 20)
        };
        Content = root;

        root.Children.Add(BuildHeader());
        root.Children.Add(BuildToolbar());
        root.Children.Add(BuildStatusArea());
        root.Children.Add(BuildResults());
        root.Children.Add(BuildFooter());
    }

    /// <summary>
    /// Two columns: a fixed 48 by 48 icon tile, and a title block that takes the remaining width.
    /// The text comes from Name, CategoryName and Description on the DataContext.
    /// </summary>
    private Control BuildHeader()
    {
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 14
        };

        var iconBox = new Border
        {
            Width = 48,
            Height = 48,
            CornerRadius = new CornerRadius(12),
            VerticalAlignment = VerticalAlignment.Top
        };
        // Binding to the resource observable, instead of reading the brush once, lets the tile
        // follow later changes to that resource, such as a theme switch.
        iconBox.Bind(Border.BackgroundProperty, iconBox.GetResourceObservable("VallevanAccentSoftBrush"));

        var moduleIcon = new PathIcon { Width = 24, Height = 24 };
        // The shared Icon converter turns the IconKey value into the path data the icon draws.
        moduleIcon.Bind(PathIcon.DataProperty, new Binding("IconKey") { Converter = Vallevan.App.Converters.Converters.Icon });
        moduleIcon.Bind(TemplatedControl.ForegroundProperty, moduleIcon.GetResourceObservable("VallevanAccentTextBrush"));
        iconBox.Child = moduleIcon;
        header.Children.Add(iconBox);

        var titleBlock = new StackPanel { Spacing = 4 };
        // Column 1 is the star column, so the title row and description share whatever width the
        // icon tile leaves.
        Grid.SetColumn(titleBlock, 1);

        var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        var title = new TextBlock { Classes = { "h1" } };
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        titleRow.Children.Add(title);

        var chip = new Border { Classes = { "chip" } };
        var chipText = new TextBlock();
        chipText.Bind(TextBlock.TextProperty, new Binding("CategoryName"));
        chip.Child = chipText;
        titleRow.Children.Add(chip);
        titleBlock.Children.Add(titleRow);

        // MaxWidth 820 caps how long a description line gets on wide windows. Left alignment keeps
        // the wrapped text flush with the title instead of centering it in the column.
        var description = new TextBlock
        {
            Classes = { "muted" },
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 820,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        titleBlock.Children.Add(description);

        header.Children.Add(titleBlock);
        return header;
    }

    /// <summary>
    /// Seven columns: six Auto slots, in order scan, cancel, filter, select all, clear selection
    /// and page tools, then a star column that pushes the summary to the right edge.
    /// </summary>
    private Control BuildToolbar()
    {
        var toolbar = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,Auto,Auto,Auto,*"),
            ColumnSpacing = 8,
            Margin = new Thickness(0, 18, 0, 0)
        };
        Grid.SetRow(toolbar, 1);

        // The scan button sits in column 0 by default. A separate instance is built for the empty
        // state, because a control can have only one visual parent.
        toolbar.Children.Add(CreateScanButton(new Thickness(16, 7, 16, 7), false));

        var cancelButton = new Button { Content = T("İptal") };
        Grid.SetColumn(cancelButton, 1);
        cancelButton.Bind(Button.CommandProperty, new Binding("CancelCommand"));
        // Cancel is shown only while IsScanning is true.
        cancelButton.Bind(Visual.IsVisibleProperty, new Binding("IsScanning"));
        toolbar.Children.Add(cancelButton);

        var filter = new TextBox
        {
            Classes = { "filter" },
            PlaceholderText = T("Süz…")
        };
        Grid.SetColumn(filter, 2);
        filter.Bind(TextBox.TextProperty, new Binding("Filter"));
        // The filter stays disabled until there are results to filter. Its text binds to Filter on
        // the view model.
        filter.Bind(InputElement.IsEnabledProperty, new Binding("HasResults"));
        // The automation name gives assistive technology a label that does not depend on the
        // placeholder text.
        AutomationProperties.SetName(filter, T("Bulguları süz"));
        var filterIcon = new PathIcon
        {
            Data = Icons.Magnify,
            Width = 14,
            Height = 14,
            Margin = new Thickness(8, 0, 0, 0)
        };
        filterIcon.Bind(TemplatedControl.ForegroundProperty, filterIcon.GetResourceObservable("VallevanMutedBrush"));
        filter.InnerLeftContent = filterIcon;
        toolbar.Children.Add(filter);

        var selectAllButton = new Button { Content = T("Tümünü seç") };
        Grid.SetColumn(selectAllButton, 3);
        selectAllButton.Bind(Button.CommandProperty, new Binding("SelectAllCommand"));
        // Both selection buttons share the SupportsFix flag with the footer's apply button, so
        // they appear and disappear together with it.
        selectAllButton.Bind(Visual.IsVisibleProperty, new Binding("SupportsFix"));
        toolbar.Children.Add(selectAllButton);

        var clearButton = new Button { Content = T("Seçimi kaldır") };
        Grid.SetColumn(clearButton, 4);
        clearButton.Bind(Button.CommandProperty, new Binding("SelectNoneCommand"));
        clearButton.Bind(Visual.IsVisibleProperty, new Binding("SupportsFix"));
        toolbar.Children.Add(clearButton);

        // Renders the Tools collection inside the panel returned by CreateActionsPanel. Each
        // item's control comes from CreateActionButton and takes its PageToolViewModel as
        // DataContext, so that control's bindings resolve against the tool.
        var pageTools = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(CreateActionsPanel),
            ItemTemplate = new FuncDataTemplate<PageToolViewModel>((_, _) => CreateActionButton())
        };
        Grid.SetColumn(pageTools, 5);
        pageTools.Bind(ItemsControl.ItemsSourceProperty, new Binding("Tools"));
        toolbar.Children.Add(pageTools);

        var summary = new TextBlock
        {
            Classes = { "small", "muted" },
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(summary, 6);
        // FooterText is also bound in the footer. While results exist, the same summary appears in
        // both places.
        summary.Bind(TextBlock.TextProperty, new Binding("FooterText"));
        toolbar.Children.Add(summary);

        return toolbar;
    }

    /// <summary>
    /// Builds a fresh accent scan button on each call. The toolbar copy uses padding 16,7 and is
    /// not centered; the empty-state copy uses 22,8 and is centered. The content is a panel of icon
    /// and text, so the automation name is set explicitly to give the button an accessible name.
    /// </summary>
    private Button CreateScanButton(Thickness padding, bool centered)
    {
        var scanButton = new Button
        {
            Classes = { "accent" },
            Padding = padding
        };
        if (centered)
        {
            scanButton.HorizontalAlignment = HorizontalAlignment.Center;
        }
        scanButton.Bind(Button.CommandProperty, new Binding("ScanCommand"));
        AutomationProperties.SetName(scanButton, T("Tara"));

        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        content.Children.Add(new PathIcon { Data = Icons.Magnify, Width = 15, Height = 15 });
        content.Children.Add(new TextBlock { Text = T("Tara") });
        scanButton.Content = content;
        return scanButton;
    }

    /// <summary>
    /// Stacks the scan info line, the progress section and four banners vertically. Each part binds
    /// its own visibility, and a hidden StackPanel child takes no space, so only the active parts
    /// add height.
    /// </summary>
    private Control BuildStatusArea()
    {
        var status = new StackPanel
        {
            Spacing = 10,
            Margin = new Thickness(0, 14, 0, 0)
        };
        Grid.SetRow(status, 2);

        var lastScan = new TextBlock
        {
            Classes = { "small", "muted" },
            TextWrapping = TextWrapping.Wrap
        };
        lastScan.Bind(TextBlock.TextProperty, new Binding("ScanInfoText"));
        lastScan.Bind(Visual.IsVisibleProperty, new Binding("HasResults"));
        status.Children.Add(lastScan);

        var progressPanel = new StackPanel { Spacing = 6 };
        // Binding visibility on the panel hides the bar and its caption together.
        progressPanel.Bind(Visual.IsVisibleProperty, new Binding("ShowProgress"));
        var progress = new ProgressBar
        {
            Classes = { "thin" },
            Minimum = 0,
            Maximum = 100
        };
        progress.Bind(RangeBase.ValueProperty, new Binding("ProgressValue"));
        // While ProgressIndeterminate is true, the bar animates and does not reflect
        // ProgressValue. Otherwise the value is read against the fixed 0 to 100 range, so a value
        // of 42 fills 42 percent of the bar.
        progress.Bind(ProgressBar.IsIndeterminateProperty, new Binding("ProgressIndeterminate"));
        // The bar's accessible name follows ProgressText, the same text shown beneath it.
        progress.Bind(AutomationProperties.NameProperty, new Binding("ProgressText"));
        progressPanel.Children.Add(progress);
        var progressText = new TextBlock { Classes = { "small", "muted" } };
        progressText.Bind(TextBlock.TextProperty, new Binding("ProgressText"));
        progressPanel.Children.Add(progressText);
        status.Children.Add(progressPanel);

        status.Children.Add(BuildErrorBanner());
        status.Children.Add(BuildNoticeBanner());
        status.Children.Add(BuildResultBanner());
        status.Children.Add(BuildSkippedBanner());
        return status;
    }

    /// <summary>
    /// Shown while HasScanError is true: a fixed heading and the wrapping ScanError message beside
    /// an alert icon.
    /// </summary>
    private Control BuildErrorBanner()
    {
        var banner = new Border { Classes = { "banner", "error" } };
        banner.Bind(Visual.IsVisibleProperty, new Binding("HasScanError"));

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        grid.Children.Add(new PathIcon
        {
            Data = Icons.Alert,
            Width = 18,
            Height = 18,
            VerticalAlignment = VerticalAlignment.Center
        });

        var texts = new StackPanel { Margin = new Thickness(10, 0, 0, 0) };
        Grid.SetColumn(texts, 1);
        texts.Children.Add(new TextBlock
        {
            Text = T("Tarama başarısız oldu"),
            FontWeight = FontWeight.SemiBold
        });
        var message = new TextBlock { TextWrapping = TextWrapping.Wrap };
        message.Bind(TextBlock.TextProperty, new Binding("ScanError"));
        texts.Children.Add(message);
        grid.Children.Add(texts);

        banner.Child = grid;
        return banner;
    }

    private Control BuildNoticeBanner()
    {
        var banner = new Border { Classes = { "banner" } };
        // BindClass adds the error class while NoticeIsError is true and removes it when false, so
        // one banner serves both plain and error notices. The last argument is the anchor, passed
        // as null.
        banner.BindClass("error", new Binding("NoticeIsError"), null!);
        banner.Bind(Visual.IsVisibleProperty, new Binding("HasNotice"));

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        grid.Children.Add(new PathIcon
        {
            Data = Icons.Info,
            Width = 18,
            Height = 18,
            VerticalAlignment = VerticalAlignment.Center
        });

        var text = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(10, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(text, 1);
        text.Bind(TextBlock.TextProperty, new Binding("Notice"));
        grid.Children.Add(text);

        var closeButton = new Button
        {
            Classes = { "icon" },
            Content = new PathIcon { Data = Icons.Close, Width = 14, Height = 14 }
        };
        Grid.SetColumn(closeButton, 2);
        // The close button only runs DismissNoticeCommand. The banner disappears once HasNotice
        // turns false on the view model.
        closeButton.Bind(Button.CommandProperty, new Binding("DismissNoticeCommand"));
        ToolTip.SetTip(closeButton, T("Kapat"));
        AutomationProperties.SetName(closeButton, T("Kapat"));
        grid.Children.Add(closeButton);

        banner.Child = grid;
        return banner;
    }

    /// <summary>
    /// Shown while HasFixSummary is true: a summary line with an optional action link, and beneath
    /// it a list of fix errors.
    /// </summary>
    private Control BuildResultBanner()
    {
        var banner = new Border { Classes = { "banner", "success" } };
        banner.Bind(Visual.IsVisibleProperty, new Binding("HasFixSummary"));

        var content = new StackPanel { Spacing = 6 };
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        grid.Children.Add(new PathIcon
        {
            Data = Icons.CheckCircle,
            Width = 18,
            Height = 18,
            VerticalAlignment = VerticalAlignment.Center
        });

        var text = new TextBlock
        {
            Margin = new Thickness(10, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetColumn(text, 1);
        text.Bind(TextBlock.TextProperty, new Binding("FixSummaryText"));
        grid.Children.Add(text);

        var actionLink = new Button { Classes = { "link" } };
        Grid.SetColumn(actionLink, 2);
        // The link's label and visibility come from PageHint and HasPageHint, and a click runs
        // ResultActionCommand.
        actionLink.Bind(ContentControl.ContentProperty, new Binding("PageHint"));
        actionLink.Bind(Button.CommandProperty, new Binding("ResultActionCommand"));
        actionLink.Bind(Visual.IsVisibleProperty, new Binding("HasPageHint"));
        grid.Children.Add(actionLink);
        content.Children.Add(grid);

        // The 28 left margin lines the list up under the summary text: 18 for the icon plus the
        // text's 10 left margin. Each string in FixErrors gets a control from
        // BuildResultDetailItem.
        var details = new ItemsControl
        {
            Margin = new Thickness(28, 0, 0, 0),
            ItemTemplate = new FuncDataTemplate<string>((_, _) => BuildResultDetailItem())
        };
        details.Bind(ItemsControl.ItemsSourceProperty, new Binding("FixErrors"));
        details.Bind(Visual.IsVisibleProperty, new Binding("HasFixErrors"));
        content.Children.Add(details);

        banner.Child = content;
        return banner;
    }

    /// <summary>
    /// Shown while HasWarnings is true: a fixed message, a toggle link, and a list of skipped
    /// places that can be folded away.
    /// </summary>
    private Control BuildSkippedBanner()
    {
        var banner = new Border { Classes = { "banner", "warning" } };
        banner.Bind(Visual.IsVisibleProperty, new Binding("HasWarnings"));

        var content = new StackPanel { Spacing = 6 };
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        grid.Children.Add(new PathIcon
        {
            Data = Icons.Alert,
            Width = 18,
            Height = 18,
            VerticalAlignment = VerticalAlignment.Center
        });

        var text = new TextBlock
        {
            Text = T("Tarama sırasında bazı yerler atlandı."),
            Margin = new Thickness(10, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        var toggleLink = new Button { Classes = { "link" } };
        Grid.SetColumn(toggleLink, 2);
        // WarningsHeader supplies the link text and ToggleWarningsCommand runs on click. The list
        // below shows only while ShowWarnings is true, separately from the banner's own
        // HasWarnings flag.
        toggleLink.Bind(ContentControl.ContentProperty, new Binding("WarningsHeader"));
        toggleLink.Bind(Button.CommandProperty, new Binding("ToggleWarningsCommand"));
        grid.Children.Add(toggleLink);
        content.Children.Add(grid);

        // Same 28 indent as the fix error list, aligning the items under the banner text. Each
        // string in Warnings gets its control from BuildSkippedItem.
        var skipped = new ItemsControl
        {
            Margin = new Thickness(28, 0, 0, 0),
            ItemTemplate = new FuncDataTemplate<string>((_, _) => BuildSkippedItem())
        };
        skipped.Bind(ItemsControl.ItemsSourceProperty, new Binding("Warnings"));
        skipped.Bind(Visual.IsVisibleProperty, new Binding("ShowWarnings"));
        content.Children.Add(skipped);

        banner.Child = content;
        return banner;
    }

    /// <summary>
    /// Three views share one grid cell: the empty-state intro, the no-findings message and the
    /// scrolling group list. Each binds its own flag (IsEmpty, NoFindings, HasResults), and the
    /// grid draws later children above earlier ones, so those flags decide what the user sees.
    /// </summary>
    private Control BuildResults()
    {
        var results = new Grid { Margin = new Thickness(0, 12, 0, 0) };
        Grid.SetRow(results, 3);

        var intro = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 14,
            MaxWidth = 460
        };
        intro.Bind(Visual.IsVisibleProperty, new Binding("IsEmpty"));
        var introText = new TextBlock
        {
            Classes = { "muted" },
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center
        };
        introText.Bind(TextBlock.TextProperty, new Binding("EmptyText"));
        intro.Children.Add(introText);
        // The empty state gets its own centered scan button with wider padding, so a first scan
        // can start without reaching for the toolbar.
        intro.Children.Add(CreateScanButton(new Thickness(22, 8, 22, 8), true));
        results.Children.Add(intro);

        var clean = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 8
        };
        clean.Bind(Visual.IsVisibleProperty, new Binding("NoFindings"));
        var cleanIcon = new PathIcon
        {
            Data = Icons.CheckCircle,
            Width = 36,
            Height = 36,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        cleanIcon.Bind(TemplatedControl.ForegroundProperty, cleanIcon.GetResourceObservable("VallevanAccentBrush"));
        clean.Children.Add(cleanIcon);
        clean.Children.Add(new TextBlock
        {
            Classes = { "h2" },
            Text = T("Sorun bulunamadı"),
            HorizontalAlignment = HorizontalAlignment.Center
        });
        clean.Children.Add(new TextBlock
        {
            Classes = { "muted" },
            Text = T("Bu modülün bakacağı bir şey kalmamış."),
            HorizontalAlignment = HorizontalAlignment.Center
        });
        results.Children.Add(clean);

        // The star row gives the ScrollViewer a bounded height, which is what lets it scroll
        // instead of growing the page.
        var scroller = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        scroller.Bind(Visual.IsVisibleProperty, new Binding("HasResults"));
        // Each FindingGroupViewModel in Groups becomes a card from BuildModuleCard, with that
        // group as its DataContext.
        var groups = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<FindingGroupViewModel>((_, _) => BuildModuleCard())
        };
        groups.Bind(ItemsControl.ItemsSourceProperty, new Binding("Groups"));
        scroller.Content = groups;
        results.Children.Add(scroller);

        return results;
    }

    /// <summary>
    /// Shown only when there are results: a one-pixel top divider whose brush follows the
    /// card-border resource, the selection summary on the left and the apply button on the right.
    /// </summary>
    private Control BuildFooter()
    {
        var footer = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(0, 12, 0, 0),
            Margin = new Thickness(0, 8, 0, 0)
        };
        Grid.SetRow(footer, 4);
        footer.Bind(Border.BorderBrushProperty, footer.GetResourceObservable("VallevanCardBorderBrush"));
        footer.Bind(Visual.IsVisibleProperty, new Binding("HasResults"));

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

        var selection = new TextBlock
        {
            Classes = { "muted" },
            VerticalAlignment = VerticalAlignment.Center
        };
        selection.Bind(TextBlock.TextProperty, new Binding("FooterText"));
        grid.Children.Add(selection);

        var applyButton = new Button
        {
            Classes = { "accent" },
            Padding = new Thickness(20, 8, 20, 8)
        };
        Grid.SetColumn(applyButton, 1);
        // The button's label comes from FixVerb, so the wording can differ per module without
        // changing the view.
        applyButton.Bind(ContentControl.ContentProperty, new Binding("FixVerb"));
        applyButton.Bind(Button.CommandProperty, new Binding("FixCommand"));
        applyButton.Bind(Visual.IsVisibleProperty, new Binding("SupportsFix"));
        grid.Children.Add(applyButton);

        footer.Child = grid;
        return footer;
    }
}
