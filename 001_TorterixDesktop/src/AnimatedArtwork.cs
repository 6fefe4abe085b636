/*
 * Decodes an image with SkiaSharp into a capped set of scaled, PNG-encoded Avalonia bitmaps with a
 * delay for each frame, then cycles them on a DispatcherTimer. All decoding happens in the
 * constructor. Each timer tick advances the frame index, reschedules by that frame's delay and
 * triggers Render, which draws the current frame fitted and centred. The timer runs only with more
 * than one frame, animate true and reduced motion off. It stops on detach and restarts on attach.
 * Dispose stops the timer and frees the bitmaps, after which Render draws nothing.
 */
using Torterix.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using SkiaSharp;

namespace Torterix.Desktop;

/// <summary>
/// Decoded GIF frames with their original compositing and timing. Animation
/// does not run when reduced motion is selected.
/// </summary>
internal sealed class AnimatedArtwork : Control, IDisposable
{
    private readonly List<Bitmap> frames = new();
    private readonly List<int> delays = new();
    private readonly DispatcherTimer timer = new();
    private bool disposed;
    private int frame;

    public int FrameCount => frames.Count;
    /// <summary>
    /// Height over width of the first frame. Returns 1 when there are no frames, which happens only
    /// after Dispose, because the constructor throws instead.
    /// </summary>
    public double AspectRatio => frames.Count > 0
        ? (double)frames[0].PixelSize.Height / frames[0].PixelSize.Width : 1;

    public AnimatedArtwork(byte[] bytes, bool animate = true)
    {
        using var stream = new SKMemoryStream(bytes);
        using var codec = SKCodec.Create(stream) ??
            throw new InvalidDataException(Localization.T("The illustration cannot be opened."));
        // At most 80 frames. A still image reporting 0 frames still yields 1.
        var requested = animate ? Math.Max(1, Math.Min(codec.FrameCount, 80)) : 1;
        var info = codec.Info;
        const int maxWidth = 640;
        // The longest side is capped at 640 pixels; for example, 1280×720 gives a scale of 0.5,
        // which is 640×360.
        var displayScale = Math.Min(1, maxWidth / (double)Math.Max(info.Width, info.Height));
        if (info.Width > 8000 || info.Height > 8000 || (long)info.Width * info.Height > 16000000L)
            throw new InvalidDataException(Localization.T("The illustration is too large."));
        // Limits all frames together to about 8,000,000 scaled pixels. A 640×360 frame (230,400
        // pixels) allows 34 frames.
        requested = Math.Min(requested, Math.Max(1, (int)(8000000 / Math.Max(1, info.Width * displayScale *
                                                                               info.Height * displayScale))));
        var compositionInfo = new SKImageInfo(info.Width, info.Height, SKColorType.Bgra8888,
            SKAlphaType.Premul);
        using var rendered = new SKBitmap(compositionInfo);
        var source = codec.FrameInfo;
        for (int i = 0; i < requested; i++)
        {
            // Frame i is decoded on top of frame i-1, which is still in the reused buffer, so each
            // frame is fully composited. Frame 0 passes -1, meaning it has no prior frame.
            // Decoding must therefore run in order.
            var result = codec.GetPixels(compositionInfo, rendered.GetPixels(), new SKCodecOptions(i, i - 1));
            // The first unreadable frame ends decoding, but the frames already collected are kept.
            // Partial data is accepted.
            if (result != SKCodecResult.Success && result != SKCodecResult.IncompleteInput) break;
            using var captured = SKImage.FromBitmap(rendered);
            using var resized = Resize(captured, (int)Math.Max(1, info.Width * displayScale),
                (int)Math.Max(1, info.Height * displayScale));
            using var encoded = resized.Encode(SKEncodedImageFormat.Png, 100);
            frames.Add(new Bitmap(encoded.AsStream()));
            // Delays are clamped to 40–2000 ms, with 140 ms used when the codec has no timing for
            // the frame.
            delays.Add(source.Length > i ? Math.Clamp(source[i].Duration, 40, 2000) : 140);
        }
        if (frames.Count == 0) throw new InvalidDataException(Localization.T("The illustration has no readable frames."));
        timer.Tick += (_, _) =>
        {
            if (disposed) return;
            // The index wraps around: with 3 frames it goes 0, 1, 2, 0.
            frame = (frame + 1) % frames.Count;
            timer.Interval = TimeSpan.FromMilliseconds(delays[frame]);
            InvalidateVisual();
        };
        timer.Interval = TimeSpan.FromMilliseconds(delays[0]);
        if (frames.Count > 1 && animate && !WindowsDesktop.ReducedMotion) timer.Start();
        DetachedFromVisualTree += (_, _) => timer.Stop();
        AttachedToVisualTree += (_, _) =>
        { if (!disposed && frames.Count > 1 && animate && !WindowsDesktop.ReducedMotion) timer.Start(); };
    }

    private static SKImage Resize(SKImage image, int width, int height)
    {
        using var surface = SKSurface.Create(new SKImageInfo(width, height));
        surface.Canvas.Clear(SKColors.Transparent);
        surface.Canvas.DrawImage(image, new SKRect(0, 0, width, height));
        return surface.Snapshot();
    }

    public override void Render(DrawingContext context)
    {
        if (disposed || frames.Count == 0) return;
        var bitmap = frames[frame];
        // Uses the smaller axis ratio so the whole frame fits, and leaves equal margins on the
        // other axis.
        var scale = Math.Min(Bounds.Width / bitmap.PixelSize.Width,
            Bounds.Height / bitmap.PixelSize.Height);
        var width = bitmap.PixelSize.Width * scale;
        var height = bitmap.PixelSize.Height * scale;
        context.DrawImage(bitmap, new Rect(0, 0, bitmap.PixelSize.Width, bitmap.PixelSize.Height),
            new Rect((Bounds.Width - width) / 2, (Bounds.Height - height) / 2, width, height));
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        timer.Stop();
        foreach (var bitmap in frames) bitmap.Dispose();
        frames.Clear();
    }
}
