/*
 * Draws a circular percentage gauge: a full background track, an accent arc proportional to
 * `Value` clamped to 0–100, and the value as centered text, or a dash when there is no value.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace NasDesk;

public sealed class Gauge : FrameworkElement
{
    public double? Value { get; set; }
    public Brush Accent { get; set; } = Theme.Accent;
    protected override void OnRender(DrawingContext dc)
    {
        // The center sits at a fixed 63 pixels from the top, independent of height.
        var center = new Point(ActualWidth / 2, 63);
        void Arc(double fraction, Brush brush, double thickness)
        {
            if (fraction <= 0) return;
            // Arcs start at 140° and sweep up to 260° clockwise, with y pointing down. The
            // fraction is capped just below 1 so the start and end points never coincide, since an
            // arc between identical points draws nothing.
            double start = 140 * Math.PI / 180, end = (140 + Math.Min(0.99999, fraction) * 260) * Math.PI / 180;
            var p0 = new Point(center.X + 43 * Math.Cos(start), center.Y + 43 * Math.Sin(start));
            var p1 = new Point(center.X + 43 * Math.Cos(end), center.Y + 43 * Math.Sin(end));
            var geo = new StreamGeometry();
            using (var ctx = geo.Open())
            {
                ctx.BeginFigure(p0, false, false);
                // The large-arc flag is set once the sweep passes 180°. For example, a fraction of
                // 0.75 gives 195°, drawn as the large arc.
                ctx.ArcTo(p1, new Size(43, 43), 0, fraction * 260 > 180, SweepDirection.Clockwise, true, false);
            }
            dc.DrawGeometry(null, new Pen(brush, thickness) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, geo);
        }
        Arc(1, Theme.Line, 5);
        if (Value is double v) Arc(Math.Clamp(v / 100, 0, 1), Accent, 5);
        var text = new FormattedText(Value is double d ? $"{d:0}%" : "—", CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI Variable Display"), 29, Theme.Text, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        dc.DrawText(text, new Point(center.X - text.Width / 2, center.Y - text.Height / 2));
    }
}
