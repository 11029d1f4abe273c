/*
 * Sets up the dashboard by loading its markup and giving two item lists their templates, one of
 * which, the module row, is built entirely in code. Each module row is a button bound to its
 * item's OpenCommand, holding a five-column grid: selection checkbox, module icon, a stack of text
 * lines, a progress or waiting cell, and a result icon. Every element's visibility or text is
 * bound by name to item properties such as IsScanning, IsPending, IsDone and IsFailed, so the row
 * redraws itself as the item's state changes.
 */
using System;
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

namespace Vallevan.App.Views;

public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        // Loading must come first: the named ItemsControls exist only once the markup is loaded,
        // and if either lookup below returns null, setting its ItemTemplate throws.
        AvaloniaXamlLoader.Load(this);
        // The row and storage-card templates are built in code.
        this.FindControl<ItemsControl>("ModuleRows")!.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)ModuleRow.Build(null!));
        this.FindControl<ItemsControl>("StorageList")!.ItemTemplate = StorageCardTemplate;
    }

    private class ModuleRow
    {
        /// <summary>
        /// Builds one unbound row; nothing is read from an item here, so the same method serves
        /// every item.
        /// </summary>
        public static object Build(IServiceProvider serviceProvider)
        {
            var row = new Button();
            row.Classes.Add("row");
            row.Bind(Button.CommandProperty, new Binding("OpenCommand"));
            // The tooltip is set once from the value TExtension provides for the given service
            // provider, rather than bound, so it does not follow later item changes.
            ToolTip.SetTip(row, new TExtension("Modülü aç").ProvideValue(serviceProvider));
            row.Bind(AutomationProperties.NameProperty, new Binding("Name"));
            // Screen readers get Name as the label and SummaryText as help text, the same
            // SummaryText shown in the row's lines below.
            row.Bind(AutomationProperties.HelpTextProperty, new Binding("SummaryText"));

            // Column 0 is fixed at 28 pixels, columns 1, 3 and 4 size to their content, and column
            // 2 takes all remaining width, so long text squeezes only the text stack.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition { Width = new GridLength(28.0, GridUnitType.Pixel) },
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) },
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = GridLength.Auto }
                },
                ColumnSpacing = 10
            };
            row.Content = grid;

            var select = new CheckBox
            {
                MinWidth = 32,
                MinHeight = 32,
                Padding = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center
            };
            select.Bind(ToggleButton.IsCheckedProperty, new Binding("IsChecked"));
            // The checkbox is hidden when the item's CanCheck is false, while its cell still keeps
            // the 28-pixel width.
            select.Bind(Visual.IsVisibleProperty, new Binding("CanCheck"));
            select.Bind(AutomationProperties.NameProperty, new Binding("CheckName"));
            grid.Children.Add(select);

            var icon = new PathIcon
            {
                Width = 18,
                Height = 18,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(icon, 1);
            icon.Bind(PathIcon.DataProperty, new Binding("IconKey") { Converter = Vallevan.App.Converters.Converters.Icon });
            // Binding to a resource observable rather than setting a brush once lets the
            // foreground update whenever the VallevanMutedBrush resource changes.
            icon.Bind(TemplatedControl.ForegroundProperty, icon.GetResourceObservable("VallevanMutedBrush"));
            grid.Children.Add(icon);

            var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(texts, 2);
            grid.Children.Add(texts);

            var title = new TextBlock();
            title.Bind(TextBlock.TextProperty, new Binding("Name"));
            title.Classes.Add("h3");
            texts.Children.Add(title);

            var subtitle = new TextBlock();
            subtitle.Bind(TextBlock.TextProperty, new Binding("Message"));
            subtitle.Classes.Add("small");
            subtitle.Classes.Add("muted");
            // Message appears only while IsScanning is true; once IsDone or IsFailed, the same
            // slot shows SummaryText instead.
            subtitle.Bind(Visual.IsVisibleProperty, new Binding("IsScanning"));
            texts.Children.Add(subtitle);

            var hint = new TextBlock();
            hint.Bind(TextBlock.TextProperty, new Binding("SummaryText"));
            hint.Classes.Add("small");
            hint.Classes.Add("muted");
            hint.Bind(Visual.IsVisibleProperty, new Binding("IsDone"));
            texts.Children.Add(hint);

            // The failed-state copy of SummaryText wraps and uses the danger class, unlike the
            // muted single-line copy above it.
            var state = new TextBlock { TextWrapping = TextWrapping.Wrap };
            state.Bind(TextBlock.TextProperty, new Binding("SummaryText"));
            state.Classes.Add("small");
            state.Classes.Add("danger");
            state.Bind(Visual.IsVisibleProperty, new Binding("IsFailed"));
            texts.Children.Add(state);

            var count = new TextBlock();
            count.Bind(TextBlock.TextProperty, new Binding("FixNote"));
            count.Classes.Add("small");
            count.Classes.Add("accent");
            count.Bind(Visual.IsVisibleProperty, new Binding("HasFixNote"));
            texts.Children.Add(count);

            var progress = new ProgressBar
            {
                IsIndeterminate = true,
                Width = 90,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Progress bar and waiting label share column 3; which one shows depends only on
            // IsScanning and IsPending, so both flags being true would overlap them.
            Grid.SetColumn(progress, 3);
            progress.Classes.Add("thin");
            progress.Bind(Visual.IsVisibleProperty, new Binding("IsScanning"));
            grid.Children.Add(progress);

            var waiting = new TextBlock
            {
                Text = new TExtension("Bekliyor").ProvideValue(serviceProvider),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(waiting, 3);
            waiting.Classes.Add("small");
            waiting.Classes.Add("muted");
            waiting.Bind(Visual.IsVisibleProperty, new Binding("IsPending"));
            grid.Children.Add(waiting);

            var done = new PathIcon
            {
                Data = Vallevan.App.Resources.Icons.CheckCircle,
                Width = 18,
                Height = 18,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Done and alert icons share column 4 the same way, keyed on IsDone and IsFailed, each
            // with its own resource-bound brush.
            Grid.SetColumn(done, 4);
            done.Bind(TemplatedControl.ForegroundProperty, done.GetResourceObservable("VallevanAccentBrush"));
            done.Bind(Visual.IsVisibleProperty, new Binding("IsDone"));
            grid.Children.Add(done);

            var alert = new PathIcon
            {
                Data = Vallevan.App.Resources.Icons.Alert,
                Width = 18,
                Height = 18,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(alert, 4);
            alert.Bind(TemplatedControl.ForegroundProperty, alert.GetResourceObservable("VallevanDangerBrush"));
            alert.Bind(Visual.IsVisibleProperty, new Binding("IsFailed"));
            grid.Children.Add(alert);

            return row;
        }
    }
}
