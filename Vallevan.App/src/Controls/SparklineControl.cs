/*
 * Draws a small line chart of a list of numbers, scaled into the control's bounds. It also keeps a
 * text summary of the same series as the accessibility name and help text, so screen readers get
 * the trend that the shape shows. Changing values, caption, unit or minimum range rebuilds that
 * text, while values, stroke and minimum range also cause a redraw. The trend direction comes from
 * a least-squares line rather than from the last two points. A separate immutable tile type holds
 * the label, size, display text, color, optional tag and child tiles of one treemap block.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using Vallevan.Core.Localization;

namespace Vallevan.App.Controls
{
    /// <summary>Tanılama geçmişinden eğilim özeti çizen küçük çizgi.</summary>
    public sealed class SparklineControl : Control
    {
        public static readonly StyledProperty<IReadOnlyList<double>> ValuesProperty = AvaloniaProperty.Register<SparklineControl, IReadOnlyList<double>>(nameof(Values));
        public static readonly StyledProperty<IBrush> StrokeProperty = AvaloniaProperty.Register<SparklineControl, IBrush>(nameof(Stroke));
        /// <summary>
        /// The default of 2 is the smallest vertical span ever drawn, so a nearly flat series is
        /// not stretched to full height. Describe also treats a fitted change below half of this
        /// value as flat.
        /// </summary>
        public static readonly StyledProperty<double> MinRangeProperty = AvaloniaProperty.Register<SparklineControl, double>(nameof(MinRange), 2);
        public static readonly StyledProperty<string> CaptionProperty = AvaloniaProperty.Register<SparklineControl, string>(nameof(Caption));
        public static readonly StyledProperty<string> UnitProperty = AvaloniaProperty.Register<SparklineControl, string>(nameof(Unit));

        /// <summary>
        /// Caption and Unit are left out here because they only feed the automation text, not the
        /// drawing.
        /// </summary>
        static SparklineControl() { AffectsRender<SparklineControl>(ValuesProperty, StrokeProperty, MinRangeProperty); }

        /// <summary>
        /// Sets the name and help text at once, so the control has them before any property
        /// changes; with the default null Values the help text is the not-enough-measurements
        /// message.
        /// </summary>
        public SparklineControl() => UpdateAutomation();

        public IReadOnlyList<double> Values { get => GetValue(ValuesProperty); set => SetValue(ValuesProperty, value); }
        public IBrush Stroke { get => GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }
        public double MinRange { get => GetValue(MinRangeProperty); set => SetValue(MinRangeProperty, value); }
        /// <summary>Neyi gösterdiğini söyleyen başlık (ör. “Ortalama sıcaklık”); çizgi tek başına
        /// ne anlama geldiğini söylemez.</summary>
        public string Caption { get => GetValue(CaptionProperty); set => SetValue(CaptionProperty, value); }
        /// <summary>Değerlerin ölçü birimi (“°C”, “%”…); yalnız ekran-okuyucu anlatımı içindir,
        /// çizim aralığı bundan bağımsızdır.</summary>
        public string Unit { get => GetValue(UnitProperty); set => SetValue(UnitProperty, value); }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            // MinRange is included because it moves the flat threshold used by Describe.
            if (change.Property == ValuesProperty || change.Property == CaptionProperty || change.Property == UnitProperty || change.Property == MinRangeProperty) UpdateAutomation();
        }

        protected override AutomationPeer OnCreateAutomationPeer() => new ChartPeer(this);

        private void UpdateAutomation()
        {
            // A null, empty or whitespace caption falls back to a fixed generic name.
            Avalonia.Automation.AutomationProperties.SetName(this, string.IsNullOrWhiteSpace(Caption) ? L.T("Eğilim çizgisi") : Caption);
            Avalonia.Automation.AutomationProperties.SetHelpText(this, Describe(Values, Unit, MinRange));
        }

        /// <summary>Çizgiyle verilen eğilimin metin hâli; ekran okuyucular şekli duyuramaz.</summary>
        public static string Describe(IReadOnlyList<double> values, string unit, double minRange)
        {
            // Fewer than two points cannot give a trend, which matches the guard in Render.
            if (values == null || values.Count < 2) return L.T("Çizilecek kadar ölçüm yok.");
            var change = FittedChange(values);
            // Example with minRange 2: a fitted change of 0.8 is under 1, so the trend is flat,
            // while 1.5 reads as rising.
            var direction = Math.Abs(change) < minRange / 2 ? L.T("yatay") : change > 0 ? L.T("yükseliyor") : L.T("düşüyor");
            return L.T($"{values.Count} ölçüm: ilk {Value(values[0], unit)}, son {Value(values[^1], unit)}; en düşük {Value(values.Min(), unit)}, en yüksek {Value(values.Max(), unit)}. Eğilim: {direction}.");
        }

        private static string Value(double v, string unit)
        {
            // The "0.#" format keeps at most one decimal, so 21.46 becomes "21.5" and 20.0 becomes
            // "20".
            var number = v.ToString("0.#", L.Culture);
            // A unit of exactly "%" goes through L.Percent instead of the plain "number unit"
            // form.
            if (unit == "%") return L.Percent(number);
            return string.IsNullOrEmpty(unit) ? number : $"{number} {unit}";
        }

        /// <summary>Eğilim yönü son iki noktaya değil, en küçük kareler doğrusunun uçtan uca farkına
        /// bakar; tek bir sıçrama yönü belirlemez.</summary>
        private static double FittedChange(IReadOnlyList<double> values)
        {
            var count = values.Count;
            // The x values are the indices 0 to count-1, whose mean is (count-1)/2.
            var meanX = (count - 1) / 2.0;
            var meanY = values.Average();
            var cov = 0.0;
            var varX = 0.0;
            for (var i = 0; i < count; i++)
            {
                cov += (i - meanX) * (values[i] - meanY);
                varX += (i - meanX) * (i - meanX);
            }
            // cov/varX is the fitted slope per index step, and multiplying by count-1 gives the
            // rise from the first to the last point. Example: for values 1, 3, 2, meanY is 2, cov
            // is 1 and varX is 2, so the slope is 0.5 and the change is 1.
            return varX == 0 ? 0 : cov / varX * (count - 1);
        }

        public override void Render(DrawingContext context)
        {
            var values = Values;
            var bounds = Bounds;
            // Two points are needed so At never divides by zero, and under 4 pixels nothing is
            // left once the 3-pixel margins are taken.
            if (values == null || values.Count < 2 || bounds.Width < 4 || bounds.Height < 4) return;
            var min = values.Min();
            var max = values.Max();
            // Centering the span on the midpoint keeps a flat series mid-height. Example: min 20,
            // max 20.5 and MinRange 2 give low 19.25, so the points sit at 37.5% and 62.5% of the
            // height.
            var range = Math.Max(max - min, MinRange);
            var center = (min + max) / 2;
            var low = center - range / 2;
            // A 3-pixel inset on each side keeps the pen and the end dot inside the bounds.
            var w = bounds.Width - 6;
            var h = bounds.Height - 6;
            // Indices are spread evenly across the width, and y is inverted because screen y grows
            // downward, so low values land near the bottom.
            Point At(int i) => new(3 + w * i / (values.Count - 1), 3 + h * (1 - (values[i] - low) / range));

            var stroke = Stroke ?? Brushes.SeaGreen;
            var line = new StreamGeometry();
            using (var ctx = line.Open())
            {
                ctx.BeginFigure(At(0), false);
                for (var i = 1; i < values.Count; i++) ctx.LineTo(At(i), true);
                ctx.EndFigure(false);
            }
            var fill = new StreamGeometry();
            using (var ctx = fill.Open())
            {
                // The area starts at the bottom-left, runs through every point and closes at the
                // bottom-right, which shades the region under the line.
                ctx.BeginFigure(new Point(3, bounds.Height - 3), true);
                for (var i = 0; i < values.Count; i++) ctx.LineTo(At(i));
                ctx.LineTo(new Point(3 + w, bounds.Height - 3));
                ctx.EndFigure(true);
            }
            // Only solid brushes get the area fill, reusing their color at 0.15 opacity; other
            // brushes draw just the line.
            if (stroke is ISolidColorBrush solid) context.DrawGeometry(new SolidColorBrush(solid.Color, 0.15), null, fill);
            context.DrawGeometry(null, new Pen(stroke, 1.6, lineJoin: PenLineJoin.Round), line);
            // The dot marks the latest value.
            context.DrawEllipse(stroke, null, At(values.Count - 1), 2.6, 2.6);
        }

        /// <summary>
        /// The control is reported as an image that appears in both the control and content views
        /// of the automation tree.
        /// </summary>
        private sealed class ChartPeer : ControlAutomationPeer
        {
            public ChartPeer(SparklineControl owner) : base(owner) { }
            protected override AutomationControlType GetControlTypeOverrideCore() => AutomationControlType.Image;
            protected override bool IsControlElementOverrideCore() => true;
            protected override bool IsContentElementOverrideCore() => true;
        }
    }

    /// <summary>Ağaç haritasında bir blok: etiket, boyut, renk ve alt bloklar.</summary>
    public sealed class TreemapTile
    {
        public TreemapTile(string label, long size, string sizeText, Color color, object tag = null, bool isFolder = false,
            IReadOnlyList<TreemapTile> children = null)
        {
            Label = label;
            Size = size;
            SizeText = sizeText;
            Color = color;
            Tag = tag;
            IsFolder = isFolder;
            // Null children become an empty array, so callers can iterate without checking for
            // null.
            Children = children ?? Array.Empty<TreemapTile>();
        }

        public string Label { get; }
        public long Size { get; }
        public string SizeText { get; }
        public Color Color { get; }
        public object Tag { get; }
        public bool IsFolder { get; }
        public IReadOnlyList<TreemapTile> Children { get; }
    }
}
