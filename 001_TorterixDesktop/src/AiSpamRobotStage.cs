/*
 * Draws a robot knocking an envelope toward a box labelled "AI SPAM". The whole frame is computed
 * from the Time and ReducedMotion properties on every Render call. Nothing here schedules redraws,
 * so the caller must advance Time and invalidate the control for the scene to move. Shapes are
 * laid out in a fixed 392 by 116 design space that is scaled to the control's bounds. With
 * ReducedMotion set, the scene is drawn frozen in its finished state.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using System.Globalization;

namespace Torterix.Desktop;

/// <summary>
/// A compact native drawing of the spam robot scene. Playback is driven by
/// the caller-owned clock in <see cref="Time"/>.
/// </summary>
internal sealed class AiSpamRobotStage : Control
{
    public double Time { get; set; }
    public bool ReducedMotion { get; set; }

    public AiSpamRobotStage() => IsHitTestVisible = false;

    public override void Render(DrawingContext dc)
    {
        base.Render(dc);
        // The two axes are scaled independently, so bounds that are not in a 392:116 ratio stretch
        // the drawing.
        var scale = Matrix.CreateScale(Bounds.Width / 392, Bounds.Height / 116);
        using var _ = dc.PushTransform(scale);
        var mint = Brush.Parse("#236B61");
        var green = Brush.Parse("#C6E7D1");
        var page = Brush.Parse("#FFF5D9");
        var red = Brush.Parse("#E66C50");
        var outline = new Pen(mint, 2);
        // Animation progress runs from 0 at Time 500 to 1 at Time 2700; for example, Time 1600
        // gives d = 0.5. Reduced motion pins d to 1, which is the final pose.
        var d = ReducedMotion ? 1 : Math.Clamp((Time - 500) / 2200, 0, 1);
        // Smoothstep easing on d: d = 0.5 stays 0.5, while d = 0.25 becomes 0.15625, so motion
        // starts and ends slowly.
        var ease = d * d * (3 - 2 * d);
        // The body bobs by up to 2 units with a period of about 2200 ms (2π × 350).
        var bob = ReducedMotion ? 0 : Math.Sin(Time / 350) * 2;

        dc.DrawRectangle(Brush.Parse("#F0F7EF"), null, new(0, 6, 392, 108), 12, 12);
        dc.DrawEllipse(Brush.Parse("#DDE9DE"), null, new Point(73, 101), 42, 6);
        dc.DrawRectangle(green, outline, new(48, 56 + bob, 49, 39), 10, 10);
        dc.DrawLine(outline, new(61, 95 + bob), new(58, 103));
        dc.DrawLine(outline, new(84, 95 + bob), new(88, 103));
        dc.DrawLine(new Pen(mint, 4), new(51, 103), new(65, 103));
        dc.DrawLine(new Pen(mint, 4), new(82, 103), new(96, 103));
        dc.DrawLine(outline, new(72, 27 + bob), new(72, 15 + bob));
        dc.DrawEllipse(Brush.Parse("#F6CB6C"), outline, new(72, 12 + bob), 4, 4);
        dc.DrawRectangle(Brush.Parse("#DFF2DD"), outline, new(43, 28 + bob, 59, 36), 10, 10);
        dc.DrawRectangle(mint, null, new(51, 36 + bob, 43, 19), 6, 6);
        // The right eye closes for 250 ms in every 4800 ms cycle, between 3600 and 3850.
        bool blink = !ReducedMotion && Time % 4800 is > 3600 and < 3850;
        dc.DrawEllipse(Brushes.White, null, new(62, 45 + bob), 3, 3);
        if (blink) dc.DrawLine(new Pen(Brushes.White, 2), new(80, 46 + bob), new(87, 46 + bob));
        else dc.DrawEllipse(Brushes.White, null, new(83, 45 + bob), 3, 3);
        dc.DrawLine(new Pen(mint, 1.5), new(61, 59 + bob), new(83, 59 + bob));
        dc.DrawEllipse(Brush.Parse("#F6CB6C"), null, new(72, 76 + bob), 5, 5);
        dc.DrawLine(new Pen { Brush = mint, Thickness = 5, LineCap = PenLineCap.Round }, new(48, 72 + bob), new(31, 80 + bob));
        dc.DrawEllipse(green, outline, new(28, 81 + bob), 5, 5);
        // Between d = .04 and .36 the hand shifts along a half sine that peaks at 11 units at d =
        // .20. Outside that window, or with reduced motion, the offset is 0.
        var pointAngle = ReducedMotion ? 0 : d is > .04 and < .36
            ? Math.Sin((d - .04) / .32 * Math.PI) * 11 : 0;
        dc.DrawLine(new Pen { Brush = mint, Thickness = 5, LineCap = PenLineCap.Round }, new(97, 73 + bob), new(125, 60 + pointAngle));
        dc.DrawRectangle(mint, null, new(119, 49 + pointAngle, 14, 17), 4, 4);
        dc.DrawRectangle(red, new Pen(Brush.Parse("#BC624D"), 1.5), new(110, 64 + pointAngle, 34, 9), 3, 3);

        // The envelope moves from x 165 to 319 along the eased progress. It rises on an arc up to
        // 28 units, highest at d = .5 where y is 18.
        var x = 165 + ease * 154;
        var y = 46 - Math.Sin(d * Math.PI) * 28;
        var mail = new Rect(x, y, 45, 31);
        // Translating to the envelope centre (x+22, y+15), rotating, then translating back spins
        // the envelope in place. The tilt peaks at -0.28 radians at d = .5.
        using (dc.PushTransform(Matrix.CreateTranslation(-x - 22, -y - 15) *
                                Matrix.CreateRotation(ReducedMotion ? 0 : Math.Sin(d * Math.PI) * -.28) *
                                Matrix.CreateTranslation(x + 22, y + 15)))
        {
            dc.DrawRectangle(page, new Pen(Brush.Parse("#C2A56F"), 1.4), mail, 4, 4);
            dc.DrawLine(new Pen(Brush.Parse("#C2A56F"), 1.2), new(x + 1, y + 2), new(x + 22, y + 18));
            dc.DrawLine(new Pen(Brush.Parse("#C2A56F"), 1.2), new(x + 44, y + 2), new(x + 22, y + 18));
        }
        // The "SPAM!" tag appears once progress passes .12, and is always shown with reduced
        // motion.
        if (ReducedMotion || d > .12)
        {
            dc.DrawRectangle(Brush.Parse("#FBE8DF"), new Pen(red, 1.6), new(149, 80, 62, 21), 4, 4);
            Text(dc, "SPAM!", 159, 84, 11, red);
        }

        dc.DrawRectangle(Brush.Parse("#B4D6C0"), outline, new(291, 85, 78, 16), 4, 4);
        dc.DrawGeometry(Brush.Parse("#D8ECDA"), outline, Geometry.Parse("M291 85 L298 72 H362 L369 85 Z"));
        Text(dc, "AI SPAM", 308, 89, 8, mint);
        // The speech text changes from the warning to "Shoo!" at the halfway point of the
        // animation.
        Text(dc, ReducedMotion ? "Nice try." : d < .5 ? "Hold it right there…" : "Shoo!", 224, 19, 12, mint);

        // Two speed lines trail the envelope's left edge while d is between .18 and .8.
        if (!ReducedMotion && d is > .18 and < .8)
        {
            var speed = new Pen(Brush.Parse("#9DBDA5"), 1.4);
            dc.DrawLine(speed, new(x - 21, y + 9), new(x - 9, y + 9));
            dc.DrawLine(speed, new(x - 17, y + 16), new(x - 7, y + 16));
        }
    }

    /// <summary>
    /// Draws semibold Segoe UI text with its top-left corner at (x, y) in design units, so it is
    /// scaled with the rest of the scene.
    /// </summary>
    static void Text(DrawingContext dc, string value, double x, double y, double size, IBrush color) =>
        dc.DrawText(new FormattedText(value, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface("Segoe UI", FontStyle.Normal, FontWeight.SemiBold, FontStretch.Normal),
            size, color), new Point(x, y));
}
