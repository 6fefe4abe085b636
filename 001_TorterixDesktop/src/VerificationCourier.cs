/*
 * Animates a courier figure next to a sign during a timed scene. The figure is either a fox stage
 * driven by VerificationCourierPose or a RetroNotifier butler stage driven by RetroTimeline. The
 * host calls At with elapsed milliseconds; when the chosen figure changes, the child stage is
 * rebuilt. At returns the figure's bounds, a speech anchor point and whether the scene has
 * finished. Dispose clears the stage so that the next At call builds a new one.
 */
using Torterix.Core;
using Avalonia;
using Avalonia.Controls;

namespace Torterix.Desktop;

internal sealed record VerificationCourierPose(double X, double Bob, bool Running, bool Done)
{
    /// <summary>
    /// The fox runs in over the first 1400 ms, rests at leftX, runs off to the right between 16,000
    /// and 17,700 ms, and is done from 17,700. With reduced motion it stays at leftX and is done
    /// from 18,000.
    /// </summary>
    public static VerificationCourierPose At(double milliseconds, double width, double signWidth, bool reduced)
    {
        // leftX centres the sign plus a 110-wide figure, with a minimum of 2. For example, width
        // 800 and signWidth 400 give 145.
        var leftX = Math.Max(2, (width - signWidth - 110) / 2);
        if (reduced) return new(leftX, 0, false, milliseconds >= 18_000);
        var entrance = Math.Clamp(milliseconds / 1400, 0, 1);
        var to = Math.Clamp((milliseconds - 16_000) / 1700, 0, 1);
        var running = entrance < 1 || to > 0;
        // The entrance starts off-screen at -signWidth-180 with a cubic ease-out. At entrance 0.5
        // the figure is 0.875 of the way to leftX. While running, the bob is faster and larger: a
        // period of 70 against 480, and an amplitude of 3.8 against 1.1.
        return new(entrance < 1 ? -signWidth - 180 + (leftX + signWidth + 180) * (1 - Math.Pow(1 - entrance, 3))
            : to > 0 ? leftX + (width - leftX + 20) * to : leftX,
            Math.Sin(milliseconds / (running ? 70.0 : 480.0)) * (running ? 3.8 : 1.1),
            running, milliseconds >= 17_700);
    }
}

internal sealed class VerificationCourierArtwork : Canvas, IDisposable
{
    private readonly RetroNotifier butler;
    private readonly double signWidth;
    private readonly bool reduced;
    private VerificationCourierStage? fox;
    private RetroNotifierStage? bob;
    /// <summary>
    /// Null means no stage has been built yet, so the first At call always builds one.
    /// </summary>
    private bool? showingFox;

    internal VerificationCourierArtwork(RetroNotifier butler, double width, double signWidth, bool reduced)
    {
        this.butler = butler; this.signWidth = signWidth; this.reduced = reduced;
        Width = width; Height = 320; IsHitTestVisible = false;
    }

    internal (Rect bounds, Point speech, bool reaches) At(double elapsed, bool useFox)
    {
        if (showingFox != useFox)
        {
            // Dispose removes the old stage and resets showingFox to null, so showingFox must be
            // set after it.
            Dispose(); showingFox = useFox;
            if (useFox)
            {
                fox = new() { Width = Width, Height = Height, ReducedMotion = reduced, SignWidth = signWidth };
                Children.Add(fox);
            }
            else if (butler is not null)
            {
                // The butler stage is at most 280 wide and keeps the butler's aspect ratio.
                var size = Math.Min(280, Width - signWidth - 8);
                bob = new(butler) { Width = size, Height = size * butler.Height / butler.Width };
                Children.Add(bob);
            }
        }
        if (fox is not null)
        {
            var pose = VerificationCourierPose.At(elapsed, Width, signWidth, reduced);
            fox.Time = elapsed; fox.Pose = pose; fox.InvalidateVisual();
            // The bounds are a fixed 160 by 218 box at y 92. The speech point sits 102 to the
            // right of the fox and follows a reduced share of its bob.
            return (new(pose.X, 92, 160, 218), new(pose.X + 102, 24 + pose.Bob * .28), pose.Done);
        }
        var leftX = Math.Max(4, (Width - signWidth - (bob?.Width ?? 0)) / 2);
        var atOwnMachine = new Point(leftX, 54);
        // Without a butler stage, the bounds are empty and only the speech point and the 18,000 ms
        // finish are reported.
        if (bob is null || butler is null) return (default, atOwnMachine, elapsed >= 18_000);
        var frame = RetroTimeline.At(butler, elapsed, false, false, 0, reduced, elapsed >= 16_000 ? 16_000 : null);
        // The top position comes from the current scene's floor for this frame, given the canvas
        // height and the stage height.
        var floor = butler.Scenes[frame.Scene].FloorTop(frame.Frame, Height, bob.Height);
        // The butler stands just right of the sign, so its left edge is leftX plus signWidth.
        var x = leftX + signWidth;
        bob.Show(frame); Canvas.SetLeft(bob, x); Canvas.SetTop(bob, floor);
        return (new(x, floor, bob.Width, bob.Height), atOwnMachine, elapsed >= 18_000);
    }

    public void Dispose()
    {
        Children.Clear(); bob?.Dispose(); bob = null; fox = null; showingFox = null;
    }
}
