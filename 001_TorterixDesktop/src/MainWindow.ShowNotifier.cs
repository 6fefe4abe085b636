/*
 * Builds and runs the desktop mail notifier, an animated character window with a speech bubble
 * naming who sent the new mail. ShowNotifier filters by settings and quiet hours, merges the new
 * rows with those already shown, and picks a sound. It then opens a transparent window at the
 * bottom right and drives it from a 16 ms DispatcherTimer. Each tick maps real time through
 * NotifierClock, asks NotifierPose for the character's pose, moves the bubble, starts the sound
 * once, and closes the window at the done phase. The notifier and notifierRows fields hold the
 * open window and its rows.
 */
using Torterix.Core;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using System.Diagnostics;
using System.Linq;
using MimeKit;
using static Torterix.Desktop.Ui;

namespace Torterix.Desktop;

// Moved out of MainWindow.NotifierPacks.older.cs (an older copy otherwise): DeliveryDetails, NotifierClock, MediaPath and ShowNotifier, which the built window calls and no built file defines. Its older ChooseNotifier picker stays there; the built one is in MainWindow.ChooseNotifier.cs.
public sealed partial class MainWindow
{
    /// <summary>
    /// Builds the bubble's sender text. A preview gets fixed sample text, and no rows gets a
    /// generic line. Otherwise rows are grouped by sender plus account and at most three groups are
    /// shown, each as a From line and a To line, with a count when the group has several mails. For
    /// example, five rows from four sender/account pairs give three blocks plus the more-senders
    /// line.
    /// </summary>
    string DeliveryDetails(IReadOnlyList<MailRow>? rows, bool preview = false)
    {
        if (preview) return "From Jamie Chen · jamie@example.com\nTo your mailbox · you@example.com";
        if (rows is null || rows.Count == 0) return "New mail has arrived in your inbox.";
        // The address is the first mailbox MimeKit parses from From, falling back to the raw text,
        // and it is left out when it equals the sender name.
        return string.Join("\n\n", rows.GroupBy(r => r.From + "\n" + r.AccountId).Take(3).Select(g => { var first = g.First(); var email = MimeKit.InternetAddressList.TryParse(first.From, out var addresses) ? addresses.Mailboxes.FirstOrDefault()?.Address ?? first.From : first.From; return "From " + first.SenderName + (email != first.SenderName ? " · " + email : "") + "\nTo " + MailboxLabel(first.AccountId) + (g.Count() > 1 ? " · " + g.Count() + " emails" : ""); })) + (rows.GroupBy(r => r.From + "\n" + r.AccountId).Count() > 3 ? "\nMore senders — open mail to see all" : "");
    }
    /// <summary>After the chase, the party holds still, then hides once the auto-hide delay has passed.</summary>
    internal static double NotifierClock(double elapsed, bool autoHide, double delay, bool reduced)
    {
        // Without auto-hide the clock freezes at holdUntil. With a 5,000 ms hold and a 10,000 ms
        // delay, 3,000 maps to 3,000, 12,000 to 5,000 (still holding) and 16,000 to 6,000, so the
        // leaving part plays after the delay. A delay of zero or less lets time pass straight
        // through.
        var holdUntil = reduced ? 3_000.0 : 5_000.0;
        return !autoHide ? Math.Min(elapsed, holdUntil) : delay <= 0 ? elapsed : elapsed < holdUntil ? elapsed : elapsed < holdUntil + delay ? holdUntil : elapsed - delay;
    }
    /// <summary>
    /// Resolves a forward-slash relative path under the application's base directory, using the
    /// platform's separator.
    /// </summary>
    static string MediaPath(string relative) => Path.Combine(AppContext.BaseDirectory, relative.Replace('/', Path.DirectorySeparatorChar));
    internal void ShowNotifier(int count, bool preview = false, IReadOnlyList<MailRow>? rows = null)
    {
        // Real notifications stop here when the notifier is off or it is quiet hours; previews
        // always continue.
        if (!preview && (!settings.Notifier || CreativeCatalog.QuietAt(settings, TimeOnly.FromDateTime(DateTime.Now)))) return;
        // The || stops at the first ShowAfterDark call that returns true, and that ends this call
        // without the normal notifier.
        if (!preview && (ShowAfterDark(count, false, false, rows, true) || ShowAfterDark(count, false, true, rows, false) || ShowAfterDark(count, false, false, rows, false))) return;
        // New rows come first, so DistinctBy keeps them over copies still held from the open
        // notifier; the merged list is capped at 100.
        rows = preview ? new List<MailRow>() : (rows ?? Array.Empty<MailRow>()).Concat(notifierRows).DistinctBy(r => r.Id).Take(100).ToList();
        // Unsubscribed users get the original Butler Bob; members their saved (or rotated) character.
        var character = CreativeAccess.DeliveryCharacter(catalog, settings, HasSubscriptionFeatures)!;
        // A retro character plays in its own window (ShowRetroNotifier), which replaces the open notifier.
        if (character.Retro is not null) { ShowRetroNotifier(character, Math.Max(count, rows.Count), preview, rows); return; }
        notifier?.Close();
        // Assigning after the close keeps the merged rows, because the old window's Closed handler
        // clears notifierRows only while notifier still refers to that window.
        notifierRows = rows;
        count = Math.Max(count, rows.Count);
        // Avoids replaying the last index for this character. With three sounds and previous 1 the
        // pick is 0 or 2. With one sound the candidates are empty and 0 is used, and -1 allows
        // every index.
        var previous = previousSound.GetValueOrDefault(character.Key, -1);
        var sounds = Enumerable.Range(0, character.Sounds.Count).Where(i => i != previous).ToArray();
        var soundIndex = sounds.Length == 0 ? 0 : sounds[Random.Shared.Next(sounds.Length)];
        previousSound[character.Key] = soundIndex;
        var sound = character.Sounds[soundIndex];
        var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        // Width is in device-independent units: working-area pixels divided by scaling and capped
        // at 1000, so 1366 px at 1.5 gives about 911.
        var scale = screen?.Scaling ?? 1; var width = Math.Min(1000, (screen?.WorkingArea.Width ?? 1200) / scale);
        notifier = new() { Width = width, Height = 440, CanResize = false, WindowDecorations = WindowDecorations.None, Background = Brushes.Transparent, TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent }, Topmost = settings.NotifierAlwaysOnTop, ShowInTaskbar = false, Title = Localization.Format("{0} — TORTERIX", character.Name) };
        // The local n keeps the handlers acting on this window after the field points to a newer
        // one.
        var n = notifier;
        var stage = new NotifierStage(character) { Width = width, Height = 440 };
        var layer = new Avalonia.Controls.Canvas { Width = width, Height = 440 }; layer.Children.Add(stage);
        var title = Text(count == 1 ? Localization.T("You've got new mail!") : Localization.F($"{count:N0} new emails!"), 20); title.FontWeight = FontWeight.SemiBold;
        var detail = Text(DeliveryDetails(rows, preview), 12, Muted); detail.TextWrapping = TextWrapping.Wrap;
        MenuItem Item(string text, Action action)
        {
            var item = new MenuItem { Header = text }; item.Click += (_, _) => action(); return item;
        }
        var bubble = new Border
        {
            Width = 300,
            Padding = new(16),
            CornerRadius = new(10),
            BorderBrush = Line,
            BorderThickness = new(1),
            Background = Brushes.White,
            Child = Column(Text(Localization.Format("{0} HAS A DELIVERY", character.Name.ToUpperInvariant()), 9, Muted), title, detail, new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { Ui.Button(Localization.T("Open mail"), () => { Reveal(); n.Close(); }, true), Ui.Button(Localization.T("Dismiss"), () => n.Close(), false) } })
        };
        layer.Children.Add(bubble);
        n.Content = layer;
        n.ContextMenu = new ContextMenu { ItemsSource = new object[] { Item(Localization.T("Dismiss notifier"), () => n.Close()), Item(Localization.T("Open TORTERIX"), () => { Reveal(); n.Close(); }), Item(Localization.T("Check for new mail"), () => CheckMail()), new Separator(), Item(Localization.T("Replay this performance"), () => ShowNotifier(1, true)), Item(Localization.T("Random notifier"), () => { settings.RandomNotifiers = !settings.RandomNotifiers; store.Settings = settings; }), Item(Localization.T("Notifier sounds on/off"), () => { settings.Sound = !settings.Sound; store.Settings = settings; }), Item(Localization.T("Always on top"), () => { settings.NotifierAlwaysOnTop = !settings.NotifierAlwaysOnTop; store.Settings = settings; n.Topmost = settings.NotifierAlwaysOnTop; }), Item(Localization.T("Choose notifier…"), () => { n.Close(); ChooseNotifier(); }) } };
        n.Show();
        // Position is set after Show and in pixels, so the sizes are multiplied back by scaling.
        if (screen is not null) n.Position = new(screen.WorkingArea.Right - (int)(width * scale), screen.WorkingArea.Bottom - (int)(440 * scale));
        var clock = Stopwatch.StartNew(); WindowsAudio.Playback? audio = null; var started = false;
        var test = Program.Args.Contains("--qa"); var reduced = !settings.Animations || WindowsDesktop.ReducedMotion;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        timer.Tick += (_, _) =>
        {
            var rawElapsed = Program.IsQa && notifierQaMilliseconds is { } forcedElapsed ? forcedElapsed : clock.Elapsed.TotalMilliseconds;
            var holdAndGo = preview || settings.NotifierAutoHide;
            // Previews hide once the hold ends; otherwise the setting is clamped to 5–120 s, so 3
            // becomes 5,000 ms.
            var hideDelay = preview ? 0 : Math.Clamp(settings.NotifierAutoHideSeconds, 5, 120) * 1_000.0;
            var elapsed = NotifierClock(rawElapsed, holdAndGo, hideDelay, reduced);
            // Uses raw time, not the held clock, so speech follows the audio during the hold. With
            // SoundStartMs 1,500 and raw 2,700 the sound is 1.2 s in, and the character speaks
            // when 1.2 lies in the speech window.
            var speaking = started && rawElapsed / 1_000 - character.SoundStartMs / 1_000d is var spoken
                && spoken >= sound.SpeechStart && spoken <= sound.SpeechEnd && settings.Spoken;
            var pose = NotifierPose.At(character, elapsed, width, 440, reduced, speaking);
            stage.Pose = pose; stage.Time = elapsed; stage.PerformanceMilliseconds = rawElapsed; stage.Speaking = speaking; stage.Reduced = reduced; stage.InvalidateVisual();
            // At width 1000, pose.X 200 gives 12 and 1200 gives 690. Math.Max keeps the upper
            // bound from dropping below 12 on narrow windows, which Math.Clamp would reject.
            bubble.IsVisible = pose.Bubble; Avalonia.Controls.Canvas.SetLeft(bubble, Math.Clamp(pose.X - 290, 12, Math.Max(12, width - 310))); Avalonia.Controls.Canvas.SetTop(bubble, Math.Max(8, pose.Y - 100));
            // Sound starts once, at the character's start time or at 100 ms with reduced motion;
            // quiet hours are checked again at that moment.
            if (!started && elapsed >= (reduced ? 100 : character.SoundStartMs))
            {
                started = true;
                if (settings.Sound && !CreativeCatalog.QuietAt(settings, TimeOnly.FromDateTime(DateTime.Now)))
                    try { audio = WindowsAudio.Play(NotificationAudioFile(MediaPath(settings.Spoken ? sound.File : sound.EffectsFile)), settings.Volume, test); }
                    catch (Exception ex) { status.Text = Localization.Format("Notifier sound: {0}", ex.Message); }
            }
            // The character square and the visible bubble are the window's clickable regions; this
            // is skipped in QA runs.
            if (!test) WindowsDesktop.SetNotifierHitTest(n, new Rect(pose.X, pose.Y, pose.Size, pose.Size), bubble.IsVisible
                ? new Rect(Avalonia.Controls.Canvas.GetLeft(bubble), Avalonia.Controls.Canvas.GetTop(bubble), bubble.Width, bubble.Bounds.Height) : default);
            if (pose.Phase == "done") n.Close();
        };
        timer.Start();
        n.PointerPressed += (_, e) =>
        {
            // Only a left press inside the character's square opens mail.
            var point = e.GetPosition(stage); var pose = stage.Pose; if (pose is not null && new Rect(pose.X, pose.Y, pose.Size, pose.Size).Contains(point) && e.GetCurrentPoint(n).Properties.IsLeftButtonPressed) { Reveal(); n.Close(); }
        };
        // The shared fields are cleared only if no newer notifier has replaced this window.
        n.Closed += (_, _) => { timer.Stop(); audio?.Dispose(); stage.Dispose(); if (ReferenceEquals(notifier, n)) { notifier = null; notifierRows = Array.Empty<MailRow>(); } };
    }
}
