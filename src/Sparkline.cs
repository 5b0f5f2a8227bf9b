using System.Windows;
using System.Windows.Media;

namespace NasDesk;

/// <summary>Minimal line chart: no dependency, readable at any DPI. Optional scale pins 100% so a zoomed axis cannot downplay real utilisation. A null value breaks the trace.</summary>
public sealed class Sparkline : FrameworkElement
{
    public IReadOnlyList<double?> Values { get; set; } = [];
    public double Scale { get; set; } = 100;
    /// <summary>Historical charts pin their known sample count, so a short history is drawn on a full-width baseline instead of being stretched.</summary>
    public int MinimumSamples { get; init; } = 60;
    public Brush Stroke { get; set; } = Theme.Accent;

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        double width = ActualWidth, height = ActualHeight;
        var axis = new Pen(Theme.Line, 1);
        dc.DrawLine(axis, new Point(0, height - 1), new Point(width, height - 1));
        dc.DrawLine(axis, new Point(0, height / 2), new Point(width, height / 2));
        var stroke = new Pen(Stroke, 2);
        Point? previous = null;
        // Padding to MinimumSamples keeps short histories at true spacing: 10 values step by
        // width/59. The floor of 1 avoids a zero divisor.
        int count = Math.Max(MinimumSamples, Values.Count), denominator = Math.Max(1, count - 1);
        for (int index = 0; index < Values.Count; index++)
        {
            // A null breaks the trace, so the next value starts with a dot.
            if (Values[index] is not double value) { previous = null; continue; }
            // Values above Scale clamp to the top; the 3px inset keeps dots inside.
            var point = new Point(width * index / denominator, height - 3 - Math.Clamp(value / Math.Max(1, Scale), 0, 1) * (height - 6));
            if (previous is Point before) dc.DrawLine(stroke, before, point);
            else dc.DrawEllipse(Stroke, null, point, 2, 2);
            previous = point;
        }
    }
}
