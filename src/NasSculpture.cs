/*
 * Draws four drive bays with status dots, either as a small fixed-size tab icon centered in the
 * element or as a larger illustration scaled to fill it.
 */
using System.Windows;
using System.Windows.Media;

namespace NasDesk;

public sealed class NasSculpture : FrameworkElement
{
    internal bool IsTabIcon { get; init; }

    protected override void OnRender(DrawingContext dc)
    {
        if (IsTabIcon)
        {
            var stroke = new Pen(Theme.Muted, 1.0);
            // Four 4-pixel bays placed 6 pixels apart span 3×6+4 = 22 pixels, matching the width
            // subtracted for centering.
            double left = (ActualWidth - 22) / 2, top = (ActualHeight - 16) / 2;
            for (int i = 0; i < 4; i++)
            {
                double x = left + i * 6;
                dc.DrawRoundedRectangle(Theme.Card, stroke, new Rect(x, top, 4, 16), 0.8, 0.8);
                dc.DrawEllipse(Theme.Accent, null, new Point(x + 2, top + 12.5), 1, 1);
            }
            return;
        }
        // The drawing is laid out on a 100×114 design grid and stretched to the actual size. The
        // `Pop` below removes the scaling.
        dc.PushTransform(new ScaleTransform(ActualWidth / 100, ActualHeight / 114));
        for (int i = 0; i < 4; i++)
        {
            int x = 15 + i * 17;
            dc.DrawRoundedRectangle(Theme.Card, new Pen(Theme.Line, 1), new Rect(x, 26, 10, 60), 1, 1);
            dc.DrawEllipse(Theme.Muted, null, new Point(x + 5, 78), 1.3, 1.3);
        }
        dc.Pop();
    }
}
