/*
 * Builds, in code rather than XAML, the visual row shown for one download and returns it unbound.
 * Each control binds to a path on the row's DataContext, which is expected to be a single download
 * item exposing Name, Percent, StatusText, the Can* flags and similar properties. The action
 * buttons are different: they take their commands from the DataContext of the enclosing
 * DownloadsView and pass the row's item as the command parameter. Labels come from localization
 * keys, which T resolves when each button is built.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Vallevan.App.Localization;
using Vallevan.App.Resources;

namespace Vallevan.App.Views;

public partial class DownloadsView : UserControl
{
    /// <summary>
    /// The row is a two-column Grid. Column 0 (*) holds the stacked text and progress lines and
    /// takes whatever width remains. Column 1 is a fixed 210 units wide for the action buttons.
    /// Nothing shows until a DataContext is assigned, because every binding is relative to it.
    /// </summary>
    private Control BuildDownloadRow()
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,210"),
            ColumnSpacing = 12,
            Margin = new Thickness(0, 6, 0, 6),
        };
        // Screen readers announce the whole row by the item's AccessibleName, separate from the
        // visible title text.
        row.Bind(AutomationProperties.NameProperty, new Binding("AccessibleName"));

        var info = new StackPanel { Spacing = 3 };
        row.Children.Add(info);

        // Title line: file name and percentage
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 10,
        };
        info.Children.Add(header);

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        title.Bind(ToolTip.TipProperty, new Binding("Url"));
        header.Children.Add(title);

        // The header's column 1 is Auto, so the percentage takes only its text width and the title
        // shrinks with an ellipsis instead of pushing it out.
        var percent = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(percent, 1);
        percent.Classes.Add("small");
        percent.Classes.Add("muted");
        percent.Bind(TextBlock.TextProperty, new Binding("PercentText"));
        header.Children.Add(percent);

        var progress = new ProgressBar { Minimum = 0, Maximum = 100 };
        progress.Classes.Add("thin");
        progress.Bind(ProgressBar.ValueProperty, new Binding("Percent"));
        // While IsIndeterminate is true the bar shows an ongoing animation and Percent is not
        // drawn. Otherwise Percent should lie in 0–100 to match Minimum and Maximum.
        progress.Bind(ProgressBar.IsIndeterminateProperty, new Binding("IsIndeterminate"));
        progress.Bind(AutomationProperties.NameProperty, new Binding("Name"));
        info.Children.Add(progress);

        // Status line: state, speed, remaining time, size
        var details = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto"),
            ColumnSpacing = 12,
        };
        info.Children.Add(details);

        var status = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        status.Classes.Add("small");
        // BindClass adds the "danger" class while IsFailed is true and removes it when it turns
        // false. "accent" follows IsCompleted in the same way on the next line.
        status.BindClass("danger", new Binding("IsFailed"), null);
        status.BindClass("accent", new Binding("IsCompleted"), null);
        status.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        details.Children.Add(status);

        var speed = new TextBlock();
        Grid.SetColumn(speed, 1);
        speed.Classes.Add("small");
        speed.Bind(TextBlock.TextProperty, new Binding("SpeedText"));
        details.Children.Add(speed);

        var eta = new TextBlock();
        Grid.SetColumn(eta, 2);
        eta.Classes.Add("small");
        eta.Classes.Add("muted");
        eta.Bind(TextBlock.TextProperty, new Binding("RemainingText"));
        details.Children.Add(eta);

        var size = new TextBlock();
        Grid.SetColumn(size, 3);
        size.Classes.Add("small");
        size.Classes.Add("muted");
        size.Bind(TextBlock.TextProperty, new Binding("SizeText"));
        details.Children.Add(size);

        var message = new TextBlock { TextWrapping = TextWrapping.Wrap };
        message.Classes.Add("small");
        message.Classes.Add("muted");
        message.BindClass("danger", new Binding("DetailIsError"), null);
        message.Bind(TextBlock.TextProperty, new Binding("DetailText"));
        // Hidden when HasDetail is false, so an empty message takes no vertical space in the
        // StackPanel.
        message.Bind(IsVisibleProperty, new Binding("HasDetail"));
        info.Children.Add(message);

        var destination = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        destination.Classes.Add("small");
        destination.Classes.Add("muted");
        destination.Bind(TextBlock.TextProperty, new Binding("LocationText"));
        info.Children.Add(destination);

        // Row actions
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        Grid.SetColumn(actions, 1);
        row.Children.Add(actions);

        // Each of these five buttons appears only while its Can* flag on the item is true. The
        // last button passes null and is always visible, with a 14-unit icon instead of 16.
        actions.Children.Add(CreateIconButton("Duraklat", "PauseCommand", DownloadIcons.Pause, 16, "CanPause"));
        actions.Children.Add(CreateIconButton("Devam", "ResumeCommand", DownloadIcons.Play, 16, "CanResume"));
        actions.Children.Add(CreateIconButton("İptal", "CancelCommand", DownloadIcons.Stop, 16, "CanCancel"));
        actions.Children.Add(CreateIconButton("Dosyayı aç", "OpenFileCommand", DownloadIcons.FileOpen, 16, "CanOpenFile"));
        actions.Children.Add(CreateIconButton("Klasörü aç", "OpenFolderCommand", Icons.FolderOpen, 16, "CanOpenFolder"));
        actions.Children.Add(CreateIconButton("Listeden kaldır", "RemoveCommand", Icons.Close, 14, null));

        return row;
    }

    /// <summary>
    /// When visibleWhen is null no visibility binding is made, so the button stays visible.
    /// </summary>
    private static Button CreateIconButton(string labelKey, string commandName, Geometry icon, double iconSize, string? visibleWhen)
    {
        var button = new Button();
        button.Classes.Add("icon");
        if (visibleWhen is not null)
            button.Bind(IsVisibleProperty, new Binding(visibleWhen));

        // The label is looked up once here and stored as plain strings for both the tooltip and
        // the automation name.
        ToolTip.SetTip(button, T(labelKey));
        AutomationProperties.SetName(button, T(labelKey));

        // Commands live on the page's view model; the row item is the parameter
        button.Bind(Button.CommandProperty, new Binding("DataContext." + commandName)
            { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(DownloadsView) } });
        // An empty Binding passes the row's own DataContext, the download item, as the parameter.
        // The command itself comes from the page view model, reached through the DownloadsView
        // ancestor.
        button.Bind(Button.CommandParameterProperty, new Binding());

        button.Content = new PathIcon
        {
            Data = icon,
            Width = iconSize,
            Height = iconSize,
        };
        return button;
    }

    /// <summary>
    /// Creates the localization markup extension directly and calls ProvideValue with no service
    /// provider, so keys can be resolved from code outside XAML.
    /// </summary>
    private static string T(string key) => new TExtension(key).ProvideValue(null!);
}
