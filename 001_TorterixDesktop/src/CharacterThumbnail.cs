using Torterix.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace Torterix.Desktop;

// An inert still of a character: one sprite frame cropped from the pose atlas,
// fitted to the control's smaller side and centred horizontally.
sealed class CharacterThumbnail(Character character) : Control, IDisposable
{
    readonly Bitmap bitmap = new(Path.Combine(AppContext.BaseDirectory,
        character.Poses.Replace('/', Path.DirectorySeparatorChar)));

    public override void Render(DrawingContext context)
    {
        // The still always uses anchor frame 3.
        var anchor = character.Anchors[3];
        double side = Math.Min(Bounds.Width, Bounds.Height);

        // The bottom ClipBottom pixels of the frame are dropped, and the height is scaled to
        // match. For example, with a sprite 200 high, ClipBottom 20 and side 100, the drawn height
        // is 90.
        context.DrawImage(bitmap, new Rect(anchor.SourceX, anchor.SourceY,
            character.SpriteWidth, character.SpriteHeight - anchor.ClipBottom),
            new Rect((Bounds.Width - side) / 2, 0, side,
                side * (character.SpriteHeight - anchor.ClipBottom) /
                character.SpriteHeight));
    }

    public void Dispose() => bitmap.Dispose();
}
