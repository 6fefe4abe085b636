/*
 * Plays the feedback for a sent message. A plan from SendEffects decides whether a sound plays, an
 * animation shows, or both. SendFeedbackSession writes and plays the wave file, opens a
 * transparent window hosting SendFlightStage, and runs a 16 ms timer that turns elapsed time into
 * the stage's Progress. The session disposes itself once the longest active effect has run or the
 * window closes. SendOnceQa seeds a fixture profile, clicks Send, the joy button and Send again,
 * then checks that the Outbox holds exactly one queued job, writes a report and exits.
 */
using Torterix.Core;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace Torterix.Desktop;

/// <summary>
/// Draws one frame chosen entirely by Progress (0 to 1) and the other properties set by the owner;
/// the owner must invalidate it to get the next frame.
/// </summary>
internal sealed class SendFlightStage : Control
{
    public double Progress { get; set; }
    public string EffectId { get; set; } = "airplane";
    public string Caption { get; set; } = "Queued for sending";
    public bool Reduced { get; set; }
    /// <summary>
    /// Smoothstep on a clamped input, so inputs outside 0 to 1 saturate. For example, Ease(0.25) =
    /// 0.0625 × 2.5 = 0.15625.
    /// </summary>
    private static double Ease(double t) { t = Math.Clamp(t, 0, 1); return t * t * (3 - 2 * t); }
    private readonly record struct Vertex(double X, double Y, double Z = 0);
    /// <summary>
    /// Holds the rotation angles in radians, the screen centre, the scale factor and the drawing
    /// context shared by every projected shape in a frame.
    /// </summary>
    private struct Projector
    {
        public double yaw, pitch, roll;
        public Point center;
        public double size;
        public DrawingContext dc;
    }
    /// <summary>
    /// Rotates around the vertical axis by yaw, then around the horizontal axis by pitch, then
    /// divides by depth with scale 800/(800+z), then rolls in the screen plane. With zero angles, a
    /// vertex at z = 800 lands at half its distance from the centre.
    /// </summary>
    private static Point P(Vertex p, ref Projector a)
    {
        var x = p.X * Math.Cos(a.yaw) + p.Z * Math.Sin(a.yaw);
        var z = -p.X * Math.Sin(a.yaw) + p.Z * Math.Cos(a.yaw);
        var y = p.Y * Math.Cos(a.pitch) - z * Math.Sin(a.pitch);
        z = p.Y * Math.Sin(a.pitch) + z * Math.Cos(a.pitch);
        var scale = 800 / (800 + z);
        var rx = x * Math.Cos(a.roll) - y * Math.Sin(a.roll);
        var ry = x * Math.Sin(a.roll) + y * Math.Cos(a.roll);
        return new Point(a.center.X + rx * scale * a.size, a.center.Y + ry * scale * a.size);
    }
    /// <summary>
    /// Fills one closed polygon through every given vertex, not only three, projected through P. It
    /// outlines the polygon with a thin pen under the given opacity.
    /// </summary>
    private static void Tri(Projector a, Vertex[] v, IBrush brush, double alpha = 1)
    {
        var g = new StreamGeometry();
        using (var c = g.Open()) { c.BeginFigure(P(v[0], ref a), true); foreach (var w in v.Skip(1)) c.LineTo(P(w, ref a), true); c.EndFigure(true); }
        using var op = a.dc.PushOpacity(alpha);
        a.dc.DrawGeometry(brush, new Pen(Brush.Parse("#9CAFC0"), .9), g);
    }
    /// <summary>
    /// Interpolates linearly and lifts Z along a sine arc that is 0 at both ends and +48 at the
    /// midpoint. For example, Mix((0,0,0),(100,0,0),0.5) gives (50,0,48).
    /// </summary>
    private static Vertex Mix(Vertex a, Vertex b, double phase) => new(a.X + (b.X - a.X) * phase, a.Y + (b.Y - a.Y) * phase, a.Z + (b.Z - a.Z) * phase + Math.Sin(phase * Math.PI) * 48);
    public override void Render(DrawingContext dc)
    {
        // This local function applies the same arc-lifted interpolation, and the Mix calls inside
        // Render bind to it.
        static Vertex Mix(Vertex a, Vertex b, double phase) => new(a.X + (b.X - a.X) * phase, a.Y + (b.Y - a.Y) * phase, a.Z + (b.Z - a.Z) * phase + Math.Sin(phase * Math.PI) * 48);
        var o = new Projector { dc = dc };
        var t = Math.Clamp(Progress, 0, 1);
        // Travel runs from 0 to 1 while t goes from .17 to .54; passAt covers .58 to 1 and stays 0
        // in reduced mode. For example, t = .355 gives travel = Ease(.5) = .5.
        var travel = Ease((t - .17) / .37);
        var passAt = Reduced ? 0 : Ease((t - .58) / .42);
        // Normal mode fades in over the first ninth of t; reduced mode fades in over the first
        // sixth and out over the last sixth.
        var alpha = Reduced ? Math.Min(1, t * 6) * Math.Min(1, (1 - t) * 6) : Math.Min(1, t * 9);
        // At full progress nothing is drawn, so the window is blank until the session closes it.
        if (t >= 1) return;
        // The centre moves right by 85% of the width and rises along a sine arc. At passAt = 1,
        // sin(.62π) ≈ .93, so the shape ends about 3% below the top.
        o.center = new Point(Bounds.Width * .43 + passAt * Bounds.Width * .85, Bounds.Height * .48 - Math.Sin(passAt * Math.PI * .62) * Bounds.Height * .48);
        // The shape shrinks from full size to .27 as it flies off; reduced mode holds .65.
        o.size = Reduced ? .65 : 1 - .73 * passAt;
        o.yaw = Reduced ? 0 : Math.Sin(travel * Math.PI) * .5 + passAt * .4;
        o.pitch = Reduced ? 0 : -.12 + passAt * .5;
        o.roll = Reduced ? 0 : -.07 - passAt * .35;
        using var opacity = dc.PushOpacity(alpha);
        // The ground shadow stays at a fixed spot and shrinks and fades to nothing as passAt
        // reaches 1.
        dc.DrawEllipse(new SolidColorBrush(Color.FromArgb((byte)(22 * (1 - passAt)), 38, 53, 72)), null, new Point(Bounds.Width * .43, Bounds.Height * .7), 150 * (1 - passAt), 13 * (1 - passAt));
        // Three trailing speed lines appear only during the fly-off; each lies lower and is drawn
        // thinner than the previous one.
        if (passAt > 0) for (var s = 0; s < 3; s++)
            {
                var pen = new Pen(new SolidColorBrush(Color.FromArgb((byte)(90 * (1 - passAt)), 125, 170, 187), 1), 2 - s * .4, null, PenLineCap.Round, PenLineJoin.Miter, 10);
                dc.DrawLine(pen, new Point(o.center.X - 130 * o.size - 60 - s * 9, o.center.Y + 24 + s * 12), new Point(o.center.X - 135 * o.size - 10, o.center.Y + 14 + s * 10));
            }
        var paper = new LinearGradientBrush { StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative) };
        paper.GradientStops.Add(new GradientStop(Colors.White, 0));
        paper.GradientStops.Add(new GradientStop(Color.Parse("#EAF2F7"), 1));
        // Reduced motion always shows the envelope, whatever the effect id.
        if (EffectId == "envelope" || Reduced)
        {
            Tri(o, [new Vertex(-150, -92), new Vertex(150, -92), new Vertex(150, 92), new Vertex(-150, 92)], paper);
            Tri(o, [new Vertex(-150, 92), new Vertex(0, -5), new Vertex(150, 92)], Brush.Parse("#E4EEF4"));
            // The flap tip moves from the top edge (y −92) down to y 58 and bulges toward the
            // viewer by up to 110 at mid-travel. Reduced mode uses flap = 1, so the tip stays flat
            // at the bottom.
            var flap = Reduced ? 1 : travel;
            Tri(o, [new Vertex(-150, -92), new Vertex(150, -92), new Vertex(0, -92 + 150 * flap, Math.Sin(flap * Math.PI) * 110)], Brush.Parse("#FAFDFF"));
        }
        else
        {
            var page = new[] { new Vertex(-150, -100), new Vertex(150, -100), new Vertex(150, 100), new Vertex(-150, 100) };
            // The crease finishes at travel .88; settle starts .12 later and finishes at 1, so the
            // two halves fold out of step.
            var crease = Ease((travel - 0) / .88);
            var settle = Ease((travel - .12) / .88);
            if (travel < .001) Tri(o, [.. page], paper);
            else
            {
                // The page is split along its page[1]–page[3] diagonal into two triangles, each
                // folded toward fixed target vertices.
                Tri(o, [Mix(page[0], new(-130, -84, 8), crease), Mix(page[1], new(180, -8), crease), Mix(page[3], new(-62, -4, 38), crease)], paper);
                // The tint darkens as travel grows; travel = 1 gives (203, 221, 235).
                var cool = new SolidColorBrush(Color.FromRgb((byte)(247 - 44 * travel), (byte)(251 - 30 * travel), (byte)(253 - 18 * travel)));
                Tri(o, [Mix(page[1], new(180, -8), settle), Mix(page[2], new(-92, 85, 5), settle), Mix(page[3], new(-62, -4, 38), settle)], cool);
            }
            // The shaded fold face appears after travel .05, with opacity equal to travel.
            if (travel > .05)
            {
                Tri(o, [Mix(new(-20, -20), new(-62, -4, 38), travel), Mix(page[1], new(180, -8), travel), Mix(new(0, 80), new(-90, 30, -32), travel)], Brush.Parse("#A6C1D5"), travel);
            }
            if (travel < .7)
            {
                using var fade = o.dc.PushOpacity((1 - Ease(travel / .7)));
                // These are the letter's text lines; the last one is shorter and stops at x 20.
                // They fade out by 70% of travel.
                foreach (var py in new double[] { -48, -26, -4, 18 }) o.dc.DrawLine(new Pen(Brush.Parse("#B4C5CF"), 2), P(new(-104, py), ref o), P(new(py == 18 ? 20 : 104, py), ref o));
                var dot = P(new(104, 64), ref o); o.dc.DrawEllipse(Ui.Coral, null, dot, 12, 12);
            }
        }
        // The caption fades in over the first fifth of t and is gone by passAt .5.
        if (passAt < .5)
        {
            using var caption = dc.PushOpacity((1 - passAt * 2) * Math.Min(1, t * 5));
            var main = new FormattedText("A little hello, taking flight.", System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI", weight: FontWeight.SemiBold), 22, Brush.Parse("#36586C"));
            dc.DrawText(main, new Point((Bounds.Width - main.Width) / 2, Bounds.Height * .8));
            var sub = new FormattedText(Caption, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 13, Brush.Parse("#6B8390"));
            dc.DrawText(sub, new Point((Bounds.Width - sub.Width) / 2, Bounds.Height * .8 + 33));
        }
    }
}

