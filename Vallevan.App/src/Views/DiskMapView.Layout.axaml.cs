/*
 * Builds the whole disk-space map screen in code when the view is constructed: a Back-key binding,
 * local button styles, a treemap control, and a four-row grid with header, scan toolbar, progress
 * and banner strips, and the result area. Every binding reads from the inherited DataContext, so
 * bound texts, lists and commands stay empty until a view model with these property names is
 * assigned. Panel visibility follows view-model flags such as IsEmpty, IsBusy, HasResults, ShowMap
 * and ShowLargestFiles. At the end, a name scope registers the view as Root and the treemap as
 * Map, so the Map property can find it.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Vallevan.App.Localization;
using Vallevan.App.ViewModels;
using System.Linq;

namespace Vallevan.App.Views;

/// <summary>
/// Disk alanı haritası: ne kaplıyor — alan destekli bir görünüm.
/// </summary>
public partial class DiskMapView : UserControl
{
    /// <summary>
    /// Everything is built in one pass. The treemap is created before the grid so the same instance
    /// can go into the layout and into the name scope. The name scope is created and completed
    /// last, after both objects it registers exist.
    /// </summary>
    public DiskMapView()
    {
        // Kept equal to the Root key registered in the name scope at the end of the constructor.
        Name = "Root";

        // A KeyBinding has no DataContext of its own, so the binding uses this view as Source and
        // walks DataContext.GoUpCommand. This follows later DataContext changes. Back is the
        // Backspace key, and it fires while focus is inside the view. With no DataContext the
        // command stays null and the key runs nothing.
        KeyBindings.Add(new KeyBinding
        {
            Gesture = KeyGesture.Parse("Back"),
            [!KeyBinding.CommandProperty] = new Binding("DataContext.GoUpCommand") { Source = this }
        });

        // Tab buttons draw only a 2-pixel bottom border, which is transparent by default. The
        // active style below colours that border with the accent brush, turning it into an
        // underline. The 20-pixel right margin spaces neighbouring tabs. Colours come from dynamic
        // resources so they follow theme changes at runtime.
        Styles.Add(new Style(s => s.OfType<Button>().Class("tab"))
        {
            Setters =
            {
                new Setter(BackgroundProperty, Brushes.Transparent),
                new Setter(BorderBrushProperty, Brushes.Transparent),
                new Setter(BorderThicknessProperty, new Thickness(0, 0, 0, 2)),
                new Setter(CornerRadiusProperty, new CornerRadius(0)),
                new Setter(PaddingProperty, new Thickness(2, 6)),
                new Setter(MarginProperty, new Thickness(0, 0, 20, 0)),
                new Setter(FontWeightProperty, FontWeight.SemiBold),
                new Setter(ForegroundProperty, new DynamicResourceExtension("VallevanMutedBrush")),
            }
        });
        // The button theme sets its hover colours on PART_ContentPresenter, so a setter on the
        // Button alone would lose there. Targeting the presenter keeps a hovered tab transparent
        // and only brightens its text.
        Styles.Add(new Style(s => s.OfType<Button>().Class("tab").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent),
                new Setter(ContentPresenter.ForegroundProperty, new DynamicResourceExtension("VallevanTextBrush")),
            }
        });
        // A tab gets the active class through WithClass, bound to IsHomeScreen or IsFilesTab. That
        // class recolours its underline and text with the accent brushes.
        Styles.Add(new Style(s => s.OfType<Button>().Class("tab").Class("active"))
        {
            Setters =
            {
                new Setter(BorderBrushProperty, new DynamicResourceExtension("VallevanAccentBrush")),
                new Setter(ForegroundProperty, new DynamicResourceExtension("VallevanAccentTextBrush")),
            }
        });
        // Also sets the accent border on the presenter, so the active underline is not replaced by
        // the theme's presenter border brush, including while the tab is hovered.
        Styles.Add(new Style(s => s.OfType<Button>().Class("tab").Class("active").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters = { new Setter(ContentPresenter.BorderBrushProperty, new DynamicResourceExtension("VallevanAccentBrush")) }
        });

        // Breadcrumb buttons are flat with no border and at least 32 pixels tall. Their content is
        // centred vertically, so crumbs line up in the horizontal strip.
        Styles.Add(new Style(s => s.OfType<Button>().Class("crumb"))
        {
            Setters =
            {
                new Setter(BackgroundProperty, Brushes.Transparent),
                new Setter(BorderThicknessProperty, new Thickness(0)),
                new Setter(PaddingProperty, new Thickness(6, 3)),
                new Setter(MinHeightProperty, 32d),
                new Setter(ContentControl.VerticalContentAlignmentProperty, Avalonia.Layout.VerticalAlignment.Center),
                new Setter(ForegroundProperty, new DynamicResourceExtension("VallevanAccentTextBrush")),
            }
        });
        // Hovering a crumb fills its presenter with the hover brush and keeps the accent text. It
        // targets the presenter for the same reason as the tab hover style.
        Styles.Add(new Style(s => s.OfType<Button>().Class("crumb").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("VallevanHoverBrush")),
                new Setter(ContentPresenter.ForegroundProperty, new DynamicResourceExtension("VallevanAccentTextBrush")),
            }
        });
        // A crumb carrying the last class uses the normal text colour and semibold weight instead
        // of the accent, which sets it apart from the other crumbs.
        Styles.Add(new Style(s => s.OfType<Button>().Class("crumb").Class("last"))
        {
            Setters =
            {
                new Setter(ForegroundProperty, new DynamicResourceExtension("VallevanTextBrush")),
                new Setter(FontWeightProperty, FontWeight.SemiBold),
            }
        });
        // For the last crumb, hover keeps the background transparent and the text unchanged, so it
        // shows no hover feedback. It is added after the plain crumb hover style, so its setters
        // take precedence when both match.
        Styles.Add(new Style(s => s.OfType<Button>().Class("crumb").Class("last").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent),
                new Setter(ContentPresenter.ForegroundProperty, new DynamicResourceExtension("VallevanTextBrush")),
            }
        });
        // Buttons with both row and selected classes get the soft accent background on their
        // presenter. The root buttons in the empty state carry the row class.
        Styles.Add(new Style(s => s.OfType<Button>().Class("row").Class("selected").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("VallevanAccentSoftBrush")) }
        });
        // Root cards are bordered cards with 12-pixel corners and at least 80 pixels of height.
        // Their content is stretched across the card and aligned to the top.
        Styles.Add(new Style(s => s.OfType<Button>().Class("rootcard"))
        {
            Setters =
            {
                new Setter(BackgroundProperty, new DynamicResourceExtension("VallevanCardBrush")),
                new Setter(BorderBrushProperty, new DynamicResourceExtension("VallevanCardBorderBrush")),
                new Setter(BorderThicknessProperty, new Thickness(1)),
                new Setter(CornerRadiusProperty, new CornerRadius(12)),
                new Setter(PaddingProperty, new Thickness(14, 12)),
                new Setter(MinHeightProperty, 80d),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, Avalonia.Layout.HorizontalAlignment.Stretch),
                new Setter(ContentControl.VerticalContentAlignmentProperty, Avalonia.Layout.VerticalAlignment.Top),
                new Setter(ForegroundProperty, new DynamicResourceExtension("VallevanTextBrush")),
            }
        });
        // Hovering a root card switches its presenter to the hover background and turns its border
        // to the accent brush.
        Styles.Add(new Style(s => s.OfType<Button>().Class("rootcard").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("VallevanHoverBrush")),
                new Setter(ContentPresenter.BorderBrushProperty, new DynamicResourceExtension("VallevanAccentBrush")),
                new Setter(ContentPresenter.ForegroundProperty, new DynamicResourceExtension("VallevanTextBrush")),
            }
        });
        // Icons inside icon-class buttons are muted by default. The notice close button and the
        // go-up button get their colour this way, because their PathIcons set no Foreground.
        Styles.Add(new Style(s => s.OfType<Button>().Class("icon").Descendant().OfType<PathIcon>())
        {
            Setters = { new Setter(ForegroundProperty, new DynamicResourceExtension("VallevanMutedBrush")) }
        });
        // On hover, the icon of an icon-class button turns to the normal text brush.
        Styles.Add(new Style(s => s.OfType<Button>().Class("icon").Class(":pointerover").Descendant().OfType<PathIcon>())
        {
            Setters = { new Setter(ForegroundProperty, new DynamicResourceExtension("VallevanTextBrush")) }
        });
        // For icon buttons that also carry trash, hover paints the icon with the danger brush.
        // This style comes after the plain hover style, so its Foreground wins when both match.
        Styles.Add(new Style(s => s.OfType<Button>().Class("icon").Class("trash").Class(":pointerover").Descendant().OfType<PathIcon>())
        {
            Setters = { new Setter(ForegroundProperty, new DynamicResourceExtension("VallevanDangerBrush")) }
        });

        // Tiles and caption come from the view model. SelectedTag follows SelectedEntry, and
        // activating a tile runs OpenCommand. HoveredTile is OneWayToSource, so the control only
        // writes the tile under the pointer back to the view model and never reads it from there.
        // Background and highlight use dynamic resources to track theme changes.
        var map = new Vallevan.App.Controls.TreemapControl
        {
            Name = "Map",
            [!Vallevan.App.Controls.TreemapControl.TilesProperty] = new Binding("Tiles"),
            [!Vallevan.App.Controls.TreemapControl.CaptionProperty] = new Binding("MapCaption"),
            [!Vallevan.App.Controls.TreemapControl.BackgroundProperty] = new DynamicResourceExtension("VallevanCardBrush"),
            [!Vallevan.App.Controls.TreemapControl.HighlightBrushProperty] = new DynamicResourceExtension("VallevanTextBrush"),
            [!Vallevan.App.Controls.TreemapControl.SelectedTagProperty] = new Binding("SelectedEntry"),
            [!Vallevan.App.Controls.TreemapControl.ActivateCommandProperty] = new Binding("OpenCommand"),
            [!Vallevan.App.Controls.TreemapControl.HoveredTileProperty] = new Binding("HoveredTile") { Mode = BindingMode.OneWayToSource },
        };
        // Context requests raised on a tile go to OnTileContextRequested on this view rather than
        // through a command binding.
        map.TileContextRequested += OnTileContextRequested;

        // The four rows are the header, the toolbar, progress and banners, and a star row that
        // takes the remaining height. The ComboBox binds IsEnabled to the negated "!IsBusy", so
        // the target can't change mid-scan, and Cancel is visible only while IsBusy. The last row
        // stacks three panels in one cell, shown by IsEmpty, IsBusy and HasResults. Empty-state
        // root buttons bind ScanRootCommand through this view, because the template's DataContext
        // is the root item, and they pass that item as the parameter.
        Content = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*"),
            Margin = new Thickness(28, 24, 28, 20),
            Children =
            {
                new Grid
                {
                    // Header layout: a fixed icon column and a text column that takes the rest, 14
                    // pixels apart. The description wraps at 820 pixels and stays left-aligned.
                    ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 14,
                    Children =
                    {
                        new Border
                        {
                            // A 48-pixel square tile with the 24-pixel disk icon in its middle. It
                            // is top-aligned so it stays beside the title when the description
                            // wraps onto several lines.
                            Width = 48, Height = 48, CornerRadius = new CornerRadius(12),
                            [!Border.BackgroundProperty] = new DynamicResourceExtension("VallevanAccentSoftBrush"), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top,
                            Child = new PathIcon { Data = Vallevan.App.Resources.Icons.HardDisk, Width = 24, Height = 24,
                                [!PathIcon.ForegroundProperty] = new DynamicResourceExtension("VallevanAccentTextBrush") }
                        },
                        new StackPanel { [Grid.ColumnProperty] = 1, Spacing = 4, Children =
                        {
                            new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 10, Children =
                            {
                                new TextBlock { Classes = { "h1" }, Text = "Disk haritası".T() },
                                new Border { Classes = { "chip" }, Child = new TextBlock { Text = "Araçlar".T() } },
                            }},
                            new TextBlock { Classes = { "muted" }, Text = "Diskte yeri neyin kapladığını gösterir: klasörlere tıklayıp inin, en büyükleri bulun. Vallevan kendiliğinden hiçbir şey silmez; seçtiğinizi onayınızla çöp kutusuna taşır.".T(), TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 820, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left },
                        }},
                    }
                },

                // Araç çubuğu: hedef seçimi, tara/iptal
                new Grid
                {
                    [Grid.RowProperty] = 1, Margin = new Thickness(0, 18, 0, 0),
                    ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,Auto,*"), ColumnSpacing = 8,
                    Children =
                    {
                        new ComboBox { MinWidth = 240, MaxWidth = 340, [!ItemsControl.ItemsSourceProperty] = new Binding("Roots"),
                            [!ComboBox.SelectedItemProperty] = new Binding("SelectedRoot"),
                            [!InputElement.IsEnabledProperty] = new Binding("!IsBusy"),
                            [AutomationProperties.NameProperty] = "Taranacak disk ya da klasör".T(),
                            ItemTemplate = new FuncDataTemplate<DiskMapRootViewModel>((_, _) => Root()) },
                        new Button { [Grid.ColumnProperty] = 1, [!Button.CommandProperty] = new Binding("PickFolderCommand"),
                            [AutomationProperties.NameProperty] = "Klasör seç…".T(),
                            Content = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6, Children = { new PathIcon { Data = Vallevan.App.Resources.Icons.FolderOpen, Width = 14, Height = 14 }, new TextBlock { Text = "Klasör seç…".T() } } } },
                        new Button { [Grid.ColumnProperty] = 2, Classes = { "accent" }, Padding = new Thickness(16, 7), [!Button.CommandProperty] = new Binding("ScanCommand"),
                            [AutomationProperties.NameProperty] = "Tara".T(),
                            Content = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, Children = { new PathIcon { Data = Vallevan.App.Resources.Icons.Magnify, Width = 15, Height = 15 }, new TextBlock { Text = "Tara".T() } } } },
                        new Button { [Grid.ColumnProperty] = 3, Content = "İptal".T(), [!Button.CommandProperty] = new Binding("CancelCommand"),
                            [!Visual.IsVisibleProperty] = new Binding("IsBusy") },
                        new TextBlock { [Grid.ColumnProperty] = 4, Classes = { "small", "muted" },
                            [!TextBlock.TextProperty] = new Binding("ScanInfoText"),
                            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis, Margin = new Thickness(8, 0, 0, 0) },
                    }
                },

                new StackPanel
                {
                    [Grid.RowProperty] = 2, Spacing = 10, Margin = new Thickness(0, 14, 0, 0),
                    Children =
                    {
                        new StackPanel { Spacing = 6, [!Visual.IsVisibleProperty] = new Binding("IsBusy"), Children =
                        {
                            new ProgressBar { Classes = { "thin" }, IsIndeterminate = true },
                            new TextBlock { Classes = { "small", "muted" }, [!TextBlock.TextProperty] = new Binding("ProgressText"), TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis },
                        }},

                        // Bildirim şeridi
                        WithClass(new Border
                        {
                            Classes = { "banner" }, [!Visual.IsVisibleProperty] = new Binding("HasNotice"),
                            Child = new Grid
                            {
                                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                                Children =
                                {
                                    new PathIcon { Data = Vallevan.App.Resources.Icons.Info, Width = 18, Height = 18, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center },
                                    new TextBlock { [Grid.ColumnProperty] = 1, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                                        Margin = new Thickness(10, 0), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                                        [!TextBlock.TextProperty] = new Binding("Notice") },
                                    new Button { [Grid.ColumnProperty] = 2, Classes = { "icon" }, [!Button.CommandProperty] = new Binding("DismissNoticeCommand"),
                                        [ToolTip.TipProperty] = "Kapat".T(), [AutomationProperties.NameProperty] = "Bildirimi kapat".T(),
                                        Content = new PathIcon { Data = Vallevan.App.Resources.Icons.Close, Width = 14, Height = 14 } },
                                }
                            }
                        }, "error", "NoticeIsError"),
                        new Border
                        {
                            Classes = { "banner", "warning" }, [!Visual.IsVisibleProperty] = new Binding("HasWarnings"),
                            Child = new StackPanel { Spacing = 6, Children =
                            {
                                new Grid
                                {
                                    // Header row of the warnings banner: an alert icon,
                                    // WarningsTitle wrapping in the middle column, and a link
                                    // button bound to ToggleWarningsCommand with its text from
                                    // UnreadableToggleText. The list below shows only while
                                    // ShowWarnings is true and is capped at 160 pixels. Its
                                    // 28-pixel indent equals the 18-pixel icon plus the 10-pixel
                                    // text margin, so the paths line up under the title. The
                                    // notice banner above gains the error class through WithClass
                                    // while NoticeIsError is true.
                                    ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                                    Children =
                                    {
                                        new PathIcon { Data = Vallevan.App.Resources.Icons.Alert, Width = 18, Height = 18, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center },
                                        new TextBlock { [Grid.ColumnProperty] = 1, Margin = new Thickness(10, 0),
                                            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                                            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                                            [!TextBlock.TextProperty] = new Binding("WarningsTitle") },
                                        new Button { [Grid.ColumnProperty] = 2, Classes = { "link" },
                                            [!ContentControl.ContentProperty] = new Binding("UnreadableToggleText"),
                                            [!Button.CommandProperty] = new Binding("ToggleWarningsCommand") },
                                    }
                                },
                                new ItemsControl { [!ItemsControl.ItemsSourceProperty] = new Binding("Warnings"),
                                    [!Visual.IsVisibleProperty] = new Binding("ShowWarnings"),
                                    Margin = new Thickness(28, 0, 0, 0), MaxHeight = 160,
                                    ItemTemplate = new FuncDataTemplate<string>((_, _) => new TextBlock { Classes = { "mono", "small" }, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis, [!TextBlock.TextProperty] = new Binding("."), [AutomationProperties.NameProperty] = "Okunamayan konum".T() }) }
                            }}
                        },
                    }
                },

                // Harita alanı
                new Grid
                {
                    [Grid.RowProperty] = 3, Margin = new Thickness(0, 12, 0, 0),
                    Children =
                    {
                        // Hedef seçilmedi — karşılama
                        new ScrollViewer { [!Visual.IsVisibleProperty] = new Binding("IsEmpty"),
                            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                            Content = new StackPanel { Spacing = 14, MaxWidth = 780, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, Margin = new Thickness(0, 24, 0, 0),
                                Children =
                                {
                                    new TextBlock { Classes = { "h2" }, Text = "Diskte yeri ne kaplıyor?".T(), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center },
                                    new TextBlock { Classes = { "muted" }, Text = "Bir disk ya da klasör seçin; Vallevan içindeki klasörleri ölçüp harita olarak gösterir. Başka disklere, sembolik bağlara ve sistemin sanal klasörlerine girilmez.".T(), TextWrapping = Avalonia.Media.TextWrapping.Wrap, TextAlignment = Avalonia.Media.TextAlignment.Center, MaxWidth = 560 },
                                    new ItemsControl { [!ItemsControl.ItemsSourceProperty] = new Binding("Roots"),
                                        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                                        ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel { ItemWidth = 410, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center }),
                                        ItemTemplate = new FuncDataTemplate<DiskMapRootViewModel>((_, _) => new Button
                                        {
                                            Classes = { "row" }, Margin = new Thickness(4), Content = Root(),
                                            [!Button.CommandProperty] = new Binding("DataContext.ScanRootCommand") { Source = this },
                                            [!Button.CommandParameterProperty] = new Binding(".")
                                        }) },
                                    new Button { HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, Padding = new Thickness(16, 7),
                                        [!Button.CommandProperty] = new Binding("PickFolderCommand"),
                                        [AutomationProperties.NameProperty] = "Başka bir klasör seç…".T(),
                                        Content = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, Children = { new PathIcon { Data = Vallevan.App.Resources.Icons.FolderOpen, Width = 15, Height = 15 }, new TextBlock { Text = "Başka bir klasör seç…".T() } } } },
                                }
                            }
                        },

                        // Taranıyor
                        new StackPanel { [!Visual.IsVisibleProperty] = new Binding("IsBusy"), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, Spacing = 8, MaxWidth = 560,
                            Children =
                            {
                                new TextBlock { Classes = { "h2" }, Text = "Klasörler ölçülüyor…".T(), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center },
                                new TextBlock { Classes = { "muted" }, Text = "Büyük bir diskte birkaç dakika sürebilir. Uygulamayı kullanmaya devam edebilir ya da İptal'e basabilirsiniz.".T(), TextAlignment = Avalonia.Media.TextAlignment.Center, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                            }
                        },

                        // Hazır
                        new Grid
                        {
                            [!Visual.IsVisibleProperty] = new Binding("HasResults"),
                            RowDefinitions = new RowDefinitions("Auto,*"),
                            Children =
                            {
                                new StackPanel
                                {
                                    // Tab strip above the results. The map tab is active while
                                    // IsHomeScreen is true, and the files tab, titled by
                                    // LargestFilesHeader, while IsFilesTab is true. The tabs only
                                    // run ShowMapTabCommand and ShowFilesTabCommand. The map
                                    // screen and the largest-files card below react to ShowMap and
                                    // ShowLargestFiles, and both sit in row 1 of the same grid, so
                                    // they occupy the same space.
                                    Orientation = Avalonia.Layout.Orientation.Horizontal,
                                    Children =
                                    {
                                        WithClass(new Button { Classes = { "tab" }, Content = "Harita".T(),
                                            [!Button.CommandProperty] = new Binding("ShowMapTabCommand") }, "active", "IsHomeScreen"),
                                        WithClass(new Button { Classes = { "tab" },
                                            [!ContentControl.ContentProperty] = new Binding("LargestFilesHeader"),
                                            [!Button.CommandProperty] = new Binding("ShowFilesTabCommand") }, "active", "IsFilesTab"),
                                    }
                                },

                                // Harita ekranı
                                new Grid
                                {
                                    [Grid.RowProperty] = 1, Margin = new Thickness(0, 10, 0, 0), [!Visual.IsVisibleProperty] = new Binding("ShowMap"),
                                    ColumnDefinitions = new ColumnDefinitions("*,340"), ColumnSpacing = 16,
                                    Children =
                                    {
                                        new Grid
                                        {
                                            // Left column of the map screen, taking all width
                                            // beside the fixed 340-pixel detail card: a navigation
                                            // row, the bordered treemap filling the remaining
                                            // height, and a legend row with HoverText above the
                                            // legend items. The map border clips to bounds, so
                                            // tiles stay inside its 10-pixel rounded corners. The
                                            // card shows CurrentTitle, CurrentSummary, a loading
                                            // line while IsLoadingFiles, and Entries rows from
                                            // BuildRow, with horizontal scrolling disabled so rows
                                            // take the card's width.
                                            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
                                            Children =
                                            {
                                                new Grid
                                                {
                                                    // The up button runs the same GoUpCommand as the
                                                    // Back key and is top-aligned so it stays put if the
                                                    // row grows. Breadcrumb items sit in a horizontal
                                                    // StackPanel with no spacing, and
                                                    // BuildBreadcrumbItem builds each one from a
                                                    // DiskMapCrumbViewModel.
                                                    ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 4, Margin = new Thickness(0, 0, 0, 8),
                                                    Children =
                                                    {
                                                        new Button { Classes = { "icon" }, [!Button.CommandProperty] = new Binding("GoUpCommand"),
                                                            [ToolTip.TipProperty] = "Üst klasöre çık (Geri tuşu)".T(), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top,
                                                            [AutomationProperties.NameProperty] = "Üst klasöre çık".T(),
                                                            Content = new PathIcon { Data = Vallevan.App.Resources.Icons.ArrowUp, Width = 14, Height = 14 } },
                                                        new ItemsControl { [Grid.ColumnProperty] = 1,
                                                            [!ItemsControl.ItemsSourceProperty] = new Binding("Breadcrumb"),
                                                            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                                                            ItemsPanel = new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 0 }),
                                                            ItemTemplate = new FuncDataTemplate<DiskMapCrumbViewModel>(
                                                                (item, scope) => BuildBreadcrumbItem(item, scope)) },
                                                    }
                                                },

                                                // Harita
                                                new Border { [Grid.RowProperty] = 1, CornerRadius = new CornerRadius(10), ClipToBounds = true, [!Border.BackgroundProperty] = new DynamicResourceExtension("VallevanCardBrush"), [!Border.BorderBrushProperty] = new DynamicResourceExtension("VallevanCardBorderBrush"), BorderThickness = new Thickness(1), Padding = new Thickness(2),
                                                    Child = map
                                                },

                                                // Legend
                                                new StackPanel { [Grid.RowProperty] = 2, Spacing = 6, Margin = new Thickness(0, 8, 0, 0), Children =
                                                {
                                                    new TextBlock { Classes = { "small", "muted" },
                                                        [!TextBlock.TextProperty] = new Binding("HoverText"),
                                                        TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis },
                                                    new ItemsControl { [!ItemsControl.ItemsSourceProperty] = new Binding("Legend"),
                                                        ItemsPanel = new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6 }),
                                                        ItemTemplate = new FuncDataTemplate<DiskMapLegendItem>(
                                                            (item, scope) => BuildLegendItem(item, scope)) },
                                                }},
                                            }
                                        },

                                        // Ayrıntı paneli
                                        new Border { [Grid.ColumnProperty] = 1, Classes = { "card" }, Padding = new Thickness(0),
                                            Child = new Grid
                                            {
                                                RowDefinitions = new RowDefinitions("Auto,*"),
                                                Children =
                                                {
                                                    new StackPanel { Margin = new Thickness(14, 12, 14, 10), Spacing = 2, Children =
                                                    {
                                                        new TextBlock { Classes = { "h3" }, [!TextBlock.TextProperty] = new Binding("CurrentTitle"),
                                                            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis },
                                                        new TextBlock { Classes = { "small", "muted" },
                                                            [!TextBlock.TextProperty] = new Binding("CurrentSummary"),
                                                            TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                                                        new TextBlock { Classes = { "small", "muted" }, Text = "Dosyalar okunuyor…".T(),
                                                            [!Visual.IsVisibleProperty] = new Binding("IsLoadingFiles") },
                                                    }},
                                                    new Border { [Grid.RowProperty] = 1, [!Border.BorderBrushProperty] = new DynamicResourceExtension("VallevanDividerBrush"), BorderThickness = new Thickness(0, 1, 0, 0),
                                                        Child = new ScrollViewer { VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                                                            Content = new ItemsControl
                                                            {
                                                                [!ItemsControl.ItemsSourceProperty] = new Binding("Entries"),
                                                                Margin = new Thickness(4),
                                                                ItemsPanel = new FuncTemplate<Panel?>(() => new StackPanel()),
                                                                ItemTemplate = new FuncDataTemplate<DiskMapEntryViewModel>((_, _) => BuildRow())
                                                            } } },
                                                }
                                            }
                                        },
                                    }
                                },

                                new Border { [Grid.RowProperty] = 1, Margin = new Thickness(0, 10, 0, 0), Classes = { "card" },
                                    Padding = new Thickness(0), [!Visual.IsVisibleProperty] = new Binding("ShowLargestFiles"),
                                    Child = new ScrollViewer { VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                                        Content = new ItemsControl { [!ItemsControl.ItemsSourceProperty] = new Binding("LargestFiles"),
                                            ItemsPanel = new FuncTemplate<Panel?>(() => new StackPanel()),
                                            ItemTemplate = new FuncDataTemplate<DiskMapEntryViewModel>((_, _) => BuildRow()) } } },
                            }
                        },
                    }
                },
            }
        };

        // A fresh name scope for this view that holds exactly two entries, so Find resolves Root
        // and Map and no other name.
        var nameScope = new NameScope();
        // Registers the view itself under Root, the same string assigned to its Name at the top of
        // the constructor.
        nameScope.Register("Root", this);
        // Registers the treemap as Map; the Map property looks it up by this key.
        nameScope.Register("Map", map);
        // Attaching the scope to this view makes it the one that name lookups starting at this
        // control consult.
        NameScope.SetNameScope(this, nameScope);
        // Completing the scope closes it, and a later Register call on it throws. Any new named
        // element must therefore be registered above this line.
        nameScope.Complete();
    }

    /// <summary>
    /// Binds a style class to a boolean view-model property and returns the same element, so it can
    /// be used inline in collection initializers. For example, WithClass(tab, "active",
    /// "IsFilesTab") adds active while IsFilesTab is true and removes it when false, which switches
    /// the active tab styles on and off. The path resolves against the element's inherited
    /// DataContext.
    /// </summary>
    private static T WithClass<T>(T element, string className, string path) where T : StyledElement
    {
        // The third argument of BindClass is the anchor, passed here as null. The returned
        // subscription is not kept.
        element.BindClass(className, new Binding(path), null!);
        return element;
    }

    /// <summary>
    /// Looks up the treemap through the name scope set up in the constructor and returns null if no
    /// element is registered as Map. It is typed as Control, so TreemapControl members need a cast.
    /// </summary>
    private Control? Map => this.Find<Control>("Map");
}
