/*
 * Draws a small robot head at fixed coordinates, with an antenna, a visor with two eyes, a mouth
 * line and short side stubs.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Torterix.Desktop;

// Compact mascot drawn with Avalonia primitives.
internal sealed class AiSpamRobotBadge : Control
{
    /// <summary>
    /// The coordinates are not scaled to Bounds, so the drawing covers about x 8–50 and y 7–45
    /// whatever the control's size.
    /// </summary>
    public override void Render(DrawingContext dc)
    {
        var ink = Brush.Parse("#236B61");
        var mint = Brush.Parse("#C6E7D1");
        var shell = new Rect(12, 19, 34, 26);
        dc.DrawLine(new Pen(ink, 2), new Point(29, 19), new Point(29, 12));
        dc.DrawEllipse(Brush.Parse("#ECAF50"), null, new Point(29, 10), 3, 3);
        dc.DrawRectangle(mint, new Pen(ink, 1.8), shell, 8, 8);
        dc.DrawRectangle(ink, null, new Rect(18, 25, 22, 12), 4, 4);
        dc.DrawEllipse(Brushes.White, null, new Point(24, 30), 2, 2);
        dc.DrawEllipse(Brushes.White, null, new Point(34, 30), 2, 2);
        dc.DrawLine(new Pen(ink, 2), new Point(22, 41), new Point(36, 41));
        dc.DrawLine(new Pen(ink, 2), new Point(8, 29), new Point(12, 29));
        dc.DrawLine(new Pen(ink, 2), new Point(46, 29), new Point(50, 29));
    }
}
