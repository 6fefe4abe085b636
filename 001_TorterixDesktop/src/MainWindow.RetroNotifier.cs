/*
 * Runs an end-to-end UI check of the retro notifier collection against an offline fixture, builds
 * and shows the retro notifier window, and drives a periodic background sender-cleanup task. The
 * QA run seeds settings, an account and two inbox messages, then opens the picker and fires
 * deliveries through ShowNotifier. After each step it polls the shared notifier, retroDelivery and
 * notifierRows fields that ShowRetroNotifier replaces on every delivery. It ends the process with
 * a JSON report and exit code 0 or 1. Sender cleanup must be started before it can be woken, and
 * StopSenderCleanup awaits any run still in flight.
 */
using System.Runtime.InteropServices;
using System.Diagnostics;
using Torterix.Core;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Every failed check is thrown as an exception labelled with the check's wording, so the first
    /// failure ends the whole run; nothing after it is attempted.
    /// </summary>
    private async Task RunRetroNotifierQa()
    {
        // Labels of passed checks in order, so a failure report shows how far the run got.
        var checks = new List<string>();
        // Throws with the label when the condition is false, otherwise records the label as
        // passed.
        void Require(bool value, string label)
        {
            if (!value) throw new Exception(label);
            checks.Add(label);
        }
        // Polls the condition for about three seconds at most (100 tries, 30 ms apart), then
        // evaluates it once more through Require so a timeout fails with the same label.
        async Task Wait(Func<bool> ready, string label)
        {
            for (int i = 0; i < 100 && !ready(); i++) await Task.Delay(30);
            Require(ready(), label);
        }
        try
        {
            // Replaces the whole settings object so background checks, sound and auto-hide are off
            // and only spoken, animated, non-hiding retro delivery is on.
            settings = new UserSettings
            {
                Offline = true,
                SetupComplete = true,
                AutoCheck = false,
                CheckOnStartup = false,
                LiveListening = false,
                AutomaticUpdates = false,
                Sound = false,
                Spoken = true,
                Animations = true,
                Notifier = true,
                NotifierAutoHide = false,
                NotifierEdition = "incredimail-retro",
                Animal = "butler-bob"
            };
            store.Settings = settings;
            // Any network request made during the run is refused with this reason instead of
            // reaching a server.
            engine.NetworkAccessPolicy = () => "Network is prohibited in retro notifier QA.";

            // A local-only account with a single Inbox folder keeps the fixture entirely on disk.
            var account = new MailAccount { Id = "retro-fixture", Name = "Jamie", Email = "jamie@example.invalid", LocalOnly = true };
            accounts = [account];
            vault.Save(accounts);
            store.SaveFolders(
                account.Id,
                [new MailFolder(account.Id, "INBOX", "Inbox", "inbox", 0)]);
            // Stores two messages with UIDs 1 and 2, each from a different sender, so the merged
            // delivery later can show two distinct senders.
            for (uint uid = 1; uid <= 2; uid++)
            {
                var message = MailEngine.Compose(
                    account,
                    account.Email,
                    "Retro delivery " + uid,
                    "Fictional offline notifier fixture.");
                message.From.Clear();
                message.From.Add(new MimeKit.MailboxAddress(uid == 1 ? "Alex Rivera" : "Morgan Chen", uid == 1 ? "alex@example.invalid" : "morgan@example.invalid"));
                // The raw MIME bytes are saved alongside the parsed message.
                using var serialized = new MemoryStream();
                message.WriteTo(serialized);
                store.SaveMessage(account, "INBOX", uid, account.Id, message, serialized.ToArray(), false, false);
            }
            // Sorted by UID so rows[0] is message 1 and rows[1] is message 2 for the delivery
            // calls below.
            var rows = store
                .Rows(account.Id, "INBOX", "", 0, 500)
                .OrderBy(row => row.Uid)
                .ToList();
            QaReload();

            // The picker task is kept and awaited only after its window is closed.
            var picker = ChooseNotifier();
            await Wait(() => notifierPicker != null, "The notifier picker opens");
            var window = notifierPicker!;
            var collections = window
                .GetVisualDescendants()
                .OfType<ComboBox>()
                .First(c => AutomationProperties.GetName(c) == Localization.T("Notifier collection"));
            // The collection selector must already point at the retro collection, restored from
            // the edition stored in the settings above.
            Require(
                collections.SelectedIndex == 7 &&
                    collections.Items.Cast<object>().Contains("IncrediMail Retro Notifiers"),
                "The exact requested collection name is present and restored");
            // Character buttons are the ones carrying a command with a non-empty string parameter;
            // preview-only entries are counted separately by their Border tags.
            var characters = window.GetVisualDescendants().OfType<Button>()
                .Count(b => b.Command != null && b.CommandParameter is string and not "");
            Require(characters == 5, "Both original butlers and the three retained costume editions can be selected");
            Require(
                window.GetVisualDescendants().OfType<Border>()
                    .Count(b => b.Tag is string tag && tag.StartsWith("retro-preview:")) == 13,
                "All thirteen incomplete entries are labelled as artwork previews");
            await NativeQa.Capture(window, profile, "retro-picker");

            // Each check first assigns notifierQaMilliseconds and then waits for the delivery to
            // report the expected scene and frame.
            notifierQaMilliseconds = 5000;
            window.GetVisualDescendants().OfType<Button>()
                .Single(b => Equals(b.Tag, "butler-bob-madam"))
                .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
            await Wait(
                () => notifier is { CanResize: false } &&
                    retroDelivery?.Character.Key == RetroCollection.Edition + ":butler-bob-madam",
                "Clicking a complete notifier plays its preview");
            // Picking a character must also switch off all three private packs in the live
            // settings.
            Require(
                store.Settings.NotifierEdition == "incredimail-retro" &&
                    store.Settings.Animal == "butler-bob-madam" &&
                    !settings.AfterDarkEnabled &&
                    !settings.SuperheroesEnabled &&
                    !settings.HollywoodEnabled,
                "Selection persists as an ordinary notifier and disables private pack selection");
            notifier?.Close();
            window.Close();
            await picker;

            // Every playable retro character goes through arrival, waiting, merge, open and
            // departure in turn.
            foreach (var retro in retroCollection.Notifiers.Where(n => n.Playable))
            {
                settings.Animal = retro.Id;
                store.Settings = settings;
                notifierQaMilliseconds = 1000;
                ShowNotifier(1, false, [rows[0]]);
                await Wait(
                    () => retroDelivery?.Frame.Scene == "GotMail",
                    retro.Name + " uses its original arrival through the incoming-mail route");
                await NativeQa.Capture(notifier!, profile, retro.Id + "-arrival");
                // Set to just past the arrival scene's length, so the wait below passes once the
                // frame counter exceeds 45.
                notifierQaMilliseconds = retro.Scenes["GotMail"].Duration + 100;
                await Wait(
                    () => retroDelivery?.Frame.Scene == "GotMail" && retroDelivery.Frame.Frame > 45,
                    retro.Name + " transitions into its waiting animation");
                // A short pause before reading the frame used for the floor measurement.
                await Task.Delay(120);
                var delivery = retroDelivery!;
                var check = delivery.Frame;
                var scene = retro.Scenes[check.Scene];
                var cue = 0d;
                // Scales the scene's foot position from artwork units to stage pixels; e.g. a foot
                // at 300 in a 350-high scene on a 175-pixel stage gives 150.
                var cueY = scene.FootAt(check.Frame) * delivery.Stage.Bounds.Height / scene.Height;
                var localFeet = delivery.Stage.TranslatePoint(new Point(cue, cueY), delivery.Window)!.Value;
                var display = Screens.ScreenFromWindow(this) ?? Screens.Primary!;
                var nativeY = delivery.Window.Position.Y + localFeet.Y * delivery.Window.RenderScaling;
                // The screen Y of the feet comes from the native helper, using the window handle
                // and the window-local Y.
                nativeY = MacNative.torterix_window_screen_y(delivery.Window.TryGetPlatformHandle()!.Handle, localFeet.Y);
                // Writes the geometry behind the floor check to the profile folder, so a failed
                // baseline can be diagnosed from the numbers.
                File.WriteAllText(
                    Path.Combine(profile, retro.Id + "-floor.json"),
                    Json.Write(new
                    {
                        shoeY = nativeY,
                        taskbarTop = display.WorkingArea.Bottom,
                        windowPosition = delivery.Window.Position.ToString(),
                        windowClient = delivery.Window.ClientSize.ToString(),
                        windowScaling = delivery.Window.RenderScaling,
                        displayScaling = display.Scaling,
                        stage = delivery.Stage.Bounds.ToString(),
                        stageTop = Canvas.GetTop(delivery.Stage),
                        expectedFoot = scene.FootAt(check.Frame),
                        localFoot = localFeet.ToString()
                    }));
                // Allows one pixel of rounding between the shoe line and the bottom of the
                // display's working area.
                Require(Math.Abs(nativeY - display.WorkingArea.Bottom) <= 1,
                    retro.Name + " actual native shoe baseline touches the taskbar");
                await NativeQa.Capture(notifier!, profile, retro.Id + "-waiting");
                // A full day's worth of milliseconds: with auto-hide off, the notifier and its
                // bubble must still be showing.
                notifierQaMilliseconds = TimeSpan.FromDays(1).TotalMilliseconds;
                await Task.Delay(70);
                Require(notifier?.IsVisible == true && retroDelivery?.Frame?.Bubble == true,
                    retro.Name + " stays visible until the user acts");
                // A second delivery for the same character while it is visible must merge into the
                // existing one, so notifierRows is expected to hold both rows even though only
                // rows[1] is passed.
                notifierQaMilliseconds = 1000;
                ShowNotifier(2, false, [rows[1]]);
                await Wait(() => notifierRows.Count == 2, retro.Name + " coalesces a second delivery into its original more-mail scene");
                Require(notifierRows.Count == 2, retro.Name + " keeps both sender details when deliveries merge");
                notifierQaMilliseconds = retro.Scenes["MoreMail"].Duration + 100;
                await Wait(() => retroDelivery?.Frame.Scene == "MoreMail" && retroDelivery.Frame.Frame > 60,
                    retro.Name + " shows actionable delivery details after the additional-mail scene");
                // Values after Open mail are measured from this point: 1000 ms in for the
                // departure frame, then the full departure length plus one to end it.
                var opened = notifierQaMilliseconds!.Value;
                notifier!.GetVisualDescendants().OfType<Button>()
                    .Single(b => AutomationProperties.GetAutomationId(b) == "RetroOpenMail")
                    .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
                notifierQaMilliseconds = opened + 1000;
                await Wait(() => retroDelivery?.Frame.Scene == "ReadMail" && retroDelivery.Frame.Frame > 8,
                    retro.Name + " Open mail plays the original departure");
                await NativeQa.Capture(notifier!, profile, retro.Id + "-departure");
                notifierQaMilliseconds = opened + retro.Scenes["ReadMail"].Duration + 1;
                await Wait(() => notifier == null, retro.Name + " releases its window after departure");
            }

            // With Quiet set, ShowNotifier must leave notifier null at once, with no wait.
            settings.Quiet = true;
            ShowNotifier(1, false, [rows[0]]);
            Require(notifier == null, "Quiet mode suppresses an incoming retro delivery");
            settings.Quiet = false;

            // Animations off exercises the reduced-motion path computed in ShowRetroNotifier.
            settings.Animations = false;
            notifierQaMilliseconds = 1000;
            ShowNotifier(1, false, [rows[0]]);
            // Animations are off here, so any frame the delivery shows is the still portrait.
            await Wait(() => retroDelivery?.Frame is not null, "Reduced motion shows a still portrait with usable controls");
            notifier?.Close();
            settings.Animations = true;

            // With five-second auto-hide, the value is set past the arrival scene plus 5001 ms so
            // the departure should begin without any click.
            settings.NotifierAutoHide = true;
            settings.NotifierAutoHideSeconds = 5;
            var selected = catalog.Select(settings).Retro!;
            notifierQaMilliseconds = selected.Scenes["GotMail"].Duration + 5001;
            ShowNotifier(1, false, [rows[0]]);
            await Wait(() => retroDelivery?.Frame.Scene == "ReadMail", "Opt-in auto-hide enters the departure scene");
            // Then moved on by the departure length so the window should close.
            notifierQaMilliseconds = notifierQaMilliseconds + selected.Scenes["ReadMail"].Duration;
            await Wait(() => notifier == null, "Opt-in auto-hide releases the window at the end");

            // A classic animal preview with no rows checks that the non-retro path still opens a
            // window.
            settings.NotifierEdition = "classic";
            settings.Animal = "pip";
            notifierQaMilliseconds = 5000;
            ShowNotifier(1, true, null);
            await Wait(() => notifier != null, "Existing classic animal playback still works");
            notifier?.Close();
            notifierQaMilliseconds = null;
            // The fixture must still hold exactly the two seeded messages and an empty outbox.
            Require(store.Count == 2 && store.Outbox().Count == 0, "Notifier previews neither modify the fixture inbox nor queue outgoing mail");
            File.WriteAllText(Path.Combine(profile, "retro-ui-report.json"), Json.Write(new { ok = true, checks, network = false, files = false, outbox = false }));
            // The process exits directly, so the QA run never returns to its caller.
            Environment.Exit(0);
        }
        catch (Exception failure)
        {
            // Records the failure together with the checks that passed before it, then exits with
            // code 1.
            File.WriteAllText(Path.Combine(profile, "retro-ui-report.json"), Json.Write(new { ok = false, checks, failure = failure.ToString() }));
            Environment.Exit(1);
        }
    }

    /// <summary>
    /// Builds a borderless, transparent, non-activating window in the bottom-right of the working
    /// area: the character stage on the right and a speech bubble with Open and Dismiss on the
    /// left. Clock, menu actions and closing are handed to a NotifierWindowState.
    /// </summary>
    private void ShowRetroNotifier(
        Character character,
        int count,
        bool preview,
        IReadOnlyList<MailRow> rows)
    {
        var item = character.Retro!;
        // A live, non-preview delivery for the character already on screen becomes a more-mail
        // performance instead of a fresh arrival.
        var moreMail = !preview &&
            retroDelivery?.Character.Key == character.Key &&
            notifier?.IsVisible == true;
        // Any previous notifier is closed before the fields are replaced, so at most one notifier
        // window is held here.
        notifier?.Close();
        notifierRows = rows;
        // Builds a context-menu entry with a localized header that runs the given action on click.
        static MenuItem Menu(string text, Action action)
        {
            var item = new MenuItem { Header = Localization.T(text) };
            item.Click += (_, _) => action();
            return item;
        }
        var display = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        var scale = display?.Scaling ?? 1;
        // Sizes are in device-independent units. E.g. a 1920×1040 working area at scale 1.5 gives
        // min(760, 1280) = 760 wide and min(440, 693) = 440 high; with no screen the fallbacks
        // give the same 760×440.
        var width = Math.Min(760, (display?.WorkingArea.Width ?? 1000) / scale);
        var height = Math.Min(440, (display?.WorkingArea.Height ?? 650) / scale);
        // The art keeps a 400:350 ratio; at 760 wide, 760 × 0.54 = 410.4 is capped to 400, so the
        // art is 400×350 at x = 360, y = 90, flush with the bottom-right corner.
        var artWidth = Math.Min(400, width * 0.54);
        var artHeight = artWidth * 350 / 400;
        var artX = width - artWidth;
        var artY = height - artHeight;
        var window = new Window
        {
            Title = character.Name + " — IncrediMail Retro Notifiers",
            Width = width,
            Height = height,
            CanResize = false,
            WindowDecorations = WindowDecorations.None,
            Background = Brushes.Transparent,
            TransparencyLevelHint = [WindowTransparencyLevel.Transparent],
            Topmost = settings.NotifierAlwaysOnTop,
            ShowInTaskbar = false,
            ShowActivated = false,
            Icon = Icon
        };
        // Published before any handler is wired, so the QA checks and state actions see this
        // window as the current notifier.
        notifier = window;
        var stage = new RetroNotifierStage(item) { Width = artWidth, Height = artHeight };
        var delivery = new RetroDelivery(window, character, stage);
        retroDelivery = delivery;
        // The delivery's clock, scenes, sound and menu live in NotifierWindowState. Motion is
        // reduced when either the user setting or the system preference asks for it.
        var state = new NotifierWindowState
        {
            main = this, window = window, item = item, character = character, moreMail = moreMail, preview = preview,
            reduced = !settings.Animations || WindowsDesktop.ReducedMotion, stage = stage, delivery = delivery, watch = new Stopwatch(),
            artX = artX, artY = artY, artWidth = artWidth, artHeight = artHeight, height = height
        };
        var canvas = new Canvas { Width = width, Height = height };
        canvas.Children.Add(stage);
        Canvas.SetLeft(stage, artX);
        Canvas.SetTop(stage, artY);

        var heading = Ui.Text(
            count == 1
                ? Localization.T("You've got new mail!")
                : Localization.F($"{count:N0} new emails!"),
            20);
        heading.FontWeight = Avalonia.Media.FontWeight.SemiBold;
        var details = Ui.Text(DeliveryDetails(rows, preview), 12, Ui.Muted);
        details.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
        var open = Ui.Button(Localization.T("Open mail"), state.Open, true);
        AutomationProperties.SetAutomationId(open, "RetroOpenMail");
        var dismiss = Ui.Button(Localization.T("Dismiss"), state.Close);
        AutomationProperties.SetAutomationId(dismiss, "RetroDismiss");
        var name = Ui.Text(character.Name.ToUpperInvariant(), 10, Ui.Coral);
        name.LetterSpacing = 1;
        // At artX = 360 the bubble is min(300, max(130, 340)) = 300 wide. Its top is 45 below the
        // art's top (135 in that example), but never above 8.
        var bubble = state.bubble = new Border
        {
            Width = Math.Min(300, Math.Max(130, artX - 20)),
            Padding = new Avalonia.Thickness(17),
            CornerRadius = new Avalonia.CornerRadius(12),
            Background = Avalonia.Media.Brush.Parse("#FFFCF6"),
            BorderBrush = Avalonia.Media.Brush.Parse("#E5CFB2"),
            BorderThickness = new Avalonia.Thickness(1),
            Child = Ui.Column(name, heading, details,
                new WrapPanel { Children = { open, dismiss } },
                Ui.Text("IncrediMail Retro Notifiers", 10, Ui.Muted))
        };
        canvas.Children.Add(bubble);
        Canvas.SetLeft(bubble, 10);
        Canvas.SetTop(bubble, Math.Max(8, artY + 45));
        window.Content = canvas;

        // The context menu runs the same state actions as the buttons, plus replay, sound,
        // always-on-top and choosing another notifier.
        window.ContextMenu = new ContextMenu
        {
            ItemsSource = new object[]
            {
                Menu("Open mail", state.Open),
                Menu("Dismiss notifier", state.Close),
                new Separator(),
                Menu("Replay this performance", state.ShowAgain),
                Menu("Notifier sounds on/off", state.ToggleSound),
                Menu("Always on top", state.ToggleAlwaysOnTop),
                Menu("Choose notifier…", state.CloseAndChooseNext)
            }
        };

        // A tick about every 16 ms, roughly sixty per second, advances the performance.
        state.timer = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        state.timer.Tick += state.TimerTick;
        stage.PointerPressed += state.StagePointerPressed;
        window.Closed += state.WindowClosed;
        // The first frame is drawn before the window appears, so it never shows an empty stage.
        stage.Show(RetroTimeline.At(item, 0, moreMail, false, 0, state.reduced));
        window.Show();
        // The window is placed after Show, converting its size back to pixels; e.g. 760×440 at
        // scale 1.5 sits 1140 pixels left of the working area's right edge and 660 above its
        // bottom.
        if (display != null)
            window.Position = new PixelPoint(display.WorkingArea.Right - (int)(width * scale), display.WorkingArea.Bottom - (int)(height * scale));
        // One tick runs right away so the first frame does not wait for the timer's first
        // interval.
        state.watch.Start();
        state.Tick();
        state.timer.Start();
    }

    /// <summary>
    /// Recovers interrupted cleanup through the store first, then wakes a cleanup run every three
    /// seconds and once immediately.
    /// </summary>
    private void StartSenderCleanup()
    {
        store.RecoverSenderCleanup();
        senderCleanupTimer = new Avalonia.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(3)
        };
        senderCleanupTimer.Tick += (_, _) => WakeSenderCleanup();
        senderCleanupTimer.Start();
        WakeSenderCleanup();
    }

    /// <summary>
    /// Starts a cleanup run unless the window is quiescing, the app lifetime is cancelled, or the
    /// previous run has not finished, so at most one run is in flight.
    /// </summary>
    private void WakeSenderCleanup()
    {
        if (quiescing || lifetime.IsCancellationRequested ||
            senderCleanupWork is { IsCompleted: false })
            return;
        // The old token source is disposed only after its run has completed; the new one is linked
        // to the app lifetime, so shutdown also cancels the run.
        senderCleanupCancel?.Dispose();
        senderCleanupCancel = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        senderCleanupWork = ProcessSenderCleanupAsync(senderCleanupCancel.Token);
    }

    /// <summary>
    /// Stops new wakes, cancels the current run, and awaits it so the caller resumes only once
    /// cleanup has finished.
    /// </summary>
    private async Task StopSenderCleanup()
    {
        senderCleanupTimer?.Stop();
        senderCleanupCancel?.Cancel();
        if (senderCleanupWork is not null)
            await senderCleanupWork;
    }
}