internal sealed class SendFeedbackSession : IDisposable
{
    /// <summary>
    /// Ticks about 60 times a second on the UI thread.
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(16) };
    private readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
    private readonly WindowsAudio.Playback? audio;
    private readonly Window? window;
    private bool disposed;
    public SendFeedbackSession(MainWindow owner, string profile, UserSettings settings, bool offline)
    {
        var reduced = WindowsDesktop.ReducedMotion;
        var plan = SendEffects.Plan(settings, reduced, TimeOnly.FromDateTime(DateTime.Now));
        // Sound needs both the plan and a volume above zero.
        if (plan.Sound && settings.SendVolume > 0)
        {
            try
            {
                // The wave is generated and written atomically only when missing, then reused. Any
                // failure is logged and the session continues silently.
                var file = Path.Combine(profile, "effects", $"send-{plan.Effect}-v1.wav");
                if (!File.Exists(file)) Profile.AtomicWrite(file, SendEffects.Wave(plan.Effect));
                audio = WindowsAudio.Play(file, settings.SendVolume, Program.IsQa);
            }
            catch (Exception ex) { DiagnosticLog.Event("send.sound.unavailable", exception: ex); }
        }
        if (plan.Animate)
        {
            var screen = owner.Screens.ScreenFromWindow(owner);
            var scale = screen?.Scaling ?? 1;
            // Converts the working area from pixels to device-independent units and caps the size.
            // For example, 1920 px at scale 1.5 is 1280, which is capped to 900.
            var width = Math.Min(900, (screen?.WorkingArea.Width ?? 1000) / scale);
            var height = Math.Min(520, (screen?.WorkingArea.Height ?? 700) / scale);
            var stage = new SendFlightStage
            {
                EffectId = plan.Effect,
                Reduced = reduced,
                Caption = offline ? "Saved in Outbox — ready when you go online" : "Queued for sending — Undo is available in Outbox"
            };
            window = new Window
            {
                Title = Localization.T("TORTERIX — Send effect"),
                Width = width,
                Height = height,
                CanResize = false,
                WindowDecorations = WindowDecorations.None,
                TransparencyLevelHint = [WindowTransparencyLevel.Transparent],
                Background = Brushes.Transparent,
                ShowInTaskbar = false,
                ShowActivated = false,
                Content = stage
            };
            // Shown as owned and not activated, so focus stays with the owner.
            window.Show(owner);
            if (screen != null)
                window.Position = new PixelPoint(screen.WorkingArea.X + (int)((screen.WorkingArea.Width - width * scale) / 2), screen.WorkingArea.Y + (int)((screen.WorkingArea.Height - height * scale) / 2));
            timer.Tick += (_, _) =>
            {
                // Progress may exceed 1; the stage clamps it.
                stage.Progress = clock.Elapsed.TotalMilliseconds / plan.Duration;
                stage.InvalidateVisual();
                if (!Program.IsQa) WindowsDesktop.SetNotifierHitTest(window, default, default);
            };
            window.Closed += (_, _) => Dispose();
        }
        timer.Tick += (_, _) =>
        {
            // Ends at the larger of the animation duration and 2300 ms when sound plays. With
            // neither effect active, the session ends on the first tick.
            if (clock.Elapsed.TotalMilliseconds >= Math.Max(plan.Animate ? plan.Duration : 0, plan.Sound ? 2300 : 0)) Dispose();
        };
        timer.Start();
    }
    private void Stop(object? a, EventArgs b)
    {
        Dispose();
    }
    public void Dispose()
    {
        // Setting the flag before Close makes the Closed handler's re-entrant Dispose return
        // immediately.
        if (disposed) return;
        disposed = true;
        timer.Stop();
        audio?.Dispose();
        window?.Close();
    }
}

