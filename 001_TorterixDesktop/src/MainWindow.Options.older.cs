/*
 * Builds the tabbed options dialog, the email-accounts dialog, and a QA run that checks the
 * film-based pack preview. Options creates one control per setting, starting from the current
 * settings record. Each Toggle call registers its CheckBox in a shared dictionary under a short
 * key. The save handler reads those keys back into a copy of settings, writes it, applies Windows
 * startup, and may restart for a new language. RunPackFilmQa opens a pack preview and steers
 * playback through packDemoQaSeconds. It waits for the film to publish the expected frames, then
 * records checks, a screenshot and a JSON report in the profile folder.
 */
using Torterix.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace Torterix.Desktop;

public sealed partial class MainWindow
{
    /// <summary>
    /// initialTab is compared with the localized tab headers, so callers must pass the header text
    /// as shown to the user; the empty default skips selection and leaves the control's own default
    /// tab.
    /// </summary>
    private async Task Options(string initialTab = "")
    {
        // Non-English layouts get a wider dialog (800 instead of 660), which leaves room for
        // longer translated labels.
        var dialog = Dialog(Localization.T("TORTERIX options"), Localization.Language == "en" ? 660 : 800, 630, true);
        // Every Toggle below stores its CheckBox here under a key, and the save handler reads the
        // same keys with the indexer. A key that exists in only one place makes save throw
        // KeyNotFoundException, which ends in the generic "Could not save options." message.
        var checks = new Dictionary<string, CheckBox>();
        // The spinner limits input to 1–60. Save clamps again and uses 5 when Value is null,
        // because NumericUpDown.Value is a nullable decimal.
        var minutes = new NumericUpDown { Value = settings.CheckMinutes, Minimum = 1, Maximum = 60, Width = 100, HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Left };
        // Same pattern as the interval: range 0–60 here, and save uses 10 when the box is left
        // empty.
        var readDelay = new NumericUpDown { Value = settings.MarkReadDelay, Minimum = 0, Maximum = 60, Width = 100, HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Left };
        // Slider values are doubles. Save clamps them to 0–100 and casts to int, which truncates:
        // 42.7 is stored as 42.
        var volume = new Slider { Minimum = 0, Maximum = 100, Value = settings.Volume };
        var typingVolume = new Slider { Minimum = 0, Maximum = 100, Value = settings.TypingVolume };
        // The quiet-hour boxes keep the stored text as typed. Save only trims it, and uses 22:00
        // or 07:00 only when Text is null.
        var start = Ui.Input(Localization.T("Quiet start HH:mm"), settings.QuietStart);
        var end = Ui.Input(Localization.T("Quiet end HH:mm"), settings.QuietEnd);
        // The discard starts ManageSignatures without awaiting it, so the options dialog stays
        // usable while that flow runs.
        var signature = Ui.Button(Localization.T("Manage signatures…"), () => _ = ManageSignatures(), false);
        var mail = Ui.Column(
            Toggle(checks,"offline", Localization.T("Work offline"), settings.Offline),
            Toggle(checks,"images", Localization.T("Show external email images automatically"), settings.AutomaticImages),
            Ui.Text(Localization.T("Pictures download when you open a message and stay saved on this PC for offline reading. Turn this off to choose Show images yourself."), 12, Ui.Muted),
            Toggle(checks,"auto", Localization.T("Check for mail automatically"), settings.AutoCheck),
            Ui.Button(Localization.T("AI Spam Guardian…"), () => _ = AiGuardianDialog()),
            Ui.Text(Localization.T("Fallback interval in minutes"), 13),
            minutes,
            Toggle(checks, "startupCheck", Localization.T("Check mail when TORTERIX opens"), settings.CheckOnStartup),
            Toggle(checks,"live", Localization.T("Listen for new Inbox mail while running in the background"), settings.LiveListening),
            Toggle(checks,"markRead", Localization.T("Mark displayed messages as read"), settings.AutoMarkRead),
            Ui.Text(Localization.T("Mark read delay in seconds"), 13),
            readDelay,
            Toggle(checks, "receipt", Localization.T("Request read receipts (recipient chooses whether to reply)"), settings.RequestReceipts)
        );
        // The starting value is clamped before it is assigned, so a stored 300 shows as 120 and a
        // stored 0 shows as 5. The box is editable only while auto-hide is on.
        var hideSeconds = new NumericUpDown { Value = Math.Clamp(settings.NotifierAutoHideSeconds, 5, 120), Minimum = 5, Maximum = 120, Width = 100, HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Left, IsEnabled = settings.NotifierAutoHide };
        var autoHide = Toggle(checks, "autoHide", Localization.T("Automatically dismiss new-mail notifiers"), settings.NotifierAutoHide);
        // Keeps the seconds box's enabled state matched to the checkbox after the dialog opens;
        // the initializer above only covers the first state.
        autoHide.IsCheckedChanged += (_, _) => hideSeconds.IsEnabled = autoHide.IsChecked == true;
        var notifier = Ui.Column(
            autoHide,
            Ui.Text(Localization.T("Off by default: your delivery stays until you open mail or dismiss it. Extra display time after the entrance (seconds):"), 12, Ui.Muted),
            hideSeconds,
            Toggle(checks,"notify", Localization.T("Show the selected animal on new mail"), settings.Notifier),
            Toggle(checks,"random", Localization.T("Random character from the selected edition"), settings.RandomNotifiers),
            Toggle(checks,"ontop", Localization.T("Keep notifiers above other windows"), settings.NotifierAlwaysOnTop),
            Toggle(checks,"animations", Localization.T("Animate character performances"), settings.Animations),
            Toggle(checks,"sound", Localization.T("Play notifier sounds"), settings.Sound),
            Toggle(checks,"spoken", Localization.T("Include the spoken comedy greeting"), settings.Spoken),
            Ui.Text(Localization.T("Notifier volume"), 13),
            volume,
            Toggle(checks,"quiet", Localization.T("Quiet mode"), settings.Quiet),
            Toggle(checks,"hours", Localization.T("Quiet hours"), settings.QuietHours),
            start,
            end,
            Ui.Button(Localization.T("Test notifier"), () => _ = Notify())
        );
        // Each Insert at index 0 goes in front of the previous one. The final top-to-bottom order
        // is therefore the reverse: sound chooser, verification courier, After Dark, Superheroes,
        // Hollywood Scandals, then the auto-hide toggle.
        notifier.Children.Insert(0, Ui.Button("Hollywood Scandals pack…", PreviewScandalPack));
        notifier.Children.Insert(0, Ui.Button(Localization.T("Superheroes pack…"), PreviewSuperheroPack));
        notifier.Children.Insert(0, Ui.Button(Localization.T("After Dark · cosplay collection…"), () => _ = PreviewAfterDarkPack()));
        notifier.Children.Insert(0, Ui.Button(Localization.T("Verification code courier…"), () => _ = VerificationCodeCourierDialog()));
        notifier.Children.Insert(0, Ui.Button(Localization.T("Choose notification sound…"), () => _ = ChooseCustomSound()));
        var composing = Ui.Column(
            Toggle(checks,"typing", Localization.T("Mechanical typewriter sounds while composing"), settings.Typewriter),
            Ui.Text(Localization.T("Typing volume"), 13),
            typingVolume,
            Ui.Text(Localization.T("Signature"), 13),
            signature,
            Ui.Text(Localization.T("Typing sounds play locally and are never added to your message.\nGreeting sounds and voice notes are sent only when attached."), 12, Ui.Muted)
        );
        var sendVolume = new Slider { Minimum = 0, Maximum = 100, Value = settings.SendVolume };
        // Only the stored value "envelope" selects index 1. Any other value, including an empty
        // one, shows the paper airplane, and save writes "paperplane" for every index except 1.
        var sendChoice = new ComboBox { ItemsSource = new[] { Localization.T("Paper airplane"), Localization.T("Flying envelope") }, SelectedIndex = settings.SendEffect == "envelope" ? 1 : 0 };
        var sendEffects = Ui.Column(
            Ui.Text(Localization.T("Give your hello a little send-off."), 22, null),
            Toggle(checks, "sendAnimation", Localization.T("Play a send animation"), settings.SendAnimation),
            Ui.Text(Localization.T("SEND EFFECT"), 11, Ui.Muted),
            sendChoice,
            Toggle(checks, "sendSound", Localization.T("Play the paper-fold and swoosh sound"), settings.SendSound),
            Ui.Text(Localization.T("Send sound volume"), 13),
            sendVolume,
            Ui.Button(Localization.T("Preview send effect"), PreviewSendEffect),
            Ui.Text(Localization.T("These effects play on your computer. They are never added to your email. Quiet mode and quiet hours also silence the swoosh. Reduced-motion settings simplify the animation.\n\nThe effect marks entering Outbox; delivery status still comes from your mail server."), 12, Ui.Muted)
        );
        // Starts from the saved preference. Outside QA, it is replaced by the state reported by
        // WindowsDesktop, so the checkbox reflects the real sign-in setting; if that query throws,
        // the saved value stays.
        var startupChecked = settings.LaunchOnStartup;
        if (!Program.IsQa) try { startupChecked = WindowsDesktop.StartupEnabled(); } catch { }
        var windows = Ui.Column(
            Ui.Text(Localization.T("Ready when Windows starts."), 24, null),
            Toggle(checks, "launch", Localization.T("Launch TORTERIX when I sign in to Windows"), startupChecked),
            Toggle(checks, "startTray", Localization.T("Start quietly in the tray beside the Windows clock"), settings.StartupInTray),
            Toggle(checks, "tray", Localization.T("Keep receiving in the background when the window closes"), settings.CloseToTray),
            Toggle(checks, "trayOnly", Localization.T("Show only the small tray icon when minimized"), settings.TrayOnlyWhenMinimized),
            Ui.Text(Localization.T("Click the TORTERIX icon beside the Windows clock to reopen your inbox. It may be under the small up arrow. Right-click it and choose Exit TORTERIX to stop background mail checks. Startup applies to your Windows account only."), 13, Ui.Muted)
        );
        var advanced = Ui.Column(
            Toggle(checks, "updates", Localization.T("Download verified updates in the background"), settings.AutomaticUpdates),
            Toggle(checks,"date", Localization.T("Use short received dates"), settings.ShortDate),
            Ui.Text(Localization.T("Messages, attachments, contacts and drafts are saved in the local mail file.\nPasswords and sign-ins use Windows account encryption.\n\nEmail scripts and frames are blocked. Automatic external images can be switched off in Mail.\nRead receipts are never returned automatically."), 12, Ui.Muted),
            Ui.Button(Localization.T("Open Windows default mail-app settings"), () => WindowsDesktop.Open("ms-settings:defaultapps?registeredAppUser=TORTERIX Native"))
        );
        // Wrapping is set only on TextBlocks that are direct children of the Mail, Send effects,
        // Windows and Advanced columns. Texts nested deeper are not affected.
        foreach (var text in mail.Children.Concat(sendEffects.Children).Concat(windows.Children).Concat(advanced.Children).OfType<TextBlock>()) text.TextWrapping = TextWrapping.Wrap;
        var language = LanguagePicker();
        var languagePage = Ui.Column(
            Ui.Text(Localization.T("Language"), 22, null),
            language,
            Ui.Text(Localization.T("Your language applies after restarting TORTERIX. Emails and personal folder names stay unchanged."), 13, Ui.Muted)
        );
        // Captured before any edit so that, after saving, a changed language can be detected and
        // trigger a restart.
        var originalLanguage = settings.Language;
        var tabs = new TabControl
        {
            ItemsSource = new[]
            {
                new TabItem { Header = Localization.T("Mail"), Content = new ScrollViewer { Content = mail } },
                new TabItem { Header = Localization.T("Notifiers"), Content = new ScrollViewer { Content = notifier } },
                new TabItem { Header = Localization.T("Writing"), Content = new ScrollViewer { Content = composing } },
                new TabItem { Header = Localization.T("Send effects"), Content = new ScrollViewer { Content = sendEffects } },
                new TabItem { Header = Localization.T("Language"), Content = languagePage },
                new TabItem { Header = Localization.T("Windows & tray"), Content = new ScrollViewer { Content = windows } },
                new TabItem { Header = Localization.T("Advanced"), Content = new ScrollViewer { Content = advanced } }
            }
        };
        // FirstOrDefault yields null when no header matches, which clears the selection instead of
        // throwing.
        if (initialTab.Length > 0)
            tabs.SelectedItem = tabs.Items.OfType<TabItem>().FirstOrDefault(item => Equals(item.Header, initialTab));
        // Errors must not be hidden below the fold while the tabs scroll.
        var error = Ui.Text("", 12, Ui.Coral); error.TextWrapping = TextWrapping.Wrap;
        // The save handler clears the old error, needs at least one stored account, builds the
        // updated record, and persists it. It then applies startup, refreshes the background,
        // closes the dialog, and finally restarts or signals a state change. Any exception along
        // the way leaves the dialog open with the error text.
        var save = Ui.Button(Localization.T("Save options"), async () =>
        {
            try
            {
                error.Text = "";
                // With zero accounts, the handler shows guidance and jumps to the Mail tab using
                // the same localized header lookup; that tab always exists, so First cannot fail
                // here.
                var allAccounts = await store.ReadAccounts(profile);
                if (allAccounts.Count <= 0)
                {
                    error.Text = Localization.T("Add one account from “Manage Email Accounts” to choose an edition.");
                    tabs.SelectedItem = tabs.Items.OfType<TabItem>().First(item => Equals(item.Header, Localization.T("Mail")));
                    return;
                }
                // The with-expression copies every field not listed from the current settings.
                // StartMinimized is restated unchanged. Edition takes the first Gallery account's
                // Id, and First throws if that list is empty; the outer catch turns this into the
                // save error. Language comes from the selected ComboBoxItem's Tag, normalized,
                // falling back to "en" when the Tag is null.
                var updated = settings with
                {
                    Edition = Gallery.Accounts.First().Id,
                    CheckMinutes = (int)Math.Clamp(minutes.Value ?? 5, 1, 60),
                    RequestReceipts = checks["receipt"].IsChecked == true,
                    Offline = checks["offline"].IsChecked == true,
                    AutomaticImages = checks["images"].IsChecked == true,
                    AutoCheck = checks["auto"].IsChecked == true,
                    CheckOnStartup = checks["startupCheck"].IsChecked == true,
                    LiveListening = checks["live"].IsChecked == true,
                    AutoMarkRead = checks["markRead"].IsChecked == true,
                    LaunchOnStartup = checks["launch"].IsChecked == true,
                    Notifier = checks["notify"].IsChecked == true,
                    RandomNotifiers = checks["random"].IsChecked == true,
                    NotifierAlwaysOnTop = checks["ontop"].IsChecked == true,
                    CloseToTray = checks["tray"].IsChecked == true,
                    StartMinimized = settings.StartMinimized,
                    StartupInTray = checks["startTray"].IsChecked == true,
                    TrayOnlyWhenMinimized = checks["trayOnly"].IsChecked == true,
                    Animations = checks["animations"].IsChecked == true,
                    Sound = checks["sound"].IsChecked == true,
                    Spoken = checks["spoken"].IsChecked == true,
                    Typewriter = checks["typing"].IsChecked == true,
                    SendAnimation = checks["sendAnimation"].IsChecked == true,
                    SendSound = checks["sendSound"].IsChecked == true,
                    SendEffect = sendChoice.SelectedIndex == 1 ? "envelope" : "paperplane",
                    AutomaticUpdates = checks["updates"].IsChecked == true,
                    ShortDate = checks["date"].IsChecked == true,
                    Quiet = checks["quiet"].IsChecked == true,
                    QuietHours = checks["hours"].IsChecked == true,
                    Volume = (int)Math.Clamp(volume.Value, 0, 100),
                    TypingVolume = (int)Math.Clamp(typingVolume.Value, 0, 100),
                    SendVolume = (int)Math.Clamp(sendVolume.Value, 0, 100),
                    QuietStart = start.Text?.Trim() ?? "22:00",
                    QuietEnd = end.Text?.Trim() ?? "07:00",
                    MarkReadDelay = (int)Math.Clamp(readDelay.Value ?? 10, 0, 60),
                    Language = Localization.Normalize(((ComboBoxItem)language.SelectedItem!).Tag?.ToString() ?? "en"),
                    NotifierAutoHide = checks["autoHide"].IsChecked == true,
                    NotifierAutoHideSeconds = (int)Math.Clamp(hideSeconds.Value ?? 20, 5, 120)
                };
                // Writing is skipped in exactly one case: preserveSoundSelections is true and both
                // Spoken and Notifier are off. For example, preserve on with Notifier on still
                // writes, and preserve off always writes.
                if (!(preserveSoundSelections && !updated.Spoken && !updated.Notifier)) await store.WriteNative(updated);
                // When preserveSoundSelections is set, the in-memory settings keep their earlier
                // values and take only the new Language; otherwise the whole updated record
                // replaces them.
                settings = preserveSoundSelections ? settings with { Language = updated.Language } : updated;
                // QA runs compare window preferences with settings instead of touching Windows
                // startup. A failed SetStartup only adds a notice, because the settings were
                // already written.
                if (Program.IsQa) QaWindowPreferencesAgreeWithSettings();
                else { try { WindowsDesktop.SetStartup(settings.LaunchOnStartup, profile); } catch { notices.Add(Localization.T("Windows startup could not be changed. Your other settings were saved.")); } }
                // Reloads the generated background bitmap so a new image shows without reopening
                // the window, but only when Enabled reports it as available.
                if (Enabled(Generated("background"))) Background.Source = new global::Avalonia.Media.Imaging.Bitmap(Generated("background"));
                // The dialog closes before a possible restart, so the restart does not run with
                // the modal still open.
                dialog.Close();
                if (settings.Language != originalLanguage) await RestartForLanguageChange();
                // Runs after the language restart is awaited; the two flags are passed as given.
                HandleStateChange(true, false);
            }
            catch { error.Text = Localization.T("Could not save options."); }
        }, true);
        // Row 0 ("*") gives the tabs all spare height. The error line and the save button size to
        // content, so they stay visible below the scrolling tab content.
        var root = new Grid
        {
            RowDefinitions = new RowDefinitions("*,Auto,Auto"),
            RowSpacing = 10
        };
        root.Children.Add(tabs);
        Grid.SetRow(error, 1);
        root.Children.Add(error);
        Grid.SetRow(save, 2);
        root.Children.Add(save);
        dialog.Content = root;
        await dialog.ShowDialog(this);
    }
    /// <summary>
    /// The rows are built by MainContext, which receives this window, the dialog and the list
    /// panel. RebuildList fills the panel before it is wrapped in a ScrollViewer and shown modally.
    /// </summary>
    private async Task AccountsDialog()
    {
        var dialog = Dialog(Localization.T("Email accounts"), 730, 590, true);
        var list = new StackPanel { Spacing = 12 };
        new MainContext { Owner = this, dialog = dialog, list = list }.RebuildList();
        dialog.Content = new ScrollViewer { Content = list };
        await dialog.ShowDialog(this);
    }
    /// <summary>
    /// Results go through Check. Each screenshot name is appended to images, and both lists are
    /// copied into pack-film-report.json at the end.
    /// </summary>
    private async Task RunPackFilmQa(List<string> checks, List<string> images)
    {
        // ShowPackPreview for the first hero preview sets packPreviewWindow; the null-forgiving
        // read depends on that call having opened it.
        var pack = HeroPreviews[0];
        ShowPackPreview(pack, true, false);
        var demo = packPreviewWindow!;
        // Single throws if the preview holds no AfterDarkSprite or more than one, so the run fails
        // early when the layout differs.
        var actor = demo.GetVisualDescendants().OfType<AfterDarkSprite>().Single();
        var film = actor.Film ?? throw new InvalidOperationException("The full-motion Vela film is missing.");
        // Timing must be 2–20 seconds long with at least two frames.
        Check(film.FrameCount >= 2 && film.DurationMilliseconds >= 2000 && film.DurationMilliseconds <= 20000, "The native player reads complete animation timing");
        // The buffer size check is independent of FrameCount, so it holds for long films too.
        Check(film.PixelBufferBytes < 29_000_000, "The player owns at most three bounded HD pixel buffers, independent of frame count");
        Check(actor.Height == 300 && actor.Width == 220, "The film character uses the smaller desktop size in its real demo");
        // Destination maps the film into the 220×300 sprite box. A top of at least 15.9 accepts a
        // 16-pixel headroom with room for floating-point rounding.
        var filmBounds = film.Destination(new Rect(0, 0, actor.Width, actor.Height));
        Check(filmBounds.Top >= 15.9 && filmBounds.Bottom <= actor.Height && filmBounds.Left >= 0 && filmBounds.Right <= actor.Width, "Complete frames fit inside the player with sixteen pixels of headroom");

        // Collects frame hashes; a changing picture yields distinct entries.
        var hashes = new HashSet<string>();
        var process = global::System.Diagnostics.Process.GetCurrentProcess();
        var memoryBefore = process.PrivateMemorySize64;
        var uiTicks = 0;
        // A 15 ms dispatcher timer counts UI-thread ticks during decoding. The later check for
        // more than 20 ticks shows the UI thread kept running.
        var heartbeat = new global::Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(15) };
        heartbeat.Tick += (_, _) => uiTicks++;
        heartbeat.Start();
        // The finally block stops the heartbeat, closes any preview still open, and clears the
        // seek override, even when a Check or wait throws midway.
        try
        {
            // Each sample expects frame floor(seconds × 30), clamped to 0…FrameCount−1. For
            // example, 4.2 s expects frame 126, but with 100 frames it expects 99.
            foreach (var seconds in new[] { 0.0, 1.2, 2.4, 4.2, 6.5, 9.0 })
            {
                // Setting packDemoQaSeconds pins playback to a chosen time; the short delay gives
                // the player a chance to pick it up before waiting.
                packDemoQaSeconds = seconds;
                await Task.Delay(110);
                await WaitForQaWork(() => film.PublishedFrame == Math.Min(film.FrameCount - 1, Math.Max(0, (int)Math.Floor(seconds * 30))), $"The native film reaches {seconds} seconds");
                demo.UpdateLayout();
                // UpdateLayout runs before hashing, so the hash covers the frame that was just
                // published.
                hashes.Add(FilmFrameHash());
            }
            // Six samples must produce at least five distinct hashes, which allows one repeat,
            // such as two late times clamped to the same last frame.
            Check(hashes.Count >= 5, "The character displays full changing video frames");
            Check(film.PublishedFrame == film.FrameCount - 1, "The final video pose holds instead of looping or disappearing");
            Check(Math.Abs(actor.Bounds.Bottom - demo.Height) < 1, "The film control rests at the ordinary taskbar stage");
            var screen = Screens.ScreenFromWindow(demo) ?? Screens.Primary;
            // Position is in device pixels, so Height is multiplied by RenderScaling before
            // comparing the window's bottom with the working area, allowing a 2-pixel difference.
            Check(screen is not null && Math.Abs(demo.Position.Y + demo.Height * demo.RenderScaling - screen.WorkingArea.Bottom) < 2,
                "The actual notifier window sits directly above the Windows taskbar");

            // Five replays alternate between an early and a late seek. This confirms that seeking
            // back restarts near frame 0 and that a full decode pass ends with Decoding false each
            // time.
            for (var repeat = 0; repeat < 5; repeat++)
            {
                packDemoQaSeconds = 0.10;
                await Task.Delay(110);
                await WaitForQaWork(() => film.PublishedFrame is >= 0 and <= 1, $"Replay seeks back to the beginning {repeat}");
                packDemoQaSeconds = 7.8;
                await Task.Delay(110);
                await WaitForQaWork(() => film.PublishedFrame > 200 && !film.Decoding, $"Replay decodes through the performance {repeat}");
            }
            // Turning Animations off must make the player hold frame 0. The flag is restored right
            // after so the realtime replay below animates.
            settings.Animations = false;
            await Task.Delay(120);
            await WaitForQaWork(() => film.PublishedFrame == 0, "Reduced motion holds a complete steady video frame");
            settings.Animations = true;
            // Clearing the override hands timing back to the real clock before the demo's own
            // Replay button is clicked.
            packDemoQaSeconds = null;
            demo.GetVisualDescendants().OfType<Button>().Single(button => Equals(button.Content, "Replay performance"))
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            var realtime = global::System.Diagnostics.Stopwatch.StartNew();
            var playedFrames = new HashSet<int>();
            // Samples the published frame every 20 ms for 2.2 s and counts distinct values.
            while (realtime.ElapsedMilliseconds < 2200)
            {
                await Task.Delay(20);
                playedFrames.Add(film.PublishedFrame);
            }
            // The target is the film's frames per second, capped at 30. For example, 150 frames
            // over 5000 ms gives 30, so 30 distinct frames are needed.
            Check(playedFrames.Count >= Math.Min(30.0, film.FrameCount * 1.0 / film.DurationMilliseconds * 1000.0), "Realtime playback advances smoothly through actual video frames");
            Check(uiTicks > 20, "The UI dispatcher remains responsive while decoding and replaying HD frames");
            Check(film.DecodeError == null, "All requested video frames decode without errors");
            await NativeQa.Capture(demo, profile, "hd-film-desktop", 2);
            images.Add("hd-film-desktop.png");
            demo.GetVisualDescendants().OfType<Button>().Single(button => Equals(button.Content, "Close demo"))
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // Closing through the demo's button must also end decoding, and the wait shows the
            // dispatcher stayed free while it stopped.
            await WaitForQaWork(() => !film.Decoding, "Closing the notifier cancels its decoding worker without blocking the UI");
            // Also requires the preview field to be cleared and the store and outbox to be empty.
            Check(packPreviewWindow is null && store.Count == 0 && store.Outbox().Count == 0, "Film QA uses no customer messages and sends no mail");
            // The report is written only after every check above has passed without throwing,
            // which is why passed is fixed at true.
            File.WriteAllText(Path.Combine(profile, "pack-film-report.json"), Json.Write(new
            {
                passed = true,
                checks,
                frameCount = film.FrameCount,
                playbackDurationMilliseconds = film.DurationMilliseconds,
                pixelBufferBytes = film.PixelBufferBytes,
                height = actor.Height,
                width = actor.Width,
                filmTopY = filmBounds.Top,
                uiThreadTicksDuringDecode = uiTicks,
                realtimeFramesRead = playedFrames.Count,
                privateMemoryBeforeBytes = memoryBefore,
                privateMemoryAfterBytes = global::System.Diagnostics.Process.GetCurrentProcess().PrivateMemorySize64,
                distinctScreenshotFrames = hashes.Count,
                images,
                revertedToPlaceholder = false,
                sendsMessages = false
            }));
        }
        finally { heartbeat.Stop(); packPreviewWindow?.Close(); packDemoQaSeconds = null; }
    }
}
