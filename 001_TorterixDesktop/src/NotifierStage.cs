/*
 * Draws one notifier character per Render from the Pose, Time and PerformanceMilliseconds values
 * the caller sets beforehand. The constructor loads the pose atlas bitmap and, for id "percy", a
 * vector rig. Render takes one of three body paths: the showtime edition path with tilt, bob and
 * effects, the vector rig, or a plain sprite mirrored when Facing is negative. The gag label,
 * flying letter and halloween decorations are then layered on top. Because the showtime check
 * comes first, a percy character in that edition is drawn from the sprite. Dispose releases the
 * bitmap.
 */
using Torterix.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace Torterix.Desktop;

// One reusable animated stage: a sprite frame cropped from the character's
// pose atlas, or, for Percy, a vector rig, plus the edition's effects.
sealed class NotifierStage : Control, IDisposable
{
    readonly Character character;
    readonly Bitmap bitmap;
    readonly PercyVector? percy;

    public NotifierPose? Pose { get; set; }
    public double Time { get; set; }
    public double PerformanceMilliseconds { get; set; }
    public bool Speaking { get; set; }
    public bool Reduced { get; set; }

    public NotifierStage(Character character)
    {
        this.character = character;
        // Poses is a forward-slash relative path converted to the platform separator, so a missing
        // atlas fails at construction.
        bitmap = new(Path.Combine(AppContext.BaseDirectory,
            character.Poses.Replace('/', Path.DirectorySeparatorChar)));

        if (character.Id == "percy")
            percy = new PercyVector(Path.Combine(AppContext.BaseDirectory,
                "assets/notifiers/characters/percy-rig.svg"));

        // The stage ignores hit testing, so pointer input passes through to whatever lies beneath
        // it.
        IsHitTestVisible = false;
    }

