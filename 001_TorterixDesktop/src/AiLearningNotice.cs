/*
 * Shows a small borderless window beside the owner window that animates the mascot while a lesson
 * is saved, then reports success or failure. A DispatcherTimer feeds the stopwatch time into
 * AiLearningStage and redraws it on each tick. Complete or Failed switch the stage state, change
 * the text and record the finish time. The timer closes the window some seconds after that, and
 * cancelling the lifetime token closes it at once. On close, the timer stops and the token
 * registration is released.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Torterix.Core;
using static Torterix.Core.Localization;

namespace Torterix.Desktop;

// A polished, non-blocking learning notice from the Torterix brand mascot.
internal sealed class AiLearningNotice : Window
{
    /// <summary>
    /// Shared with the drawing code: the notice writes Time and State into it and asks it to
    /// repaint, because the stage never invalidates itself.
    /// </summary>
    private readonly AiLearningStage stage;
    private readonly TextBlock heading = new()
    {
        Text = T("Teaching your AI…"), FontSize = 22, FontWeight = FontWeight.SemiBold,
        Foreground = Brush.Parse("#254B43")
    };
    private readonly TextBlock detail = new()
    {
        Text = T("Saving your lesson on this computer."), FontSize = 12, Foreground = Brush.Parse("#71857B"),
        TextWrapping = TextWrapping.Wrap
    };
    private readonly DispatcherTimer timer;
    private readonly Stopwatch watch = Stopwatch.StartNew();
    private readonly System.Threading.CancellationTokenRegistration stopped;
    /// <summary>
    /// Stays -1 until Complete or Failed stores the stopwatch time, and the timer's close check
    /// only runs once it is 0 or more.
    /// </summary>
    private double finishedAt = -1;

    /// <summary>
    /// True only after Complete; Failed sets State to 2 and leaves this false.
    /// </summary>
    internal bool Succeeded => stage.State == 1;

    public AiLearningNotice(MainWindow owner, bool reducedMotion, System.Threading.CancellationToken lifetime)
    {
        Title = T("Teaching your AI…");
        Width = 420; Height = 275; CanResize = false; ShowInTaskbar = false; ShowActivated = false;
        WindowDecorations = WindowDecorations.None;
        TransparencyLevelHint = [WindowTransparencyLevel.Transparent];
        Background = Brushes.Transparent;
        stage = new() { Height = 126, ReducedMotion = reducedMotion };

        var close = Ui.Flat("×", Close);
        close.Padding = new Thickness(0); close.FontSize = 20; close.Width = 30; close.Height = 30;
        AutomationProperties.SetName(close, T("Dismiss"));
        var top = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        top.Children.Add(new TextBlock
        {
            Text = "TORTERIX / " + T("AI Spam Guardian"), FontSize = 9,
            Foreground = Brush.Parse("#71857B"), VerticalAlignment = VerticalAlignment.Center
        });
        Grid.SetColumn(close, 1); top.Children.Add(close);

        var shell = new Border
        {
            Background = Brushes.White,
            BorderBrush = Brush.Parse("#C8DDD4"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(16),
            Padding = new Thickness(20, 8, 20, 18), Margin = new Thickness(5),
            Child = new StackPanel
            {
                Spacing = 5, Children = { top, stage, heading, detail }
            }
        };
        Content = shell;
        // The timer also runs under reduced motion, only more slowly, because its tick performs
        // the delayed close as well as the animation.
        timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(stage.ReducedMotion ? 200 : 32) };
        timer.Tick += (_, _) =>
        {
            // The close time is the later of 4000 ms after opening and 3000 ms after finishing. A
            // finish at 1500 ms closes at 4000 ms, and a finish at 2500 ms closes at 5500 ms.
            stage.Time = watch.Elapsed.TotalMilliseconds;
            stage.InvalidateVisual();
            // Keep a success/failure receipt visible without ever blocking IMAP.
            if (finishedAt >= 0 && watch.Elapsed.TotalMilliseconds > Math.Max(4000, finishedAt + 3000)) Close();
        };
        // Cancellation callbacks run on whichever thread cancels the token, so Close is posted to
        // the UI thread rather than called here.
        stopped = lifetime.Register(() => Dispatcher.UIThread.Post(Close));
        // Disposing the registration stops a later cancellation from posting Close to a window
        // that is already closed.
        Closed += (_, _) => { timer.Stop(); stopped.Dispose(); };

        Show(owner);
        var screen = owner.Screens.ScreenFromWindow(owner) ?? owner.Screens.Primary;
        if (screen != null)
        {
            // Width, Height and Bounds are device-independent units, while Position is in pixels,
            // so each size is multiplied by the screen scaling. The window sits near the owner's
            // bottom-right corner and is clamped to stay at least 18 px inside the working area.
            // For example, at scale 1 with an owner 1200 wide, X is the owner's X plus 754.
            double scale = screen.Scaling;
            Position = new PixelPoint(
                Math.Max(screen.WorkingArea.X, Math.Min(screen.WorkingArea.Right - (int)(Width * scale) - 18,
                    owner.Position.X + (int)((owner.Bounds.Width - Width - 26) * scale))),
                Math.Max(screen.WorkingArea.Y, Math.Min(screen.WorkingArea.Bottom - (int)(Height * scale) - 18,
                    owner.Position.Y + (int)((owner.Bounds.Height - Height - 30) * scale))));
        }
        // The timer starts only after the window is shown and placed, so the first tick already
        // has a visible window.
        timer.Start();
    }

    /// <summary>
    /// State 1 makes the stage draw the raised shell, the check mark and every node lit. The spam
    /// flag only chooses the detail text.
    /// </summary>
    public void Complete(bool spam, int count)
    {
        stage.State = 1; finishedAt = watch.Elapsed.TotalMilliseconds;
        heading.Text = T("Lesson learned. Thank you!");
        detail.Text = spam
            ? T("Saved locally · moved to AI SPAM.")
            : T("Saved locally · marked as ordinary mail.");
        stage.InvalidateVisual();
    }

    /// <summary>
    /// State 2 makes the stage draw the red "!" badge instead of the check mark or the travelling
    /// dots.
    /// </summary>
    public void Failed()
    {
        stage.State = 2; finishedAt = watch.Elapsed.TotalMilliseconds;
        heading.Text = T("Could not finish this lesson.");
        detail.Text = T("Check the message below and try again.");
        stage.InvalidateVisual();
    }
}

/// <summary>
/// Draws the lesson scene in fixed design units of 368 by 126. All motion comes from Time
/// (milliseconds) and State, which the owner sets before it invalidates the control.
/// </summary>
internal sealed class AiLearningStage : Control
{
    public double Time { get; set; }
    public bool ReducedMotion { get; set; }
    public int State { get; set; } // 0 working, 1 done, 2 failed.

    public override void Render(DrawingContext dc)
    {
        // In the notice, 420 wide minus 10 of margin, 2 of border and 40 of padding leaves 368,
        // and the height is set to 126, so the scale there is 1 on both axes.
        using var _ = dc.PushTransform(Matrix.CreateScale(Bounds.Width / 368, Bounds.Height / 126));
        var ink = Brush.Parse("#236B61");
        var mint = Brush.Parse("#C6E7D1");
        var coral = Brush.Parse("#ECAF50");
        var red = Brush.Parse("#E7674C");
        var pen = new Pen(ink, 2);
        dc.DrawRectangle(Brush.Parse("#EFF7F0"), null, new Rect(0, 0, 368, 124), 12, 12);
        // With reduced motion, seconds and bob are zero, so the mascot stays still. Otherwise it
        // bobs by ±2 units once every 2π/3 s, about 2.1 s.
        double seconds = ReducedMotion ? 0 : Time / 1000.0;
        double bob = ReducedMotion ? 0 : Math.Sin(seconds * 3) * 2;

        // Soft ambient water and a rounded amphibian mascot.
        dc.DrawEllipse(Brush.Parse("#D8E8DD"), null, new Point(77, 111), 39, 5);
        dc.DrawRectangle(mint, pen, new Rect(52, 66 + bob, 47, 35), 9, 9);
        dc.DrawLine(new Pen(ink, 4), new Point(63, 100 + bob), new Point(59, 108));
        dc.DrawLine(new Pen(ink, 4), new Point(87, 100 + bob), new Point(92, 108));
        dc.DrawRectangle(Brush.Parse("#E0F1DE"), pen, new Rect(45, 32 + bob, 61, 40), 11, 11);
        dc.DrawLine(pen, new Point(75, 32 + bob), new Point(75, 20 + bob));
        dc.DrawEllipse(coral, pen, new Point(75, 16 + bob), 4, 4);
        dc.DrawRectangle(ink, null, new Rect(53, 41 + bob, 45, 20), 6, 6);
        // The eyes become short lines for the last 300 ms of each 3600 ms cycle.
        bool blink = !ReducedMotion && Time % 3600 > 3300;
        foreach (int ex in new[] { 65, 86 })
        {
            if (blink) dc.DrawLine(new Pen(Brushes.White, 2), new Point(ex - 3, 51 + bob), new Point(ex + 3, 51 + bob));
            else dc.DrawEllipse(Brushes.White, null, new Point(ex, 50 + bob), 3, 3);
        }
        dc.DrawEllipse(coral, null, new Point(76, 83 + bob), 5, 5);
        dc.DrawLine(new Pen(ink, 4), new Point(51, 80 + bob), new Point(34, 89 + bob));
        dc.DrawEllipse(mint, pen, new Point(31, 90 + bob), 5, 5);

        // The mail shell lifts off naturally when the model finishes.
        double lift = State == 1 ? -7 : (ReducedMotion ? 0 : Math.Sin(seconds * 3.2) * 4);
        // The arm end and head follow lift: fixed 7 units higher once done, otherwise swinging ±4.
        // The envelope below does not move with bob or lift.
        dc.DrawLine(new Pen(ink, 4), new Point(101, 80 + bob), new Point(122, 66 + lift));
        dc.DrawLine(new Pen(ink, 4), new Point(122, 66 + lift), new Point(135, 48 + lift));
        dc.DrawEllipse(Brush.Parse("#E6F6F4"), new Pen(ink, 3), new Point(141, 40 + lift), 13, 13);
        dc.DrawRectangle(Brush.Parse("#FFF7E3"),
            new Pen(coral, 1.6), new Rect(148, 65, 49, 34), 4, 4);
        dc.DrawLine(new Pen(coral, 1.5), new Point(149, 67), new Point(172, 84));
        dc.DrawLine(new Pen(coral, 1.5), new Point(195, 67), new Point(172, 84));

        // Data constellation: a small local neural-network interpretation.
        var nodes = new[] { new Point(244, 62), new Point(270, 32), new Point(273, 91), new Point(312, 43), new Point(326, 80) };
        // Each pair indexes two entries of nodes, the points that the edge joins.
        foreach (var (a, b) in new[] { (0, 1), (0, 2), (1, 3), (2, 3), (2, 4), (3, 4) })
            dc.DrawLine(new Pen(Brush.Parse("#BAD5C6"), 2), nodes[a], nodes[b]);
        for (int i = 0; i < nodes.Length; i++)
        {
            // Each node lights in turn for a third of a second. For example, at 2.0 s, (int)(6) %
            // 5 is 1, so node 1 lights. Once done, every node is lit.
            bool pulse = State == 1 || (!ReducedMotion && (int)(seconds * 3) % 5 == i);
            dc.DrawEllipse(pulse ? ink : Brushes.White, new Pen(ink, 1.5), nodes[i], pulse ? 8 : 6, pulse ? 8 : 6);
        }
        // Three dots travel an arc from x 204 to 236, spaced a third of a cycle apart. At p = .5 a
        // dot is at its peak at (220, 48), and under reduced motion all three sit there.
        if (State == 0)
            for (int i = 0; i < 3; i++)
            {
                double p = ReducedMotion ? .5 : (seconds * .65 + i / 3.0) % 1;
                dc.DrawEllipse(coral, null, new Point(204 + p * 32, 62 - Math.Sin(p * Math.PI) * 14), 2.5, 2.5);
            }
        else if (State == 1)
        {
            dc.DrawEllipse(ink, null, new Point(212, 30), 14, 14);
            dc.DrawGeometry(null, new Pen { Brush = Brushes.White, Thickness = 2.5, LineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round }, Geometry.Parse("M205 30 L210 35 L219 24"));
        }
        else { dc.DrawEllipse(red, null, new Point(212, 30), 13, 13); Label(dc, "!", 209, 20, 17, Brushes.White); }
        // Any state other than 1, including failure, keeps the LEARNING caption.
        Label(dc, State == 1 ? T("LESSON SAVED") : T("LEARNING"), 224, 109, 9, ink);
    }

    /// <summary>
    /// Text is laid out left to right in Segoe UI SemiBold, and (x, y) is the top-left corner of
    /// the text.
    /// </summary>
    private static void Label(DrawingContext dc, string text, double x, double y, double size, IBrush brush)
        => dc.DrawText(new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface("Segoe UI", FontStyle.Normal, FontWeight.SemiBold), size, brush), new Point(x, y));
}
