/*
 * Builds and shows the AI Spam Guardian settings window as a partial of the main window, or
 * re-focuses it when it is already open. A single AiSpamSettingsDialog instance holds every
 * control and handler; this method only creates the controls, stores them on that instance, wires
 * its events and lays them out into three tabs (Protection, Recent detections, Sender controls)
 * with a save footer. The instance keeps the profile generation and the options as loaded, so
 * later handlers can compare edits against that baseline. The main window's aiSpamSettingsWindow,
 * aiSpamTabs and aiSpamOpenSection fields link repeated calls to one open window and let a caller
 * ask for the Recent detections tab.
 */
using Torterix.Core;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;

namespace Torterix.Desktop;

public sealed partial class MainWindow
{
    /// <summary>
    /// Returns early in two cases: without subscription features it only offers the upgrade, and
    /// with a window already open it reuses that window instead of building a second one.
    /// </summary>
    public async Task AiSpamDialog()
    {
        if (!HasSubscriptionFeatures)
        {
            await OfferUpgrade("AI Spam Guardian");
            return;
        }

        // A non-null window means a previous call is still showing the dialog. A pending "recent"
        // request switches the existing tab control to index 1, Recent detections. The section is
        // then reset to "protection" so the request is used once.
        if (aiSpamSettingsWindow is not null)
        {
            if (aiSpamOpenSection == "recent" && aiSpamTabs is not null)
                aiSpamTabs.SelectedIndex = 1;
            aiSpamOpenSection = "protection";
            aiSpamSettingsWindow.Activate();
            return;
        }

        // The window opens at 1080×800, may shrink to 820×580, and is forced to the light theme
        // with its own background so the spam palette reads the same whatever the app theme is.
        var dialog = Dialog(Localization.T("AI Spam Guardian"), 1080, 800);
        dialog.MinWidth = 820;
        dialog.MinHeight = 580;
        FitCreativeWindow(dialog, 1080, 800);
        dialog.RequestedThemeVariant = ThemeVariant.Light;
        dialog.Background = Brush.Parse("#F5F8F3");
        dialog.Foreground = SpamInk;
        // The dialog's state and handlers live in AiSpamSettingsDialog. The profile generation and
        // the options as loaded are its baseline: save refuses to write into another profile.
        var s = new AiSpamSettingsDialog { window = this, dialog = dialog, generation = profileGeneration, original = store.AiSpamOptions };
        // Stored before any layout work, so the reuse check above finds this window from the
        // moment it exists.
        aiSpamSettingsWindow = dialog;
        // Three rows: a fixed 105-pixel header, the tabs taking the remaining height, and a fixed
        // 62-pixel footer for the save buttons.
        var layout = new Grid { RowDefinitions = new RowDefinitions("105,*,62"), Background = dialog.Background };
        // Header columns: badge in the 74-pixel column, text block in the star column, preview
        // button sized to its content on the right.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("74,*,Auto"), Margin = new Thickness(24, 20) };
        header.Children.Add(new Border
        {
            Width = 58,
            Height = 58,
            CornerRadius = new CornerRadius(17),
            Background = SpamPale,
            Child = new AiSpamRobotBadge(),
            VerticalAlignment = VerticalAlignment.Center
        });
        var headerText = Ui.Column(
            SpamText(Localization.T("YOUR PRIVATE INBOX GUARDIAN"), 9, SpamMuted),
            SpamText(Localization.T("A little clever. A lot less spam."), 26),
            SpamText(Localization.T("Local detection, a reply you control, and a firm ‘not today’."), 12, SpamMuted));
        headerText.Spacing = 4;
        headerText.SetValue(Grid.ColumnProperty, 1);
        header.Children.Add(headerText);
        // The preview button runs the state class's PreviewNotice, so it works before anything is
        // saved.
        var previewButton = SpamButton(Localization.T("Preview detection"), s.PreviewNotice);
        previewButton.VerticalAlignment = VerticalAlignment.Center;
        previewButton.SetValue(Grid.ColumnProperty, 2);
        header.Children.Add(previewButton);
        layout.Children.Add(header);
        // Each checkbox starts from the loaded options in s.original, not from the store, so
        // unsaved edits stay separate from the saved values.
        s.enabled = new CheckBox { Content = Localization.T("Enable AI Spam Guardian"), IsChecked = s.original.Enabled };
        AutomationProperties.SetName(s.enabled, Localization.T("Enable AI Spam Guardian"));
        s.replies = new CheckBox { Content = Localization.T("Send my automatic reply"), IsChecked = s.original.ReplyEnabled };
        AutomationProperties.SetName(s.replies, Localization.T("Send my automatic reply"));
        s.animation = new CheckBox { Content = Localization.T("Show the playful detection notice"), IsChecked = s.original.Animations };
        // The slider works on a 0–100 strength scale converted from the stored MinimumScore
        // threshold by AiSpamStrength.FromThreshold. Ticks fall at 0, 25, 50, 75 and 100; arrow
        // keys move it by 1 and page keys by 25.
        s.strength = new Slider { Minimum = 0, Maximum = 100, Value = AiSpamStrength.FromThreshold(s.original.MinimumScore), SmallChange = 1, LargeChange = 25, TickFrequency = 25, HorizontalAlignment = HorizontalAlignment.Stretch };
        AutomationProperties.SetName(s.strength, Localization.T("Detection strength"));
        s.strengthLabel = SpamText("", 15, SpamTeal);
        s.strengthHint = SpamText("", 11, SpamMuted);
        var strengthLabels = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        strengthLabels.Children.Add(SpamText(Localization.T("Low"), 11, SpamMuted));
        var strongLabel = SpamText(Localization.T("Strong"), 11, SpamMuted);
        strongLabel.SetValue(Grid.ColumnProperty, 1);
        strengthLabels.Children.Add(strongLabel);
        // The handler is attached first and UpdateStrength is called once directly, because
        // setting Value in the initializer raised no handled event, and the label and hint would
        // otherwise stay empty until the user moves the slider.
        s.strength.ValueChanged += s.OnStrengthChanged;
        s.UpdateStrength();
        var strengthControl = Ui.Column(s.strengthLabel, s.strength, strengthLabels, s.strengthHint);
        strengthControl.Spacing = 5;

        // The reply box allows multi-line text up to 5000 characters and grows between 132 and 210
        // pixels before scrolling.
        s.reply = Ui.Input(Localization.T("Write the reply TORTERIX should send…"), s.original.ReplyText);
        s.reply.AcceptsReturn = true;
        s.reply.TextWrapping = TextWrapping.Wrap;
        s.reply.MinHeight = 132;
        s.reply.MaxHeight = 210;
        s.reply.MaxLength = 5000;
        s.reply.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, Avalonia.Controls.Primitives.ScrollBarVisibility.Auto);
        AutomationProperties.SetName(s.reply, Localization.T("Automatic spam reply message"));
        // Server IDs are shown one per line.
        s.auth = Ui.Input(Localization.T("For example, your provider’s Authentication-Results server ID"), string.Join('\n', s.original.TrustedAuthServers));
        s.auth.AcceptsReturn = true;
        s.auth.TextWrapping = TextWrapping.Wrap;
        s.auth.MinHeight = 70;
        s.auth.MaxHeight = 120;
        s.auth.MaxLength = 2000;
        AutomationProperties.SetName(s.auth, Localization.T("Trusted receiver authentication server IDs"));
        // An empty AccountIds list stands for all receiving accounts, including accounts added
        // later, so "All" starts checked exactly when no specific account is stored.
        s.allAccounts = new CheckBox { Content = Localization.T("All receiving accounts, including ones I add later"), IsChecked = s.original.AccountIds.Count == 0 };
        s.accountChoices = new StackPanel { Spacing = 4 };
        s.mailboxChoices = new Dictionary<CheckBox, string>();
        // Local-only accounts receive no incoming mail and get no checkbox. Each remaining account
        // gets one, checked if its Id is in the saved scope. The dictionary maps each checkbox
        // back to its account Id, so the state class can collect the scope from the boxes.
        foreach (var account in accounts.Where(accounts => !accounts.LocalOnly))
        {
            var choice = new CheckBox
            {
                Content = account.Email,
                IsChecked = s.original.AccountIds.Contains(account.Id),
                Margin = new Thickness(10, 0, 0, 0)
            };
            s.mailboxChoices[choice] = account.Id;
            s.accountChoices.Children.Add(choice);
        }
        // With no eligible accounts the list stays empty and shows a hint; the "All" checkbox is
        // still present.
        if (s.mailboxChoices.Count == 0)
            s.accountChoices.Children.Add(SpamText(Localization.T("Connect an email account to choose a mailbox scope."), 12, SpamMuted));
        var controls = SpamCard(Ui.Column(
            SpamTag(Localization.T("SCANS STAY ON THIS PC")),
            SpamHeader(Localization.T("Give your inbox a guardian."), Localization.T("TORTERIX’s local machine-learning model checks new incoming mail while the app runs.")),
            s.enabled,
            SpamText(Localization.T("High-scoring spam is moved into AI SPAM on this PC. The sender is banned inside TORTERIX across your accounts. Existing mail is not sent a surprise reply when protection is enabled."), 12, SpamMuted),
            SpamDivider(),
            SpamText(Localization.T("DETECTION STRENGTH"), 10, SpamMuted),
            strengthControl,
            SpamText(Localization.T("Contacts, trusted exceptions and people you have written to are protected at every strength. AI can still make mistakes with new senders."), 11, SpamMuted),
            s.animation,
            SpamText(Localization.T("Quiet hours and Windows reduced-motion preferences are respected."), 11, SpamMuted)));
        ((StackPanel)controls.Child!).Children.Add(SpamButton(Localization.T("Reset learned corrections"), s.ResetLearningClicked));
        var mailboxCard = SpamCard(Ui.Column(
            SpamHeader(Localization.T("Choose its mailboxes."), Localization.T("Checks apply to the receiving accounts you select.")),
            s.allAccounts,
            s.accountChoices));
        var reliability = SpamCard(Ui.Column(
            SpamTag(Localization.T("YOUR WORDS. ONE INITIAL REPLY.")),
            SpamHeader(Localization.T("A reply, on your terms."), Localization.T("Write the message once. Turn on automatic replies when you are ready.")),
            s.replies,
            s.reply,
            SpamText(Localization.T("Only an eligible, authenticated sender receives one initial reply before being banned. Automatic messages, mailing lists, bounces and unsafe reply targets are skipped to avoid reply loops."), 11, SpamMuted),
            new Expander
            {
                Header = Localization.T("Advanced: custom IMAP reply trust"),
                Content = Ui.Column(
                    SpamText(Localization.T("Trusted receiver authentication server IDs · one per line"), 11, SpamMuted),
                    s.auth,
                    SpamText(Localization.T("For custom IMAP only. Enter the authentication server ID used by your receiving mail provider, not the sender’s domain. Leave blank unless you know this value. Quarantine works without this setting."), 11, SpamMuted))
            }));
        var privacy = SpamCard(Ui.Column(
            SpamText(Localization.T("How it works"), 19),
            SpamText(Localization.T("1   New mail arrives\n2   The local AI checks it\n3   Your configured reply is queued, if eligible\n4   The sender is banned in TORTERIX\n5   The message is parked in AI SPAM"), 13),
            SpamDivider(),
            SpamText(Localization.T("AI SPAM is saved on this PC; protection follows TORTERIX while it runs. Your provider’s original message is retained. Review a mistake and choose Not spam to restore it and teach the local model."), 12, SpamMuted)));
        // Two equal columns, 16 pixels apart: settings and mailbox scope on the left, reply and
        // explanation cards on the right.
        var controlsAndReply = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 16, Margin = new Thickness(22, 16, 22, 8) };
        controlsAndReply.Children.Add(Ui.Column(controls, mailboxCard));
        var nextState = Ui.Column(reliability, privacy);
        nextState.SetValue(Grid.ColumnProperty, 1);
        controlsAndReply.Children.Add(nextState);
        // The reply text is editable only while replies are on; it runs once at build time so the
        // initial state matches the checkboxes.
        s.replies.IsCheckedChanged += s.OnRepliesChanged;
        // The all-accounts handler lets the specific mailbox boxes react to the "All" choice.
        // UpdateReplyState on the next line sets the reply editor's starting state.
        s.allAccounts.IsCheckedChanged += s.OnAllAccountsChanged;
        s.UpdateReplyState();

        // The recent-detections list is filled later by RefreshLists; selecting an item updates
        // the detail text and the restore button through OnRecentSelected.
        s.recentList = new ListBox { BorderThickness = new Thickness(0), Background = Brushes.Transparent };
        s.recentDetail = SpamText(Localization.T("Choose a detection to review its decision and delivery status."), 12, SpamMuted);
        s.restore = SpamButton(Localization.T("Not spam · restore & trust"), s.RestoreClicked);
        var refreshRecent = SpamButton(Localization.T("Refresh history"), s.RefreshLists);
        // Restore stays disabled until a selection allows it.
        s.restore.IsEnabled = false;
        var recent = SpamCard(s.recentList);
        recent.Padding = new Thickness(7);
        // Three rows: a header with the refresh and restore buttons, the list filling the middle,
        // and the detail text at the bottom.
        var recentLayout = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto"), RowSpacing = 12, Margin = new Thickness(22, 16) };
        refreshRecent.SetValue(Grid.ColumnProperty, 1);
        s.restore.SetValue(Grid.ColumnProperty, 2);
        recentLayout.Children.Add(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            ColumnSpacing = 8,
            Children = { SpamHeader(Localization.T("The noise, neatly parked."), Localization.T("Recent detections and the exact automatic-reply outcome.")), refreshRecent, s.restore }
        });
        recent.SetValue(Grid.RowProperty, 1);
        recentLayout.Children.Add(recent);
        s.recentDetail.SetValue(Grid.RowProperty, 2);
        recentLayout.Children.Add(s.recentDetail);
        s.recentList.SelectionChanged += s.OnRecentSelected;

        // The ban list uses the same header/list/detail layout as the recent tab.
        var banControls = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto"), RowSpacing = 12, Margin = new Thickness(22, 16) };
        s.bansList = new ListBox { BorderThickness = new Thickness(0), Background = Brushes.Transparent };
        s.banDetail = SpamText(Localization.T("Bans apply inside TORTERIX across your accounts. Unban & trust adds an exact-address exception without deleting the history."), 12, SpamMuted);
        s.unban = SpamButton(Localization.T("Unban & trust"), s.UnbanSelected);
        // Unban does nothing useful without a selected sender, so it starts disabled and
        // OnBanSelected controls it.
        s.unban.IsEnabled = false;
        s.unban.SetValue(Grid.ColumnProperty, 1);
        banControls.Children.Add(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 10,
            Children = { SpamHeader(Localization.T("A firm ‘not today’."), Localization.T("Senders banned by AI Spam Guardian, saved on this PC.")), s.unban }
        });
        var banned = SpamCard(s.bansList);
        banned.Padding = new Thickness(7);
        banned.SetValue(Grid.RowProperty, 1);
        banControls.Children.Add(banned);
        s.banDetail.SetValue(Grid.RowProperty, 2);
        banControls.Children.Add(s.banDetail);
        s.bansList.SelectionChanged += s.OnBanSelected;

        s.trustedList = new ListBox { BorderThickness = new Thickness(0), Background = Brushes.Transparent };
        s.trustedDetail = SpamText(Localization.T("Your contacts are already protected. These additional exceptions trust an exact sender address."), 12, SpamMuted);
        s.untrust = SpamButton(Localization.T("Remove trusted exception"), s.UntrustSelected);
        // Same rule for removing a trusted exception: disabled until OnTrustedSelected sees a
        // selection.
        s.untrust.IsEnabled = false;
        s.trustedList.SelectionChanged += s.OnTrustedSelected;
        // Four rows, because the untrust button sits below the detail text here rather than in the
        // header.
        var trusted = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto,Auto"), RowSpacing = 12 };
        trusted.Children.Add(SpamHeader(Localization.T("Your trusted exceptions."), Localization.T("People who should keep reaching your inbox.")));
        var trustedCard = SpamCard(s.trustedList);
        trustedCard.Padding = new Thickness(7);
        trustedCard.SetValue(Grid.RowProperty, 1);
        trusted.Children.Add(trustedCard);
        s.trustedDetail.SetValue(Grid.RowProperty, 2);
        trusted.Children.Add(s.trustedDetail);
        s.untrust.SetValue(Grid.RowProperty, 3);
        trusted.Children.Add(s.untrust);
        // Bans get a slightly wider column (1.1 to 1) than trusted exceptions.
        var senderControls = new Grid { ColumnDefinitions = new ColumnDefinitions("1.1*,*"), ColumnSpacing = 16, Margin = new Thickness(22, 16) };
        // The outer senderControls grid already supplies the 22/16 margin, so the inner ban grid
        // drops its own to avoid doubling the inset.
        banControls.Margin = new Thickness(0);
        senderControls.Children.Add(banControls);
        trusted.SetValue(Grid.ColumnProperty, 1);
        senderControls.Children.Add(trusted);
        // Every list is refreshed through this hook after a restore, unban or untrust.
        s.refreshAll = s.RefreshLists;

        // The starting tab follows the requested section: "recent" opens on Recent detections and
        // anything else opens on Protection.
        s.tabs = new TabControl
        {
            ItemsSource = new[]
            {
                new TabItem { Header = Localization.T("Protection"), Content = new ScrollViewer { Content = controlsAndReply, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled } },
                new TabItem { Header = Localization.T("Recent detections"), Content = recentLayout },
                new TabItem { Header = Localization.T("Sender controls"), Content = senderControls }
            },
            SelectedIndex = aiSpamOpenSection == "recent" ? 1 : 0
        };
        // Kept on the main window so a later call can switch tabs on this open dialog.
        aiSpamTabs = s.tabs;
        s.tabs.SelectionChanged += s.OnTabChanged;
        s.tabs.SetValue(Grid.RowProperty, 1);
        layout.Children.Add(s.tabs);
        // Runs after all three lists and their selection handlers exist, so the first fill can
        // drive the detail texts and button states.
        s.RefreshLists();
        // Clears the one-time section request once it has been used for the starting tab.
        aiSpamOpenSection = "protection";
        s.result = SpamText(Localization.T("Settings and learning stay on this PC and travel in your encrypted backup."), 11, SpamMuted);
        var footer = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), ColumnSpacing = 8, Margin = new Thickness(24, 10) };
        footer.Children.Add(s.result);
        // The footer keeps Done and Save separate: Done closes through CloseDialog, while Save
        // writes through SaveClicked.
        var done = SpamButton(Localization.T("Done"), s.CloseDialog);
        done.SetValue(Grid.ColumnProperty, 1);
        footer.Children.Add(done);
        s.save = SpamButton(Localization.T("Save changes"), s.SaveClicked, true);
        s.save.SetValue(Grid.ColumnProperty, 2);
        footer.Children.Add(s.save);
        footer.SetValue(Grid.RowProperty, 2);
        layout.Children.Add(footer);
        dialog.Content = layout;
        // OnDialogClosed is the only close hook attached here; it runs however the window is
        // closed.
        dialog.Closed += s.OnDialogClosed;
        // ShowDialog opens the window modal to the main window, and the returned task finishes
        // only when the dialog closes.
        await dialog.ShowDialog(this);
    }

    /// <summary>
    /// The entry points of the guardian dialog's buttons into its state class.
    /// </summary>
    private sealed partial class AiSpamSettingsDialog
    {
        /// <summary>
        /// Save goes through SaveAiOptions, the state-class method that uses the captured
        /// generation and baseline.
        /// </summary>
        internal void SaveClicked() => SaveAiOptions();
        /// <summary>
        /// The reset-corrections button calls ResetAiLearning.
        /// </summary>
        internal void ResetLearningClicked() => ResetAiLearning();
        /// <summary>
        /// The "Not spam" button calls RestoreRecentSpam, which works on the entry selected in the
        /// recent list.
        /// </summary>
        internal void RestoreClicked() => RestoreRecentSpam();
    }
}
