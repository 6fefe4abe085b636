/*
 * Draws an animated cartoon courier beside a sign post, entirely in one Render override. The pose
 * (horizontal position, vertical bob, running or idle) comes from Pose when set, otherwise from
 * VerificationCourierPose.At using Time, control width, SignWidth and ReducedMotion. Time drives
 * every sine-based swing of legs, arms, tail and scarf, faster while running, plus cycling dust
 * puffs and a periodic idle wink. Shadow, dust, speed lines and post use control coordinates, and
 * the character is then drawn in local coordinates shifted by the pose.
 */
using System.IO.Compression;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;

namespace Torterix.Desktop;

internal sealed class VerificationCourierStage : Control
{
    private static readonly IBrush Ink = Brush.Parse("#563C30");
    private static readonly IBrush Orange = Brush.Parse("#E78B43");
    private static readonly IBrush LightOrange = Brush.Parse("#F7AE5D");
    private static readonly IBrush Cream = Brush.Parse("#FFF0D3");
    private static readonly IBrush Teal = Brush.Parse("#236B61");
    private static readonly IBrush DarkTeal = Brush.Parse("#184F49");
    private static readonly IBrush Coral = Brush.Parse("#ED7452");
    private static readonly Pen Outline = new(Ink, 2.1) { LineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
    /// <summary>
    /// Path coordinates are relative to the character origin that Render translates to (pose.X, 94
    /// + Bob); negative x extends the tail and scarf behind the body.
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

    /// <summary>
    /// Plain properties: setting them does not itself request a redraw, so the owner must
    /// invalidate the control.
    /// </summary>
    public double Time { get; set; }
    public double SignWidth { get; set; } = 334;
    public bool ReducedMotion { get; set; }
    public VerificationCourierPose? Pose { get; set; }

    public VerificationCourierStage() => IsHitTestVisible = false;

    public override void Render(DrawingContext dc)
    {
        base.Render(dc);
        var pose = Pose ?? VerificationCourierPose.At(Time, Bounds.Width, SignWidth, ReducedMotion);
        // Sine phase advances one radian per 74 Time units while running and per 620 idle, so a
        // full cycle lasts about 465 or 3896 units.
        var step = Time / (pose.Running ? 74 : 620);
        // Swing spans -23 to 23 while running and is 0 idle, so idle legs stand still.
        var swing = pose.Running ? Math.Sin(step) * 23 : 0;
        var y = 94 + pose.Bob;

        // Drawn before the translation so the shadow stays on the fixed ground line y 299 and does
        // not bob.
        dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(28, 49, 80, 61), 1), null,
            new Point(pose.X + 67, 299), 57, 7);

        if (pose.Running && !ReducedMotion)
        {
            for (var index = 0; index < 3; index++)
            {
                // Each puff loops 0 to 1 every 380 Time units, offset by a third. Index 0 at Time
                // 190 gives progress 0.5, alpha 37, center (X - 25.5, 285.5) and radii 7.5 by 4,
                // so puffs drift back and up, grow and fade.
                var progress = (Time / 380 + index * 0.33) % 1;
                dc.DrawEllipse(new SolidColorBrush(Color.FromArgb((byte)(75 * (1 - progress)), 212, 224, 199), 1), null,
                    new Point(pose.X - 8 - progress * 35, 293 - progress * 15), 4 + progress * 7, 2 + progress * 4);
            }

            var motion = new Pen(Brush.Parse("#B9CBA6"), 2.2) { LineCap = PenLineCap.Round };
            dc.DrawLine(motion, new Point(pose.X - 18, 202), new Point(pose.X - 45, 202));
            dc.DrawLine(motion, new Point(pose.X - 10, 213), new Point(pose.X - 29, 213));
        }

        // The post sits at pose.X + 145 in control coordinates, so it travels with the courier but
        // ignores the bob. The outstretched hand at local x 145 lands on it.
        dc.DrawLine(new Pen(Brush.Parse("#8E6641"), 9) { LineCap = PenLineCap.Round },
            new Point(pose.X + 145, 173), new Point(pose.X + 145, 267));
        dc.DrawLine(new Pen(Brush.Parse("#C59C68"), 3),
            new Point(pose.X + 143, 178), new Point(pose.X + 143, 262));

