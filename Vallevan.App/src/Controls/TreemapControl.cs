/*
 * Draws byte-sized tiles as nested rectangles and maps pointer input back to the tile under it.
 * Render clears and refills _laid through Place, which recurses into large enough folder tiles,
 * and then paints in that order, so a child is drawn over its parent. TileAt and the pointer
 * handlers read the layout from the most recent Render, so hit testing always matches what was
 * last drawn. HoveredTile and SelectedTag only change the highlight, and the AffectsRender
 * registration redraws when they change.
 */
using System.Globalization;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Vallevan.Core.DiskMap;

namespace Vallevan.App.Controls;

/// <summary>
/// The disk map: draws <see cref="TreemapTile"/>s as nested rectangles sized by bytes
/// (<see cref="SquarifiedTreemap"/>). Hover reports the tile under the pointer, a click on a folder tile runs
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

    /// <summary>
    /// Gap separates tiles and keeps an outer margin. Header is the band kept at the top of a
    /// nested folder for its own label. A folder nests its children only when it is at least
    /// MinNested wide and MinNested + Header (78) high.
    /// </summary>
    private const double Gap = 2, Header = 18, MinNested = 60;
    /// <summary>
    /// Rectangles from the last render in placement order, with each parent before its children; it
    /// is shared between Render and hit testing.
    /// </summary>
    private readonly List<(Rect Rect, TreemapTile Tile)> _laid = [];

    /// <summary>
    /// Changing any of these properties redraws the control, and since layout happens in Render, a
    /// new Tiles value is also laid out again; Caption is not in the list.
    /// </summary>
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

    /// <summary>
    /// Walks backwards because children are added after their parent and lie inside it, so the
    /// deepest tile containing the point wins; returns null outside every tile or before the first
    /// render.
    /// </summary>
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
        // Cleared before placing so a layout from an earlier size or tile list never answers a hit
        // test.
        _laid.Clear();
        // A null or empty tile list leaves only the background.
        if (Tiles is { Count: > 0 } tiles) Place(tiles, bounds.Deflate(Gap), 0);
        foreach (var (rect, tile) in _laid) DrawTile(context, rect, tile);
    }

    /// <summary>Lays the tiles out with the core's squarified treemap; big enough folders get their children inside.</summary>
    private void Place(IReadOnlyList<TreemapTile> tiles, Rect area, int depth)
    {
        // The loop reads rects[i] for tiles[i], so the layout is expected to return one rectangle
        // per size in input order.
        var rects = SquarifiedTreemap.Layout([.. tiles.Select(t => (double)t.Size)], new TreemapRect(area.X, area.Y, area.Width, area.Height));
        for (var i = 0; i < tiles.Count; i++)
        {
            // Tiles under one pixel in either dimension are neither drawn nor hit-testable, and
            // their children are skipped with them.
            if (rects[i].Width < 1 || rects[i].Height < 1) continue;
            var tile = tiles[i];
            // Shrinking each side by half a gap leaves a full Gap between neighbours.
            var rect = new Rect(rects[i].X, rects[i].Y, rects[i].Width, rects[i].Height).Deflate(Gap / 2);
            _laid.Add((rect, tile));
            // Example: a 100×90 folder at depth 0 passes (100 ≥ 60, 90 ≥ 78), and its children get
            // the area (x+2, y+18, 96×70). Only depths 0 and 1 nest, so at most three levels are
            // drawn.
            if (tile.Children.Count > 0 && rect.Width >= MinNested && rect.Height >= MinNested + Header && depth < 2)
                Place(tile.Children, new Rect(rect.X + Gap, rect.Y + Header, rect.Width - 2 * Gap, rect.Height - Header - Gap), depth + 1);
        }
    }

    private void DrawTile(DrawingContext context, Rect rect, TreemapTile tile)
    {
        context.FillRectangle(new SolidColorBrush(tile.Color), rect, 3);
        // Hover is matched by reference, but selection by Equals on Tag, so every tile carrying an
        // equal tag is highlighted.
        var highlighted = ReferenceEquals(tile, HoveredTile) || (SelectedTag is not null && Equals(tile.Tag, SelectedTag));
        if (highlighted && HighlightBrush is { } hl) context.DrawRectangle(new Pen(hl, 2), rect.Deflate(1), 3);
        // No label below 44×16 pixels; the size line is added only from 34 pixels of height.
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
        // Set only on change, so a move within one tile triggers no redraw.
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
        // A release over empty space does nothing. InitialPressMouseButton is the button that
        // started the press. A right click raises the event for any tile, while a left click runs
        // the command only for folder tiles whose tag the command accepts.
        if (TileAt(e.GetPosition(this)) is not { } tile) return;
        if (e.InitialPressMouseButton == MouseButton.Right)
            TileContextRequested?.Invoke(this, tile);
        else if (e.InitialPressMouseButton == MouseButton.Left && tile.IsFolder && ActivateCommand?.CanExecute(tile.Tag) == true)
            ActivateCommand.Execute(tile.Tag);
    }
}
