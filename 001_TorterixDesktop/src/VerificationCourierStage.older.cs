/*
 * Draws an animated cartoon courier character beside a vertical post, entirely inside Render, from
 * shared brushes and path geometries. Each frame takes its pose from Pose, or computes it with
 * VerificationCourierPose.At from Time, the control width, SignWidth and ReducedMotion. Elements
 * that belong on the ground, such as the shadow, dust and post, use control coordinates shifted by
 * pose.X. The character itself is drawn after a translation to pose.X and 94 plus the bob, and
 * Time drives sine swings for the legs, arms, tail and scarf. The class has no timer of its own,
 * so Time must change and a redraw must be requested from outside.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Torterix.Desktop;

internal sealed class VerificationCourierStage : Control
{
    /// <summary>
    /// Colours are parsed once and shared by every instance, so they are not rebuilt on each frame.
    /// </summary>
    private static readonly IBrush Ink = Brush.Parse("#563C30");
    private static readonly IBrush Orange = Brush.Parse("#E78B43");
    private static readonly IBrush LightOrange = Brush.Parse("#F7AE5D");
    private static readonly IBrush Cream = Brush.Parse("#FFF0D3");
    private static readonly IBrush Teal = Brush.Parse("#236B61");
    private static readonly IBrush DarkTeal = Brush.Parse("#184F49");
    private static readonly IBrush Coral = Brush.Parse("#ED7452");
    private static readonly Pen Outline = new(Ink, 2.1) { LineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
    /// <summary>
    /// All character paths use local coordinates whose origin is later moved to (pose.X, 94 + Bob).
    /// Negative x values, as in the tail and scarf tail, reach to the left of that origin.
    /// </summary>
    private static readonly Geometry Tail = Geometry.Parse("M39 127 C-5 151 -34 128 -29 96 C-10 111 6 69 26 94 C39 108 33 120 39 127 Z");
    private static readonly Geometry TailTip = Geometry.Parse("M-29 96 C-18 106 -11 102 -3 97 L-7 114 L-18 112 L-15 127 C-26 121 -31 111 -29 96 Z");
    private static readonly Geometry Body = Geometry.Parse("M47 91 C66 78 88 90 94 117 L89 149 C78 158 52 155 42 143 L36 117 Z");
    private static readonly Geometry Belly = Geometry.Parse("M57 100 C71 94 83 110 83 131 C80 147 64 151 51 140 C45 128 46 111 57 100 Z");
    private static readonly Geometry LeftEar = Geometry.Parse("M24 38 Q11 21 20 -4 Q44 0 50 24 Z");
    private static readonly Geometry RightEar = Geometry.Parse("M79 22 Q84 -2 109 -8 Q117 18 105 38 Z");
    private static readonly Geometry Head = Geometry.Parse("M22 34 C29 11 55 8 80 17 C105 15 118 35 112 56 C123 75 99 99 73 99 C46 99 14 78 20 57 Z");
    private static readonly Geometry Face = Geometry.Parse("M20 55 Q43 56 55 45 Q64 61 75 47 Q91 57 113 52 C117 74 98 96 72 96 C45 96 20 77 20 55 Z");
    private static readonly Geometry Cap = Geometry.Parse("M22 27 Q25 -2 61 -5 Q92 -5 102 17 L95 31 Q61 19 22 34 Z");
    private static readonly Geometry Brim = Geometry.Parse("M21 27 Q69 16 105 24 Q122 26 127 34 Q89 40 60 31 L22 34 Z");
    private static readonly Geometry Scarf = Geometry.Parse("M42 94 Q62 103 88 93 L94 103 Q66 115 39 103 Z");
    private static readonly Geometry ScarfTail = Geometry.Parse("M42 99 C24 92 10 73 -7 83 L-19 73 L-19 96 C0 99 15 113 42 108 Z");
    private static readonly Geometry InnerEars = Geometry.Parse("M24 3 L41 21 L23 25 Z M104 0 L102 24 L88 21 Z");
    private static readonly Geometry HeadHighlight = Geometry.Parse("M28 31 C39 15 61 15 75 22 L59 43 L33 50 Z");
    private static readonly Geometry Smile = Geometry.Parse("M72 70 Q72 83 87 77");
    private static readonly Geometry CapHighlight = Geometry.Parse("M30 17 Q40 -1 65 1 Q83 1 93 14 Q58 8 30 22 Z");

    public double Time { get; set; }
    /// <summary>
    /// SignWidth is read only when Pose is null, because it is passed on to
    /// VerificationCourierPose.At.
    /// </summary>
    public double SignWidth { get; set; } = 334;
    public bool ReducedMotion { get; set; }
    /// <summary>
    /// When Pose is set, it replaces the computed pose, and Time then only drives the swing and
    /// wink timing.
    /// </summary>
    public VerificationCourierPose? Pose { get; set; }

    public VerificationCourierStage()
    {
        // The control is excluded from hit testing, so pointer input reaches whatever lies beneath
        // it.
        IsHitTestVisible = false;
    }

    public override void Render(DrawingContext dc)
    {
        base.Render(dc);
        var pose = Pose ?? VerificationCourierPose.At(Time, Bounds.Width, SignWidth, ReducedMotion);
        // The running phase advances about 8 times faster than the idle phase. For example, Time
        // 740 while running gives phase 10 and step sin(10)*23, which is about -12.5; when idle,
        // step stays 0.
        var phase = Time / (pose.Running ? 74 : 620);
        var step = pose.Running ? Math.Sin(phase) * 23 : 0;
        var y = 94 + pose.Bob;
        // The shadow is drawn before the translation at a fixed ground y of 299, so the bob does
        // not move it.
        dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(28, 49, 80, 61)), null, new(pose.X + 67, 299), 57, 7);

        if (pose.Running && !ReducedMotion)
        {
            // Three dust puffs are spaced a third of a cycle apart and repeat every 380 time
            // units. As p goes from 0 to 1, each puff fades (alpha 75 at p=0, 37 at p=.5), drifts
            // left and up, and grows.
            for (var i = 0; i < 3; i++)
            {
                var p = (Time / 380 + i * .33) % 1;
                dc.DrawEllipse(new SolidColorBrush(Color.FromArgb((byte)(75 * (1 - p)), 212, 224, 199)), null,
                    new Point(pose.X - 8 - p * 35, 293 - p * 15), 4 + p * 7, 2 + p * 4);
            }

            var stripe = new Pen(Brush.Parse("#B9CBA6"), 2.2, lineCap: PenLineCap.Round);
            dc.DrawLine(stripe, new(pose.X - 18, 202), new(pose.X - 45, 202));
            dc.DrawLine(stripe, new(pose.X - 10, 213), new(pose.X - 29, 213));
        }

        // The post shares x = pose.X + 145 with the forward hand drawn later at local x 145, so
        // the hand stays on the post.
        dc.DrawLine(new Pen(Brush.Parse("#8E6641"), 9, lineCap: PenLineCap.Round), new(pose.X + 145, 173), new(pose.X + 145, 267));
        dc.DrawLine(new Pen(Brush.Parse("#C59C68"), 3), new(pose.X + 143, 178), new(pose.X + 143, 262));

        // This translation stays in effect until Render returns. Everything below is therefore in
        // local character coordinates, and the order of the draw calls sets the layering.
        using var _ = dc.PushTransform(Matrix.CreateTranslation(pose.X, y));
        // The tail rotates about the local origin, by up to 0.035 rad while running and 0.012 rad
        // while idle, so it still sways slightly when standing.
        using (dc.PushTransform(Matrix.CreateRotation(pose.Running ? Math.Sin(phase) * .035 : Math.Sin(phase) * .012)))
        {
            dc.DrawGeometry(Orange, Outline, Tail);
            dc.DrawGeometry(Cream, null, TailTip);
        }

        // The two legs use step with opposite signs, so only one lifts at a time. With step=23,
        // the back knee moves to (42.1, 159.8) and the foot to (21, 180.05), while the front knee
        // stays at y 170 and its foot stays at y 195.
        Leg(dc, 53, 145, 49 - step * .3, 169 - Math.Max(0, step) * .4, 44 - step, 195 - Math.Max(0, step) * .65, DarkTeal);
        Leg(dc, 80, 145, 85 + step * .3, 170 - Math.Max(0, -step) * .4, 88 + step, 195 - Math.Max(0, -step) * .65, Teal);
        // The body is drawn after the legs so that it covers the hip ends of the leg lines.
        dc.DrawGeometry(Orange, Outline, Body);
        dc.DrawGeometry(Cream, null, Belly);
        dc.DrawLine(new Pen(DarkTeal, 7, lineCap: PenLineCap.Round), new(45, 97), new(87, 143));
        dc.DrawRectangle(Teal, Outline, new Rect(69, 127, 31, 25), 7, 7);
        dc.DrawLine(new Pen(Brush.Parse("#78AD8C"), 2), new(73, 136), new(95, 136));
        dc.DrawEllipse(Brush.Parse("#F7D187"), null, new(84, 140), 2.5, 2.5);

        // The scarf tail swings about the local origin only while running.
        using (dc.PushTransform(Matrix.CreateRotation(pose.Running ? Math.Sin(phase) * .06 : 0) * Matrix.CreateTranslation(0, 0)))
            dc.DrawGeometry(Coral, Outline, ScarfTail);

        // Only the rear arm swings, and its hand moves along a diagonal by 0.4 of arm. The other
        // arm is fixed and reaches toward the post.
        var arm = pose.Running ? Math.Sin(phase) * 14 : Math.Sin(phase) * 2;
        // Each limb is a wide ink line with a narrower coloured line over it, which gives it an
        // outline.
        dc.DrawLine(new Pen(Ink, 15, lineCap: PenLineCap.Round), new(42, 111), new(24 - arm * .4, 131 + arm * .4));
        dc.DrawLine(new Pen(Orange, 11, lineCap: PenLineCap.Round), new(42, 111), new(24 - arm * .4, 131 + arm * .4));
        dc.DrawEllipse(Cream, Outline, new(22 - arm * .4, 133 + arm * .4), 8, 9);
        dc.DrawLine(new Pen(Ink, 16, lineCap: PenLineCap.Round), new(87, 111), new(114, 139));
        dc.DrawLine(new Pen(Orange, 12, lineCap: PenLineCap.Round), new(87, 111), new(114, 139));
        dc.DrawLine(new Pen(Ink, 14, lineCap: PenLineCap.Round), new(114, 139), new(143, 137));
        dc.DrawLine(new Pen(Orange, 10, lineCap: PenLineCap.Round), new(114, 139), new(143, 137));
        dc.DrawEllipse(Cream, Outline, new(145, 137), 9, 12);
        dc.DrawLine(new Pen(Ink, 1.2), new(140, 134), new(148, 134));
        dc.DrawLine(new Pen(Ink, 1.2), new(141, 139), new(149, 139));

        dc.DrawGeometry(Orange, Outline, LeftEar);
        dc.DrawGeometry(Orange, Outline, RightEar);
        dc.DrawGeometry(Brush.Parse("#C96D4A"), null, InnerEars);
        dc.DrawGeometry(Orange, Outline, Head);
        dc.DrawGeometry(LightOrange, null, HeadHighlight);
        dc.DrawGeometry(Cream, null, Face);
        // The wink lasts 200 of every 6100 time units, and only when the character is idle and
        // motion is allowed. For example, Time 10900 gives 4800, which winks, while 10800 gives
        // 4700, which does not.
        var wink = !ReducedMotion && !pose.Running && Time % 6100 > 4700 && Time % 6100 < 4900;
        Eye(dc, 49, 43, false);
        Eye(dc, 86, 42, wink);
        dc.DrawLine(new Pen(Ink, 2.6, lineCap: PenLineCap.Round), new(38, 28), new(53, 26));
        dc.DrawEllipse(Brush.Parse("#F4B589"), null, new(34, 65), 8, 4);
        dc.DrawEllipse(Brush.Parse("#F4B589"), null, new(102, 64), 7, 4);
        dc.DrawEllipse(Ink, null, new(72, 66), 8, 5);
        dc.DrawEllipse(Brush.Parse("#AE8A6C"), null, new(70, 64), 2.5, 1.2);
        dc.DrawGeometry(null, new Pen(Ink, 2, lineCap: PenLineCap.Round), Smile);
        dc.DrawLine(new Pen(Ink, 1.4), new(89, 74), new(91, 79));
        dc.DrawGeometry(Coral, Outline, Scarf);
        dc.DrawGeometry(Teal, Outline, Cap);
        dc.DrawGeometry(DarkTeal, Outline, Brim);
        dc.DrawGeometry(Brush.Parse("#458E78"), null, CapHighlight);
        dc.DrawRectangle(Brush.Parse("#F8D38A"), new Pen(DarkTeal), new Rect(53, 3, 23, 15), 3, 3);
        dc.DrawLine(new Pen(DarkTeal, 1.2), new(54, 5), new(64, 12));
        dc.DrawLine(new Pen(DarkTeal, 1.2), new(75, 5), new(64, 12));
    }

    /// <summary>
    /// Leg draws the thigh from hip to knee and the shin from knee to 5 above the foot point, so
    /// the shoe ellipse, centred 4 to the right, covers the shin's end.
    /// </summary>
    private static void Leg(DrawingContext dc, double hx, double hy, double kx, double ky, double fx, double fy, IBrush shoe)
    {
        dc.DrawLine(new Pen(Ink, 13, lineCap: PenLineCap.Round), new(hx, hy), new(kx, ky));
        dc.DrawLine(new Pen(Orange, 9, lineCap: PenLineCap.Round), new(hx, hy), new(kx, ky));
        dc.DrawLine(new Pen(Ink, 11, lineCap: PenLineCap.Round), new(kx, ky), new(fx, fy - 5));
        dc.DrawLine(new Pen(Cream, 7, lineCap: PenLineCap.Round), new(kx, ky), new(fx, fy - 5));
        dc.DrawEllipse(shoe, Outline, new(fx + 4, fy), 14, 7);
        dc.DrawLine(new Pen(Brush.Parse("#FFF5DA"), 2, lineCap: PenLineCap.Round), new(fx - 6, fy + 3), new(fx + 14, fy + 3));
    }

    private static void Eye(DrawingContext dc, double x, double y, bool wink)
    {
        // Invariant formatting keeps '.' as the decimal separator in the path string whatever the
        // current culture is, which Geometry.Parse needs to read the coordinates correctly.
        if (wink)
            dc.DrawGeometry(null, new Pen(Ink, 2.5, lineCap: PenLineCap.Round), Geometry.Parse(FormattableString.Invariant($"M{x - 7} {y + 1} Q{x} {y - 5} {x + 7} {y + 1}")));
        else
        {
            // The open eye is drawn as a white ellipse, then a pupil shifted right and down, then
            // a small highlight.
            dc.DrawEllipse(Brushes.White, new Pen(Ink, 1.2), new(x, y), 10, 13);
            dc.DrawEllipse(Ink, null, new(x + 3, y + 2), 5, 8);
            dc.DrawEllipse(Brushes.White, null, new(x + 4, y - 1), 2.4, 3);
        }
    }
}
