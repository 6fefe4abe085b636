/*
 * Draws particle effects for each character kind over a notifier pose, choosing by the character's
 * Kind string and the pose's Phase. Every effect is placed relative to a mouth point taken from
 * the pose's box. All motion is computed from the time argument, so nothing is kept between calls
 * and the same time gives the same frame.
 */
using Torterix.Core;
using Avalonia;
using Avalonia.Media;

namespace Torterix.Desktop;

internal static class ShowtimeEffects
{
    public static void Draw(DrawingContext dc, Character c, NotifierPose p, double time, bool reduced)
    {
        // With reduced motion, or in the "done" and "enter" phases, nothing is drawn.
        if (reduced || p.Phase == "done" || p.Phase == "enter") return;
        var mouth = p.X + p.Size * .42; var center = p.Y + p.Size * .34;
        // loop is a 0 to 1 fraction that repeats every 1900 time units; at time 2850 it is 0.5.
        var loop = (time % 1900) / 1900;
        if (c.Kind is "kiss" or "cupid") for (var i = 0; i < 4; i++)
        {
            // The four hearts start a quarter cycle apart. Each one drifts 125 left of the mouth
            // and arcs up to 48 above its start, with the peak at t 0.5.
            var t = (loop + i * .25) % 1; var x = mouth - t * 125; var y = center - 15 - Math.Sin(t * Math.PI) * 48;
            using var fade = dc.PushOpacity((1 - t) * .9);
            // The path is in unit coordinates, so scaling before translating grows the heart from
            // 12 to 19 around the point (x, y).
            using var _ = dc.PushTransform(Matrix.CreateScale(12 + t * 7, 12 + t * 7) * Matrix.CreateTranslation(x, y));
            dc.DrawGeometry(Brush.Parse(c.Kind == "kiss" ? "#ED517D" : "#F38EB0"), null, Geometry.Parse("M0 .35 C-1 -.45 -1.1 -1.1 -.5 -1.1 C-.2 -1.1 0 -.9 0 -.65 C0 -.9 .3 -1.1 .6 -1.1 C1.2 -1.1 1.1 -.4 0 .35Z"));
        }
        if (c.Kind == "odin" && p.Phase == "gag")
        {
            using var fade = dc.PushOpacity(.45 + .5 * Math.Abs(Math.Sin(time / 80)));
            // Invariant formatting writes the coordinates with a dot decimal point, so a culture
            // that uses comma separators cannot corrupt the path data.
            var ray = Geometry.Parse(FormattableString.Invariant($"M{mouth - 10} {center - 30} L{mouth - 52} {center + 17} L{mouth - 28} {center + 15} L{mouth - 95} {center + 105} L{mouth - 57} {center + 31} L{mouth - 80} {center + 33} Z"));
            dc.DrawGeometry(Brush.Parse("#FFF17A"), new Pen(Brush.Parse("#FFCA42"), 2, lineJoin: PenLineJoin.Miter), ray);
        }
        if (c.Kind == "cheer") for (var i = 0; i < 12; i++)
        {
            // A 2.4 radian step between pieces spreads the twelve confetti bits around the mouth
            // instead of along one line.
            var t = (loop + i / 12d) % 1; var angle = i * 2.4;
            var x = mouth + Math.Cos(angle) * (25 + t * 65); var y = center - 55 + t * 95;
            dc.DrawRectangle(Brush.Parse(i % 2 == 0 ? "#F26C5B" : "#EAB94D"), null, new Rect(x, y, 4, 7));
        }
        // The pattern "gag" or "announce" applies only to p.Phase, so this branch needs a pirate
        // in either of those phases.
        if (c.Kind is "pirate" && p.Phase is "gag" or "announce") for (var i = 0; i < 4; i++)
        {
            var t = time / 380 + i * 1.7; var x = mouth - 35 + i * 19; var y = center + 45 - Math.Abs(Math.Sin(t)) * 25;
            var sparkle = new Pen(Brush.Parse("#E5AA30"), 2, lineJoin: PenLineJoin.Miter);
            dc.DrawLine(sparkle, new(x - 4, y), new(x + 4, y)); dc.DrawLine(sparkle, new(x, y - 4), new(x, y + 4));
        }
        if (c.Kind == "sailor" && p.Phase == "gag") for (var i = 0; i < 3; i++)
        {
            // Three dots sit 120 degrees apart and circle on an ellipse 29 wide and 8 tall near
            // the top of the pose.
            var t = time / 270 + i * Math.PI * 2 / 3; var x = mouth + Math.Cos(t) * 29; var y = p.Y + 25 + Math.Sin(t) * 8;
            dc.DrawEllipse(Brush.Parse("#F4C34D"), null, new(x, y), 3, 3);
        }
    }
}
