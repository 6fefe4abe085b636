/*
 * Gives short feedback after Send: an optional sound, and an optional borderless transparent
 * window in which a sheet folds into a paper plane or closes as an envelope. SendFeedbackSession
 * asks SendEffects.Plan what to do, writes the effect's wave file into the profile if it is
 * missing, and opens the window. A 16 ms timer sets SendFlightStage.Progress from a stopwatch. One
 * tick handler disposes the session once the animation and sound times have both passed, and
 * closing the window disposes it too. SendOnceQa drives a compose window to check that repeated
 * Send clicks queue one job, writes a report and exits the process.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Torterix.Core;
using Avalonia;
using Avalonia.Animation.Easings;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Microsoft.Win32.SafeHandles;
using SkiaSharp;
using static Torterix.Desktop.Ui;

namespace Torterix.Desktop;

// The Stage hosts one optional, short, purely visual route animation for Send.
internal sealed class SendFlightStage : Control
{
    /// <summary>
    /// Share of the animation that has elapsed. Render clamps it to 0..1 and draws nothing at 1.
    /// </summary>
    public double Progress { get; set; }
    /// <summary>
    /// When set, the sheet is drawn as a flat envelope that fades in and out, with no rotation and
    /// no turn.
    /// </summary>
    public bool Reduced { get; set; }
    public string EffectId { get; set; } = "airplane";
    public string Caption { get; set; } = "Queued for sending";
    /// <summary>
    /// Smoothstep: clamp, then 3t²−2t³. For example t=.25 gives .15625 and t=.5 gives .5.
    /// </summary>
    private static double Ease(double t)
    {
        t = Math.Clamp(t, 0, 1);
        return t * t * (3 - 2 * t);
    }

    public override void Render(DrawingContext dc)
    {
        var p = Math.Clamp(Progress, 0, 1);
        // takeoff rises over p from .17 to .54, and turn rises over p from .58 to 1. At p=.355,
        // (.355−.17)/.37 = .5, so takeoff is .5.
        var takeoff = Ease((p - .17) / .37);
        var turn = Reduced ? 0 : Ease((p - .58) / .42);
        // Reduced fades in over the first sixth and out over the last sixth. Otherwise the sheet
        // is fully opaque from p=1/9 onward.
        var opacity = Reduced ? Math.Min(1, p * 6) * Math.Min(1, (1 - p) * 6) : Math.Min(1, p * 9);
        if (p >= 1) return;
        // Arc right and climb while turning.
        var center = new Point(Bounds.Width * .43 + turn * Bounds.Width * .85,
            Bounds.Height * .48 - Math.Sin(turn * Math.PI * .62) * Bounds.Height * .48);
        // The sheet shrinks to .27 of its size by the end of the turn. Yaw swings out and back
        // during takeoff, then grows with turn.
        var size = Reduced ? .65 : 1 - .73 * turn;
        var yaw = Reduced ? 0 : Math.Sin(takeoff * Math.PI) * .5 + turn * .4;
        var pitch = Reduced ? 0 : -.12 + turn * .5;
        var roll = Reduced ? 0 : -.07 - turn * .35;

        // Turns the model point about Y by yaw, then about X by pitch, and applies perspective:
        // z=0 keeps scale 1 and larger z shrinks it. It then rolls the point in screen space,
        // scales it by size and moves it to center.
        Point Screen(Vertex v)
        {
            var x1=v.X*Math.Cos(yaw)+v.Z*Math.Sin(yaw);
            var z1=-v.X*Math.Sin(yaw)+v.Z*Math.Cos(yaw);
            var y2=v.Y*Math.Cos(pitch)-z1*Math.Sin(pitch);
            var z2=v.Y*Math.Sin(pitch)+z1*Math.Cos(pitch);
            var f=800.0/(800+z2);
            var rx=x1*Math.Cos(roll)-y2*Math.Sin(roll);
            var ry=x1*Math.Sin(roll)+y2*Math.Cos(roll);
            return new(center.X+rx*f*size,center.Y+ry*f*size);
        }

        // Fills a closed polygon through the projected vertices and outlines it with a thin pen.
        // alpha stacks on the stage-wide fade.
        void Poly(Vertex[] vertices, IBrush brush, double alpha = 1)
        {
            var geometry = new StreamGeometry();
            using (var context = geometry.Open())
            {
                context.BeginFigure(Screen(vertices[0]), true);
                foreach (var vertex in vertices.Skip(1)) context.LineTo(Screen(vertex), true);
                context.EndFigure(true);
            }
            using var shade = dc.PushOpacity(alpha);
            dc.DrawGeometry(brush, new Pen(Brush.Parse("#9CAFC0"), .9), geometry);
        }

        using var fade = dc.PushOpacity(opacity);
        // A soft shadow below the sheet fades out as it turns.
        dc.DrawEllipse(new SolidColorBrush(Color.FromArgb((byte)(22 * (1 - turn)), 38, 53, 72)), null,
            new Point(Bounds.Width *.43, Bounds.Height*.7), 150 * (1 - turn), 13*(1-turn));
        // Three trailing speed lines, each thinner and lower than the last, appear once turning
        // starts and fade as turn nears 1.
        if (turn > 0)
            for (var i = 0; i < 3; i++)
            {
                var backPen = new Pen(new SolidColorBrush(Color.FromArgb((byte)(90*(1-turn)), 125,170,187)), 2-i*.4, lineCap:PenLineCap.Round);
                dc.DrawLine(backPen, new Point(center.X - 130 * size - 60 - i * 9, center.Y + 24 + i * 12),
                    new Point(center.X - 135 * size - 10, center.Y + 14 + i * 10));
            }
        var sheetGradient = new LinearGradientBrush { StartPoint = new RelativePoint(0,0,RelativeUnit.Relative), EndPoint = new RelativePoint(0,1,RelativeUnit.Relative) };
        sheetGradient.GradientStops.Add(new(Colors.White,0)); sheetGradient.GradientStops.Add(new(Color.Parse("#EAF2F7"),1));
        // Reduced always draws the envelope. Any EffectId other than "envelope" draws the plane.
        if (EffectId == "envelope" || Reduced)
        {
            Poly(new[]{new Vertex(-150,-92),new Vertex(150,-92),new Vertex(150,92),new Vertex(-150,92)}, sheetGradient);
            Poly(new[]{new Vertex(-150,92),new Vertex(0,-5),new Vertex(150,92)}, Brush.Parse("#E4EEF4"));
            // flap=1 puts the flap's tip at y=58 with z back to 0, so it lies closed. Midway it
            // lifts toward z=110.
            var flap = Reduced ? 1 : takeoff;
            Poly(new[]{new Vertex(-150,-92),new Vertex(150,-92),
                new Vertex(0, -92+150*flap, Math.Sin(flap*Math.PI)*110)}, Brush.Parse("#FAFDFF"));
        }
        else
        {
            var flat = new[]{new Vertex(-150,-100),new Vertex(150,-100),new Vertex(150,100),new Vertex(-150,100)};
            // wing finishes by takeoff .88, while bank starts at .12 and finishes at 1, so the two
            // halves fold out of step.
            var wing = Ease((takeoff-0)/.88);
            var bank = Ease((takeoff-.12)/.88);
            // Before takeoff the whole rectangle is drawn. After it, two triangles (corners 0,1,3
            // and 1,2,3) slide toward wing positions.
            if (takeoff < .001) Poly(flat, sheetGradient);
            else
            {
                Poly(new[]{Mix(flat[0], new Vertex(-130,-84,8), wing), Mix(flat[1], new Vertex(180,-8), wing), Mix(flat[3], new Vertex(-62,-4,38), wing)}, sheetGradient);
                // The lower face darkens with takeoff, from (247,251,253) to (203,221,235) at 1.
                var face = new SolidColorBrush(Color.FromRgb((byte)(247-44*takeoff),(byte)(251-30*takeoff),(byte)(253-18*takeoff)));
                Poly(new[]{Mix(flat[1], new Vertex(180,-8), bank), Mix(flat[2], new Vertex(-92,85,5), bank), Mix(flat[3], new Vertex(-62,-4,38), bank)}, face);
            }
            // The fin shows from takeoff .05, and its alpha equals takeoff.
            if (takeoff > .05)
            {
                var fin = new[]{Mix(new Vertex(-20,-20),new Vertex(-62,-4,38),takeoff), Mix(flat[1], new Vertex(180,-8),takeoff), Mix(new Vertex(0,80), new Vertex(-90,30,-32), takeoff)};
                Poly(fin, Brush.Parse("#A6C1D5"), takeoff);
            }
            // Letter lines and the coral stamp fade out and are gone by takeoff .7. The last line
            // is shorter, ending at x=20.
            if (takeoff < .7)
            {
                using var text = dc.PushOpacity(1 - Ease(takeoff/.7));
                foreach (var y in new[]{-48.0,-26,-4,18})
                    dc.DrawLine(new Pen(Brush.Parse("#B4C5CF"),2), Screen(new Vertex(-104,y)), Screen(new Vertex(y==18?20:104,y)));
                var stamp = Screen(new Vertex(104,64));
                dc.DrawEllipse(Coral,null,stamp,12,12);
            }
        }
        // The title and caption are centred at 80% of the height. They fade in by p=.2 and fade
        // out as turn reaches .5.
        if (turn < .5)
        {
            using var label = dc.PushOpacity((1 - turn*2) * Math.Min(1, p*5));
            var name = new FormattedText("A little hello, taking flight.",System.Globalization.CultureInfo.CurrentCulture,FlowDirection.LeftToRight,
                new Typeface("Segoe UI",FontStyle.Normal,FontWeight.SemiBold),22,Brush.Parse("#36586C"));
            dc.DrawText(name,new Point((Bounds.Width-name.Width)/2, Bounds.Height*.8));
            var status = new FormattedText(Caption,System.Globalization.CultureInfo.CurrentCulture,FlowDirection.LeftToRight,
                new Typeface("Segoe UI",FontStyle.Normal,FontWeight.Normal),13,Brush.Parse("#6B8390"));
            dc.DrawText(status,new Point((Bounds.Width-status.Width)/2, Bounds.Height*.8+33));
        }
    }

    /// <summary>
    /// A model-space point. Z defaults to 0 for the flat sheet.
    /// </summary>
    private readonly record struct Vertex(double X, double Y, double Z = 0);

    /// <summary>
    /// Linear blend plus a bulge toward z: sin(phase·π)·48 adds 48 at phase .5 and nothing at 0 or
    /// 1, so the endpoints stay exact.
    /// </summary>
    private static Vertex Mix(Vertex a, Vertex b, double phase) => new(a.X+(b.X-a.X)*phase,
        a.Y+(b.Y-a.Y)*phase, a.Z+(b.Z-a.Z)*phase + Math.Sin(phase*Math.PI)*48);
}
internal sealed class SendFeedbackSession : IDisposable
{
    private readonly DispatcherTimer timer;
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private readonly WindowsAudio.Playback? audio;
    private readonly Window? window;
    private bool disposed;

    public SendFeedbackSession(MainWindow owner, string profile, UserSettings settings, bool offline)
    {
        // About 60 ticks per second. Both the animation and the end check run on this timer.
        timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        var reduced = WindowsDesktop.ReducedMotion;
        // The plan depends on the settings, reduced motion and the current local time.
        var plan = SendEffects.Plan(settings, reduced, TimeOnly.FromDateTime(DateTime.Now));
        if (plan.Sound && settings.SendVolume > 0)
            try
            {
                // The wave file is kept in the profile per effect and is generated and written
                // only when missing. Failures here are logged and leave audio null, so the session
                // goes on silently.
                var file = Path.Combine(profile, "effects", $"send-{plan.Effect}-v1.wav");
                if (!File.Exists(file)) Profile.AtomicWrite(file, SendEffects.Wave(plan.Effect));
                audio = WindowsAudio.Play(file, settings.SendVolume, Program.IsQa);
            }
            catch (Exception ex) { DiagnosticLog.Event("send.sound.unavailable", exception: ex); }
        if (plan.Animate)
        {
            var screen = owner.Screens.ScreenFromWindow(owner);
            var scale = screen?.Scaling ?? 1;
            // Sizes are clamped to 900×520 DIPs or to the working area over its scaling. For
            // example, 1366×768 at 1.5 gives 910.7→900 by 512. With no screen the fallback gives
            // 900×520.
            var width = Math.Min(900, (screen?.WorkingArea.Width ?? 1000) / scale);
            var height = Math.Min(520, (screen?.WorkingArea.Height ?? 700) / scale);
            var stage = new SendFlightStage { EffectId = plan.Effect, Reduced = reduced,
                Caption = offline ? "Saved in Outbox — ready when you go online" : "Queued for sending — Undo is available in Outbox" };
            window = new Window { Title = Localization.T("TORTERIX — Send effect"), Width = width, Height = height, CanResize = false,
                WindowDecorations = WindowDecorations.None, TransparencyLevelHint = [WindowTransparencyLevel.Transparent],
                Background = Brushes.Transparent, ShowInTaskbar = false, ShowActivated = false, Content = stage };
            // Owned by the main window and shown without activation.
            window.Show(owner);
            // Width/Height are in DIPs, the working area in physical pixels.
            if (screen != null) window.Position = new PixelPoint(screen.WorkingArea.X + (int)((screen.WorkingArea.Width - width * scale) / 2),
                screen.WorkingArea.Y + (int)((screen.WorkingArea.Height - height * scale) / 2));
            // Progress is elapsed time over the plan duration. Outside QA runs, each tick also
            // reapplies WindowsDesktop.SetNotifierHitTest to the window.
            timer.Tick += (_, _) => { stage.Progress = clock.Elapsed.TotalMilliseconds / plan.Duration; stage.InvalidateVisual();
                if (!Program.IsQa)
                    WindowsDesktop.SetNotifierHitTest(window, default, default);
            };
            // Closing the window from outside also ends the session.
            window.Closed += (_, _) => Dispose();
        }
        // Ends at the larger of the animation duration (if animating) and 2300 ms (if sound is
        // planned). For example, 1800 ms with sound ends at 2300 ms. With neither, it ends on the
        // first tick.
        timer.Tick += (_, _) => { if (clock.Elapsed.TotalMilliseconds >= Math.Max(plan.Animate ? plan.Duration : 0, plan.Sound ? 2300 : 0)) Dispose(); };
        timer.Start();
    }

    public void Dispose()
    {
        // Guards against re-entry: Close raises Closed, which calls Dispose again.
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
            // The fixture account and settings run offline with sound off, so sending only queues
            // to the Outbox.
            var account = new MailAccount { Id = "send-once-fixture", Email = "owner@example.invalid" };
            new AccountVault(profile).Save([account]);
            var store = new MailStore(profile); store.Settings = new UserSettings { Offline = true, Sound = false, SetupComplete = true };
            store.SaveFolders(account.Id, [new MailFolder(account.Id, "INBOX", "Inbox", "inbox", 0)]);
            // The delays give the UI time to reload and open compose. The newest owned window is
            // taken to be the compose window.
            owner.QaReload(); await Task.Delay(120);
            owner.QaCompose(); await Task.Delay(160);
            var compose = owner.OwnedWindows.Last(); var inputs = compose.GetVisualDescendants().OfType<TextBox>().ToList();
            // Single throws if a field is missing or duplicated, which ends in the catch and a
            // failed report.
            inputs.Single(i => i.PlaceholderText == "Recipient").Text = "friend@example.invalid";
            inputs.Single(i => i.PlaceholderText == "Subject").Text = "One queued letter";
            inputs.Single(i => i.PlaceholderText == "Write your message…").Text = "Fictional offline test only.";
            var send = compose.GetVisualDescendants().OfType<Button>().Single(b => AutomationProperties.GetName(b) == "Send");
            var celebration = compose.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, "Send a little joy"));
            // Repeated Send, with the celebration button in between, must queue exactly one job.
            send.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            celebration.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            send.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            // After the clicks settle, the Outbox must hold exactly one queued job, and no draft
            // with the test subject may remain.
            await Task.Delay(120);
            if (store.Outbox().Count != 1 || store.Outbox().Single().Status != "queued"
                || store.Drafts().Any(d => d.Subject == "One queued letter"))
                throw new Exception("Repeated Send actions created multiple jobs or left a sent draft.");
            // Success writes the report and exits with code 0.
            File.WriteAllText(Path.Combine(profile, "send-once-report.json"),
                Json.Write(new { Passed = true, RepeatClicks = 3, Accepted = 1, Offline = true, Sound = false, NetworkCalls = false }));
            Environment.Exit(0);
        }
        catch (Exception error)
        {
            // Any failure writes the error text and exits with code 1.
            File.WriteAllText(Path.Combine(profile, "send-once-report.json"), Json.Write(new { Passed = false, Error = error.ToString() }));
            Environment.Exit(1);
        }
    }
}
