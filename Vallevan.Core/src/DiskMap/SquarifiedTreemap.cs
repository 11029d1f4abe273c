using System.Linq;

namespace Vallevan.Core.DiskMap;

/// <summary>Bir dikdörtgen, ekran çizicisinin dağıtım sırasında kullandığı dikdörtgen.</summary>
public readonly record struct TreemapRect(double X, double Y, double Width, double Height)
{
    public double Right => X + Width;
    public double Bottom => Y + Height;
    public double Area => Width * Height;
    public bool IsEmpty => Width <= 0 || Height <= 0;

    /// <summary>
    /// Right and bottom edges are exclusive, so a point on a shared edge belongs to only one
    /// rectangle.
    /// </summary>
    public bool Contains(double x, double y) => x >= X && x < Right && y >= Y && y < Bottom;

    public TreemapRect Deflate(double left, double top, double right, double bottom)
        => new(X + left, Y + top, Math.Max(0, Width - left - right), Math.Max(0, Height - top - bottom));
}

/// <summary>
/// Squarified treemap yerleşimi: öğeler büyükten küçüğe sıralanır ve kalan dikdörtgenin kısa
/// kenarı boyunca satırlara dizilir; bir satıra, en kötü en-boy oranı kötüleşene kadar öğe eklenir.
/// </summary>
public static class SquarifiedTreemap
{
    /// <summary>
    /// <paramref name="sizes"/> ile aynı sırada, her öğenin dikdörtgenini döndürür. Sıfır, negatif ya da
    /// sonlu olmayan boyutlar boş (0×0) dikdörtgen alır. Eşit boyutlar indeks sırasıyla yerleşir.
    /// </summary>
    public static TreemapRect[] Layout(IReadOnlyList<double> sizes, TreemapRect bounds)
    {
        var result = new TreemapRect[sizes.Count];
        for (int i = 0; i < result.Length; i++) result[i] = new TreemapRect(bounds.X, bounds.Y, 0, 0);
        if (bounds.IsEmpty) return result;

        var order = Enumerable.Range(0, sizes.Count)
            .Where(i => sizes[i] > 0 && double.IsFinite(sizes[i]))
            .OrderByDescending(i => sizes[i])
            .ThenBy(i => i)
            .ToArray();
        if (order.Length == 0) return result;

        double total = order.Sum(i => sizes[i]);
        // Sizes are scaled to areas. Example: sizes 6, 3 and 1 in a 10×5 bounds give areas 30, 15
        // and 5.
        double scale = bounds.Area / total;
        var work = order.Select(i => sizes[i] * scale).ToArray(); // order ile aynı sırada

        double x = bounds.X, y = bounds.Y, w = bounds.Width, h = bounds.Height; // kalan dikdörtgen
        int start = 0;
        while (start < work.Length)
        {
            double side = Math.Min(w, h);
            int end = start + 1;
            double rowSum = work[start];
            // With one item, max and min are the same value, which gives the ratio of a
            // single-cell row.
            double worst = Worst(work[start], work[start], rowSum, side);
            while (end < work.Length)
            {
                double candidate = Worst(work[start], work[end], rowSum + work[end], side);
                // Ties keep the item in the row, so equal items are grouped together.
                if (candidate > worst) break; // oran kötüleşirdi; satır burada biter
                rowSum += work[end]; worst = candidate; end++;
            }

            bool lastRow = end == work.Length;
            if (w >= h)
            {
                // Son satır kalan genişliğin tamamını, satırın son hücresi kalan yüksekliği alır; yuvarlama boşluk bırakmaz.
                double cw = lastRow ? w : Math.Min(w, rowSum / h);
                double cy = y;
                for (int i = start; i < end; i++)
                {
                    // The last cell absorbs any rounding remainder, so the cells in a column
                    // exactly fill y to y+h.
                    double ch = i == end - 1 ? y + h - cy : work[i] / cw;
                    result[order[i]] = new TreemapRect(x, cy, cw, Math.Max(0, ch));
                    cy += ch;
                }
                // Clamping at zero stops later rows from getting a negative width.
                x += cw; w = Math.Max(0, w - cw);
            }
            else
            {
                double cw = lastRow ? h : Math.Min(h, rowSum / w);
                double cx = x;
                for (int i = start; i < end; i++)
                {
                    double rw = i == end - 1 ? x + w - cx : work[i] / cw;
                    result[order[i]] = new TreemapRect(cx, y, Math.Max(0, rw), cw);
                    cx += rw;
                }
                y += cw; h = Math.Max(0, h - cw);
            }
            start = end;
        }

        return result;
    }

    /// <summary>Satırın en kötü en-boy oranı (klasik formül). Toplam, kenar ya da en küçük alan sıfırsa sonsuz döner.</summary>
    private static double Worst(double max, double min, double sum, double side)
    {
        if (sum <= 0 || side <= 0 || min <= 0) return double.PositiveInfinity;
        double s2 = sum * sum, side2 = side * side;
        // This is the larger of the tallest cell's ratio and the thinnest cell's ratio. Example:
        // with side 5 and areas 30 and 15, the sum is 45, giving max(25·30/2025, 2025/(25·15)) =
        // 5.4.
        return Math.Max(side2 * max / s2, s2 / (side2 * min));
    }
}
