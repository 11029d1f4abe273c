/*
 * Builds the row template for the disk map drill-down list in code. Each row is a button whose
 * bindings read the row item's name, path, sizes, percent and flags. Its commands are taken from
 * the view's DataContext through RootBinding, and the item itself is passed as the command
 * parameter. The template is created once and cached, and BuildRow produces a fresh control tree
 * for every row. Clicking the row runs DrillDownCommand, and the reveal button, trash button and
 * shield icon are shown according to the item's CanReveal, CanTrash and IsProtected values.
 */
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

/// <summary>
/// Disk Map — drill-down satırları. Her satır: renk işareti, ad/yol, pay çubuğu,
/// boyut/yüzde ve eylem düğmeleri (klasörde göster, çöp kutusuna taşı, korumalı işareti).
/// Komutlar "Root" adlı öğenin DataContext'indeki <see cref="DiskMapViewModel"/>'e gider.
/// </summary>
public partial class DiskMapView : UserControl
{
    /// <summary>
    /// Filled lazily by RowTemplate, so all rows share one template instance.
    /// </summary>
    private IDataTemplate? _rowTemplate;

    /// <summary>Satır şablonu; öğenin kendisi komut parametresi olarak geçer.</summary>
    public IDataTemplate RowTemplate => _rowTemplate ??= new FuncDataTemplate<object>((_, _) => BuildRow());

    /// <summary>
    /// Bindings created here without a source resolve against the row's DataContext, which is the
    /// item being displayed.
    /// </summary>
    private Button BuildRow()
    {
        var row = new Button { Padding = new Thickness(8, 6, 8, 6) };
        row.Classes.Add("row");
        // Adds or removes the "selected" style class as the item's IsSelected value changes.
        row.BindClass("selected", new Binding("IsSelected"), null!);
        // The row's DataContext is the item, so the drill-down command has to come from the view's
        // DataContext instead.
        row.Bind(Button.CommandProperty, RootBinding("DrillDownCommand"));
        // An empty path binds to the DataContext itself, so the command receives the whole item.
        row.Bind(Button.CommandParameterProperty, new Binding());
        row.Bind(AutomationProperties.NameProperty, new Binding("AccessibleName"));
        row.Bind(AutomationProperties.HelpTextProperty, new Binding("AccessibleHelpText"));

        // Column 1 is star-sized, so the name and detail take the leftover width and trim with an
        // ellipsis, while size, percent and actions keep their natural widths.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
            ColumnSpacing = 8,
        };
        row.Content = grid;

        // Renk işareti
        var swatch = new Border
        {
            Width = 10,
            Height = 10,
            CornerRadius = new CornerRadius(3),
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 5, 0, 0),
        };
        swatch.Bind(Border.BackgroundProperty, new Binding("SwatchBrush"));
        // No column is set, so the swatch sits in column 0.
        grid.Children.Add(swatch);

        // Ad, ayrıntı ve pay çubuğu
        var info = new StackPanel { Spacing = 2 };
        Grid.SetColumn(info, 1);
        grid.Children.Add(info);

        var name = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        name.Bind(ToolTip.TipProperty, new Binding("Path"));
        info.Children.Add(name);

        var detail = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        detail.Classes.Add("small");
        detail.Classes.Add("muted");
        detail.Bind(TextBlock.TextProperty, new Binding("DetailText"));
        info.Children.Add(detail);

        var share = new ProgressBar
        {
            Height = 3,
            MinHeight = 3,
            Minimum = 0,
            Maximum = 100,
            Margin = new Thickness(0, 2, 0, 0),
        };
        share.Classes.Add("thin");
        // Percent is read on a 0–100 scale; for example, 25 fills a quarter of the bar.
        share.Bind(RangeBase.ValueProperty, new Binding("Percent"));
        info.Children.Add(share);

        // Boyut ve yüzde
        var values = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Top,
            MinWidth = 56,
        };
        Grid.SetColumn(values, 2);
        grid.Children.Add(values);

        var size = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextAlignment = TextAlignment.Right,
        };
        size.Bind(TextBlock.TextProperty, new Binding("SizeText"));
        values.Children.Add(size);

        var percent = new TextBlock { TextAlignment = TextAlignment.Right };
        percent.Classes.Add("small");
        percent.Classes.Add("muted");
        percent.Bind(TextBlock.TextProperty, new Binding("PercentText"));
        values.Children.Add(percent);

        // Eylemler
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Top,
        };
        Grid.SetColumn(actions, 3);
        grid.Children.Add(actions);

        var reveal = new Button
        {
            Content = new PathIcon { Data = Icons.FolderOpen, Width = 14, Height = 14 },
        };
        reveal.Classes.Add("icon");
        reveal.Bind(Button.CommandProperty, RootBinding("RevealCommand"));
        // Passes the same item parameter as the row button.
        reveal.Bind(Button.CommandParameterProperty, new Binding());
        reveal.Bind(IsVisibleProperty, new Binding("CanReveal"));
        // The tooltip is a string resolved once when the row is built, not a binding.
        ToolTip.SetTip(reveal, T("Klasörde göster"));
        reveal.Bind(AutomationProperties.NameProperty, new Binding("RevealAccessibleName"));
        actions.Children.Add(reveal);

        var trash = new Button
        {
            Content = new PathIcon { Data = Icons.Delete, Width = 14, Height = 14 },
        };
        trash.Classes.Add("icon");
        trash.Classes.Add("trash");
        trash.Bind(Button.CommandProperty, RootBinding("TrashCommand"));
        // Passes the same item parameter as the row button.
        trash.Bind(Button.CommandParameterProperty, new Binding());
        trash.Bind(IsVisibleProperty, new Binding("CanTrash"));
        ToolTip.SetTip(trash, T("Çöp kutusuna taşı"));
        trash.Bind(AutomationProperties.NameProperty, new Binding("TrashAccessibleName"));
        actions.Children.Add(trash);

        var shield = new PathIcon
        {
            Data = Icons.ShieldLock,
            Width = 14,
            Height = 14,
            Margin = new Thickness(7),
        };
        // The foreground follows the resource lookup, so it updates if the brush resource changes.
        shield.Bind(TemplatedControl.ForegroundProperty, shield.GetResourceObservable("VallevanMutedBrush"));
        shield.Bind(IsVisibleProperty, new Binding("IsProtected"));
        // ProtectedReason serves as both the tooltip and the accessible name.
        shield.Bind(ToolTip.TipProperty, new Binding("ProtectedReason"));
        shield.Bind(AutomationProperties.NameProperty, new Binding("ProtectedReason"));
        actions.Children.Add(shield);

        return row;
    }

    /// <summary>
    /// A "DataContext.X" path with this view as Source reads members of the view's current
    /// DataContext, and the binding follows it if that DataContext is replaced.
    /// </summary>
    private Binding RootBinding(string path) => new($"DataContext.{path}")
    {
        Source = this,
    };

    /// <summary>
    /// Looks up localized text through TExtension without a service provider.
    /// </summary>
    private static string T(string key) => new TExtension(key).ProvideValue(null!);
}
