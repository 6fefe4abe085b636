/*
 * Builds two modal windows for the main window: a preferences dialog and an email-account manager.
 * The preferences dialog copies the shared settings object into controls and keeps each check box
 * in a keyed dictionary. Nothing is written back until Save, which checks the quiet-hour times,
 * updates Windows startup, writes the settings to the store, restarts listening and refreshes the
 * view. The account manager lists each account with action buttons and redraws the list after
 * every change. Its property editor normalizes the server fields and tests incoming, then
 * outgoing, connections before it stores the password and the account list.
 */
namespace Torterix.Desktop;

using Torterix.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Microsoft.Data.Sqlite;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Channels;
using Color = Avalonia.Media.Color;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// An async void wrapper, so it can be used where a void callback is expected; callers cannot
    /// await it, and an exception from the Task version is not returned to them.
    /// </summary>
    async void ShowSettings(string initialTab = "General")
    {
        await ShowSettingsAsync(initialTab);
    }
    async Task ShowSettingsAsync(string initialTab = "General")
    {
        // Maps a short key to each check box so the preview and Save handlers can read a box by
        // key; ordinal comparison means the key strings must match exactly, and a key read before
        // it is registered throws KeyNotFoundException.
        var checks = new Dictionary<string, CheckBox>(StringComparer.Ordinal);
        // Registers the box under its key, replacing any earlier box with that key, and returns it
        // so a call can sit inside Children.Add.
        CheckBox Add(string key, string title, bool value)
        {
            var b = new CheckBox { Content = Localization.T(title), IsChecked = value };
            checks[key] = b;
            return b;
        }
        // A null (indeterminate) IsChecked counts as false.
        bool Checked(string key) => checks[key].IsChecked == true;
        var dialog = Dialog(Localization.T("Settings"), 820, 680, true);
        dialog.Padding = new Thickness(16, 16, 16, 16);
        var language = new ComboBox { ItemsSource = Localization.Languages, SelectedItem = Localization.LanguageFor(settings.Language) };
        var preferences = new StackPanel();
        // These boxes are created and registered first but placed in the panel further down, so
        // later code can already refer to checks[...] by key.
        Add("offline", "Offline mode", settings.Offline);
        Add("images", "Show remote images automatically", settings.AutomaticImages);
        Add("sendAnimation", "Play send animation", settings.SendAnimation);
        Add("sendSound", "Play send sound", settings.SendSound);
        Add("ontop", "Keep notification window above other programs", settings.NotifierAlwaysOnTop);
        Add("animations", "Enable notification animations", settings.Animations);
        Add("sound", "Play a notification sound", settings.Sound);
        Add("spoken", "Speak a notification summary", settings.Spoken);
        Add("quiet", "Quiet mode", settings.Quiet);
        Add("hours", "Use quiet hours", settings.QuietHours);
        Add("typing", "Typewriter sounds", settings.Typewriter);
        Add("tray", "Close button keeps checking in the background", settings.CloseToTray);
        Add("trayOnly", "Hide from the taskbar while checking", settings.TrayOnlyWhenMinimized);
        Add("launch", "Start TORTERIX when I sign in to Windows", settings.LaunchOnStartup);
        Add("startTray", "Keep checking quietly without opening", settings.StartupInTray);
        // The range is 5 to 300 seconds; the field starts enabled only when auto-hide was already
        // saved as on.
        var hideSeconds = new NumericUpDown
        {
            Minimum = 5,
            Maximum = 300,
            Value = settings.NotifierAutoHideSeconds,
            IsEnabled = settings.NotifierAutoHide,
            Watermark = Localization.T("Seconds")
        };
        var autoHide = Add("autoHide", "Hide notification window automatically", settings.NotifierAutoHide);
        // The Click handler only runs on later user clicks, which is why the initial enabled state
        // is set in the initializer above.
        autoHide.Click += (_, _) => hideSeconds.IsEnabled = autoHide.IsChecked == true;
        preferences.Children.Add(language);
        preferences.Children.Add(checks["offline"]); preferences.Children.Add(checks["images"]); preferences.Children.Add(checks["sendAnimation"]); preferences.Children.Add(checks["sendSound"]);
        // Only a saved SendEffect of "envelope" selects index 1; any other value, including an
        // unknown one, shows the airplane.
        var sendChoice = new ComboBox { ItemsSource = new[] { Localization.T("Flying airplane"), Localization.T("Flying envelope") }, SelectedIndex = settings.SendEffect == "envelope" ? 1 : 0 };
        preferences.Children.Add(Ui.Text(Localization.T("Send animation"), 12));
        preferences.Children.Add(sendChoice);
        var sendVolume = new Slider { Minimum = 0, Maximum = 100, Value = settings.SendVolume };
        preferences.Children.Add(sendVolume);
        // The `with` expression builds a separate settings copy holding the unsaved send choices,
        // so the preview plays them without changing the stored settings; a slider value of 42.7
        // is cast to 42.
        var previewSend = Ui.Button(Localization.T("Preview send feedback"), () => PlaySendFeedback(settings with
        {
            SendAnimation = Checked("sendAnimation"),
            SendSound = Checked("sendSound"),
            SendEffect = sendChoice.SelectedIndex == 1 ? "envelope" : "airplane",
            SendVolume = (int)sendVolume.Value
        }));
        preferences.Children.Add(previewSend);
        preferences.Children.Add(Add("notify", "Show the notification window for new mail", settings.Notifier));
        preferences.Children.Add(checks["ontop"]); preferences.Children.Add(checks["animations"]); preferences.Children.Add(checks["sound"]);
        preferences.Children.Add(checks["spoken"]); preferences.Children.Add(checks["quiet"]); preferences.Children.Add(checks["hours"]);
        preferences.Children.Add(checks["typing"]); preferences.Children.Add(checks["tray"]); preferences.Children.Add(checks["trayOnly"]);
        preferences.Children.Add(checks["launch"]); preferences.Children.Add(checks["startTray"]);
        preferences.Children.Add(Add("updates", "Install updates automatically", settings.AutomaticUpdates));
        preferences.Children.Add(checks["autoHide"]);
        preferences.Children.Add(hideSeconds);
        // When the subscription does not allow random notifiers, the box is shown unchecked and
        // disabled, even if the saved value is true; Save then leaves the saved value unchanged.
        var randomAllowed = Subscription.IsCurrentTrial(subscriptionChecked);
        preferences.Children.Add(Add("random", "Choose a different notifier window each time", settings.RandomNotifiers && randomAllowed));
        var notifierPreview = Ui.Button(Localization.T("Preview"), () => ShowNotifier(1, true));
        preferences.Children.Add(notifierPreview);
        checks["random"].IsEnabled = randomAllowed;
        var hours = Ui.Button(Localization.T("Notifier time: Any day · All hours →"), () => AfterDarkSettings(false, true));
        preferences.Children.Add(hours);
        var after5 = Ui.Button(Localization.T("After 5: Weekdays · 5 PM onward →"), () => AfterDarkSettings(true, false));
        preferences.Children.Add(after5);
        var custom = Ui.Button(Localization.T("Custom notifier schedule…"), () => AfterDarkSettings(false, false));
        preferences.Children.Add(custom);
        var verificationCourier = Ui.Button(Localization.T("Verification code courier →"), () => VerificationCourierDialog());
        preferences.Children.Add(verificationCourier);
        // For the Premium tier, the count of accounts in use is appended before the whole string
        // goes through Localization.T.
        preferences.Children.Add(new TextBlock
        {
            Text = Localization.T("Verification codes update these buttons, copy automatically and hide the message. Premium adds account-specific settings; Ultimate supports every account.") +
                Localization.T(subscriptionChecked.Tier == SubscriptionTier.Premium ? $" {subscriptionChecked.VerificationAccounts.Count} of 5 premium account courier settings in use." : ""),
            TextWrapping = TextWrapping.Wrap,
            Foreground = Ui.Muted,
            FontSize = 13
        });
        var soundLibrary = Ui.Button(Localization.T("Notification sound library →"), () => SoundLibrary());
        preferences.Children.Add(soundLibrary);
        preferences.Children.Add(new TextBlock
        {
            Text = Localization.T(subscriptionChecked.Tier == SubscriptionTier.Ultimate
                ? "Ultimate can import up to 5 replaceable new-mail sounds, 20 MB each. Preview, play or choose one from the notification window."
                : "Ultimate can import replaceable new-mail sounds. Preview owned sounds and choose the ringtone you like most."),
            TextWrapping = TextWrapping.Wrap,
            Foreground = Ui.Muted,
            FontSize = 13
        });
        // The width follows the main window's current Width minus 48, not the width of the dialog.
        var after5Image = new TextBlock
        {
            Text = Localization.T("Enable weekdays from 5 PM and add a message-making picture for every new-mail notification interval."),
            TextWrapping = TextWrapping.Wrap,
            Width = Width - 48,
            Foreground = Ui.Muted,
            FontSize = 13
        };
        preferences.Children.Add(after5Image);
        preferences.Children.Add(Add("markRead", "Mark mail read only after reading", settings.AutoMarkRead));
        preferences.Children.Add(Ui.Text(Localization.T("How long to read a message before marking it read (seconds)"), 13));
        var readDelay = new NumericUpDown { Minimum = 0, Maximum = 120, Value = settings.MarkReadDelay };
        preferences.Children.Add(readDelay);
        preferences.Children.Add(Add("receipt", "Ask for read receipts only when I choose", settings.RequestReceipts));
        preferences.Children.Add(Ui.Text(Localization.T("Sound and animation volume"), 13));
        var volume = new Slider { Minimum = 0, Maximum = 100, Value = settings.Volume };
        preferences.Children.Add(volume);
        preferences.Children.Add(Ui.Text(Localization.T("Typewriter volume"), 13));
        var typingVolume = new Slider { Minimum = 0, Maximum = 100, Value = settings.TypingVolume };
        preferences.Children.Add(typingVolume);
        preferences.Children.Add(Ui.Text(Localization.T("Intervals below may ask the mail server for changes. Turn Offline mode on to avoid account requests."), 12, Ui.Muted));
        // These three boxes go straight into the dictionary instead of through Add, with the same
        // effect: Save reads them by the keys "startupCheck", "live" and "auto".
        preferences.Children.Add(checks["startupCheck"] = new CheckBox { Content = Localization.T("Check at startup"), IsChecked = settings.CheckOnStartup });
        preferences.Children.Add(checks["live"] = new CheckBox { Content = Localization.T("Listen for a lower-load change alert"), IsChecked = settings.LiveListening });
        preferences.Children.Add(checks["auto"] = new CheckBox { Content = Localization.T("Check while open"), IsChecked = settings.AutoCheck });
        preferences.Children.Add(Ui.Text(Localization.T("Listening check interval (minutes)"), 13));
        var minutes = new NumericUpDown { Minimum = 1, Maximum = 60, Value = settings.CheckMinutes };
        preferences.Children.Add(minutes);
        // Built once from the box state and the saved start and end; it does not update while the
        // user edits. For example, with the box on and both times "22:00", it reads "active all
        // day".
        var interruptions = Checked("hours") && settings.QuietStart == settings.QuietEnd
            ? Localization.T("Quiet Hours are active all day.")
            : Checked("hours") ? Localization.Format("Quiet Hours are active from {0} to {1}.", settings.QuietStart, settings.QuietEnd) : Localization.T("Quiet Hours are off.");
        preferences.Children.Add(new TextBlock { Text = interruptions, TextWrapping = TextWrapping.Wrap, Foreground = Ui.Muted, FontSize = 12 });
        preferences.Children.Add(new TextBlock { Text = Localization.T("Sounds, speech and animations stay silent during quiet hours and quiet mode. Mail is still checked and mailbox folders are marked read if that automatic setting is on.\nA temporary download interruption now checks again about a minute after the connection recovers."), TextWrapping = TextWrapping.Wrap, Foreground = Ui.Muted, FontSize = 12 });
        var scheduleHelp = new TextBlock { Text = Localization.T("Mail checking should stay in Account setup. Use the buttons below to decide when notifier messages can appear."), TextWrapping = TextWrapping.Wrap, Foreground = Ui.Muted, FontSize = 12 };
        preferences.Children.Add(scheduleHelp);
        preferences.Children.Add(Ui.Text(Localization.T("Message date display"), 14));
        preferences.Children.Add(Add("date", "Show short dates", settings.ShortDate));
        // Export and import buttons are shown only when Plus is true.
        var exportMail = Ui.Button(Localization.T("Export all local mail →"), ExportMail);
        exportMail.IsVisible = Plus;
        preferences.Children.Add(exportMail);
        var importMail = Ui.Button(Localization.T("Import local mail →"), ImportMail);
        importMail.IsVisible = Plus;
        preferences.Children.Add(importMail);
        var simpleFilters = Ui.Button(Localization.T("Filter messages → offline and 2×/day IMAP"), SimpleRulesDialog);
        preferences.Children.Add(simpleFilters);
        preferences.Children.Add(new TextBlock { Text = Localization.T("Import rules and safely review spam or newsletter examples downloaded within ten MB. Installing also needs exactly three confirmations, a countdown and “confirm install AI”. It cannot delete mail, unsubscribe, contact senders or write to your mail server."), TextWrapping = TextWrapping.Wrap, Foreground = Ui.Muted, FontSize = 12 });
        var aiSpam = Ui.Button(Localization.T("Smart spam and unwanted mail review →"), () => AiSpamDialog());
        preferences.Children.Add(aiSpam);
        var userPreferencesPanel = preferences;
        var signatures = Ui.Button(Localization.T("Edit signatures"), () => SignaturesDialog(dialog, Active?.Id));
        preferences.Children.Add(signatures);
        // Keeps the saved launch-on-startup value from before editing, so Save can tell whether
        // the user changed it.
        var startupChecked = settings.LaunchOnStartup;
        // Only a General tab exists; initialTab is localized and compared with the tab headers,
        // and if nothing matches, the first tab is selected.
        var tabs = new TabControl { MinHeight = 430 };
        tabs.Items.Add(new TabItem { Header = Localization.T("General"), Content = new ScrollViewer { Content = userPreferencesPanel } });
        tabs.SelectedItem = tabs.Items.OfType<TabItem>().FirstOrDefault(t => Equals(t.Header, Localization.T(initialTab))) ?? tabs.Items[0];
        // MaxLength 5 fits an HH:mm time such as "07:30".
        var start = new TextBox { Text = settings.QuietStart, MaxLength = 5 };
        var end = new TextBox { Text = settings.QuietEnd, MaxLength = 5 };
        var quiet = new StackPanel { Children = { new TextBlock { Text = Localization.T("Silent hours start"), FontSize = 13 }, start, new TextBlock { Text = Localization.T("Silent hours end"), FontSize = 13 }, end } };
        var error = new TextBlock { Foreground = Ui.Coral };
        quiet.Children.Add(error);
        // The quiet-hours panel is added after the tab was built; the ScrollViewer holds this same
        // panel object, so it still appears at the end.
        preferences.Children.Add(quiet);
        preferences.Children.Add(Ui.Button(Localization.T("Restore preferences to recommended defaults"), RestoreRecommendedSettings));
        // The language code when the dialog opened, compared at the end of Save to decide whether
        // to offer a restart.
        var original = language.SelectedItem as AppLanguage;
        var originalLanguage = original?.Code ?? settings.Language;
        var submit = Ui.Button(Localization.T("Save settings"), async () =>
        {
            // Both fields must parse with TimeOnly.TryParse; "25:00", for example, fails, shows
            // the error, and nothing is saved.
            if (!TimeOnly.TryParse(start.Text, out var _) || !TimeOnly.TryParse(end.Text, out var _))
            {
                error.Text = Localization.T("Enter quiet hours as HH:mm.");
                return;
            }
            // With no language selected, "en" is saved.
            settings.Language = (language.SelectedItem as AppLanguage)?.Code ?? "en";
            settings.Offline = Checked("offline"); settings.AutomaticImages = Checked("images"); settings.SendAnimation = Checked("sendAnimation"); settings.SendSound = Checked("sendSound"); settings.SendEffect = sendChoice.SelectedIndex == 1 ? "envelope" : "airplane"; settings.SendVolume = (int)sendVolume.Value; settings.AutoCheck = Checked("auto"); settings.CheckOnStartup = Checked("startupCheck"); settings.LiveListening = Checked("live");
            // An empty NumericUpDown gives null, which falls back to 3 minutes and a 0 second read
            // delay; decimal values are truncated by the int cast.
            settings.CheckMinutes = (int)(minutes.Value ?? 3); settings.AutoMarkRead = Checked("markRead"); settings.MarkReadDelay = (int)(readDelay.Value ?? 0); settings.RequestReceipts = Checked("receipt");
            settings.Notifier = Checked("notify");
            settings.NotifierAutoHide = Checked("autoHide");
            settings.NotifierAutoHideSeconds = (int)(hideSeconds.Value ?? 20);
            // RandomNotifiers is overwritten only when the box is enabled and subscription
            // features are available; otherwise the earlier value is kept.
            if (checks["random"].IsEnabled && HasSubscriptionFeatures) settings.RandomNotifiers = Checked("random");
            settings.NotifierAlwaysOnTop = Checked("ontop"); settings.Animations = Checked("animations"); settings.Sound = Checked("sound");
            settings.Spoken = Checked("spoken");
            settings.Volume = (int)volume.Value;
            // The start and end text is stored exactly as typed, since it has already passed the
            // TimeOnly check.
            settings.Quiet = Checked("quiet"); settings.QuietHours = Checked("hours"); settings.QuietStart = start.Text; settings.QuietEnd = end.Text;
            settings.Typewriter = Checked("typing"); settings.TypingVolume = (int)typingVolume.Value;
            settings.CloseToTray = Checked("tray"); settings.TrayOnlyWhenMinimized = Checked("trayOnly");
            settings.AutomaticUpdates = Checked("updates");
            settings.ShortDate = Checked("date");
            // Startup registration runs before LaunchOnStartup and StartupInTray are assigned. On
            // failure the handler returns with an error and store.Settings is not written,
            // although the fields above were already changed on the settings object in memory.
            try
            {
                // The startup change is applied only when either box differs from its saved value;
                // StartupInTray still holds the old value at this point, and QA runs skip the
                // call.
                if (startupChecked != Checked("launch") ||
                    settings.StartupInTray != Checked("startTray"))
                {
                    if (!Program.IsQa)
                        WindowsDesktop.Startup(
                            Checked("launch"),
                            Checked("startTray"));
                }
            }
            catch (Exception e)
            {
                error.Text = Localization.T("Could not change Windows startup: ") + e.Message;
                return;
            }
            settings.LaunchOnStartup = Checked("launch");
            settings.StartupInTray = Checked("startTray");
            // After the settings are stored, the poll timer takes the new interval; for example, 3
            // becomes a 3 minute interval.
            store.Settings = settings;
            poll.Interval = TimeSpan.FromMinutes(settings.CheckMinutes);
            // Going offline cancels any sync that is running.
            if (settings.Offline) syncCancel?.Cancel();
            // Listening is stopped, unpaused and started again so the new interval and
            // live-listening choice take effect.
            await StopListening();
            watchPaused = false;
            StartListening();
            ConfigureColumns();
            dialog.Close();
            // The dialog closes before the view refresh; a language restart is offered last, and
            // only if the code changed.
            await ShowSelected();
            if (settings.Language != originalLanguage) await OfferLanguageRestart();
        });
        // The star column takes the note, and the Auto column fits the Save button at the right.
        var footer = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        footer.Children.Add(new TextBlock { Text = Localization.T("Changes are saved when you click Save settings."), Foreground = Ui.Muted, FontSize = 12, VerticalAlignment = VerticalAlignment.Center });
        Grid.SetColumn(submit, 1);
        footer.Children.Add(submit);
        // The tabs fill the star row, and the footer keeps its natural height below them.
        var content = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };
        content.Children.Add(tabs);
        Grid.SetRow(footer, 1);
        content.Children.Add(footer);
        dialog.Content = content;
        await dialog.ShowDialog(this);
    }

    /// <summary>
    /// An async void wrapper around ShowAccountManagerAsync, for the same reason as ShowSettings.
    /// </summary>
    async void ShowAccountManager()
    {
        await ShowAccountManagerAsync();
    }
    async Task ShowAccountManagerAsync()
    {
        var dialog = Dialog(Localization.T("Manage email accounts"), 640, 510, true);
        // Assigned when the dialog content is built at the end; RebuildList uses list!, so it must
        // not run before that assignment.
        Avalonia.Controls.StackPanel? list = null;
        // Edits the live MailAccount object. Typed values are written to it before any test, so a
        // failed test leaves them changed in memory but not stored.
        async Task EditProperties(MailAccount account)
        {
            var editor = Dialog(Localization.T("Account properties"), 570, 650, true);
            var name = Ui.Input(Localization.T("Display name"), account.Name, false);
            var reply = Ui.Input(Localization.T("Reply address (optional)"), account.ReplyAddress, false);
            var incoming = Ui.Input(Localization.T("Incoming server"), account.ImapHost, false);
            var outgoing = Ui.Input(Localization.T("Outgoing server"), account.SmtpHost, false);
            // Both port fields are limited to 1 to 65535.
            var ip = new NumericUpDown { Minimum = 1, Maximum = 65535, Value = account.ImapPort };
            var sp = new NumericUpDown { Minimum = 1, Maximum = 65535, Value = account.SmtpPort };
            var user = Ui.Input(Localization.T("Server username"), account.Username, false);
            var smtpUser = Ui.Input(Localization.T("Outgoing username (blank uses incoming username)"), account.SmtpUsername, false);
            // A saved mode of "server" maps to index 1 and "client" to index 2; anything else
            // shows Automatic. The choice is locked for OAuth accounts.
            var copyMode = new ComboBox
            {
                ItemsSource = new[] { Localization.T("Automatic (recommended)"), Localization.T("My provider saves Sent copies"), Localization.T("Save a client copy after checking") },
                SelectedIndex = account.SentCopyMode == "server" ? 1 : account.SentCopyMode == "client" ? 2 : 0
            };
            copyMode.IsEnabled = !account.OAuth;
            // A blank password keeps the saved one.
            var password = Ui.Input(Localization.T("Leave blank to keep saved password"), "", true);
            var tls = new CheckBox { Content = Localization.T("Incoming requires STARTTLS"), IsChecked = account.ImapStartTls };
            var stls = new CheckBox { Content = Localization.T("Outgoing requires STARTTLS"), IsChecked = account.SmtpStartTls };
            var error = Ui.Text("", 12, Ui.Coral);
            editor.Content = new ScrollViewer { Content = Ui.Column([Ui.Text(account.Email, 20), name, reply, incoming, ip, tls, outgoing, sp, stls, user, smtpUser, password,
                Ui.Text(Torterix.Core.Localization.T("Sent-folder copies"), 12), copyMode,
                Ui.Text(Torterix.Core.Localization.T("Automatic avoids extra Sent copies with Zoho and Gmail. Use client saving if your provider does not save a copy."), 11, Ui.Muted),
                error, Ui.Button(Localization.T("Save account"), async () =>
            {
                account.Name = name.Text ?? "";
                account.ReplyAddress = reply.Text ?? "";
                account.ImapHost = incoming.Text ?? "";
                // An empty port field falls back to 993 for incoming and 587 for outgoing.
                account.ImapPort = (int)(ip.Value ?? 993);
                account.ImapStartTls = tls.IsChecked == true;
                account.SmtpHost = outgoing.Text ?? "";
                account.SmtpPort = (int)(sp.Value ?? 587);
                account.SmtpStartTls = stls.IsChecked == true;
                account.Username = user.Text ?? "";
                account.SmtpUsername = smtpUser.Text ?? "";
                account.SentCopyMode = copyMode.SelectedIndex == 1 ? "server" : copyMode.SelectedIndex == 2 ? "client" : "auto";
                // Normalize runs on a temporary account holding only the server fields. Six of
                // them are copied back, but the STARTTLS flags are not. The normalized values are
                // then written back to the inputs so the user sees what will be tested.
                var cleaned = new MailAccount { ImapHost = account.ImapHost, ImapPort = account.ImapPort, SmtpHost = account.SmtpHost, SmtpPort = account.SmtpPort, Username = account.Username, SmtpUsername = account.SmtpUsername, ImapStartTls = account.ImapStartTls, SmtpStartTls = account.SmtpStartTls }.Normalize();
                account.ImapHost = cleaned.ImapHost; account.ImapPort = cleaned.ImapPort; account.SmtpHost = cleaned.SmtpHost; account.SmtpPort = cleaned.SmtpPort; account.Username = cleaned.Username; account.SmtpUsername = cleaned.SmtpUsername;
                (incoming.Text, ip.Value, outgoing.Text, sp.Value, user.Text, smtpUser.Text) =
                    (account.ImapHost, account.ImapPort, account.SmtpHost, account.SmtpPort, account.Username, account.SmtpUsername);
                // Blank input with no saved password stops here; blank input with a saved password
                // reuses the saved one below.
                if (((password.Text?.Length ?? 0) == 0 && account.Password.Length == 0))
                {
                    error.Text = Localization.T("Enter a saved password."); return;
                }
                if (((password.Text?.Length ?? 0) == 0))
                    password.Text = account.Password;
                var verifying = Ui.Text("", 12, Ui.Muted);
                ((StackPanel)error.Parent!).Children.Add(verifying);
                var verifiedAccount = account;
                var passwordText = password.Text ?? account.Password;
                // The account leaves MailMaintenance.Watching while it is being tested and is
                // added back on each failure and on success.
                MailMaintenance.Watching.Remove(account);
                var verifyCancel = new CancellationTokenSource();
                // Closing the editor cancels any test still running.
                editor.Closed += (_, _) => verifyCancel.Cancel();
                var imap = await Task.Run(() => MailProtocols.TestImap(account.Username, passwordText, account.ImapHost, account.ImapPort, account.ImapStartTls, account.OAuth, tokens, verifyCancel.Token));
                if (!imap.Success)
                {
                    error.Text = Localization.T("Receiving failed: ") + imap.Error; verifying.Text = ""; MailMaintenance.Watching.Add(account); return;
                }
                // The message depends only on whether the reply address is non-empty and contains
                // '@'.
                verifying.Text = account.ReplyAddress.Length == 0 || !account.ReplyAddress.Contains('@') ? Localization.T("Testing sending with your login…") : Localization.T("Testing sending without real mail…");
                var smtp = await Task.Run(async () =>
                {
                    var t = await MailProtocols.TestSmtp(account.SmtpUsername, passwordText, account.SmtpHost, account.SmtpPort, account.SmtpStartTls, account.OAuth, tokens, verifyCancel.Token);
                    // If the first outgoing test fails and the reply address looks like an address
                    // and differs from the outgoing username (ignoring case), the test is retried
                    // with the reply address as the login.
                    if (!t.Success && account.ReplyAddress.Length > 0 && account.ReplyAddress.Contains('@') &&
                        !string.Equals(account.ReplyAddress, account.SmtpUsername, StringComparison.OrdinalIgnoreCase))
                        t = await MailProtocols.TestSmtp(account.ReplyAddress, passwordText, account.SmtpHost, account.SmtpPort, account.SmtpStartTls, account.OAuth, tokens, verifyCancel.Token);
                    return t;
                });
                if (!smtp.Success)
                {
                    error.Text = Localization.T("Sending failed: ") + smtp.Error; verifying.Text = ""; MailMaintenance.Watching.Add(account); return;
                }
                // The password is stored in the vault only after both the incoming and outgoing
                // tests pass.
                await vault.AuthenticateAndStorePasswordAsync(verifiedAccount, passwordText);
                // At most seven folder names are listed; with 9 folders the toast shows seven
                // names plus ", ..." and the count 9.
                var names = string.Join(", ", imap.Folders.Take(7));
                if (imap.Folders.Count > 7)
                    names += ", ...";
                // A new account is added to the list only if it is not already there, then the
                // whole list is stored.
                if (!accounts.Contains(verifiedAccount)) accounts.Add(verifiedAccount);
                await StoreAccountsAsync();
                editor.Close();
                MailMaintenance.Watching.Add(verifiedAccount);
                MailMaintenance.Clear(verifiedAccount);
                accountCombo.SelectedItem = verifiedAccount;
                ShowToastForSeconds(Localization.Format("Verified {0} folders: {1}.", imap.Folders.Count, names), 8);
                await ShowSelected();
                RebuildList();
            }, true)]) };
            await editor.ShowDialog(dialog);
        }

        // Asks whether to keep local mail, then either deletes the local data or removes the
        // account while keeping an archive, clearing the UI state tied to it.
        async Task RemoveAccountAsync(MailAccount account)
        {
            // The dialog is 600 wide for English and 740 for any other UI language.
            var confirm = Dialog(Localization.T("Remove email account"), Localization.Language == "en" ? 600 : 740, 550, true);
            var keep = new CheckBox { Content = Localization.T("Keep downloaded mail as an offline archive"), IsChecked = true };
            // The revoke option is shown only for non-local accounts whose Provider is "google",
            // and is ticked by default for them.
            var revoke = new CheckBox
            {
                Content = Localization.T("Also revoke TORTERIX access at Google"),
                IsChecked = account.Provider == "google",
                IsVisible = account.Provider == "google" && !account.LocalOnly
            };
            var result = Ui.Text("", 12, Ui.Coral);
            result.TextWrapping = TextWrapping.Wrap;
            var note = Ui.Text(Localization.T("Untick Keep downloaded mail to remove this account's local messages, drafts, queued mail and learned examples. Shared remote-image cache is cleared. Your saved backups and exports are separate copies. Nothing is deleted from the email host."), 12, Ui.Muted);
            note.TextWrapping = TextWrapping.Wrap;
            var remove = Ui.Button(Localization.T("Remove account"), async () =>
            {
                // Either call may return null, and ?? turns that into a success message. The first
                // path deletes local account data; the second removes the account but keeps its
                // archive.
                if (!keep.IsChecked.GetValueOrDefault())
                    result.Text = await AccountDeletion.RemoveAsync(store, account) ?? Localization.T("Local account data and remote-image cache were removed.");
                else
                    result.Text = await AccountRemoval.RemoveKeepingArchiveAsync(
                        account,
                        store,
                        accounts,
                        vault,
                        revoke.IsChecked == true,
                        t => revocationTokens = t,
                        actual => {
                            // Runs for the removed account. If the current view shows it, the list
                            // state is reset; otherwise the current sort is applied again. Its
                            // label positions, navigation state and watch entry are dropped, and
                            // the account picker moves to another item.
                            var pinned = selected?.Account == actual;
                            if (pinned && selected is not null) RestoreListState(null);
                            labelPositions.Remove(actual.Email);
                            NavigationState.Forget(actual.Email);
                            MailMaintenance.Watching.Remove(actual);
                            if (!pinned && selected?.SortField is { } field) SetSort(field, selected.SortAscending);
                            if (accountCombo.SelectedItem == actual) accountCombo.SelectedItem = accountCombo.Items.FirstOrDefault(item => !ReferenceEquals(item, actual));
                        })
                    ?? Localization.T("This account was removed from receiving. Local archived mail was kept.");
                // Because of the ?? fallbacks above, Text is never null here, so the dialog closes
                // only when a call returns an empty string; any message keeps it open and reloads
                // the data.
                if (result.Text is null or "") confirm.Close();
                else
                {
                    await LoadAsync();
                    await ShowSelected();
                    RebuildList();
                }
            }, true);
            confirm.Content = new ScrollViewer { Content = Ui.Column([
                Ui.Text(Localization.Format("Remove {0} from receiving?", account.Email), 17),
                keep,
                revoke,
                note,
                Ui.Button(Localization.T("Google Account connections"), () => WindowsDesktop.Open("https://myaccount.google.com/connections")),
                result,
                remove,
                Ui.Button(Localization.T("Cancel"), () => confirm.Close()) ])};
            await confirm.ShowDialog(dialog);
        }

        // Clears and rebuilds every row from a snapshot of accounts, so handlers that reorder or
        // change the list do not disturb this loop.
        void RebuildList()
        {
            list!.Children.Clear();
            list.Children.Add(Ui.Text(Localization.T("Your mail accounts"), 24));
            foreach (var account in accounts.ToList())
            {
                list.Children.Add(AccountSyncCard(account));
                var actions = new Avalonia.Controls.WrapPanel();
                // The Task from EditProperties is not awaited; the editor runs as its own modal
                // dialog.
                actions.Children.Add(Ui.Button(Localization.T("Properties"), () => EditProperties(account)));
                actions.Children.Add(Ui.Button(Localization.T("Default"), () =>
                {
                    // Local-only accounts cannot be made the default; otherwise exactly this
                    // account gets Default = true and the list is saved.
                    if (account.LocalOnly) return;
                    foreach (var item in accounts) item.Default = item == account;
                    vault.Save(accounts);
                    RebuildList();
                }));
                actions.Children.Add(Ui.Button(Localization.T("Move up"), () =>
                {
                    // Swaps the account with the one above it; the first account (index 0) does
                    // not move.
                    var i = accounts.IndexOf(account); if (i > 0)
                    {
                        accounts.RemoveAt(i); accounts.Insert(i - 1, account); vault.Save(accounts); RebuildList();
                    }
                }));
                actions.Children.Add(Ui.Button(Localization.T("Remove"), () => _ = RemoveAccountAsync(account)));
                // Only accounts that are not local-only can sign in again; the manager closes
                // before AddAccount runs with the existing account.
                if (!account.LocalOnly) actions.Children.Add(Ui.Button(Localization.T("Sign in again"), () =>
                {
                    dialog.Close(); AddAccount(account);
                }));
                list.Children.Add(actions);
            }
            list.Children.Add(Ui.Button(Localization.T("Add email account"), () =>
            {
                dialog.Close(); AddAccount(null);
            }, true));
            list.Children.Add(Ui.Button(Localization.T("Close"), () => dialog.Close()));
        }
        // The list is assigned inside the initializer, so the RebuildList call that follows sees a
        // non-null panel.
        dialog.Content = new ScrollViewer { Content = list = Ui.Column([]) };
        RebuildList();
        await dialog.ShowDialog(this);
    }
}