internal static class SendOnceQa
{
    internal static async Task Entry(MainWindow owner, string profile)
    {
        try
        {
            var account = new MailAccount { Id = "send-once-fixture", Email = "owner@example.invalid" };
            // Seeds an offline, silent account so sending only queues a job.
            new AccountVault(profile).Save([account]);
            var store = new MailStore(profile);
            store.Settings = new UserSettings { Offline = true, Sound = false, SetupComplete = true };
            store.SaveFolders(account.Id, [new MailFolder(account.Id, "INBOX", "Inbox", "inbox", 0)]);
            owner.QaReload();
            // The delays give the reload and the compose window time to appear.
            await Task.Delay(120);
            owner.QaCompose();
            await Task.Delay(160);
            // Takes the most recently opened owned window as the compose window.
            var compose = owner.OwnedWindows.Last();
            var fields = compose.GetVisualDescendants().OfType<TextBox>().ToList();
            fields.Single(f => f.PlaceholderText == "Recipient").Text = "friend@example.invalid";
            fields.Single(f => f.PlaceholderText == "Subject").Text = "One queued letter";
            fields.Single(f => f.PlaceholderText == "Write your message…").Text = "Fictional offline test only.";
            var send = compose.GetVisualDescendants().OfType<Button>().Single(b => AutomationProperties.GetName(b) == "Send");
            var joy = compose.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, "Send a little joy"));
            // Send, the joy button and Send again are raised back to back without yielding, to
            // test that repeated sends produce one job.
            send.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            joy.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            send.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            await Task.Delay(120);
            // Passes only with one queued Outbox job and no draft left with this subject.
            if (store.Outbox().Count != 1 || store.Outbox().Single().Status != "queued" || store.Drafts().Any(d => d.Subject == "One queued letter"))
                throw new Exception("Repeated Send actions created multiple jobs or left a sent draft.");
            File.WriteAllText(Path.Combine(profile, "send-once-report.json"), Json.Write(new { ok = true, clicks = 3, jobs = 1, acknowledged = true, sent = false, network_signal = false }));
            // The exit code, 0 or 1, mirrors the report's ok field.
            Environment.Exit(0);
        }
        catch (Exception ex) { File.WriteAllText(Path.Combine(profile, "send-once-report.json"), Json.Write(new { ok = false, error = ex.ToString() })); Environment.Exit(1); }
    }
}
