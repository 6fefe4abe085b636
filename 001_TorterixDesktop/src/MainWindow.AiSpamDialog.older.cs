/*
 * Builds and shows the modal AI Spam Guardian settings window, with tabs for protection settings,
 * recent detections and sender controls. Only one copy can be open: a second call brings the open
 * window forward and can switch it to the Recent detections tab. The options stored when the
 * window opens are kept. If the window closes without a successful Save changes, those options are
 * written back to the store whenever the store's current options differ from them. Tab changes
 * refresh the history and the ban and trust lists. On close, the accounts are reloaded only if the
 * profile and view are unchanged.
 */
using Torterix.Core;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Rendering;
using Avalonia.Styling;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Runtime.InteropServices;
using MailKit;
using MimeKit;

namespace Torterix.Desktop;

public sealed partial class MainWindow
{
    /// <summary>Settings for the local spam model that checks new mail:
    /// strength, notice behaviour, automatic reply and which accounts it covers.</summary>
    public async Task AiSpamDialog()
    {
        // A non-null window reference means the dialog is already open, so the call reuses that
        // window and returns without building a new one.
        if (aiSpamSettingsWindow is not null)
        {
            // A request for the "recent" section switches the open window to tab index 1, Recent
            // detections.
            if (aiSpamOpenSection == "recent" && aiSpamTabs is not null)
                aiSpamTabs.SelectedIndex = 1;
            // The section is reset after each use so that a later plain open starts on the
            // Protection tab.
            aiSpamOpenSection = "protection";
            aiSpamSettingsWindow.Activate();
            return;
        }
        // This stays null until it is assigned further down; the tab handler invokes it through ?.
        // so an early call does nothing.
        Action? refreshAll = null;
        // This flag is set to true first thing in the Closed handler.
        bool dialogGone = false;
        // This is set once Save changes has stored the form, so closing keeps the saved options.
        bool saved = false;
        // The profile generation is captured here so that the Closed handler can tell whether the
        // profile changed while the dialog was open.
        var generation = profileGeneration;
        // Snapshot of the stored options. The form fields are filled from it, and an unsaved close
        // restores it.
        var original = store.AiSpamOptions;
        var dialog = Dialog(Localization.T("AI Spam Guardian"), 1080, 800, false);
        dialog.MinWidth = 820; dialog.MinHeight = 580;
        FitCreativeWindow(dialog, 1080, 800);
        // The window is forced to the light theme so that its fixed pale background and ink
        // colours stay readable under a dark app theme.
        dialog.RequestedThemeVariant = ThemeVariant.Light;
        dialog.Background = global::Avalonia.Media.Brush.Parse("#F5F8F3");
        dialog.Foreground = SpamInk;
        // The window is registered before it is built so that a second call during construction
        // also finds it.
        aiSpamSettingsWindow = dialog;
        // Three rows: a 105-pixel header, the tab area filling the remaining space, and a 62-pixel
        // footer for the save and close buttons.
        var root = new Grid { RowDefinitions = new RowDefinitions("105,*,62"), Background = dialog.Background };
        var head = new Grid { ColumnDefinitions = new ColumnDefinitions("74,*,Auto"), Margin = new Thickness(24, 20) };
        head.Children.Add(new Border { Width = 58, Height = 58, CornerRadius = new CornerRadius(17), Background = SpamPale,
            Child = new AiSpamRobotBadge(), VerticalAlignment = VerticalAlignment.Center });
        var title = Ui.Column(SpamText(Localization.T("YOUR PRIVATE INBOX GUARDIAN"), 9, SpamMuted), SpamText(Localization.T("A little clever. A lot less spam."), 26),
            SpamText(Localization.T("Local detection, a reply you control, and a firm ‘not today’."), 12, SpamMuted));
        title.Spacing = 4; Grid.SetColumn(title, 1); head.Children.Add(title);
        var preview = SpamButton(Localization.T("Preview detection"), () => SpamPreview(), false);
        preview.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(preview, 2); head.Children.Add(preview); root.Children.Add(head);
        var enabled = new CheckBox { Content = Localization.T("Enable AI Spam Guardian"), IsChecked = original.Enabled };
        AutomationProperties.SetName(enabled, Localization.T("Enable AI Spam Guardian"));
        var replies = new CheckBox { Content = Localization.T("Send my automatic reply"), IsChecked = original.ReplyEnabled };
        AutomationProperties.SetName(replies, Localization.T("Send my automatic reply"));
        var animation = new CheckBox { Content = Localization.T("Show the playful detection notice"), IsChecked = original.Animations };
        // The slider shows a 0–100 strength that AiSpamStrength.FromThreshold derives from the
        // stored minimum score. Ticks and large steps fall every 25, and arrow keys move it by 1.
        var strength = new Slider { Minimum = 0, Maximum = 100, Value = AiSpamStrength.FromThreshold(original.MinimumScore), SmallChange = 1, LargeChange = 25, TickFrequency = 25, HorizontalAlignment = HorizontalAlignment.Stretch };
        AutomationProperties.SetName(strength, Localization.T("Detection strength"));
        var strengthLabel = SpamText("", 15, SpamTeal); var strengthHint = SpamText("", 11, SpamMuted);

        var ticks = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        ticks.Children.Add(SpamText(Localization.T("Low"), 11, SpamMuted));
        var strong = SpamText(Localization.T("Strong"), 11, SpamMuted); Grid.SetColumn(strong, 1); ticks.Children.Add(strong);
        // The handler is attached before the first call, so the labels are filled once now and
        // then follow every later slider move.
        strength.ValueChanged += (_, _) => UpdateStrength();
        UpdateStrength();
        var strengthCard = Ui.Column(strengthLabel, strength, ticks, strengthHint);
        strengthCard.Spacing = 5;

        // The reply box accepts multiple lines, is capped at 5000 characters, and scrolls
        // vertically once it reaches 210 pixels in height.
        var reply = Ui.Input(Localization.T("Write the reply TORTERIX should send…"), original.ReplyText); reply.AcceptsReturn = true; reply.TextWrapping = TextWrapping.Wrap; reply.MinHeight = 132; reply.MaxHeight = 210; reply.MaxLength = 5000; reply.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Auto); AutomationProperties.SetName(reply, Localization.T("Automatic spam reply message"));
        // Trusted server IDs are stored as a list and shown one per line. The form joins them with
        // '\n' here, and the field is capped at 2000 characters.
        var auth = Ui.Input(Localization.T("For example, your provider’s Authentication-Results server ID"), string.Join('\n', original.TrustedAuthServers)); auth.AcceptsReturn = true; auth.TextWrapping = TextWrapping.Wrap; auth.MinHeight = 70; auth.MaxHeight = 120; auth.MaxLength = 2000;
        AutomationProperties.SetName(auth, Localization.T("Trusted receiver authentication server IDs"));
        // An empty account list is the stored form of "all accounts", which is why this box starts
        // checked only when AccountIds.Count is 0.
        var allAccounts = new CheckBox { Content = Localization.T("All receiving accounts, including ones I add later"), IsChecked = original.AccountIds.Count == 0 };
        var accountChoices = new StackPanel { Spacing = 4 };
        var mailboxChoices = new Dictionary<CheckBox, string>();
        // Local-only accounts are left out because they cannot receive mail to scan. Each
        // remaining account gets a checkbox, indented 10 pixels under the "all" option.
        foreach (var account in accounts.Where(a => !a.LocalOnly))
        {
            var choice = new CheckBox { Content = account.Email, IsChecked = original.AccountIds.Contains(account.Id), Margin = new Thickness(10, 0, 0, 0) };
            // The dictionary maps each account checkbox back to its account ID so that the form
            // can be collected later without parsing the displayed email address.
            mailboxChoices[choice] = account.Id;
            accountChoices.Children.Add(choice);
        }
        // With no connectable accounts, a hint replaces the empty list, and only the "all
        // accounts" choice remains.
        if (mailboxChoices.Count == 0) accountChoices.Children.Add(SpamText(Localization.T("Connect an email account to choose a mailbox scope."), 12, SpamMuted));