    public override void Render(DrawingContext dc)
    {
        if (Pose is not { } pose) return;

        // pose.Frame must be a valid index into Anchors.
        var anchor = character.Anchors[pose.Frame];

        // The clip drops ClipBottom rows from the cell, and the destination keeps that ratio. For
        // example, SpriteHeight 200, ClipBottom 20 and Size 100 give a 100-wide by 90-high target.
        var clip = new Rect(anchor.SourceX, anchor.SourceY,
            character.SpriteWidth, character.SpriteHeight - anchor.ClipBottom);

        var destination = new Rect(pose.X, pose.Y, pose.Size,
            pose.Size * (character.SpriteHeight - anchor.ClipBottom) /
            character.SpriteHeight);

        // The shadow sits 9 units above the control's bottom edge, not under pose.Y, and its radii
        // scale with pose.Shadow.
        dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(35, 35, 30, 45)), null,
            new Point(pose.X + pose.Size * .5, Bounds.Height - 9),
            pose.Size * .28 * pose.Shadow, 7 * pose.Shadow);

        if (character.Edition == "showtime")
        {
            // The sprite is tilted and bobbed about its centre before the
            // showtime effects are layered on top of it.
            double tilt = Reduced ? 0 :
                ShowtimeMotion.Tilt(character.Kind, PerformanceMilliseconds, pose.Phase);

            // The bob swings up to ±1.3 units, and Reduced zeroes both tilt and bob.
            double bob = Reduced ? 0 :
                Math.Sin(PerformanceMilliseconds / 440.0) * 1.3;

            // This moves the sprite centre to the origin, rotates it by tilt in radians, then
            // moves it back with the bob added.
            using (dc.PushTransform(
                Matrix.CreateTranslation(-pose.X - pose.Size / 2,
                    -pose.Y - pose.Size / 2) *
                Matrix.CreateRotation(tilt) *
                Matrix.CreateTranslation(pose.X + pose.Size / 2,
                    pose.Y + pose.Size / 2 + bob)))
            {
                if (pose.Facing < 0)
                {
                    // Scaling by -1 and then shifting by 2X+Size maps x to 2X+Size−x, so the
                    // rectangle from X to X+Size flips in place.
                    using (dc.PushTransform(Matrix.CreateScale(-1, 1) *
                        Matrix.CreateTranslation(pose.X * 2 + pose.Size, 0)))
                        dc.DrawImage(bitmap, clip, destination);
                }
                else
                    dc.DrawImage(bitmap, clip, destination);
            }

            // The effects are drawn after the tilt transform is popped, so they do not rotate with
            // the sprite.
            ShowtimeEffects.Draw(dc, character, pose, PerformanceMilliseconds, Reduced);
        }
        else if (percy is not null)
        {
            // The rig gets Time rather than PerformanceMilliseconds, and the bitmap clip is unused
            // on this path.
            percy.Draw(dc, pose, Time, Reduced, Speaking, anchor.Bottom);
        }
        else if (pose.Facing < 0)
        {
            using (dc.PushTransform(Matrix.CreateScale(-1, 1) *
                Matrix.CreateTranslation(pose.X * 2 + pose.Size, 0)))
                dc.DrawImage(bitmap, clip, destination);
        }
        else
            dc.DrawImage(bitmap, clip, destination);

        // The label sits 160 units left of the character, with y kept at 8 or more so it stays
        // below the top edge.
        if (pose.Gag) Text(dc, character.Gag, pose.X - 160,
            Math.Max(8, pose.Y - 12), 16, Brushes.White,
            Brush.Parse("#4A3A62"));

        if (pose.Letter)
        {
            // Compact and receding: the letter flies up and away from the
            // character and back again.
            double t = Math.Clamp((Time - 1850) / 1050, 0, 1);
            double rise = Math.Sin(t * Math.PI);
            double lx = pose.X + pose.Size * .12 - rise * 110;
            double ly = pose.Y + pose.Size * .38 - rise * 100;

            dc.DrawRectangle(Brush.Parse("#FFF7DD"),
                new Pen(Brush.Parse("#C7A47B"), 1.5),
                new Rect(lx, ly, 65, 43), 4, 4);
            dc.DrawLine(new Pen(Brush.Parse("#E5B998"), 1.5),
                new Point(lx, ly), new Point(lx + 32, ly + 23));
            dc.DrawLine(new Pen(Brush.Parse("#E5B998"), 1.5),
                new Point(lx + 65, ly), new Point(lx + 32, ly + 23));
        }

        // The decorations stop once the phase is "done".
        if (character.Edition == "halloween" && pose.Phase != "done")
        {
            // Each of the five particles has its own phase offsets, and higher indices sit 35
            // units further up.
            for (int i = 0; i < 5; i++)
            {
                double sx = pose.X - 110 + Math.Sin(Time / 800 + i * 1.7) * 105;
                double sy = Bounds.Height - 55 - i * 35 +
                    Math.Sin(Time / 520 + i) * 20;

                // mochi and bubbles get drawn bubbles, and any id not listed falls through to the
                // last glyph.
                if (character.Id is "mochi" or "bubbles")
                    dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(70, 104, 236, 176)),
                        new Pen(Brush.Parse("#9BE1BD"), 1), new Point(sx, sy),
                        8 + i * 2, 8 + i * 2);
                else
                    Text(dc, character.Id == "kiwi" ? "✦" :
                        character.Id == "dottie" ? "👻" :
                        character.Id == "biscuit" ? "〰" : "🦇", sx, sy,
                        17 + i * 2, Brush.Parse("#DEB7FF"), null);
            }

            dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(23, 179, 146, 229)),
                null, new Point(pose.X + 10, Bounds.Height - 25), 170, 23);

            Text(dc, "🎃", pose.X - 75, Bounds.Height - 54, 29,
                Brushes.White, null);
        }
    }

    private static void Text(DrawingContext dc, string text, double x, double y,
        double size, IBrush foreground, IBrush? background)
    {
        // Null text becomes an empty string so the measurement does not fail.
        var value = new FormattedText(text ?? "",
            System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            new Typeface("Segoe UI", FontStyle.Normal, FontWeight.Normal,
                FontStretch.Normal),
            size, foreground);

        // The optional background is a rounded rectangle padded 8 units horizontally and 5
        // vertically around the measured text.
        if (background is not null)
            dc.DrawRectangle(background, null,
                new Rect(x - 8, y - 5, value.Width + 16, value.Height + 10),
                6, 6);

        dc.DrawText(value, new Point(x, y));
    }

    public void Dispose() => bitmap.Dispose();
}
