using System.Globalization;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace Vallevan.App.Controls;

/// <summary>
/// The disk map: draws <see cref="TreemapTile"/>s as nested rectangles sized by bytes (halves split
/// along the longer side). Hover reports the tile under the pointer, a click on a folder tile runs
/// <see cref="ActivateCommand"/> with its tag, a right click raises <see cref="TileContextRequested"/>.
/// </summary>
public sealed class TreemapControl : Control
{
    public static readonly StyledProperty<IReadOnlyList<TreemapTile>?> TilesProperty =
        AvaloniaProperty.Register<TreemapControl, IReadOnlyList<TreemapTile>?>(nameof(Tiles));
    public static readonly StyledProperty<string?> CaptionProperty = AvaloniaProperty.Register<TreemapControl, string?>(nameof(Caption));
    public static readonly StyledProperty<IBrush?> BackgroundProperty = Border.BackgroundProperty.AddOwner<TreemapControl>();
    public static readonly StyledProperty<IBrush?> HighlightBrushProperty =
        AvaloniaProperty.Register<TreemapControl, IBrush?>(nameof(HighlightBrush));
    public static readonly StyledProperty<object?> SelectedTagProperty = AvaloniaProperty.Register<TreemapControl, object?>(nameof(SelectedTag));
    public static readonly StyledProperty<ICommand?> ActivateCommandProperty =
        AvaloniaProperty.Register<TreemapControl, ICommand?>(nameof(ActivateCommand));
    public static readonly StyledProperty<TreemapTile?> HoveredTileProperty =
        AvaloniaProperty.Register<TreemapControl, TreemapTile?>(nameof(HoveredTile));

    private const double Gap = 2, Header = 18, MinNested = 60;
    private readonly List<(Rect Rect, TreemapTile Tile)> _laid = [];

    static TreemapControl() => AffectsRender<TreemapControl>(
        TilesProperty, BackgroundProperty, HighlightBrushProperty, SelectedTagProperty, HoveredTileProperty);

    public IReadOnlyList<TreemapTile>? Tiles { get => GetValue(TilesProperty); set => SetValue(TilesProperty, value); }
    public string? Caption { get => GetValue(CaptionProperty); set => SetValue(CaptionProperty, value); }
    public IBrush? Background { get => GetValue(BackgroundProperty); set => SetValue(BackgroundProperty, value); }
    public IBrush? HighlightBrush { get => GetValue(HighlightBrushProperty); set => SetValue(HighlightBrushProperty, value); }
    public object? SelectedTag { get => GetValue(SelectedTagProperty); set => SetValue(SelectedTagProperty, value); }
    public ICommand? ActivateCommand { get => GetValue(ActivateCommandProperty); set => SetValue(ActivateCommandProperty, value); }
    public TreemapTile? HoveredTile { get => GetValue(HoveredTileProperty); set => SetValue(HoveredTileProperty, value); }

    /// <summary>Right click on a tile (the view builds its context menu).</summary>
    public event EventHandler<TreemapTile>? TileContextRequested;

    /// <summary>The tiles as laid out in the last render, innermost last.</summary>
    public IReadOnlyList<(Rect Rect, TreemapTile Tile)> Layout => _laid;

    public TreemapTile? TileAt(Point p)
    {
        for (var i = _laid.Count - 1; i >= 0; i--)
            if (_laid[i].Rect.Contains(p)) return _laid[i].Tile;
        return null;
    }

    public override void Render(DrawingContext context)
    {
        var bounds = new Rect(Bounds.Size);
        if (Background is { } bg) context.FillRectangle(bg, bounds);
        _laid.Clear();
        if (Tiles is { Count: > 0 } tiles) Place(tiles, bounds.Deflate(Gap), 0);
        foreach (var (rect, tile) in _laid) DrawTile(context, rect, tile);
    }

    private void Place(IReadOnlyList<TreemapTile> tiles, Rect area, int depth)
    {
        var sized = tiles.Where(t => t.Size > 0).OrderByDescending(t => t.Size).ToList();
        Split(sized, area, depth);
    }

    /// <summary>Splits the list into two halves of about equal bytes, each taking its share of the longer side.</summary>
    private void Split(List<TreemapTile> tiles, Rect area, int depth)
    {
        if (tiles.Count == 0 || area.Width < 1 || area.Height < 1) return;
        if (tiles.Count == 1)
        {
            var tile = tiles[0];
            var rect = area.Deflate(Gap / 2);
            _laid.Add((rect, tile));
            if (tile.Children.Count > 0 && rect.Width >= MinNested && rect.Height >= MinNested + Header && depth < 2)
                Place(tile.Children, new Rect(rect.X + Gap, rect.Y + Header, rect.Width - 2 * Gap, rect.Height - Header - Gap), depth + 1);
            return;
        }
        double total = tiles.Sum(t => (double)t.Size), half = 0;
        var cut = 0;
        while (cut < tiles.Count - 1 && half + tiles[cut].Size <= total / 2) half += tiles[cut++].Size;
        if (cut == 0) half = tiles[cut++].Size;
        var share = half / total;
        Rect a, b;
        if (area.Width >= area.Height)
        {
            a = new Rect(area.X, area.Y, area.Width * share, area.Height);
            b = new Rect(area.X + a.Width, area.Y, area.Width - a.Width, area.Height);
        }
        else
        {
            a = new Rect(area.X, area.Y, area.Width, area.Height * share);
            b = new Rect(area.X, area.Y + a.Height, area.Width, area.Height - a.Height);
        }
        Split(tiles[..cut], a, depth);
        Split(tiles[cut..], b, depth);
    }

    private void DrawTile(DrawingContext context, Rect rect, TreemapTile tile)
    {
        context.FillRectangle(new SolidColorBrush(tile.Color), rect, 3);
        var highlighted = ReferenceEquals(tile, HoveredTile) || (SelectedTag is not null && Equals(tile.Tag, SelectedTag));
        if (highlighted && HighlightBrush is { } hl) context.DrawRectangle(new Pen(hl, 2), rect.Deflate(1), 3);
        if (rect.Width < 44 || rect.Height < 16) return;
        var text = new FormattedText(tile.Label + (rect.Height >= 34 ? "\n" + tile.SizeText : ""), CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight, Typeface.Default, 11, Brushes.Black)
        {
            MaxTextWidth = rect.Width - 8, MaxTextHeight = rect.Height - 4, Trimming = TextTrimming.CharacterEllipsis
        };
        context.DrawText(text, new Point(rect.X + 4, rect.Y + 2));
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var tile = TileAt(e.GetPosition(this));
        if (!ReferenceEquals(tile, HoveredTile)) HoveredTile = tile;
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        HoveredTile = null;
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (TileAt(e.GetPosition(this)) is not { } tile) return;
        if (e.InitialPressMouseButton == MouseButton.Right)
            TileContextRequested?.Invoke(this, tile);
        else if (e.InitialPressMouseButton == MouseButton.Left && tile.IsFolder && ActivateCommand?.CanExecute(tile.Tag) == true)
            ActivateCommand.Execute(tile.Tag);
    }
}