        // Everything after this is in character-local coordinates until the using disposes the
        // transform at method exit.
        using var whole = dc.PushTransform(Matrix.CreateTranslation(pose.X, y));
        // Rotates about the local origin rather than the tail base, with amplitude 0.035 radians
        // running and 0.012 idle.
        using (dc.PushTransform(Matrix.CreateRotation(pose.Running ? Math.Sin(step) * .035 : Math.Sin(step) * .012)))
        {
            dc.DrawGeometry(Orange, Outline, Tail);
            dc.DrawGeometry(Cream, null, TailTip);
        }
        // Legs use opposite swing signs, and each lifts only on its own half of the cycle. At
        // swing 23 the first foot is at (21, 180.05) and the second at (111, 195). Both are drawn
        // before the body so it covers the hips.
        Leg(dc, 53, 145, 49 - swing * .3, 169 - Math.Max(0, swing) * .4, 44 - swing, 195 - Math.Max(0, swing) * .65, DarkTeal);
        Leg(dc, 80, 145, 85 + swing * .3, 170 - Math.Max(0, -swing) * .4, 88 + swing, 195 - Math.Max(0, -swing) * .65, Teal);
        dc.DrawGeometry(Orange, Outline, Body);
        dc.DrawGeometry(Cream, null, Belly);
        dc.DrawLine(new Pen(DarkTeal, 7) { LineCap = PenLineCap.Round }, new Point(45, 97), new Point(87, 143));
        dc.DrawRectangle(Teal, Outline, new Rect(69, 127, 31, 25), 7, 7);
        dc.DrawLine(new Pen(Brush.Parse("#78AD8C"), 2), new Point(73, 136), new Point(95, 136));
        dc.DrawEllipse(Brush.Parse("#F7D187"), null, new Point(84, 140), 2.5, 2.5);
        using (dc.PushTransform(Matrix.CreateRotation(pose.Running ? Math.Sin(step) * .06 : 0) * Matrix.CreateTranslation(0, 0)))
            dc.DrawGeometry(Coral, Outline, ScarfTail);

        // The left hand moves diagonally by 0.4 of armSwing on each axis, with amplitude 14
        // running and 2 idle. The right arm stays fixed, reaching to the post.
        var armSwing = pose.Running ? Math.Sin(step) * 14 : Math.Sin(step) * 2;
        // Each limb is a wide ink stroke under a narrower colored stroke of the same line, leaving
        // a 2-unit outline on each side.
        dc.DrawLine(new Pen(Ink, 15) { LineCap = PenLineCap.Round }, new Point(42, 111), new Point(24 - armSwing * .4, 131 + armSwing * .4));
        dc.DrawLine(new Pen(Orange, 11) { LineCap = PenLineCap.Round }, new Point(42, 111), new Point(24 - armSwing * .4, 131 + armSwing * .4));
        dc.DrawEllipse(Cream, Outline, new Point(22 - armSwing * .4, 133 + armSwing * .4), 8, 9);
        dc.DrawLine(new Pen(Ink, 16) { LineCap = PenLineCap.Round }, new Point(87, 111), new Point(114, 139));
        dc.DrawLine(new Pen(Orange, 12) { LineCap = PenLineCap.Round }, new Point(87, 111), new Point(114, 139));
        dc.DrawLine(new Pen(Ink, 14) { LineCap = PenLineCap.Round }, new Point(114, 139), new Point(143, 137));
        dc.DrawLine(new Pen(Orange, 10) { LineCap = PenLineCap.Round }, new Point(114, 139), new Point(143, 137));
        dc.DrawEllipse(Cream, Outline, new Point(145, 137), 9, 12);
        dc.DrawLine(new Pen(Ink, 1.2), new Point(140, 134), new Point(148, 134));
        dc.DrawLine(new Pen(Ink, 1.2), new Point(141, 139), new Point(149, 139));

