/*
 * Draws character sprites from a pose atlas bitmap that each control loads for itself from a path
 * under the application directory. CharacterThumbnail always draws anchor 3, scaled to the smaller
 * side of its bounds. NotifierStage draws the frame its Pose names, at that pose's position and
 * size. It then adds a shadow, edition-specific motion or a vector rig, and optional overlays: a
 * gag caption, a flying letter and seasonal decoration. Callers set Pose, Time,
 * PerformanceMilliseconds, Speaking and Reduced before a render, and with no Pose nothing is
 * drawn. Each control owns its bitmap and releases it in Dispose.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Torterix.Core;

namespace Torterix.Desktop;

internal sealed class CharacterThumbnail : Control, IDisposable
{
    private readonly Bitmap bitmap;
    private readonly Character character;

    public CharacterThumbnail(Character character)
    {
        this.character = character;
        // Poses is written with forward slashes; swapping them for the platform separator lets
        // Path.Combine build a native path under the application's base directory.
        bitmap = new Bitmap(Path.Combine(AppContext.BaseDirectory, character.Poses.Replace('/', Path.DirectorySeparatorChar)));
    }

    public override void Render(DrawingContext context)
    {
        var frame = character.Anchors[3];
        var side = Math.Min(Bounds.Width, Bounds.Height);
        // The source rect drops ClipBottom pixels from the bottom of the frame, and the
        // destination keeps that height ratio. For a 100×120 control with SpriteHeight 200 and
        // ClipBottom 20, side is 100, the x offset is 0 and the height is 100×180/200 = 90,
        // aligned to the top.
        context.DrawImage(bitmap,
            new Rect(frame.SourceX, frame.SourceY, character.SpriteWidth, character.SpriteHeight - frame.ClipBottom),
            new Rect((Bounds.Width - side) / 2, 0, side, side * (character.SpriteHeight - frame.ClipBottom) / character.SpriteHeight));
    }

    public void Dispose() => bitmap.Dispose();
}

internal sealed class NotifierStage : Control, IDisposable
{
    private readonly Character character;
    private readonly Bitmap bitmap;
    /// <summary>
    /// Created only for the character whose Id is "percy", and used only when the edition is not
    /// showtime.
    /// </summary>
    private readonly PercyVector? percy;

    public NotifierPose? Pose { get; set; }
    public double Time { get; set; }
    public double PerformanceMilliseconds { get; set; }
    public bool Speaking { get; set; }
    /// <summary>
    /// When set, the showtime tilt and settle offsets become zero, and the flag is passed on to the
    /// effects and the vector rig.
    /// </summary>
    public bool Reduced { get; set; }

    public NotifierStage(Character character)
    {
        this.character = character;
        bitmap = new Bitmap(Path.Combine(AppContext.BaseDirectory, character.Poses.Replace('/', Path.DirectorySeparatorChar)));
        if (character.Id == "percy")
            percy = new PercyVector(Path.Combine(AppContext.BaseDirectory, "assets/notifiers/characters/percy-rig.svg"));
        // With hit testing off, pointer input passes through to the controls beneath the stage.
        IsHitTestVisible = false;
    }

    public override void Render(DrawingContext dc)
    {
        if (Pose is not { } pose) return;
        var anchor = character.Anchors[pose.Frame];
        var source = new Rect(anchor.SourceX, anchor.SourceY, character.SpriteWidth,
            character.SpriteHeight - anchor.ClipBottom);
        // Same clipping ratio as the source: the destination is Size wide and
        // Size×(SpriteHeight−ClipBottom)/SpriteHeight tall, placed at the pose's X and Y.
        var bounds = new Rect(pose.X, pose.Y, pose.Size, pose.Size * (character.SpriteHeight - anchor.ClipBottom) / character.SpriteHeight);
        // The shadow sits 9 px above the control's bottom edge, under the pose's horizontal
        // centre, and both radii scale with pose.Shadow.
        dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(35, 35, 30, 45)), null,
            new Point(pose.X + pose.Size * .5, Bounds.Height - 9), pose.Size * .28 * pose.Shadow, 7 * pose.Shadow);
        if (character.Edition == "showtime")
        {
            var tilt = Reduced ? 0 : ShowtimeMotion.Tilt(character.Kind, PerformanceMilliseconds, pose.Phase);
            var settle = Reduced ? 0 : Math.Sin(PerformanceMilliseconds / 440) * 1.3;
            // Moving the sprite's centre to the origin, rotating by tilt and moving it back
            // rotates the sprite about its own centre. Settle then bobs it by up to 1.3 px, with a
            // period of about 2.76 s (2π×440 ms).
            using (dc.PushTransform(
                Matrix.CreateTranslation(-pose.X - pose.Size / 2, -pose.Y - pose.Size / 2) *
                Matrix.CreateRotation(tilt) *
                Matrix.CreateTranslation(pose.X + pose.Size / 2, pose.Y + pose.Size / 2 + settle)))
            {
                if (pose.Facing < 0)
                {
                    // Scaling x by −1 and shifting by 2X+Size maps x to 2X+Size−x, which mirrors
                    // the sprite inside its own span from X to X+Size.
                    using var flipped = dc.PushTransform(Matrix.CreateScale(-1, 1) *
                        Matrix.CreateTranslation(pose.X * 2 + pose.Size, 0));
                    dc.DrawImage(bitmap, source, bounds);
                }
                else
                    dc.DrawImage(bitmap, source, bounds);
            }

            // Drawn after the transform is popped, so the effects are not tilted or bobbed with
            // the sprite.
            ShowtimeEffects.Draw(dc, character, pose, PerformanceMilliseconds, Reduced);
        }
        else if (percy != null)
        {
            // The vector rig draws in place of the bitmap, so this branch pushes no flip
            // transform.
            percy.Draw(dc, pose, Time, Reduced, Speaking, anchor.Bottom);
        }
        else if (pose.Facing < 0)
        {
            using var transform = dc.PushTransform(Matrix.CreateScale(-1, 1) * Matrix.CreateTranslation(pose.X * 2 + pose.Size, 0));
            dc.DrawImage(bitmap, source, bounds);
        }
        else
            dc.DrawImage(bitmap, source, bounds);

        // The caption starts 160 px left of the sprite and 12 px above it, but never closer than 8
        // px to the top.
        if (pose.Gag) Text(dc, character.Gag, pose.X - 160, Math.Max(8, pose.Y - 12), 16, Brushes.White, Brush.Parse("#4A3A62"));
        if (pose.Letter)
        {
            // Progress runs from 0 to 1 as Time goes from 1850 to 2900 ms. Sin(progress·π) peaks
            // at Time 2375, where the envelope sits 110 px left and 100 px up, and it returns to
            // its start by the end.
            var progress = Math.Clamp((Time - 1850) / 1050, 0, 1);
            var x = pose.X + pose.Size * .12 - Math.Sin(progress * Math.PI) * 110;
            var y = pose.Y + pose.Size * .38 - Math.Sin(progress * Math.PI) * 100;
            dc.DrawRectangle(Brush.Parse("#FFF7DD"), new Pen(Brush.Parse("#C7A47B"), 1.5), new Rect(x, y, 65, 43), 4, 4);
            // The two flap lines meet at (x+32, y+23) inside the 65×43 envelope.
            dc.DrawLine(new Pen(Brush.Parse("#E5B998"), 1.5), new Point(x, y), new Point(x + 32, y + 23));
            dc.DrawLine(new Pen(Brush.Parse("#E5B998"), 1.5), new Point(x + 65, y), new Point(x + 32, y + 23));
        }
        // Halloween decoration stops once the phase is "done".
        if (character.Edition == "halloween" && pose.Phase != "done")
        {
            var confetti = pose.X - 110;
            for (var i = 0; i < 5; i++)
            {
                // Five particles sway ±105 px around X−110 and are stacked 35 px apart upward from
                // 55 px above the bottom, each with a ±20 px vertical bob.
                var x = confetti + Math.Sin(Time / 800 + i * 1.7) * 105;
                var y = Bounds.Height - 55 - i * 35 + Math.Sin(Time / 520 + i) * 20;
                if (character.Id is "mochi" or "bubbles")
                    dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(70, 104, 236, 176)), new Pen(Brush.Parse("#9BE1BD")),
                        new Point(x, y), 8 + i * 2, 8 + i * 2);
                else
                    Text(dc, character.Id == "kiwi" ? "✦" : character.Id == "dottie" ? "👻" : character.Id == "biscuit" ? "〰" : "🦇",
                        x, y, 17 + i * 2, Brush.Parse("#DEB7FF"), null);
            }
            dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(23, 179, 146, 229)), null, new Point(pose.X + 10, Bounds.Height - 25), 170, 23);
            Text(dc, "🎃", pose.X - 75, Bounds.Height - 54, 29, Brushes.White, null);
        }
    }

    /// <summary>
    /// Null text draws as an empty string; the optional background is a rounded rect padded by 8 px
    /// on each side and 5 px above and below.
    /// </summary>
    private static void Text(DrawingContext dc, string text, double x, double y, double size, IBrush foreground, IBrush? background)
    {
        var formatted = new FormattedText(text ?? "", System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface("Segoe UI"), size, foreground);
        if (background != null) dc.DrawRectangle(background, null, new Rect(x - 8, y - 5, formatted.Width + 16, formatted.Height + 10), 6, 6);
        dc.DrawText(formatted, new Point(x, y));
    }

    public void Dispose() => bitmap.Dispose();
}
