/*
 * Draws two custom WPF elements directly in OnRender: a capacity ring with a percentage label, and
 * a drive picture in hard-drive or M.2 form. Both take their colors from Theme and fit their
 * drawing to the element's actual size.
 */
using System.Windows;
using System.Windows.Media;

namespace NasDesk;

public sealed class CapacityRing : FrameworkElement
{
  /// <summary>Gets the capacity percentage, or null when unavailable.</summary>
  public double? Percent { get; init; }

  /// <summary>Gets the ring accent brush.</summary>
  public Brush Accent { get; init; } = Theme.Accent;

  /// <summary>Draws the capacity ring and label.</summary>
  protected override void OnRender(DrawingContext dc)
  {
    Point center = new(ActualWidth / 2, ActualHeight / 2);
    // The 10 subtracted leaves room for half of the 12-unit stroke plus a margin. An element too
    // small for a positive radius draws nothing.
    double radius = Math.Max(0, Math.Min(ActualWidth, ActualHeight) / 2 - 10);
    if (radius <= 0) return;
    Pen track = new(Theme.Line, 12);
    // Without a percentage the track is dashed and no arc follows. The dash and the gap are each
    // 0.7 of the pen thickness.
    if (Percent is null) track.DashStyle = new DashStyle([0.7, 0.7], 0);
    dc.DrawEllipse(null, track, center, radius, radius);
    if (Percent is > 0)
    {
      double v = Math.Clamp(Percent.Value / 100, 0, 1);
      Pen arc = new(Accent, 12);
      // A full ring is drawn as an ellipse because an arc whose ends coincide renders nothing.
      if (v >= 1) dc.DrawEllipse(null, arc, center, radius, radius);
      else
      {
        // The arc starts at 12 o'clock and runs clockwise. At 25 percent, a is 0, so it ends at 3
        // o'clock. Above 50 percent the large-arc flag is set.
        double a = v * Math.PI * 2 - Math.PI / 2;
        StreamGeometry geometry = new();
        using (StreamGeometryContext ctx = geometry.Open())
        {
          ctx.BeginFigure(new(center.X, center.Y - radius), false, false);
          ctx.ArcTo(new(center.X + Math.Cos(a) * radius, center.Y + Math.Sin(a) * radius), new(radius, radius), 0, v > .5, SweepDirection.Clockwise, true, false);
        }
        geometry.Freeze();
        dc.DrawGeometry(null, arc, geometry);
      }
    }
    // The value sits above the centre and the status text below it, each centred on its measured
    // width.
    Draw(Display.Percent(Percent), 25, center.Y - 23, Theme.Text);
    Draw(Percent is null
      ? DesktopText.Get("StorageVisuals.Unknown")
      : DesktopText.Get("StorageVisuals.InUse"), 11, center.Y + 10, Theme.Muted);
    void Draw(string value, double size, double y, Brush color)
    {
      FormattedText text = new(value, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
        new("Segoe UI Variable Display"), size, color, VisualTreeHelper.GetDpi(this).PixelsPerDip);
      dc.DrawText(text, new(center.X - text.Width / 2, y));
    }
  }
}

public sealed class DriveIllustration : FrameworkElement
{
  /// <summary>Gets whether the drive is rendered as an M.2 module.</summary>
  public bool IsM2 { get; init; }

  /// <summary>Gets the activity accent brush.</summary>
  public Brush Accent { get; init; } = Theme.Success;

  /// <summary>Draws a drive or M.2 module illustration.</summary>
  protected override void OnRender(DrawingContext dc)
  {
    // Shapes are laid out in a 72 by 78 design space and stretched to the element, non-uniformly
    // if the aspect ratio differs.
    dc.PushTransform(new ScaleTransform(ActualWidth / 72, ActualHeight / 78));
    if (IsM2)
    {
      dc.DrawRoundedRectangle(Theme.Selected, new(Theme.Line, 1), new(6, 26, 60, 28), 4, 4);
      for (int i = 0; i < 2; i++)
      {
        dc.DrawRoundedRectangle(Theme.Background, new(Theme.Muted, 1), new(19 + i * 20, 30, 16, 20), 2, 2);
        dc.DrawLine(new(Theme.Line, 1), new(22 + i * 20, 35), new(31 + i * 20, 35));
      }
      for (int i = 0; i < 7; i++) dc.DrawRectangle(Theme.Secondary, null, new(6, 29 + i * 3, 6, 1.7));
      dc.DrawEllipse(Theme.Background, new(Theme.Muted, 1.4), new(62, 40), 2, 2);
      dc.DrawLine(new(Accent, 1.5), new(21, 57), new(51, 57));
    }
    else
    {
      // The offset rectangle drawn first shows as a shadow behind the drive body. Platter,
      // spindle, arm, four screws and a seven-pin connector follow.
      dc.DrawRoundedRectangle(Theme.Line, null, new(10, 7, 55, 67), 6, 6);
      dc.DrawRoundedRectangle(Theme.Selected, new(Theme.Muted, .7), new(6, 2, 55, 67), 5, 5);
      dc.DrawRoundedRectangle(Theme.Card, new(Theme.Line, .7), new(10, 6, 47, 53), 4, 4);
      dc.DrawEllipse(Theme.ControlSurface, new(Theme.Muted, .7), new(32, 31), 18, 18);
      dc.DrawEllipse(null, new(Theme.Line, .6), new(32, 31), 14, 14);
      dc.DrawEllipse(Theme.Background, new(Theme.Muted, 1), new(32, 31), 5, 5);
      dc.DrawLine(new(Theme.Muted, 3) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, new(50, 47), new(36, 29));
      dc.DrawEllipse(Theme.Selected, new(Theme.Muted, .8), new(50, 47), 4, 4);
      foreach (Point screw in new Point[] { new(11, 7), new(56, 7), new(11, 63), new(56, 63) }) dc.DrawEllipse(Theme.Background, new(Theme.Muted, .5), screw, 1.6, 1.6);
      dc.DrawRectangle(Theme.Background, null, new(18, 66, 28, 5));
      for (int i = 0; i < 7; i++) dc.DrawRectangle(Theme.Secondary, null, new(20 + i * 3.5, 67, 2, 4));
      // The accent line marks activity, as in the M.2 branch.
      dc.DrawLine(new(Accent, 1.8), new(17, 55), new(32, 55));
    }
    // Pop removes the scale pushed at the start.
    dc.Pop();
  }
}
