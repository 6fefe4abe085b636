/*
 * Builds three code-only pieces of the main window's UI: the animated character notifier overlay,
 * the tabbed settings dialog and the accounts dialog. ShowNotifier replaces any live notifier with
 * a borderless transparent window. A 16 ms DispatcherTimer turns elapsed time into a pose for it,
 * starts its sound once and closes the window when the pose reaches "done". The notifier field
 * points at the live overlay, and a window's Closed handler clears it only while it still points
 * at that window. Settings copies the shared settings object into controls and writes them back on
 * Save; AccountsDialog rebuilds its whole list after every account change.
 */
using Torterix.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace Torterix.Desktop
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// count picks the bubble text. test skips the random character and the desktop hit-test
        /// call, and is also passed to WindowsAudio.Play. A non-null chosen turns on preview mode,
        /// which shows fixed text and ends hiding at zero.
        /// </summary>
        private void ShowNotifier(int count, bool test, Character? chosen)
        {
            // Closing the old overlay runs its Closed handler. The ReferenceEquals check there
            // keeps that cleanup from clearing the window assigned below.
            notifier?.Close();
            // The stopwatch is the animation clock; every tick reads its elapsed milliseconds
            // unless a QA override is set.
            Stopwatch stopwatch = Stopwatch.StartNew();
            Window window = new() { Width = 560, Height = 440, CanResize = false, SystemDecorations = SystemDecorations.None, Background = Brushes.Transparent, TransparencyLevelHint = [WindowTransparencyLevel.Transparent], Topmost = settings.NotifierAlwaysOnTop, ShowInTaskbar = false };
            CharacterRegistry registry = new(); bool preview = chosen != null;
            // Precedence: an explicit choice wins. Next, for a real alert with random notifiers
            // on, ForMail picks from the account email (falling back to "Ada"), the first row's
            // id, the count and the UTC day of year. Otherwise the first character whose Edition
            // matches the saved one is used. First throws if no character matches.
            Character character = chosen ??
                (!test && settings.RandomNotifiers ? registry.ForMail(account?.Email ?? "Ada", rows?.FirstOrDefault()?.Id ?? "", count, DateTime.UtcNow.DayOfYear) :
                registry.Characters.First(c => c.Edition == settings.NotifierEdition));
            // The sound entry is found by the character's File. First throws
            // InvalidOperationException if the catalog has no entry for it.
            NotifierSound sound = CreativeCatalog.NotifySounds.First(s => s.File == character.File);
            CharacterRegistry.Animation animation = new([.. character.Cycles.Values], character.Rhythm, character.Depth);
            // Motion is reduced when the user turned animations off or ReducedMotion reports that
            // the system asks for it.
            double width = 560; bool reduced = !settings.Animations || ReducedMotion();
            int previous = count;
            NotifierStage stage = new(animation, NotifierSpriteCatalog.ColumnInset(character)) { Reduced = reduced, Linked = NotificationWindowLinking(), SpriteFile = CharacterSprite(character)?.FilePath, Width = width, Height = 440 };
            // The bubble ignores pointer input, so only the stage receives clicks and the context
            // menu. Its visibility and position are recomputed on every tick from the current
            // pose.
            Border bubble = new()
            {
                CornerRadius = new CornerRadius(18), Width = 298, Padding = new Thickness(20), IsHitTestVisible = false,
                BorderThickness = new Thickness(1), BorderBrush = new SolidColorBrush(Color.FromRgb(50, 30, 158)),
                Background = new SolidColorBrush(Color.FromRgb(255, 252, 254)),
                Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 17, OffsetY = 9, Opacity = .11 },
                Child = new TextBlock { Text = !preview
                    ? (count == 0 ? T("No new mail. Pete has come to make sure that remains true.") : count == previous ? string.Format(T("{0} new emails"), count) : string.Format(T("Priority inbox: {0} new emails"), count))
                    : T("You have 54 new emails"), TextWrapping = TextWrapping.Wrap, FontWeight = FontWeight.Bold, Foreground = new SolidColorBrush(Color.FromRgb(50, 30, 158)) }
            };
            // A Canvas lets each tick place the bubble absolutely. The bubble is added after the
            // stage, so it draws on top of it.
            window.Content = new Canvas { Children = { stage, bubble } };
            // started flips to true once, when the clock reaches the sound start. It gates both
            // speech and the single audio playback.
            bool started = false;
            WindowsAudio.Playback? audio = null;
            // Local helper that wraps an action as a menu item's click handler.
            MenuItem Item(string header, Action action)
            {
                MenuItem item = new() { Header = header };
                item.Click += (_, _) => action();
                return item;
            }
            // The toggle entries flip a setting and commit it by assigning store.Settings. "Test
            // notifier" re-enters ShowNotifier, which closes this window first. "Choose notifier"
            // closes the overlay before the chooser opens.
            stage.ContextMenu = new ContextMenu
            {
                ItemsSource = new[]
                {
                    Item(Localization.T("Open"), () => { Reveal(); window.Close(); }),
                    Item(Localization.T("Dismiss"), () => window.Close()),
                    Item(Localization.T("Close notifier"), () => window.Close()),
                    Item(Localization.T("Open mail window"), () => { Reveal(); window.Close(); }),
                    Item(Localization.T("Check mail now"), () => CheckMail(null, false)),
                    Item(Localization.T("Test notifier"), () => ShowNotifier(1, true, null)),
                    Item(Localization.T("Random characters"), () => { settings.RandomNotifiers = !settings.RandomNotifiers; store.Settings = settings; }),
                    Item(Localization.T("Notifier sound"), () => { settings.Sound = !settings.Sound; store.Settings = settings; }),
                    Item(Localization.T("Always on top"), () => { settings.NotifierAlwaysOnTop = !settings.NotifierAlwaysOnTop; store.Settings = settings; window.Topmost = settings.NotifierAlwaysOnTop; }),
                    Item(Localization.T("Choose notifier"), () => { window.Close(); ChooseNotifier(); })
                }
            };
            // 16 ms gives roughly 60 updates per second.
            DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(16) };
            void Tick(object? _, EventArgs __)
            {
                // In QA runs a fixed notifierQaMilliseconds value replaces real elapsed time, so a
                // frame can be reproduced.
                double performance = Program.IsQa && notifierQaMilliseconds.HasValue ? notifierQaMilliseconds.Value : stopwatch.Elapsed.TotalMilliseconds;
                bool holds = preview || settings.NotifierAutoHide;
                // The auto-hide delay is clamped to 5–120 seconds and converted to milliseconds: 3
                // becomes 5000 and 300 becomes 120000. A preview passes 0.
                double hide = preview ? 0 : Math.Clamp(settings.NotifierAutoHideSeconds, 5, 120) * 1000;
                double clock = NotifierClock(performance, holds, hide, reduced);
                // Speaking means the seconds elapsed since the character's sound start fall inside
                // the sound's speech window. Example: performance 2500 and SoundStartMs 1000 give
                // 1.5 s, so the character speaks if SpeechStart ≤ 1.5 ≤ SpeechEnd. It also
                // requires that playback has started and spoken sounds are enabled.
                bool speaking = started && performance / 1000 - character.SoundStartMs / 1000 >= sound.SpeechStart &&
                    performance / 1000 - character.SoundStartMs / 1000 <= sound.SpeechEnd && settings.Spoken;
                NotifierPose pose = NotifierPose.At(character, clock, width, 440, reduced, speaking);
                stage.Pose = pose; stage.Time = clock; stage.PerformanceMilliseconds = performance;
                // The stage's state was changed through plain properties, so an explicit redraw is
                // requested.
                stage.Speaking = speaking; stage.Reduced = reduced; ((Visual)stage).InvalidateVisual();
                bubble.IsVisible = pose.Bubble;
                // The bubble sits 290 px left of the character, clamped to [12, max(12, width −
                // 310)], which is [12, 250] for width 560. Examples: X 400 gives 110, X 100 gives
                // 12 and X 700 gives 250. Its top sits 100 px above the character but never above
                // 8.
                Canvas.SetLeft(bubble, Math.Clamp(pose.X - 290, 12, Math.Max(12, width - 310))); Canvas.SetTop(bubble, Math.Max(8, pose.Y - 100));
                // The sound is triggered once the clock reaches 100 ms in reduced mode, otherwise
                // the character's SoundStartMs.
                if (!started && clock >= (reduced ? 100 : character.SoundStartMs))
                {
                    started = true;
                    // Playback needs sound on and no quiet time at the current local time. The
                    // voice file is used when spoken is on, the effects-only file otherwise. A
                    // failure is shown in the status bar and the animation continues; started is
                    // already true, so playback is not retried.
                    if (settings.Sound && !CreativeCatalog.QuietAt(settings, TimeOnly.FromDateTime(DateTime.Now))) try { audio = WindowsAudio.Play(NotificationAudioFile(MediaPath(settings.Spoken ? sound.File : sound.EffectsFile)),
                        settings.Volume, test); } catch (Exception exception) { status.Text = Localization.Format("Notifier sound: {0}", exception.Message); }
                }
                if (!test)
                {
                    // Every frame, real notifiers pass the character's square and the visible
                    // bubble's rectangle to the desktop hit-test call. A hidden bubble is sent as
                    // a default, empty Rect.
                    WindowsDesktop.SetNotifierHitTest(window, new Rect(pose.X, pose.Y, pose.Size, pose.Size),
                        bubble.IsVisible ? new Rect(Canvas.GetLeft(bubble), Canvas.GetTop(bubble), bubble.Width, bubble.Bounds.Height) : default);
                }
                // Closing runs the Closed handler, which stops this timer.
                if (pose.Phase == "done") window.Close();
            }
            timer.Tick += Tick;
            // A left press inside the character's current square opens the mail window and closes
            // the overlay. Presses elsewhere on the stage do nothing here.
            stage.PointerPressed += (_, e) =>
            {
                Point point = e.GetPosition(stage);
                NotifierPose? pose = stage.Pose;
                if (pose != null && new Rect(pose.X, pose.Y, pose.Size, pose.Size).Contains(point) && e.GetCurrentPoint(window).Properties.IsLeftButtonPressed)
                {
                    Reveal(); window.Close();
                }
            };
            // Cleanup order: stopping the timer first keeps Tick from touching a closed window,
            // then the audio and the stage are released.
            window.Closed += (_, __) =>
            {
                timer.Stop();
                audio?.Dispose();
                stage.Dispose();
                // Closing an earlier overlay can finish after a newer one is live.
                // Do not let its stale cleanup drop the current window.
                if (ReferenceEquals(notifier, window)) { notifier = null; notifierRows = []; }
            };
            // The overlay is recorded before it is shown, and the timer starts only after Show, so
            // the first tick runs against a visible window.
            notifier = window;
            window.Show();
            timer.Start();
        }
        /// <summary>
        /// Controls are seeded from settings, and nothing is committed until Save succeeds. The one
        /// exception is hideSeconds, which is bound to settings instead of being copied. initialTab
        /// is compared with the translated tab headers, and the first tab is used when none
        /// matches.
        /// </summary>
        private void Settings(string initialTab)
        {
            // Values captured at open: startupChecked lets Save detect a startup toggle change,
            // and originalLanguage decides whether to offer a restart.
            bool startupChecked = settings.LaunchOnStartup;
            string originalLanguage = settings.Language;
            Window dialog = Dialog(Localization.T("Settings"), 900, 650, true);
            // First throws if the saved language code is not in CreativeCatalog.Languages.
            ComboBox language = new() { ItemsSource = CreativeCatalog.Languages, ItemTemplate = new FuncDataTemplate<AppLanguage>((_, _) => new TextBlock { [!TextBlock.TextProperty] = new Binding("Name") }), SelectedItem = CreativeCatalog.Languages.First(item => item.Code == settings.Language) };
            // Check registers each box under a key and Checked reads it back. Save and the send
            // preview depend on every key used there being registered while the tabs are built; an
            // unknown key throws KeyNotFoundException.
            Dictionary<string, CheckBox> checks = new();
            // Allowed ranges: 3–240 minutes between checks and 0–60 seconds before marking read.
            NumericUpDown minutes = new() { Minimum = 3, Maximum = 240, Value = settings.CheckMinutes };
            NumericUpDown readDelay = new() { Minimum = 0, Maximum = 60, Value = settings.MarkReadDelay };
            NumericUpDown hideSeconds = new() { Minimum = 5, Maximum = 120, [!NumericUpDown.ValueProperty] = new Binding(nameof(UserSettings.NotifierAutoHideSeconds)) { Source = settings }, IsEnabled = settings.NotifierAutoHide };
            Slider volume = new() { Minimum = 0, Maximum = 100, Value = settings.Volume }; Slider typingVolume = new() { Minimum=0,Maximum=100,Value=settings.TypingVolume};
            TextBox start = new TextBox { Text = settings.QuietStart }; TextBox end = new TextBox { Text = settings.QuietEnd }; TextBlock error = Ui.Text("", 12, Ui.Coral);
            CheckBox Check(string key, string title, bool value)
            {
                CheckBox box = new() { Content = Localization.T(title), IsChecked = value };
                checks[key] = box;
                return box;
            }
            bool Checked(string key) => checks[key].IsChecked.GetValueOrDefault();
            Control Labeled(string label, Control control) => Ui.Column(Ui.Text(Localization.T(label), 12, Ui.Muted), control);
            Button signatures = Ui.Button(Localization.T("Signatures"), delegate { SignaturesDialog(dialog, Active?.Id, null); }, false);
            Button aiSpam = Ui.Button(Localization.T("Mail provider and AI Spam Detector settings"), delegate { AiSpamDialog(); }, false);
            CheckBox autoHide = Check("autoHide", "Hide notifier automatically", settings.NotifierAutoHide);
            // The seconds box is enabled or disabled live as the auto-hide box is toggled.
            autoHide.IsCheckedChanged += (object? _, RoutedEventArgs _) => hideSeconds.IsEnabled = autoHide.IsChecked.GetValueOrDefault();
            // A stored SendEffect of "envelope" selects index 1; any other value selects the paper
            // airplane.
            ComboBox sendChoice = new ComboBox { ItemsSource = new[] { Localization.T("Paper airplane"), Localization.T("Envelope") }, SelectedIndex = settings.SendEffect == "envelope" ? 1 : 0 };
            Slider sendVolume = new Slider { Minimum = 0, Maximum = 100, Value = settings.SendVolume }; sendVolume.IsEnabled = settings.SendSound;
            Button pete = Ui.Button(Localization.T("Preview Pete"), delegate { ShowNotifier(1, true, null); }, false);
            Button kim = Ui.Button(Localization.T("Preview Kim"), delegate { AfterDarkSettings(false, true); }, false);
            Button allPardonGuard = Ui.Button(Localization.T("Preview Pardon Guard notifiers"), delegate { AfterDarkSettings(true, false); }, false);
            Button allAfterDark = Ui.Button(Localization.T("Preview After Dark notifiers"), delegate { AfterDarkSettings(false, false); }, false);
            Button protect = Ui.Button(Localization.T("Verification couriers"), delegate { VerificationCourierDialog(); }, false);
            Button library = Ui.Button(Localization.T("Open sound library"), delegate { SoundLibrary(); }, false);
            library.IsEnabled = settings.SendSound;
            // The preview gets a copy of settings made with a with-expression, so unsaved send
            // choices can be heard without touching the saved settings.
            Button sendPreview = Ui.Button(Localization.T("Preview selected send animation"), delegate { PlaySendFeedback(settings with { SendAnimation = Checked("sendAnimation"), SendSound = Checked("sendSound"), SendEffect = sendChoice.SelectedIndex == 1 ? "envelope" : "airplane", SendVolume = (int)sendVolume.Value }); }, false);
            // Save validates quiet hours first and returns without changes if either time fails
            // TimeOnly.TryParse. Next it copies every control into settings and applies any
            // startup change to Windows. Only then does it persist, re-arm polling and listening,
            // close the dialog and refresh the view.
            async void Save()
            {
                if (!TimeOnly.TryParse(start.Text, out _)||!TimeOnly.TryParse(end.Text, out _))
                {error.Text=Localization.T("Enter quiet hours as HH:mm."); return;}
                // An empty language selection falls back to "en".
                settings.Language=(language.SelectedItem as AppLanguage)?.Code??"en";
                // Cleared numeric boxes fall back to 3 minutes, 0 seconds and 20 seconds
                // respectively.
                settings.Offline=Checked("offline");settings.AutomaticImages=Checked("images");settings.SendAnimation=Checked("sendAnimation");settings.SendSound=Checked("sendSound");settings.SendEffect=sendChoice.SelectedIndex==1?"envelope":"airplane";settings.SendVolume=(int)sendVolume.Value;settings.AutoCheck=Checked("auto");settings.CheckOnStartup=Checked("startupCheck");settings.LiveListening=Checked("live");settings.CheckMinutes=(int)(minutes.Value??3);settings.AutoMarkRead=Checked("markRead");settings.MarkReadDelay=(int)(readDelay.Value??0);settings.RequestReceipts=Checked("receipt");settings.Notifier=Checked("notify");settings.NotifierAutoHide=Checked("autoHide");settings.NotifierAutoHideSeconds=(int)(hideSeconds.Value??20);settings.RandomNotifiers=Checked("random");settings.NotifierAlwaysOnTop=Checked("ontop");settings.Animations=Checked("animations");settings.Sound=Checked("sound");settings.Spoken=Checked("spoken");settings.Volume=(int)volume.Value;settings.Quiet=Checked("quiet");settings.QuietHours=Checked("hours");settings.QuietStart=start.Text;settings.QuietEnd=end.Text;settings.Typewriter=Checked("typing");settings.TypingVolume=(int)typingVolume.Value;settings.CloseToTray=Checked("tray");settings.TrayOnlyWhenMinimized=Checked("trayOnly");settings.AutomaticUpdates=Checked("updates");settings.ShortDate=Checked("date");
                // Windows startup is changed only when the launch or background box differs from
                // its saved state; QA runs skip the call. If it throws, the dialog stays open with
                // the message and store.Settings is not assigned.
                try { bool launch=Checked("launch");bool startTray=Checked("startTray");if(startupChecked!=launch||settings.StartupInTray!=startTray){if(!Program.IsQa)WindowsDesktop.Startup(launch,startTray);}}
                catch(Exception exception){error.Text=Localization.T("Could not change Windows startup: ")+exception.Message;return;}
                settings.LaunchOnStartup=Checked("launch");
                settings.StartupInTray=Checked("startTray");
                // Assigning store.Settings is how every change in this file is committed.
                store.Settings=settings;
                // The poll timer takes the new interval right away instead of waiting for a
                // restart.
                poll.Interval=TimeSpan.FromMinutes(settings.CheckMinutes);
                // Switching to offline cancels any sync that is running.
                if(settings.Offline) syncCancel?.Cancel();
                // Listening is fully stopped and awaited before it restarts, so changed listening
                // settings take effect without two listeners overlapping.
                await StopListening();
                watchPaused=false;
                StartListening();
                ConfigureColumns();
                dialog.Close();
                // The dialog closes before the selected message re-renders and before any language
                // restart prompt.
                await ShowSelected();
                if(settings.Language!=originalLanguage) await OfferLanguageRestart();
            }
            TabItem[] tabs =
            [
                new TabItem
                {
                    Header = Localization.T("General"),
                    Content = new ScrollViewer { Content = Ui.Column(
                        Labeled("Language", language),
                        Check("auto", "Automatically check at the chosen interval", settings.AutoCheck),
                        Check("startupCheck", "Check for new email when Torterix starts", settings.CheckOnStartup),
                        Check("live", "Listen for new mail", settings.LiveListening),
                        Labeled("Minutes between automatic checks", minutes),
                        Check("date", "Use short date format", settings.ShortDate),
                        Check("updates", "Check for free program updates", settings.AutomaticUpdates),
                        Check("markRead", "Mark messages read after preview", settings.AutoMarkRead),
                        Labeled("Seconds before marking read", readDelay),
                        Check("offline", "Offline mode", settings.Offline),
                        Check("images", "Load images automatically", settings.AutomaticImages),
                        Check("receipt", "Request read receipts", settings.RequestReceipts)) }
                },
                new TabItem
                {
                    Header = Localization.T("Sending mail"),
                    Content = new ScrollViewer { Content = Ui.Column(
                        Check("sendAnimation", "Show animation after sending", settings.SendAnimation),
                        Labeled("Animation", sendChoice),
                        Check("sendSound", "Play sound after sending", settings.SendSound),
                        Labeled("Sent sound volume", sendVolume),
                        library,
                        sendPreview,
                        signatures,
                        aiSpam) }
                },
                new TabItem
                {
                    Header = Localization.T("Alerts"),
                    Content = new ScrollViewer { Content = Ui.Column(
                        Check("notify", "Character notifier", settings.Notifier),
                        autoHide,
                        Labeled("Seconds before hiding", hideSeconds),
                        Check("random", "Randomize notifier characters", settings.RandomNotifiers),
                        Check("ontop", "Keep notifier above other windows", settings.NotifierAlwaysOnTop),
                        pete, kim, allPardonGuard, allAfterDark, protect) }
                },
                new TabItem
                {
                    Header = Localization.T("Creative"),
                    Content = new ScrollViewer { Content = Ui.Column(
                        Check("animations", "Play small character motions", settings.Animations),
                        Check("sound", "Play character notification sound", settings.Sound),
                        Check("spoken", "Play notifier sound with the character's voice", settings.Spoken),
                        Labeled("Volume", volume),
                        Check("typing", "Typewriter sound while writing", settings.Typewriter),
                        Labeled("Typing volume", typingVolume),
                        Check("quiet", "Quiet mode", settings.Quiet),
                        Check("hours", "Use quiet hours", settings.QuietHours),
                        Labeled("Starts", start),
                        Labeled("Ends", end)) }
                },
                new TabItem
                {
                    Header = Localization.T("Appearance"),
                    Content = new ScrollViewer { Content = Ui.Column(
                        Check("tray", "Keep running when closed", settings.CloseToTray),
                        Check("trayOnly", "Hide only from the taskbar when minimized", settings.TrayOnlyWhenMinimized),
                        Check("launch", "Open when Windows starts", settings.LaunchOnStartup),
                        Check("startTray", "Launch in the background", settings.StartupInTray)) }
                }
            ];
            // Headers are compared in translated form, because initialTab is passed untranslated.
            TabControl tabControl = new() { ItemsSource = tabs, SelectedItem = tabs.FirstOrDefault(t => Equals(t.Header, Localization.T(initialTab))) ?? tabs[0] };
            // When store.Database is null, the footer warns in orange that settings are not being
            // saved.
            StackPanel actions = Ui.Column(Ui.Text(store.Database==null?Localization.T("Private offline storage could not be opened, so settings are not being saved."):Localization.T("Saves and closes"),12,store.Database==null?Ui.OrangeText:Ui.Muted), error, Ui.Button(Localization.T("Save changes"), Save, true));
            // The footer is docked to the bottom and added first, so the tab control fills the
            // remaining space.
            DockPanel.SetDock(actions, Dock.Bottom);
            dialog.Content = new DockPanel { Children = { actions, tabControl } };
            dialog.Show(this);
        }
        /// <summary>
        /// Every account action mutates the shared accounts list, saves it through vault.Save and
        /// then calls Refresh, which redraws the list from scratch.
        /// </summary>
        private void AccountsDialog(Action? setup)
        {
            Window dialog = Dialog(Localization.T("Accounts"), 720.0, 610.0);
            StackPanel list = Ui.Column();
            // The modal editor changes the account object only when Save passes validation. An
            // incoming server, an outgoing server and a username are required.
            async Task Properties(MailAccount account)
            {
                Window editor = Dialog(Localization.T("Account properties"), 570.0, 650.0, true);
                TextBox name = Ui.Input(Localization.T("Display name"), account.Name, false);
                TextBox reply = Ui.Input(Localization.T("Reply address (optional)"), account.ReplyAddress, false);
                TextBox incoming = Ui.Input(Localization.T("Incoming server"), account.ImapHost, false);
                // Ports are limited to the valid TCP range of 1–65535.
                NumericUpDown port = new()
                {
                    Minimum = 1m,
                    Maximum = 65535m,
                    Value = (decimal)account.ImapPort
                };
                TextBox outgoing = Ui.Input(Localization.T("Outgoing server"), account.SmtpHost, false);
                NumericUpDown smtp = new()
                {
                    Minimum = 1m,
                    Maximum = 65535m,
                    Value = (decimal)account.SmtpPort
                };
                TextBox user = Ui.Input(Localization.T("Server username"), account.Username, false);
                TextBox smtpUser = Ui.Input(Localization.T("Outgoing username (blank uses incoming username)"), account.SmtpUsername, false);
                // Mapping: "server" is index 1, "client" is index 2, and anything else is
                // Automatic (0). The choice is locked for OAuth accounts.
                ComboBox copies = new()
                {
                    ItemsSource = new string[3]
                    {
                        Localization.T("Automatic (recommended)"),
                        Localization.T("My provider saves Sent copies"),
                        Localization.T("Save a client copy after checking")
                    },
                    SelectedIndex = (account.SentCopyMode == "server" ? 1 : (account.SentCopyMode == "client" ? 2 : 0)),
                    IsEnabled = !account.OAuth
                };
                // The password box starts empty; leaving it empty keeps the stored password.
                TextBox password = Ui.Input(Localization.T("Leave blank to keep saved password"), "", true);
                CheckBox incomingTls = new()
                {
                    Content = Localization.T("Incoming requires STARTTLS"),
                    IsChecked = account.ImapStartTls
                };
                CheckBox outgoingTls = new()
                {
                    Content = Localization.T("Outgoing requires STARTTLS"),
                    IsChecked = account.SmtpStartTls
                };
                TextBlock error = Ui.Text("", 12.0, Ui.Coral);
                editor.Content = new ScrollViewer { Content = Ui.Column(new Control[]
                {
                    Ui.Text(account.Email, 20.0, null),
                    name,
                    reply,
                    incoming,
                    port,
                    incomingTls,
                    outgoing,
                    smtp,
                    outgoingTls,
                    user,
                    smtpUser,
                    password,
                    Ui.Text(Localization.T("Sent-folder copies"), 12.0, null),
                    copies,
                    Ui.Text(Localization.T("Automatic avoids extra Sent copies with Zoho and Gmail. Use client saving if your provider does not save a copy."), 11.0, Ui.Muted),
                    error,
                    Ui.Button(Localization.T("Save account"), delegate
                    {
                        if (string.IsNullOrWhiteSpace(incoming.Text) || string.IsNullOrWhiteSpace(outgoing.Text) || string.IsNullOrWhiteSpace(user.Text))
                        {
                            error.Text = Localization.T("Enter both servers and the server username.");
                        }
                        else
                        {
                            // A blank display name falls back to the email address.
                            account.Name = (string.IsNullOrWhiteSpace(name.Text) ? account.Email : name.Text);
                            account.ReplyAddress = reply.Text;
                            account.ImapHost = incoming.Text;
                            account.ImapPort = (int)port.Value.GetValueOrDefault();
                            account.ImapStartTls = incomingTls.IsChecked.GetValueOrDefault();
                            account.Username = user.Text.Trim();
                            account.SmtpHost = outgoing.Text;
                            account.SmtpPort = (int)smtp.Value.GetValueOrDefault();
                            account.SmtpStartTls = outgoingTls.IsChecked.GetValueOrDefault();
                            account.SmtpUsername = smtpUser.Text.Trim();
                            account.SentCopyMode = (copies.SelectedIndex == 1 ? "server" : (copies.SelectedIndex == 2 ? "client" : "auto"));
                            // For OAuth accounts a typed password is rejected, and the method
                            // returns before vault.Save, so nothing is persisted.
                            if (password.Text != "")
                            {
                                if (account.OAuth)
                                {
                                    error.Text = Localization.T("This browser-signed account uses Google's shared app security. Replace it with 'Sign in in browser' or an advanced mailbox, not a password.");
                                    return;
                                }

                                // Passwords are truncated to at most 1024 characters.
                                account.Password = ((password.Text.Length > 1024) ? password.Text[..1024] : password.Text);
                            }

                            // The whole list is saved through the vault and the account is cached
                            // in the store. The list behind the editor is then redrawn before the
                            // editor closes.
                            vault.Save(accounts);
                            store.CacheAccount(account);
                            Refresh();
                            editor.Close();
                        }
                    }, true)
                }) };
                await editor.ShowDialog(dialog);
            }
            async Task Remove(MailAccount account)
            {
                // The count is clamped at zero; zero selects the wording that mentions only the
                // password.
                int count = Math.Max(0, await store.MessageCount(account.Id));
                bool confirmed = await Question(Localization.T("Remove account"), Localization.Format("Remove {0}?", account.Email), count == 0 ? Localization.T("The saved password will be removed from this PC.") : Localization.Format("The saved password and the {0} cached local messages for this account will be removed from this PC.", count), Localization.T("Remove"));
                if (confirmed)
                {
                    // The account leaves the list and the vault first. A failed cache removal is
                    // only reported in the status bar, and the account stays removed.
                    accounts.Remove(account);
                    vault.Save(accounts);
                    if (!store.Remove(account.Id))
                    {
                        status.Text = Localization.T("The account was removed, but its local cache could not be updated.");
                    }

                    Refresh();
                }
            }
            // Refresh clears and rebuilds everything. It iterates over a ToList copy of accounts.
            void Refresh()
            {
                list.Children.Clear();
                list.Children.Add(Ui.Text(Localization.T("Your mail accounts"), 24.0, null));
                foreach (MailAccount account in accounts.ToList())
                {
                    list.Children.Add(AccountSyncCard(account));
                    WrapPanel wrapPanel = new();
                    wrapPanel.Children.Add(Ui.Button(Localization.T("Properties"), delegate { _ = Properties(account); }, false));
                    wrapPanel.Children.Add(Ui.Button(Localization.T("Default"), delegate
                    {
                        // Local-only accounts cannot become the default. Otherwise exactly this
                        // account is marked Default and every other account is cleared.
                        if (!account.LocalOnly)
                        {
                            foreach (MailAccount item in accounts)
                            {
                                item.Default = (item == account);
                            }

                            vault.Save(accounts);
                            Refresh();
                        }
                    }, false));
                    wrapPanel.Children.Add(Ui.Button(Localization.T("Move up"), delegate
                    {
                        // The account swaps places with the one above it. At index 0, or if it is
                        // no longer in the list (-1), nothing happens.
                        int index = accounts.IndexOf(account);
                        if (index > 0)
                        {
                            accounts.RemoveAt(index);
                            accounts.Insert(index - 1, account);
                            vault.Save(accounts);
                            Refresh();
                        }
                    }, false));
                    wrapPanel.Children.Add(Ui.Button(Localization.T("Remove"), delegate { _ = Remove(account); }, false));
                    // Re-sign-in is offered only for browser-signed accounts that are not
                    // local-only. It closes this dialog and goes through AddAccount.
                    if (account.OAuth && !account.LocalOnly)
                    {
                        wrapPanel.Children.Add(Ui.Button(Localization.T("Sign in again"), delegate
                        {
                            dialog.Close();
                            AddAccount();
                        }, false));
                    }

                    list.Children.Add(wrapPanel);
                }

                list.Children.Add(Ui.Button(Localization.T("Add email account"), delegate
                {
                    dialog.Close();
                    AddAccount();
                }, true));
                list.Children.Add(Ui.Button(Localization.T("Close"), delegate
                {
                    dialog.Close();
                }, false));
            }
            dialog.Content = new ScrollViewer
            {
                Content = list
            };
            // The list is filled before the dialog is shown.
            Refresh();
            dialog.Show(this);
        }
    }
}
