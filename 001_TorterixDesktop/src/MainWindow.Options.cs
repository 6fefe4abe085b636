/*
 * Builds the main window's Options dialog and its Email accounts dialog, and runs a scripted check
 * of the pack film player. Options creates one control per setting, filled from the current
 * settings, and registers each check box under a string key in OptionsState. SaveSettings reads
 * the boxes back by those keys, writes them into the live settings, hands them to the store and
 * restarts listening. The accounts dialog redraws its whole card list after each change. Editing
 * or removing an account cancels sync, stops listening and takes the shared operation gate first,
 * and a finally block always releases the gate and restarts listening. The film check steps the
 * preview through set time marks by setting packDemoQaSeconds, polls for each expected frame, and
 * writes a JSON report only if every check passed.
 */
using Torterix.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// initialTab may be an English tab title or its translation; an empty string leaves the tab
    /// control's default selection.
    /// </summary>
    private async Task Options(string initialTab = "")
    {
        // The controls are stored on this state object so that its handlers and SaveSettings can
        // still read them after this method has built the layout.
        var state = new OptionsState();
        state.Owner = this;
        state.initialTab = initialTab;
        // The dialog is 660 wide when the interface language is English and 800 for every other
        // language.
        state.dialog = Dialog(Localization.T("TORTERIX options"), Localization.Language == "en" ? 660 : 800, 630, true);
        // The dictionary must exist before the first CreateCheckBox call, which writes into it.
        state.checks = new Dictionary<string, CheckBox>();
        // The range 1 to 60 matches the clamp SaveSettings applies when it reads the value back.
        state.minutes = new NumericUpDown { Value = settings.CheckMinutes, Minimum = 1, Maximum = 60, Width = 100, HorizontalAlignment = HorizontalAlignment.Left };
        state.readDelay = new NumericUpDown { Value = settings.MarkReadDelay, Minimum = 0, Maximum = 60, Width = 100, HorizontalAlignment = HorizontalAlignment.Left };
        state.volume = new Slider { Minimum = 0, Maximum = 100, Value = settings.Volume };
        state.typingVolume = new Slider { Minimum = 0, Maximum = 100, Value = settings.TypingVolume };
        // The quiet-hour boxes accept any text here; they are validated only when the user saves.
        state.start = Ui.Input(Localization.T("Quiet start HH:mm"), settings.QuietStart, false);
        state.end = Ui.Input(Localization.T("Quiet end HH:mm"), settings.QuietEnd, false);
        var signatures = Ui.Button(Localization.T("Manage signatures…"), state.ShowSignatures, false);

        // Each key passed to CreateCheckBox here must match a key that SaveSettings reads, or that
        // choice is never saved.
        var mail = Ui.Column(
            state.CreateCheckBox("offline", Localization.T("Work offline"), settings.Offline),
            state.CreateCheckBox("images", Localization.T("Show external email images automatically"), settings.AutomaticImages),
            Ui.Text(Localization.T("Pictures download when you open a message and stay saved on this PC for offline reading. Turn this off to choose Show images yourself."), 12, Ui.Muted),
            state.CreateCheckBox("auto", Localization.T("Check for mail automatically"), settings.AutoCheck),
            Ui.Button(Localization.T("AI Spam Guardian…"), state.ShowAiSpam, false),
            Ui.Text(Localization.T("Fallback interval in minutes"), 13, null),
            state.minutes,
            state.CreateCheckBox("startupCheck", Localization.T("Check mail when TORTERIX opens"), settings.CheckOnStartup),
            state.CreateCheckBox("live", Localization.T("Listen for new Inbox mail while running in the background"), settings.LiveListening),
            state.CreateCheckBox("markRead", Localization.T("Mark displayed messages as read"), settings.AutoMarkRead),
            Ui.Text(Localization.T("Mark read delay in seconds"), 13, null),
            state.readDelay,
            state.CreateCheckBox("receipt", Localization.T("Request read receipts (recipient chooses whether to reply)"), settings.RequestReceipts));

        // The stored value is clamped to the control's own range, so a stored 200 shows as 120.
        // The box starts disabled when auto-hide is off.
        state.hideSeconds = new NumericUpDown
        {
            Value = Math.Clamp(settings.NotifierAutoHideSeconds, 5, 120),
            Minimum = 5,
            Maximum = 120,
            Width = 100,
            HorizontalAlignment = HorizontalAlignment.Left,
            IsEnabled = settings.NotifierAutoHide
        };
        // hideSeconds is created first, because ToggleAutoHide reads it as soon as this box
        // changes.
        state.autoHide = state.CreateCheckBox("autoHide", Localization.T("Automatically dismiss new-mail notifiers"), settings.NotifierAutoHide);
        // Keeps the seconds box enabled only while this box is ticked.
        state.autoHide.IsCheckedChanged += state.ToggleAutoHide;

        var notifiers = Ui.Column(
            state.autoHide,
            Ui.Text(Localization.T("Off by default: your delivery stays until you open mail or dismiss it. Extra display time after the entrance (seconds):"), 12, Ui.Muted),
            state.hideSeconds,
            state.CreateCheckBox("notify", Localization.T("Show the selected animal on new mail"), settings.Notifier),
            state.CreateCheckBox("random", Localization.T("Random character from the selected edition"), HasSubscriptionFeatures && settings.RandomNotifiers),
            state.CreateCheckBox("ontop", Localization.T("Keep notifiers above other windows"), settings.NotifierAlwaysOnTop),
            state.CreateCheckBox("animations", Localization.T("Animate character performances"), settings.Animations),
            state.CreateCheckBox("sound", Localization.T("Play notifier sounds"), settings.Sound),
            state.CreateCheckBox("spoken", Localization.T("Include the spoken comedy greeting"), settings.Spoken),
            Ui.Text(Localization.T("Notifier volume"), 13, null),
            state.volume,
            state.CreateCheckBox("quiet", Localization.T("Quiet mode"), settings.Quiet),
            state.CreateCheckBox("hours", Localization.T("Quiet hours"), settings.QuietHours),
            state.start,
            state.end,
            Ui.Button(Localization.T("Test notifier"), state.ShowNotifierPreview, false));
        // Without subscription features the random box starts unticked and cannot be changed, and
        // SaveSettings then leaves the stored random choice as it is.
        state.checks["random"].IsEnabled = HasSubscriptionFeatures;
        // Each Insert at index 0 places its button above the ones inserted before it, so the top
        // of the tab reads in reverse order: sound, verification courier, cosplay, superheroes,
        // then Hollywood Scandals.
        notifiers.Children.Insert(0, Ui.Button("Hollywood Scandals pack…", state.ApplyAfterDarkDefaults, false));
        notifiers.Children.Insert(0, Ui.Button(Localization.T("Superheroes pack…"), state.ApplyAfterDarkFull, false));
        notifiers.Children.Insert(0, Ui.Button(Localization.T("After Dark · cosplay collection…"), state.ApplyAfterDarkNone, false));
        notifiers.Children.Insert(0, Ui.Button(Localization.T("Verification code courier…"), state.ShowVerificationCourier, false));
        notifiers.Children.Insert(0, Ui.Button(Localization.T("Choose notification sound…"), state.ShowSoundLibrary, false));

        var writing = Ui.Column(
            state.CreateCheckBox("typing", Localization.T("Mechanical typewriter sounds while composing"), settings.Typewriter),
            Ui.Text(Localization.T("Typing volume"), 13, null),
            state.typingVolume,
            Ui.Text(Localization.T("Signature"), 13, null),
            signatures,
            Ui.Text(Localization.T("Typing sounds play locally and are never added to your message.\nGreeting sounds and voice notes are sent only when attached."), 12, Ui.Muted));

        // SendEffect "envelope" selects index 1. Every other stored value selects index 0, the
        // paper airplane. SaveSettings and PreviewSendFeedback map the index back the same way.
        state.sendVolume = new Slider { Minimum = 0, Maximum = 100, Value = settings.SendVolume };
        state.sendChoice = new ComboBox
        {
            ItemsSource = new[] { Localization.T("Paper airplane"), Localization.T("Flying envelope") },
            SelectedIndex = settings.SendEffect == "envelope" ? 1 : 0
        };
        var sendEffects = Ui.Column(
            Ui.Text(Localization.T("Give your hello a little send-off."), 22, null),
            state.CreateCheckBox("sendAnimation", Localization.T("Play a send animation"), settings.SendAnimation),
            Ui.Text(Localization.T("SEND EFFECT"), 11, Ui.Muted),
            state.sendChoice,
            state.CreateCheckBox("sendSound", Localization.T("Play the paper-fold and swoosh sound"), settings.SendSound),
            Ui.Text(Localization.T("Send sound volume"), 13, null),
            state.sendVolume,
            Ui.Button(Localization.T("Preview send effect"), state.PreviewSendFeedback, false),
            Ui.Text(Localization.T("These effects play on your computer. They are never added to your email. Quiet mode and quiet hours also silence the swoosh. Reduced-motion settings simplify the animation.\n\nThe effect marks entering Outbox; delivery status still comes from your mail server."), 12, Ui.Muted));

        // The saved flag is the fallback. Outside QA runs the real Windows startup state replaces
        // it, and any exception while reading it keeps the saved value. SaveSettings compares
        // against this value to decide whether to change Windows startup.
        state.startupChecked = settings.LaunchOnStartup;
        if (!Program.IsQa)
        {
            try
            {
                state.startupChecked = WindowsDesktop.StartupEnabled();
            }
            catch
            {
            }
        }

        var startup = Ui.Column(
            Ui.Text(Localization.T("Ready when Windows starts."), 24, null),
            state.CreateCheckBox("launch", Localization.T("Launch TORTERIX when I sign in to Windows"), state.startupChecked),
            state.CreateCheckBox("startTray", Localization.T("Start quietly in the tray beside the Windows clock"), settings.StartupInTray),
            state.CreateCheckBox("tray", Localization.T("Keep receiving in the background when the window closes"), settings.CloseToTray),
            state.CreateCheckBox("trayOnly", Localization.T("Show only the small tray icon when minimized"), settings.TrayOnlyWhenMinimized),
            Ui.Text(Localization.T("Click the TORTERIX icon beside the Windows clock to reopen your inbox. It may be under the small up arrow. Right-click it and choose Exit TORTERIX to stop background mail checks. Startup applies to your Windows account only."), 13, Ui.Muted));

        var advanced = Ui.Column(
            state.CreateCheckBox("updates", Localization.T("Download verified updates in the background"), settings.AutomaticUpdates),
            state.CreateCheckBox("date", Localization.T("Use short received dates"), settings.ShortDate),
            Ui.Text(Localization.T("Messages, attachments, contacts and drafts are saved in the local mail file.\nPasswords and sign-ins use Windows account encryption.\n\nEmail scripts and frames are blocked. Automatic external images can be switched off in Mail.\nRead receipts are never returned automatically."), 12, Ui.Muted),
            Ui.Button(Localization.T("Open Windows default mail-app settings"), () => WindowsDesktop.Open("ms-settings:defaultapps?registeredAppUser=TORTERIX Native"), false));

        // Wrapping is set only on text blocks that sit directly in the Mail, Send effects, Windows
        // & tray and Advanced columns. The Notifiers, Writing and Language panels are not part of
        // this loop.
        foreach (var text in mail.Children.Concat(sendEffects.Children).Concat(startup.Children).Concat(advanced.Children).OfType<TextBlock>())
        {
            text.TextWrapping = TextWrapping.Wrap;
        }

        state.language = LanguagePicker();
        var languagePanel = Ui.Column(
            Ui.Text(Localization.T("Language"), 22, null),
            state.language,
            Ui.Text(Localization.T("Your language applies after restarting TORTERIX. Emails and personal folder names stay unchanged."), 13, Ui.Muted));
        // The language at open time is kept so that SaveSettings can offer a restart only when the
        // choice changed.
        state.originalLanguage = settings.Language;

        // Every tab except Language wraps its column in a ScrollViewer.
        var tabs = new TabControl
        {
            ItemsSource = new[]
            {
                new TabItem { Header = Localization.T("Mail"), Content = new ScrollViewer { Content = mail } },
                new TabItem { Header = Localization.T("Notifiers"), Content = new ScrollViewer { Content = notifiers } },
                new TabItem { Header = Localization.T("Writing"), Content = new ScrollViewer { Content = writing } },
                new TabItem { Header = Localization.T("Send effects"), Content = new ScrollViewer { Content = sendEffects } },
                new TabItem { Header = Localization.T("Language"), Content = languagePanel },
                new TabItem { Header = Localization.T("Windows & tray"), Content = new ScrollViewer { Content = startup } },
                new TabItem { Header = Localization.T("Advanced"), Content = new ScrollViewer { Content = advanced } }
            }
        };
        if (state.initialTab.Length > 0)
        {
            // When no header matches, FirstOrDefault yields null and SelectedItem is set to null.
            tabs.SelectedItem = tabs.Items.OfType<TabItem>().FirstOrDefault(state.IsInitialTab);
        }

        // The error line stays empty until SaveSettings reports a problem there.
        state.error = Ui.Text("", 12, Ui.Coral);
        state.error.TextWrapping = TextWrapping.Wrap;
        var save = Ui.Button(Localization.T("Save options"), state.SaveSettings, true);
        // The tabs take the remaining height, and the error line and the Save button size to their
        // content below them.
        var layout = new Grid { RowDefinitions = new RowDefinitions("*,Auto,Auto"), RowSpacing = 10 };
        layout.Children.Add(tabs);
        Grid.SetRow(state.error, 1);
        layout.Children.Add(state.error);
        Grid.SetRow(save, 2);
        layout.Children.Add(save);
        state.dialog.Content = layout;
        // Completes only when the dialog is closed, either by SaveSettings or by the user.
        await state.dialog.ShowDialog(this);
    }

    private async Task AccountsDialog()
    {
        // The context keeps the dialog and the list panel, so row handlers can redraw the list in
        // place or close the dialog.
        var context = new MainContext();
        context.Owner = this;
        context.dialog = Dialog(Localization.T("Email accounts"), 730, 590, true);
        context.list = new StackPanel { Spacing = 12 };
        // Owner, dialog and list must be set before this call, because RebuildList uses all three.
        context.RebuildList();
        context.dialog.Content = new ScrollViewer { Content = context.list };
        await context.dialog.ShowDialog(this);
    }

    /// <summary>
    /// Any failed check throws InvalidOperationException with its label, which skips the report.
    /// The finally block still stops the timer and closes the preview. Labels of passed checks go
    /// into checks, and captured image names go into images.
    /// </summary>
    private async Task RunPackFilmQa(List<string> checks, List<string> images)
    {
        var qa = new PackFilmChecks();
        qa.checks = checks;
        // ShowPackPreview sets packPreviewWindow, which is read on the next line.
        ShowPackPreview(HeroPreviews[0], true, false);
        var demo = packPreviewWindow;
        // Single throws unless the preview holds exactly one sprite.
        qa.actor = demo.GetVisualDescendants().OfType<AfterDarkSprite>().Single();
        qa.film = qa.actor.Film ?? throw new InvalidOperationException("The full-motion Vela film is missing.");

        bool timingComplete;
        // Timing counts as complete only with at least two frames and a duration of 2000 to 20000
        // ms. For example, 9000 ms passes and 1500 ms fails.
        if (qa.film.FrameCount >= 2)
        {
            long duration = qa.film.DurationMilliseconds;
            timingComplete = duration >= 2000 && duration <= 20000;
        }
        else
        {
            timingComplete = false;
        }
        qa.Check(timingComplete, "The native player reads complete animation timing");
        qa.Check(qa.film.PixelBufferBytes < 29000000, "The player owns at most three bounded HD pixel buffers, independent of frame count");
        qa.Check(qa.actor.Height == 300 && qa.actor.Width == 220, "The film character uses the smaller desktop size in its real demo");
        // Destination gives the rectangle the film is drawn into inside the actor's bounds. The
        // top bound of 15.9 rather than 16 leaves room for rounding.
        var filmBounds = qa.film.Destination(new Rect(0, 0, qa.actor.Width, qa.actor.Height));
        qa.Check(filmBounds.Top >= 15.9 && filmBounds.Bottom <= qa.actor.Height && filmBounds.Left >= 0 && filmBounds.Right <= qa.actor.Width, "Complete frames fit inside the player with sixteen pixels of headroom");

        // Each time mark adds a SHA-256 of the rendered sprite, so identical frames collapse into
        // one entry.
        var hashes = new HashSet<string>();
        var process = Process.GetCurrentProcess();
        // Recorded only so the report can show memory use before and after the run.
        long memoryBefore = process.PrivateMemorySize64;
        qa.uiTicks = 0;
        // The timer runs on the UI dispatcher every 15 ms. uiTicks rises only while that thread is
        // free, which is what the responsiveness check later measures.
        var heartbeat = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(15) };
        heartbeat.Tick += qa.OnTick;
        heartbeat.Start();
        try
        {
            // Six time marks. Each one sets packDemoQaSeconds, waits 110 ms, then polls until the
            // published frame equals the film's frame for that mark.
            foreach (double seconds in new[] { 0d, 1.2, 2.4, 4.2, 6.5, 9d })
            {
                // A fresh FrameTimeCheck per mark captures that mark's seconds for IsFrameShown.
                var frame = new FrameTimeCheck { Checks = qa, seconds = seconds };
                packDemoQaSeconds = frame.seconds;
                await Task.Delay(110);
                await frame.Checks.WaitUntil(frame.IsFrameShown, "The native film reaches " + frame.seconds + " seconds");
                demo.UpdateLayout();
                hashes.Add(frame.Checks.CaptureSpriteHash());
            }
            // At least five distinct hashes out of six marks, so one repeated image is tolerated.
            qa.Check(hashes.Count >= 5, "The character displays full changing video frames");
            // After the 9-second mark the published frame must be the last index, FrameCount - 1.
            qa.Check(qa.film.PublishedFrame == qa.film.FrameCount - 1, "The final video pose holds instead of looping or disappearing");
            qa.Check(Math.Abs(qa.actor.Bounds.Bottom - demo.Height) < 1, "The film control rests at the ordinary taskbar stage");
            var screen = Screens.ScreenFromWindow(demo) ?? Screens.Primary;
            // The window's bottom edge in device pixels is Position.Y + Height * RenderScaling.
            // For example, Y 700, height 320 and scaling 1.25 give 1100, which must be within 2 of
            // the working-area bottom.
            qa.Check(screen != null && Math.Abs(demo.Position.Y + demo.Height * demo.RenderScaling - screen.WorkingArea.Bottom) < 2, "The actual notifier window sits directly above the Windows taskbar");

            // Five round trips between the 0.1 s and 7.8 s marks check that seeking back and
            // forward keeps working.
            for (int n = 0; n < 5; n++)
            {
                packDemoQaSeconds = 0.1;
                await Task.Delay(110);
                // ??= creates the delegate on the first pass and reuses it on later passes.
                await qa.WaitUntil(qa.ReadyTest ??= qa.IsOpeningFrameShown, "Replay seeks back to the beginning " + n);
                packDemoQaSeconds = 7.8;
                await Task.Delay(110);
                await qa.WaitUntil(qa.DoneTest ??= qa.IsMidFrameShown, "Replay decodes through the performance " + n);
            }

            // With Animations off, the player must settle on the final frame. The flag is then
            // restored, and packDemoQaSeconds is cleared so normal playback resumes.
            settings.Animations = false;
            await Task.Delay(120);
            await qa.WaitUntil(qa.IsFinalFrameShown, "Reduced motion holds a complete steady video frame");
            settings.Animations = true;
            packDemoQaSeconds = null;

            // Finds the replay button by its exact content; Single throws unless exactly one
            // matches.
            demo.GetVisualDescendants().OfType<Avalonia.Controls.Button>()
                .Single(b => Equals(b.Content, "Replay performance"))
                .RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
            // For 2.2 seconds the published frame index is sampled about every 20 ms.
            var realtime = Stopwatch.StartNew();
            var playedFrames = new HashSet<int>();
            while (realtime.ElapsedMilliseconds < 2200)
            {
                await Task.Delay(20);
                playedFrames.Add(qa.film.PublishedFrame);
            }
            // The needed count of distinct frames is the film's frames per second, capped at 30.
            // For example, 240 frames over 8000 ms gives 30, and 120 frames over 8000 ms gives 15.
            qa.Check(playedFrames.Count >= Math.Min(30, qa.film.FrameCount * 1d / qa.film.DurationMilliseconds * 1000), "Realtime playback advances smoothly through actual video frames");
            // More than 20 heartbeat ticks over the run shows that the dispatcher kept running.
            qa.Check(qa.uiTicks > 20, "The UI dispatcher remains responsive while decoding and replaying HD frames");
            qa.Check(qa.film.DecodeError == null, "All requested video frames decode without errors");

            await NativeQa.Capture(demo, profile, "hd-film-desktop", 2);
            images.Add("hd-film-desktop.png");

            demo.GetVisualDescendants().OfType<Avalonia.Controls.Button>()
                .Single(b => Equals(b.Content, "Close demo"))
                .RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
            // The film's Completion task must finish within the ten-second poll after the close
            // button is clicked.
            await qa.WaitUntil(qa.IsCompletionDone, "Closing the notifier cancels its decoding worker without blocking the UI");
            // After closing, packPreviewWindow must be null and the store and its Outbox must both
            // be empty.
            qa.Check(packPreviewWindow == null && store.Count == 0 && store.Outbox().Count == 0, "Film QA uses no customer messages and sends no mail");

            // This line is reached only after every earlier check passed, which is why passed is
            // written as true.
            File.WriteAllText(Path.Combine(profile, "pack-film-report.json"), Json.Write(new
            {
                passed = true,
                checks = qa.checks,
                frameCount = qa.film.FrameCount,
                durationMilliseconds = qa.film.DurationMilliseconds,
                pixelBufferBytes = qa.film.PixelBufferBytes,
                height = qa.actor.Height,
                width = qa.actor.Width,
                filmTop = filmBounds.Top,
                uiTicks = qa.uiTicks,
                playedFrames = playedFrames.Count,
                memoryBefore,
                memoryAfter = Process.GetCurrentProcess().PrivateMemorySize64,
                distinctFrames = hashes.Count,
                images,
                customerMessagesUsed = false,
                mailSent = false
            }));
        }
        finally
        {
            // Runs on success and failure alike: it stops the heartbeat, closes the preview if it
            // is still open, and clears the time override.
            heartbeat.Stop();
            packPreviewWindow?.Close();
            packDemoQaSeconds = null;
        }
    }

    /// <summary>
    /// Shared state for the film run: the check list, the tick counter, the sprite, its film, and
    /// two cached wait conditions.
    /// </summary>
    private sealed class PackFilmChecks
    {
        public List<string> checks;
        public int uiTicks;
        public AfterDarkSprite actor;
        public PackFilm film;
        public Func<bool> ReadyTest;
        public Func<bool> DoneTest;

        /// <summary>
        /// A failed condition throws at once, so the first failure ends the run. Only passing
        /// labels are added to checks.
        /// </summary>
        internal void Check(bool ok, string label) { if (!ok) throw new InvalidOperationException(label); checks.Add(label); }

        /// <summary>Polls a condition for up to ten seconds, then records it as a check.</summary>
        internal async Task WaitUntil(Func<bool> test, string label)
        {
            // Polls every 15 ms. test is evaluated once more after the loop, so a condition that
            // turns true right at the deadline still passes.
            var w = Stopwatch.StartNew(); while (!test() && w.ElapsedMilliseconds < 10000L) await Task.Delay(15);
            Check(test(), label);
        }

        #region afterdark tests

        /// <summary>Counts UI ticks.</summary>
        internal void OnTick(object? sender, EventArgs e) => uiTicks++;

        /// <summary>Hashes a PNG rendering of the actor.</summary>
        internal string CaptureSpriteHash()
        {
            // 620 by 790 pixels at 192 DPI, twice the 96 DPI baseline.
            using var bitmap = new RenderTargetBitmap(new PixelSize(620, 790), new Vector(192, 192));
            bitmap.Render(actor);
            using var stream = new System.IO.MemoryStream(); bitmap.Save(stream, new PngBitmapEncoderOptions());
            // The hex hash of the PNG bytes lets distinct frames be counted in a HashSet of
            // strings.
            return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream.ToArray()));
        }

        /// <summary>The published frame is the film's frame at 0.1 seconds.</summary>
        internal bool IsOpeningFrameShown()
        {
            return film.PublishedFrame == film.FrameAt(0.1, false);
        }

        /// <summary>The published frame is the film's frame at 7.8 seconds.</summary>
        internal bool IsMidFrameShown()
        {
            return film.PublishedFrame == film.FrameAt(7.8, false);
        }

        /// <summary>The published frame is the film's last frame.</summary>
        internal bool IsFinalFrameShown()
        {
            // With FrameCount frames, the last index is FrameCount - 1.
            return film.PublishedFrame == film.FrameCount - 1;
        }

        /// <summary>The film has completed.</summary>
        internal bool IsCompletionDone()
        {
            return film.Completion.IsCompleted;
        }
        #endregion
    }

    /// <summary>
    /// Binds one time mark to the shared checks so the poll can read the frame expected at that
    /// mark.
    /// </summary>
    private sealed class FrameTimeCheck
    {
        public double seconds;
        public PackFilmChecks Checks;

        /// <summary>The published frame is the film's frame at the captured time mark.</summary>
        internal bool IsFrameShown() { return Checks.film.PublishedFrame == Checks.film.FrameAt(seconds, false); }
    }

    /// <summary>
    /// State and handlers of the Options dialog. The keys registered through CreateCheckBox are the
    /// ones SaveSettings reads.
    /// </summary>
    private sealed class OptionsState
    {
        /// <summary>
        /// Gives the handlers access to the window's settings, store, listening and dialogs.
        /// </summary>
        public MainWindow Owner;
        public string initialTab = "";
        public Window dialog;
        public Dictionary<string, CheckBox> checks;
        public NumericUpDown minutes, readDelay, hideSeconds;
        public Slider volume, typingVolume, sendVolume;
        public TextBox start, end;
        public CheckBox autoHide;
        public ComboBox sendChoice, language;
        /// <summary>
        /// Windows startup state read at open time, compared on save against the launch box.
        /// </summary>
        public bool startupChecked;
        public string originalLanguage = "";
        public TextBlock error;

        /// <summary>
        /// A repeated key replaces the earlier box in the dictionary, so only the last box with
        /// that key would be read.
        /// </summary>
        internal CheckBox CreateCheckBox(string key, string title, bool value)
        {
            var box = new CheckBox { Content = title, IsChecked = value };
            checks[key] = box;
            return box;
        }

        /// <summary>
        /// An unticked or indeterminate box (IsChecked null) counts as false. A key that was never
        /// registered throws KeyNotFoundException.
        /// </summary>
        bool Checked(string key) => checks[key].IsChecked == true;

        /// <summary>
        /// Matches either the raw title or its translation, so callers can pass the English tab
        /// name in any interface language.
        /// </summary>
        internal bool IsInitialTab(TabItem item) => Equals(item.Header, initialTab) || Equals(item.Header, Localization.T(initialTab));

        internal void ToggleAutoHide(object? sender, RoutedEventArgs e) => hideSeconds.IsEnabled = autoHide.IsChecked == true;

        /// <summary>
        /// The signatures dialog is owned by the Options dialog. Active?.Id is null when no account
        /// is active. The returned task is not awaited.
        /// </summary>
        internal void ShowSignatures() => _ = Owner.SignaturesDialog(dialog, Owner.Active?.Id);

        internal void ShowAiSpam() => _ = Owner.AiSpamDialog();

        internal void ShowNotifierPreview() => Owner.ShowNotifier(1, true);

        /// <summary>
        /// These handlers start their dialogs without awaiting them, so the Options dialog stays
        /// usable while they open.
        /// </summary>
        internal void ApplyAfterDarkNone() => _ = Owner.AfterDarkSettings();

        internal void ApplyAfterDarkFull() => _ = Owner.AfterDarkSettings(heroes: true);

        internal void ApplyAfterDarkDefaults() => _ = Owner.AfterDarkSettings(scandal: true);

        internal void ShowVerificationCourier() => _ = Owner.VerificationCourierDialog();

        internal void ShowSoundLibrary() => _ = Owner.SoundLibrary();

        // The preview runs on a copy of the settings, so unsaved choices can be seen and heard
        // without changing the live settings.
        internal void PreviewSendFeedback() => Owner.PlaySendFeedback(Owner.settings with
        {
            SendAnimation = Checked("sendAnimation"), SendSound = Checked("sendSound"),
            SendEffect = sendChoice.SelectedIndex == 1 ? "envelope" : "airplane", SendVolume = (int)sendVolume.Value
        });

        /// <summary>
        /// Writes straight into Owner.settings. Checks run in order, and a failed check returns
        /// with a message on the error line while the dialog stays open.
        /// </summary>
        internal async void SaveSettings()
        {
            var settings = Owner.settings;
            // Both quiet times must parse as TimeOnly before anything is written. For example,
            // "22:00" passes and "25:00" shows the message and changes nothing.
            if (!TimeOnly.TryParse(start.Text, out _) || !TimeOnly.TryParse(end.Text, out _))
            {
                error.Text = Localization.T("Enter quiet hours as HH:mm.");
                return;
            }
            // When nothing is selected, or the item is not an AppLanguage, English is used.
            settings.Language = (language.SelectedItem as AppLanguage)?.Code ?? "en";
            settings.Offline = Checked("offline"); settings.AutomaticImages = Checked("images"); settings.AutoCheck = Checked("auto");
            // NumericUpDown.Value is a nullable decimal; null becomes 1, and any value is clamped
            // to 1 to 60 before the cast.
            settings.CheckMinutes = (int)Math.Clamp(minutes.Value ?? 1, 1, 60); settings.CheckOnStartup = Checked("startupCheck");
            settings.LiveListening = Checked("live"); settings.AutoMarkRead = Checked("markRead");
            settings.MarkReadDelay = (int)Math.Clamp(readDelay.Value ?? 0, 0, 60); settings.RequestReceipts = Checked("receipt");
            settings.NotifierAutoHide = Checked("autoHide");
            // An empty box becomes 20, and any value is kept within 5 to 120.
            settings.NotifierAutoHideSeconds = (int)Math.Clamp(hideSeconds.Value ?? 20, 5, 120);
            settings.Notifier = Checked("notify");
            // The random choice is written only when subscription features allow it; otherwise the
            // stored value is kept, not overwritten by the disabled box.
            if (checks["random"].IsEnabled && Owner.HasSubscriptionFeatures) settings.RandomNotifiers = Checked("random");
            settings.NotifierAlwaysOnTop = Checked("ontop"); settings.Animations = Checked("animations"); settings.Sound = Checked("sound");
            // The slider value is a double, and the cast truncates it, so 72.9 becomes 72.
            settings.Spoken = Checked("spoken"); settings.Volume = (int)volume.Value;
            // The quiet times are stored as typed, once the check above has accepted them.
            settings.Quiet = Checked("quiet"); settings.QuietHours = Checked("hours"); settings.QuietStart = start.Text ?? ""; settings.QuietEnd = end.Text ?? "";
            settings.Typewriter = Checked("typing"); settings.TypingVolume = (int)typingVolume.Value;
            settings.SendAnimation = Checked("sendAnimation"); settings.SendSound = Checked("sendSound");
            settings.SendEffect = sendChoice.SelectedIndex == 1 ? "envelope" : "airplane"; settings.SendVolume = (int)sendVolume.Value;
            settings.CloseToTray = Checked("tray"); settings.TrayOnlyWhenMinimized = Checked("trayOnly");
            settings.AutomaticUpdates = Checked("updates"); settings.ShortDate = Checked("date");
            try
            {
                // Windows startup is changed only when launch or start-in-tray differs from the
                // values at open time, and never in QA runs.
                if (startupChecked != Checked("launch") || settings.StartupInTray != Checked("startTray"))
                    if (!Program.IsQa) WindowsDesktop.Startup(Checked("launch"), Checked("startTray"));
            }
            catch (Exception e)
            {
                // By this point most settings have been written into the object, but the return
                // skips the startup flags, the store update and the listening restart.
                error.Text = Localization.T("Could not change Windows startup: ") + e.Message;
                return;
            }
            // The startup flags are written only after the Windows change succeeded or was not
            // needed.
            settings.LaunchOnStartup = Checked("launch");
            settings.StartupInTray = Checked("startTray");
            // Hands the edited settings to the store.
            Owner.store.Settings = settings;
            // The polling interval follows the saved minutes; for example, 15 gives a 15-minute
            // interval.
            Owner.poll.Interval = TimeSpan.FromMinutes(settings.CheckMinutes);
            // Switching to offline cancels any sync that is already running.
            if (settings.Offline) Owner.syncCancel?.Cancel();
            // Listening is stopped and started again, with the pause flag cleared, so the saved
            // listening choices take effect.
            await Owner.StopListening();
            Owner.watchPaused = false;
            Owner.StartListening();
            Owner.ConfigureColumns();
            // The dialog closes before the selected message is shown again, and the restart offer
            // comes last, only when the language changed.
            dialog.Close();
            await Owner.ShowSelected();
            if (settings.Language != originalLanguage) await Owner.OfferLanguageRestart();
        }
    }

    /// <summary>
    /// The Email accounts dialog: one card per account with its sync switch and Free choice, and
    /// the default, order and sign-in commands.
    /// </summary>
    private sealed partial class MainContext
    {
        public MainWindow Owner;
        public Window dialog;
        public StackPanel list;

        /// <summary>
        /// Clears the panel and rebuilds every card from a ToList snapshot of the accounts. Each
        /// row gets its own AccountRow, whose handlers call back into this context.
        /// </summary>
        internal void RebuildList()
        {
            list.Children.Clear();
            list.Children.Add(Ui.Text(Localization.T("Your mail accounts"), 24));
            foreach (var account in Owner.accounts.ToList())
            {
                list.Children.Add(Owner.AccountSyncCard(account));
                var row = new AccountRow { account = account, scope = this };
                var actions = new WrapPanel();
                actions.Children.Add(Ui.Button(Localization.T("Properties"), row.Edit));
                actions.Children.Add(Ui.Button(Localization.T("Default"), row.MakeDefault));
                actions.Children.Add(Ui.Button(Localization.T("Move up"), row.MoveUp));
                actions.Children.Add(Ui.Button(Localization.T("Remove"), row.Remove));
                // Offline archives get no sign-in button. The button closes this dialog before
                // AddAccount starts for the existing account.
                if (!account.LocalOnly) actions.Children.Add(Ui.Button(Localization.T("Sign in again"), () => { dialog.Close(); _ = Owner.AddAccount(account); }));
                list.Children.Add(actions);
            }
            // Adding an account also closes this dialog first; the AddAccount task is not awaited.
            list.Children.Add(Ui.Button(Localization.T("Add email account"), () => { dialog.Close(); _ = Owner.AddAccount(); }, true));
            list.Children.Add(Ui.Button(Localization.T("Close"), () => dialog.Close()));
        }

        /// <summary>The account's server settings; AccountEditor saves them while listening is paused.</summary>
        internal async void EditAccount(MailAccount account)
        {
            // The editor is built from the account's current values, and nothing is written until
            // AccountEditor.Save runs.
            var editor = Owner.Dialog(Localization.T("Account properties"), 570, 650, true);
            var form = new AccountEditor
            {
                scope = this, account = account, editor = editor,
                name = Ui.Input(Localization.T("Display name"), account.Name, false),
                reply = Ui.Input(Localization.T("Reply address (optional)"), account.ReplyAddress, false),
                incoming = Ui.Input(Localization.T("Incoming server"), account.ImapHost, false),
                ip = new NumericUpDown { Minimum = 1, Maximum = 65535, Value = account.ImapPort },
                tls = new CheckBox { Content = Localization.T("Incoming requires STARTTLS"), IsChecked = account.ImapStartTls },
                outgoing = Ui.Input(Localization.T("Outgoing server"), account.SmtpHost, false),
                sp = new NumericUpDown { Minimum = 1, Maximum = 65535, Value = account.SmtpPort },
                stls = new CheckBox { Content = Localization.T("Outgoing requires STARTTLS"), IsChecked = account.SmtpStartTls },
                user = Ui.Input(Localization.T("Server username"), account.Username, false),
                smtpUser = Ui.Input(Localization.T("Outgoing username (blank uses incoming username)"), account.SmtpUsername, false),
                copyMode = new ComboBox
                {
                    ItemsSource = new[] { Localization.T("Automatic (recommended)"), Localization.T("My provider saves Sent copies"), Localization.T("Save a client copy after checking") },
                    SelectedIndex = account.SentCopyMode == "server" ? 1 : account.SentCopyMode == "client" ? 2 : 0, IsEnabled = !account.OAuth
                },
                password = Ui.Input(Localization.T("Leave blank to keep saved password"), "", true),
                error = Ui.Text("", 12, Ui.Coral)
            };
            editor.Content = new ScrollViewer { Content = Ui.Column(new Control[]
            {
                Ui.Text(account.Email, 20), form.name, form.reply, form.incoming, form.ip, form.tls, form.outgoing, form.sp, form.stls,
                form.user, form.smtpUser, form.password, Ui.Text(Localization.T("Sent-folder copies"), 12), form.copyMode, form.error,
                Ui.Button(Localization.T("Save account"), form.Save, true)
            }) };
            // The editor is owned by the accounts dialog, which stays open behind it.
            await editor.ShowDialog(dialog);
        }
    }

    private sealed partial class MainContext
    {
        /// <summary>Asks how to remove an account: keep its downloaded mail as an offline archive or delete it locally, optionally revoking Google access.</summary>
        public async Task RemoveAccount(MailAccount account)
        {
            // Keeping the mail as an archive is the default choice.
            var keep = new CheckBox { Content = Localization.T("Keep downloaded mail as an offline archive"), IsChecked = true };
            // The revoke option is shown and ticked only for accounts whose provider is "google"
            // and that are not already local-only.
            var revoke = new CheckBox { Content = Localization.T("Also revoke TORTERIX access at Google"), IsChecked = account.Provider == "google", IsVisible = account.Provider == "google" && !account.LocalOnly };
            var result = Ui.Text("", 12, Ui.Coral); result.TextWrapping = TextWrapping.Wrap;
            var consent = Ui.Text(Localization.T("Untick Keep downloaded mail to remove this account's local messages, drafts, queued mail and learned examples. Shared remote-image cache is cleared. Your saved backups and exports are separate copies. Nothing is deleted from the email host."), 12, Ui.Muted); consent.TextWrapping = TextWrapping.Wrap;
            var confirm = Owner.Dialog(Localization.T("Remove email account"), Localization.Language == "en" ? 600 : 740, 550, true);
            // Sync is cancelled, listening is stopped and the operation gate is held before any
            // change, so no mail work touches the account while it is changed.
            async void Confirm()
            {
                Owner.syncCancel?.Cancel();
                await Owner.StopListening();
                await Owner.operation.WaitAsync(CancellationToken.None, "AccountsDialog");
                try
                {
                    // Open server connections are closed before the account's credentials or data
                    // change.
                    Owner.engine.CloseConnections();
                    if (revoke.IsVisible && revoke.IsChecked == true)
                    {
                        // Revocation while offline throws. The catch shows the message, and the
                        // finally block still releases the gate and restarts listening, so nothing
                        // is removed.
                        if (Owner.settings.Offline) throw new InvalidOperationException(Localization.T("Go online to revoke Google access, or untick revocation and remove it manually from your Google Account connections page."));
                        await Owner.google.Revoke(account, Owner.lifetime.Token);
                    }
                    // Keeping turns the account into a local-only archive: it stops receiving, is
                    // no longer the default, its credential fields are emptied, and " (offline
                    // archive)" is added to its name.
                    if (keep.IsChecked == true) { account.LocalOnly = true; account.Receive = false; account.Default = false; account.Password = account.RefreshToken = account.AccessToken = account.MicrosoftCache = ""; account.Name += " (offline archive)"; }
                    else { await Task.Run(() => Owner.store.DeleteAccountData(account.Id), Owner.lifetime.Token); Owner.accounts.Remove(account); }
                    // Saves the account list, clears the selected folder, closes the confirmation,
                    // redraws the accounts list and refreshes the workspace.
                    Owner.vault.Save(Owner.accounts); Owner.selectedFolder = null; confirm.Close(); RebuildList(); Owner.ShowWorkspace();
                }
                catch (Exception error) { result.Text = error.Message; }
                finally { Owner.operation.Release(); Owner.watchPaused = false; Owner.StartListening(); }
            }
            // Confirm is async void, so the button starts it without awaiting; errors appear in
            // the result text.
            var confirmButton = Ui.Button(Localization.T("Remove account"), Confirm, true);
            confirm.Content = new ScrollViewer { Content = Ui.Column(Ui.Text(Localization.Format("Remove {0} from receiving?", account.Email), 17),
                keep, revoke, consent, Ui.Button(Localization.T("Google Account connections"), () => WindowsDesktop.Open("https://myaccount.google.com/connections")), result,
                confirmButton, Ui.Button(Localization.T("Cancel"), confirm.Close)) };
            // The confirmation dialog is owned by the accounts dialog.
            await confirm.ShowDialog(dialog);
        }
    }

    /// <summary>
    /// Holds the edit form's controls and writes them back to the account on Save.
    /// </summary>
    private sealed class AccountEditor
    {
        public TextBox reply;
        public MailAccount account;
        public TextBox name;
        public TextBox incoming;
        public TextBox outgoing;
        public NumericUpDown ip;
        public NumericUpDown sp;
        public CheckBox tls;
        public CheckBox stls;
        public TextBox user;
        public TextBox smtpUser;
        public ComboBox copyMode;
        public TextBox password;
        public Window editor;
        public TextBlock error;
        public MainContext scope;

        /// <summary>Validates the reply address, then stores the edited settings while listening is paused and refreshes the account list.</summary>
        internal async void Save()
        {
            try
            {
                // An invalid reply address makes Parse throw before listening is paused, and the
                // message appears on the error line.
                if (!string.IsNullOrWhiteSpace(reply.Text)) _ = MimeKit.MailboxAddress.Parse(reply.Text);
                scope.Owner.syncCancel?.Cancel();
                await scope.Owner.StopListening();
                await scope.Owner.operation.WaitAsync(CancellationToken.None, "AccountsDialog");
                try
                {
                    scope.Owner.engine.CloseConnections();
                    account.Name = name.Text ?? "";
                    account.ReplyAddress = reply.Text ?? "";
                    // Host names are trimmed; an empty box stores an empty string.
                    account.ImapHost = incoming.Text?.Trim() ?? "";
                    account.SmtpHost = outgoing.Text?.Trim() ?? "";
                    // Empty port boxes fall back to 993 for incoming and 465 for outgoing.
                    account.ImapPort = (int)(ip.Value ?? 993);
                    account.SmtpPort = (int)(sp.Value ?? 465);
                    account.ImapStartTls = tls.IsChecked == true;
                    account.SmtpStartTls = stls.IsChecked == true;
                    // Only a null Text falls back to the account's email; an empty string is
                    // stored as empty.
                    account.Username = user.Text ?? account.Email;
                    account.SmtpUsername = smtpUser.Text?.Trim() ?? "";
                    // Maps the index back to "server", "client" or "auto", the reverse of the
                    // mapping used when the form was built.
                    account.SentCopyMode = copyMode.SelectedIndex == 1 ? "server" : copyMode.SelectedIndex == 2 ? "client" : "auto";
                    // An empty password box keeps the stored password.
                    if (!string.IsNullOrEmpty(password.Text)) account.Password = password.Text;
                    // The whole account list is saved, not just this account.
                    scope.Owner.vault.Save(scope.Owner.accounts);
                }
                finally { scope.Owner.operation.Release(); scope.Owner.watchPaused = false; scope.Owner.StartListening(); }
                // Reached only when nothing threw, so after a failure the editor stays open with
                // the message shown.
                editor.Close();
                scope.RebuildList();
            }
            catch (Exception failure) { error.Text = failure.Message; }
        }
    }

    /// <summary>
    /// Binds one account to the context for its row of buttons.
    /// </summary>
    private sealed class AccountRow
    {
        public MailAccount account;
        public MainContext scope;

        internal void Edit() => scope.EditAccount(account);

        /// <summary>Makes this account the default one; offline archives cannot be the default.</summary>
        internal void MakeDefault()
        {
            // A local-only account is never made the default.
            if (account.LocalOnly) return;
            // Exactly one account ends up as the default: this one is set true and every other one
            // false.
            foreach (var other in scope.Owner.accounts) other.Default = other == account;
            scope.Owner.vault.Save(scope.Owner.accounts);
            scope.RebuildList();
        }

        internal void MoveUp()
        {
            // IndexOf gives -1 for a missing account and 0 for the first, and neither moves. For
            // example, index 2 is removed and reinserted at 1, then saved and redrawn.
            int index = scope.Owner.accounts.IndexOf(account);
            if (index > 0) { scope.Owner.accounts.RemoveAt(index); scope.Owner.accounts.Insert(index - 1, account); scope.Owner.vault.Save(scope.Owner.accounts); scope.RebuildList(); }
        }

        /// <summary>
        /// The removal dialog is started without awaiting it.
        /// </summary>
        internal void Remove() { scope.RemoveAccount(account); }
    }
}