        dc.DrawGeometry(Orange, Outline, LeftEar);
        dc.DrawGeometry(Orange, Outline, RightEar);
        dc.DrawGeometry(Brush.Parse("#C96D4A"), null, InnerEars);
        dc.DrawGeometry(Orange, Outline, Head);
        dc.DrawGeometry(LightOrange, null, HeadHighlight);
        dc.DrawGeometry(Cream, null, Face);
        // Winks only while idle with motion allowed, for the 200 units between 4700 and 4900 of
        // each 6100-unit cycle, and only on the right eye.
        var wink = !ReducedMotion && !pose.Running && Time % 6100 is > 4700 and < 4900;
        Eye(dc, 49, 43, false);
        Eye(dc, 86, 42, wink);
        dc.DrawLine(new Pen(Ink, 2.6) { LineCap = PenLineCap.Round }, new Point(38, 28), new Point(53, 26));
        dc.DrawEllipse(Brush.Parse("#F4B589"), null, new Point(34, 65), 8, 4);
        dc.DrawEllipse(Brush.Parse("#F4B589"), null, new Point(102, 64), 7, 4);
        dc.DrawEllipse(Ink, null, new Point(72, 66), 8, 5);
        dc.DrawEllipse(Brush.Parse("#AE8A6C"), null, new Point(70, 64), 2.5, 1.2);
        dc.DrawGeometry(null, new Pen(Ink, 2) { LineCap = PenLineCap.Round }, Smile);
        dc.DrawLine(new Pen(Ink, 1.4), new Point(89, 74), new Point(91, 79));
        dc.DrawGeometry(Coral, Outline, Scarf);
        dc.DrawGeometry(Teal, Outline, Cap);
        dc.DrawGeometry(DarkTeal, Outline, Brim);
        dc.DrawGeometry(Brush.Parse("#458E78"), null, CapHighlight);
        dc.DrawRectangle(Brush.Parse("#F8D38A"), new Pen(DarkTeal), new Rect(53, 3, 23, 15), 3, 3);
        dc.DrawLine(new Pen(DarkTeal, 1.2), new Point(54, 5), new Point(64, 12));
        dc.DrawLine(new Pen(DarkTeal, 1.2), new Point(75, 5), new Point(64, 12));
    }

    /// <summary>
    /// Runs from hip (hx, hy) through knee (kx, ky) to foot (fx, fy). The cream shin stops 5 above
    /// the foot, so the shoe centered 4 to the right covers its end.
    /// </summary>
    private static void Leg(DrawingContext dc, double hx, double hy, double kx, double ky, double fx, double fy, IBrush shoe)
    {
        dc.DrawLine(new Pen(Ink, 13) { LineCap = PenLineCap.Round }, new Point(hx, hy), new Point(kx, ky));
        dc.DrawLine(new Pen(Orange, 9) { LineCap = PenLineCap.Round }, new Point(hx, hy), new Point(kx, ky));
        dc.DrawLine(new Pen(Ink, 11) { LineCap = PenLineCap.Round }, new Point(kx, ky), new Point(fx, fy - 5));
        dc.DrawLine(new Pen(Cream, 7) { LineCap = PenLineCap.Round }, new Point(kx, ky), new Point(fx, fy - 5));
        dc.DrawEllipse(shoe, Outline, new Point(fx + 4, fy), 14, 7);
        dc.DrawLine(new Pen(Brush.Parse("#FFF5DA"), 2) { LineCap = PenLineCap.Round }, new Point(fx - 6, fy + 3), new Point(fx + 14, fy + 3));
    }

    private static void Eye(DrawingContext dc, double x, double y, bool wink)
    {
        // A wink is a 14-wide upward arc. Invariant formatting keeps decimal points in the path
        // text under any culture.
        if (wink) dc.DrawGeometry(null, new Pen(Ink, 2.5) { LineCap = PenLineCap.Round },
            Geometry.Parse(FormattableString.Invariant($"M{x-7} {y+1} Q{x} {y-5} {x+7} {y+1}")));
        else
        {
            dc.DrawEllipse(Brushes.White, new Pen(Ink, 1.2), new Point(x, y), 10, 13);
            dc.DrawEllipse(Ink, null, new Point(x + 3, y + 2), 5, 8);
            dc.DrawEllipse(Brushes.White, null, new Point(x + 4, y - 1), 2.4, 3);
        }
    }
}