        var detectionCard = SpamCard(Ui.Column(
            SpamTag(Localization.T("SCANS STAY ON THIS PC"), null), SpamHeader(Localization.T("Give your inbox a guardian."), Localization.T("TORTERIX’s local machine-learning model checks new incoming mail while the app runs.")),
            enabled, SpamText(Localization.T("High-scoring spam is moved into AI SPAM on this PC. The sender is banned inside TORTERIX across your accounts. Existing mail is not sent a surprise reply when protection is enabled."), 12, SpamMuted),
            SpamDivider(), SpamText(Localization.T("DETECTION STRENGTH"), 10, SpamMuted), strengthCard, SpamText(Localization.T("Contacts, trusted exceptions and people you have written to are protected at every strength. AI can still make mistakes with new senders."), 11, SpamMuted), animation,
            SpamText(Localization.T("Quiet hours and Windows reduced-motion preferences are respected."), 11, SpamMuted)));
        // The reset button is appended after the card is built. The cast assumes SpamCard puts the
        // column from Ui.Column in as its Child; any other child type throws InvalidCastException.
        var clear = SpamButton(Localization.T("Reset learned corrections"), () => ResetAiSpamLearning());
        ((StackPanel)detectionCard.Child!).Children.Add(clear);
        var scope = SpamCard(Ui.Column(SpamHeader(Localization.T("Choose its mailboxes."), Localization.T("Checks apply to the receiving accounts you select.")), allAccounts, accountChoices));
        var replyCard = SpamCard(Ui.Column(SpamTag(Localization.T("YOUR WORDS. ONE INITIAL REPLY."), null), SpamHeader(Localization.T("A reply, on your terms."), Localization.T("Write the message once. Turn on automatic replies when you are ready.")),
                                 replies, reply, SpamText(Localization.T("Only an eligible, authenticated sender receives one initial reply before being banned. Automatic messages, mailing lists, bounces and unsafe reply targets are skipped to avoid reply loops. Replies are rate-limited. The review log records the exact result."), 12, SpamMuted),
            new Expander
            {
                Header = Localization.T("Advanced: custom IMAP reply trust"),
                Content = Ui.Column(SpamText(Localization.T("Trusted receiver authentication server IDs · one per line"), 11, SpamMuted), auth,
                            SpamText(Localization.T("For custom IMAP only. Enter the authentication server ID used by your receiving mail provider, not the sender’s domain. Leave blank unless you know this value. Quarantine works without this setting."), 11, SpamMuted))
            }));
        var how = SpamCard(Ui.Column(SpamText(Localization.T("How it works"), 19), SpamText(Localization.T("1   New mail arrives\n2   The local AI checks it\n3   Your configured reply is queued, if eligible\n4   The sender is banned in TORTERIX\n5   The message is parked in AI SPAM"), 13), SpamDivider(),
            SpamText(Localization.T("AI SPAM is saved on this PC; protection follows TORTERIX while it runs. Your provider’s original message is retained. Review a mistake and choose Not spam to restore it and teach the local model."), 12, SpamMuted)))!;
        // The protection tab uses two equal columns: detection and mailbox scope on the left,
        // reply and explanation on the right.
        var settings = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 16, Margin = new Thickness(22, 16, 22, 8) };
        settings.Children.Add(Ui.Column(detectionCard, scope));
        var right = Ui.Column(replyCard, how); Grid.SetColumn(right, 1); settings.Children.Add(right);
        // The reply and all-accounts toggles both trigger Sync. The explicit call sets the
        // dependent controls from the loaded options before the user changes anything.
        replies.IsCheckedChanged += (_, _) => Sync();
        allAccounts.IsCheckedChanged += (_, _) => Sync();
        Sync();

        var recent = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto"), RowSpacing = 12, Margin = new Thickness(22, 16) };
        var recentList = new ListBox { BorderThickness = new Thickness(0), Background = Brushes.Transparent };
        var recentDetail = SpamText(Localization.T("Choose a detection to review its decision and delivery status."), 12, SpamMuted);
        bool restoreGuard = false;
        // Restore stays disabled until a detection is selected.
        var restore = SpamButton(Localization.T("Not spam · restore & trust"), () => RestoreSelectedAiSpam(), false);
        restore.IsEnabled = false;
        var recentChoice = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), ColumnSpacing = 8 };
        recentChoice.Children.Add(SpamHeader(Localization.T("The noise, neatly parked."), Localization.T("Recent detections and the exact automatic-reply outcome.")));
        var refreshRecent = SpamButton(Localization.T("Refresh history"), () => RefreshAiSpamHistory());
        Grid.SetColumn(refreshRecent, 1);
        recentChoice.Children.Add(refreshRecent);
        Grid.SetColumn(restore, 2);
        recentChoice.Children.Add(restore);
        recent.Children.Add(recentChoice);
        var recentCard = SpamCard(recentList); recentCard.Padding = new Thickness(7);
        Grid.SetRow(recentCard, 1); recent.Children.Add(recentCard);
        Grid.SetRow(recentDetail, 2); recent.Children.Add(recentDetail);
        // Selecting a detection updates the detail text below the list.
        recentList.SelectionChanged += (_, _) => ShowSelectedAiSpam();

        var bans = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto"), RowSpacing = 12, Margin = new Thickness(22, 16) };
        var bansList = new ListBox { BorderThickness = new Thickness(0), Background = Brushes.Transparent };
        var banDetail = SpamText(Localization.T("Bans apply inside TORTERIX across your accounts. Unban & trust adds an exact-address exception without deleting the history."), 12, SpamMuted);
        var unban = SpamButton(Localization.T("Unban & trust"), () => UnbanSelected());
        // Unban starts disabled. The bans list's selection handler enables it only while an entry
        // is selected.
        unban.IsEnabled = false;
        var bansChoice = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 10 };
        bansChoice.Children.Add(SpamHeader(Localization.T("A firm ‘not today’."), Localization.T("Senders banned by AI Spam Guardian, saved on this PC.")));
        Grid.SetColumn(unban, 1); bansChoice.Children.Add(unban);
        bans.Children.Add(bansChoice);
        var bansCard = SpamCard(bansList); bansCard.Padding = new Thickness(7);
        Grid.SetRow(bansCard, 1); bans.Children.Add(bansCard);
        Grid.SetRow(banDetail, 2); bans.Children.Add(banDetail);

        var trustedList = new ListBox { BorderThickness = new Thickness(0), Background = Brushes.Transparent };
        var trustedDetail = SpamText(Localization.T("Your contacts are already protected. These additional exceptions trust an exact sender address."), 12, SpamMuted);
        var untrust = SpamButton(Localization.T("Remove trusted exception"), () => UntrustSelected());
        untrust.IsEnabled = false;
        // With nothing selected, the detail shows a prompt and the remove button is disabled. With
        // a selection, it shows the matching rules and enables the button.
        trustedList.SelectionChanged += (_, _) => { var mail = SelectedTrusted(); trustedDetail.Text = mail is null ? Localization.T("Choose a trusted exception.") : SpamText(Localization.T("Exact address matching is case-insensitive. Trusted messages can receive one skipped automatic reply per day. Remove the exception to resume reply eligibility."), 12, SpamMuted).Text; untrust.IsEnabled = mail is not null; };
        var trusted = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto,Auto"), RowSpacing = 12 };
        trusted.Children.Add(SpamHeader(Localization.T("Your trusted exceptions."), Localization.T("People who should keep reaching your inbox.")));
        var trustedCard = SpamCard(trustedList); trustedCard.Padding = new Thickness(7);
        Grid.SetRow(trustedCard, 1); trusted.Children.Add(trustedCard);
        Grid.SetRow(trustedDetail, 2); trusted.Children.Add(trustedDetail);
        Grid.SetRow(untrust, 3); trusted.Children.Add(untrust);
        // Bans take about 1.1 parts of the width and trusted exceptions 1 part.
        var management = new Grid { ColumnDefinitions = new ColumnDefinitions("1.1*,*"), ColumnSpacing = 16, Margin = new Thickness(22, 16) };
        // The ban detail combines a fixed prefix with the BanDetail text for the selected entry,
        // and the unban button follows the selection.
        bansList.SelectionChanged += (_, _) => { var entry = SelectedBan(); banDetail.Text = entry is null ? Localization.T("No banned sender selected.") : Localization.T("Most recent detection: ") + BanDetail(entry); unban.IsEnabled = entry is not null; };
        // Assigning the method group here lets the tab handler and the initial load below share
        // one refresh routine.
        refreshAll = RefreshAiSpamSettings;
        // The bans grid's own margin is cleared because the management grid already supplies the
        // 22/16 outer spacing.
        bans.Margin = new Thickness(0); management.Children.Add(bans);
        Grid.SetColumn(trusted, 1); management.Children.Add(trusted);

        // Tab order fixes the indexes used elsewhere: 0 Protection, 1 Recent detections, 2 Sender
        // controls. The window opens on index 1 only when the "recent" section was requested.
        var tabs = new TabControl {
            ItemsSource = new[] {
                new TabItem { Header = Localization.T("Protection"), Content = new ScrollViewer { Content = settings,
                              HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled } },
                new TabItem { Header = Localization.T("Recent detections"), Content = recent },
                new TabItem { Header = Localization.T("Sender controls"), Content = management }
            },
            SelectedIndex = aiSpamOpenSection == "recent" ? 1 : 0
        };
        // The TabControl is stored so that a second call while the window is open can switch tabs.
        aiSpamTabs = tabs;
        // Recent detections reload on every visit. Sender controls reload only while the bans list
        // is still empty, so an unchanged non-empty list is not rebuilt on each visit.
        tabs.SelectionChanged += (_, _) => { if (tabs.SelectedIndex == 1) RefreshAiSpamHistory(); if (tabs.SelectedIndex == 2 && bansList.ItemCount == 0) refreshAll?.Invoke(); };
        Grid.SetRow(tabs, 1); root.Children.Add(tabs);
        // The lists are filled once at open. The requested section is then cleared because the tab
        // index above has already used it.
        refreshAll?.Invoke(); aiSpamOpenSection = "protection";

        var result = SpamText(Localization.T("Settings and learning stay on this PC and travel in your encrypted backup."), 11, SpamMuted);
        var foot = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), ColumnSpacing = 8, Margin = new Thickness(24, 10) };
        foot.Children.Add(result);
        var close = SpamButton(Localization.T("Done"), () => SpamClose()); Grid.SetColumn(close, 1); foot.Children.Add(close);
        Button? saveButton = null;
        // Save collects the form into new options and stores them. It sets saved before Close so
        // the Closed handler does not roll back, and closes with the Cancelled result. An
        // ArgumentException is shown as a prompt to choose accounts; any other exception is
        // reported through Fail, and the window stays open.
        saveButton = SpamButton(Localization.T("Save changes"), () => { try { store.SetAiSpamOptions(new AiSpamGuardOptions(CollectSpamForm())); saved = true; Close(dialog, TorterixDialogResult.Cancelled); } catch (Exception ex) { result.Text = ex is ArgumentException ? Localization.T("Choose TORTERIX accounts before continuing.") : Fail(ex); } }, true);
        Grid.SetColumn(saveButton, 2); foot.Children.Add(saveButton);
        Grid.SetRow(foot, 2); root.Children.Add(foot);
        dialog.Content = root;
        // The shared references are cleared only if they still point at this dialog. A rollback
        // happens only when nothing was saved and the stored options no longer equal the snapshot,
        // and any failure during that restore is swallowed.
        dialog.Closed += async (_, _) => { dialogGone = true; if (aiSpamSettingsWindow == dialog) { aiSpamSettingsWindow = null; aiSpamTabs = null; } try { if (!saved && store.AiSpamOptions != original) store.SetAiSpamOptions(original); } catch { }
            // Accounts and profiles are redrawn only if the same profile is still loaded and the
            // dashboard is the current view.
            if (profileGeneration == generation && View == "dashboard") { await LoadAccounts(); DrawProfiles(); }
        };
        // The call waits until the modal dialog closes.
        await dialog.ShowDialog(this);
    }
}
