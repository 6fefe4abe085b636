/*
 * Draws one cell of a sprite-sheet atlas, stretched to fill the control. Show reloads the atlas
 * bitmap only when the scene name changes, then invalidates; Render picks the cell from the frame
 * index. Dispose frees the atlas and turns later Show and Render calls into no-ops.
 */
using Torterix.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace Torterix.Desktop;

internal sealed class RetroNotifierStage : Control, IDisposable
{
    private readonly RetroNotifier notifier;
    private Bitmap? atlas;
    private string? sceneName;
    private RetroScene? scene;
    private RetroFrame? frame;
    private bool disposed;
    public RetroNotifierStage(RetroNotifier item) => notifier = item;

    internal void Show(RetroFrame next)
    {
        if (disposed) return;
        if (frame?.Scene == next.Scene && frame.Frame == next.Frame) return;
        if (sceneName != next.Scene)
        {
            var nextScene = notifier.Scenes[next.Scene];
            // The new bitmap is loaded before the old one is disposed, so a failed load leaves the
            // previous atlas, scene and name intact.
            var nextAtlas = new Bitmap(Path.Combine(AppContext.BaseDirectory, nextScene.Atlas.Replace('/', Path.DirectorySeparatorChar)));
            atlas?.Dispose();
            atlas = nextAtlas;
            scene = nextScene;
            sceneName = next.Scene;
        }
        frame = next;
        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        if (disposed || atlas == null || scene == null || frame == null) return;
        // Cells run left to right, then row by row: with 4 columns, frame 6 is column 2, row 1.
        var source = new Rect(frame.Frame % scene.Columns * scene.Width,
            frame.Frame / scene.Columns * scene.Height,
            scene.Width, scene.Height);
        context.DrawImage(atlas, source, new Rect(0, 0, Bounds.Width, Bounds.Height));
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        atlas?.Dispose();
        atlas = null;
    }
}
