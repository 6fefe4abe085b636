/*
 * Paints one frame of character-specific decorations over a notifier pose, chosen by the
 * character's kind and the pose's phase. Positions come only from the passed time, so redrawing
 * each frame animates them without stored state. Reduced motion and the enter and done phases draw
 * nothing.
 */
using Torterix.Core;
using Avalonia;
using Avalonia.Media;
using System;

namespace Torterix.Desktop;

internal static class ShowtimeEffects
{
    public static void Draw(DrawingContext dc, Character c, NotifierPose p, double time, bool reduced)
    {
        if (reduced || p.Phase == "done" || p.Phase == "enter") return;
        // Anchor sits 42% across and 34% down the pose's square.
        double cx = p.X + p.Size * .42, cy = p.Y + p.Size * .34;
        // Normalised 1900-unit cycle in [0,1); e.g. time 2850 gives 950/1900 = 0.5.
        double phase = time % 1900 / 1900;
        if (c.Kind is "kiss" or "cupid")
        {
            for (int i = 0; i < 4; i++)
            {
                // Hearts are offset by quarter cycles, so at phase 0.5 heart 1 has t = 0.75, sits
                // 93.75 left of the anchor and has opacity 0.325.
                var t = (phase + i * .25) % 1;
                double x = cx - t * 125, y = cy - 15 - Math.Sin(t * Math.PI) * 48;
                // The opacity push is disposed at the end of each iteration.
                using var _ = dc.PushOpacity(1 - t * .9);
                using (dc.PushTransform(Matrix.CreateScale(12 + t * 7, 12 + t * 7) * Matrix.CreateTranslation(x, y)))
                    dc.DrawGeometry(Brush.Parse(c.Kind == "kiss" ? "#ED517D" : "#F38EB0"), null, Geometry.Parse("M0 .35 C-1 -.45 -1.1 -1.1 -.5 -1.1 C-.2 -1.1 0 -.9 0 -.65 C0 -.9 .3 -1.1 .6 -1.1 C1.2 -1.1 1.1 -.4 0 .35Z"));
            }
        }
        if (c.Kind == "odin" && p.Phase == "gag")
        {
            // Flicker keeps opacity between 0.45 and 0.95.
            using var _ = dc.PushOpacity(.45 + .5 * Math.Abs(Math.Sin(time / 80)));
            var ray = Geometry.Parse(FormattableString.Invariant($"M{cx - 10} {cy - 30} L{cx - 52} {cy + 17} L{cx - 28} {cy + 15} L{cx - 95} {cy + 105} L{cx - 57} {cy + 31} L{cx - 80} {cy + 33} Z"));
            dc.DrawGeometry(Brush.Parse("#FFF17A"), new Pen(Brush.Parse("#FFCA42"), 2), ray);
        }
        if (c.Kind == "cheer")
            for (int i = 0; i < 12; i++)
            {
                // Steps of 2.4 radians scatter the twelve confetti pieces around the anchor.
                double t = (phase + i / 12d) % 1, a = i * 2.4;
                double x = cx + Math.Cos(a) * (25 + t * 65), y = cy - 55 + t * 95;
                dc.DrawRectangle(Brush.Parse(i % 2 == 0 ? "#F26C5B" : "#EAB94D"), null, new Rect(x, y, 4, 7));
            }
        if (c.Kind == "pirate" && p.Phase is "gag" or "announce")
            for (int i = 0; i < 4; i++)
            {
                double t = time / 380 + i * 1.7, x = cx - 35 + i * 19, y = p.Y + 45 - Math.Abs(Math.Sin(t)) * 25;
                var s = new Pen(Brush.Parse("#E5AA30"), 2);
                dc.DrawLine(s, new Point(x - 4, y), new Point(x + 4, y));
                dc.DrawLine(s, new Point(x, y - 4), new Point(x, y + 4));
            }
        if (c.Kind == "sailor" && p.Phase == "gag")
            for (int i = 0; i < 3; i++)
            {
                // Three dots spaced a third of a turn apart orbit in a flattened ellipse.
                double a = time / 270 + i * Math.PI * 2 / 3, x = cx + Math.Cos(a) * 29, y = p.Y + 25 + Math.Sin(a) * 8;
                dc.DrawEllipse(Brush.Parse("#F4C34D"), null, new Point(x, y), 3, 3);
            }
    }
}
