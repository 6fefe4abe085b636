/*
 * Builds and runs the AI Spam Guardian settings dialog as one async method. If a dialog is already
 * open, it brings that window forward. Otherwise it lays out a header, three tabs (protection
 * settings, recent detections, and sender bans with trusted exceptions) and a footer with Done and
 * Save, then awaits the dialog. Every list is filled by refreshAll, a closure assigned late and
 * called after each action that changes stored state. List rows are six-field tuples whose first
 * field is the record id or address the buttons act on. Save writes through the store only when
 * the values changed and the active profile is the one the dialog opened for. Closing clears the
 * shared window, tab and section fields.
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

// The handlers of another AI Spam Guardian dialog: AiSpamService, AiSpamModel, garbled-placeholder
// recovery, toasts and store members this program does not have. MainWindow.AiSpamGuardian.cs
// builds the dialog, with this layout, on its compiled state class AiSpamSettingsDialog
// (MainWindow.NativeQaProbes.cs / MainWindow.PreviewChecks.cs).
public sealed partial class MainWindow
{
    public async Task AiSpamDialogOlder()
    {
        // Without subscription features no dialog is built; the upgrade offer is shown instead.
        if (!HasSubscriptionFeatures)
        {
            await OfferUpgrade("AI Spam Guardian");
            return;
        }

        // Only one dialog exists at a time. A second call activates the open window, switches to
        // Recent detections when aiSpamOpenSection asked for it, then resets the requested section
        // to protection.
        if (aiSpamSettingsWindow is not null)
        {
            if (aiSpamOpenSection == "recent" && aiSpamTabs is not null)
                aiSpamTabs.SelectedIndex = 1;
            aiSpamOpenSection = "protection";
            aiSpamSettingsWindow.Activate();
            return;
        }

        // Starts as a no-op so the handlers below can capture the variable before its real body is
        // assigned further down. Any call made before that assignment does nothing.
        Action refreshAll = () => { };
        var dialogGone = false;
        // Captures the profile generation at open time. Save compares it so that settings loaded
        // for one account are never written after the account has changed.
        var generation = profileGeneration;
        // original is the baseline for change detection and the expected state passed to the store
        // on save. It is replaced only after a save the store accepted.
        var original = store.AiSpamOptions;
        var dialog = Dialog(Localization.T("AI Spam Guardian"), 1080, 800);
        dialog.MinWidth = 820;
        dialog.MinHeight = 580;
        FitCreativeWindow(dialog, 1080, 800);
        dialog.RequestedThemeVariant = ThemeVariant.Light;
        dialog.Background = Brush.Parse("#F5F8F3");
        dialog.Foreground = SpamInk;
        aiSpamSettingsWindow = dialog;
        // Three rows: a 105-pixel header, the tabs taking the remaining height, and a 62-pixel
        // footer.
        var layout = new Grid { RowDefinitions = new RowDefinitions("105,*,62"), Background = dialog.Background };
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
        var previewButton = SpamButton(Localization.T("Preview detection"), () => _ = PreviewPersonalization());
        previewButton.VerticalAlignment = VerticalAlignment.Center;
        previewButton.SetValue(Grid.ColumnProperty, 2);
        header.Children.Add(previewButton);
        layout.Children.Add(header);
        var enabled = new CheckBox { Content = Localization.T("Enable AI Spam Guardian"), IsChecked = original.Enabled };
        AutomationProperties.SetName(enabled, Localization.T("Enable AI Spam Guardian"));
        var replies = new CheckBox { Content = Localization.T("Send my automatic reply"), IsChecked = original.ReplyEnabled };
        AutomationProperties.SetName(replies, Localization.T("Send my automatic reply"));
        var animation = new CheckBox { Content = Localization.T("Show the playful detection notice"), IsChecked = original.Animations };
        // The stored MinimumScore is converted to a 0–100 slider position by FromThreshold; Save
        // and the labels convert the position back with FromSlider.
        var strength = new Slider { Minimum = 0, Maximum = 100, Value = AiSpamStrength.FromThreshold(original.MinimumScore), SmallChange = 1, LargeChange = 25, TickFrequency = 25, HorizontalAlignment = HorizontalAlignment.Stretch };
        AutomationProperties.SetName(strength, Localization.T("Detection strength"));
        var strengthLabel = SpamText("", 15, SpamTeal);
        var strengthHint = SpamText("", 11, SpamMuted);
        var strengthLabels = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        strengthLabels.Children.Add(SpamText(Localization.T("Low"), 11, SpamMuted));
        var strongLabel = SpamText(Localization.T("Strong"), 11, SpamMuted);
        strongLabel.SetValue(Grid.ColumnProperty, 1);
        strengthLabels.Children.Add(strongLabel);
        // Rebuilds the label and hint from the band of the slider's current value. It runs on each
        // value change, once at build time, and again on every tab switch.
        void refreshStrength()
        {
            var band = AiSpamStrength.Describe(AiSpamStrength.FromSlider(strength.Value));
            // The interpolated text is built before Localization.T receives it, so the lookup gets
            // the finished sentence with the band's title and percentage already inserted.
            strengthLabel.Text = Localization.T($"{band.Title} · {band.Percent}% sensitivity");
            strengthHint.Text = Localization.T($"{band.Description} Similar new later mail requires score {band.EffectiveThreshold}.");
        }
        strength.ValueChanged += (_, _) => refreshStrength();
        refreshStrength();
        var strengthControl = Ui.Column(strengthLabel, strength, strengthLabels, strengthHint);
        strengthControl.Spacing = 5;

        var reply = Ui.Input(Localization.T("Write the reply TORTERIX should send…"), original.ReplyText);
        reply.AcceptsReturn = true;
        reply.TextWrapping = TextWrapping.Wrap;
        reply.MinHeight = 132;
        reply.MaxHeight = 210;
        // The reply is capped at 5000 characters by the box itself; the auth box below is capped
        // at 2000.
        reply.MaxLength = 5000;
        reply.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, Avalonia.Controls.Primitives.ScrollBarVisibility.Auto);
        AutomationProperties.SetName(reply, Localization.T("Automatic spam reply message"));
        var auth = Ui.Input(Localization.T("For example, your provider’s Authentication-Results server ID"), string.Join('\n', original.TrustedAuthServers));
        auth.AcceptsReturn = true;
        auth.TextWrapping = TextWrapping.Wrap;
        auth.MinHeight = 70;
        auth.MaxHeight = 120;
        auth.MaxLength = 2000;
        AutomationProperties.SetName(auth, Localization.T("Trusted receiver authentication server IDs"));
        // An empty stored account list stands for all accounts, so this box starts checked exactly
        // when AccountIds is empty.
        var allAccounts = new CheckBox { Content = Localization.T("All receiving accounts, including ones I add later"), IsChecked = original.AccountIds.Count == 0 };
        var accountChoices = new StackPanel { Spacing = 4 };
        var mailboxChoices = new Dictionary<CheckBox, string>();
        // Only accounts that are not LocalOnly get a checkbox. mailboxChoices maps each box to its
        // account id so Save can collect the checked ones.
        foreach (var account in accounts.Where(accounts => !accounts.LocalOnly))
        {
            var choice = new CheckBox
            {
                Content = account.Email,
                IsChecked = original.AccountIds.Contains(account.Id),
                Margin = new Thickness(10, 0, 0, 0)
            };
            mailboxChoices[choice] = account.Id;
            accountChoices.Children.Add(choice);
        }
        // With no eligible accounts, a hint takes the place of the checkboxes.
        if (mailboxChoices.Count == 0)
            accountChoices.Children.Add(SpamText(Localization.T("Connect an email account to choose a mailbox scope."), 12, SpamMuted));
        var controls = SpamCard(Ui.Column(
            SpamTag(Localization.T("SCANS STAY ON THIS PC")),
            SpamHeader(Localization.T("Give your inbox a guardian."), Localization.T("TORTERIX’s local machine-learning model checks new incoming mail while the app runs.")),
            enabled,
            SpamText(Localization.T("High-scoring spam is moved into AI SPAM on this PC. The sender is banned inside TORTERIX across your accounts. Existing mail is not sent a surprise reply when protection is enabled."), 12, SpamMuted),
            SpamDivider(),
            SpamText(Localization.T("DETECTION STRENGTH"), 10, SpamMuted),
            strengthControl,
            SpamText(Localization.T("Contacts, trusted exceptions and people you have written to are protected at every strength. AI can still make mistakes with new senders."), 11, SpamMuted),
            animation,
            SpamText(Localization.T("Quiet hours and Windows reduced-motion preferences are respected."), 11, SpamMuted)));
        // Asks for confirmation, then resets the model kept in the data folder's AiSpamGuard
        // directory. This takes effect immediately and does not wait for Save.
        var reset = SpamButton(Localization.T("Reset learned corrections"), () =>
        {
            if (!this.Confirm(Localization.T("Reset learned AI Spam corrections on this PC?"))) return;
            new Torterix.Core.AiSpamModel(Path.Combine(store.DataDir, "AiSpamGuard")).Reset();
            status.Text = Localization.T("Learned corrections were reset on this PC.");
        });
        ((StackPanel)controls.Child!).Children.Add(reset);
        var mailboxCard = SpamCard(Ui.Column(
            SpamHeader(Localization.T("Choose its mailboxes."), Localization.T("Checks apply to the receiving accounts you select.")),
            allAccounts,
            accountChoices));
        var reliability = SpamCard(Ui.Column(
            SpamTag(Localization.T("YOUR WORDS. ONE INITIAL REPLY.")),
            SpamHeader(Localization.T("A reply, on your terms."), Localization.T("Write the message once. Turn on automatic replies when you are ready.")),
            replies,
            reply,
            SpamText(Localization.T("Only an eligible, authenticated sender receives one initial reply before being banned. Automatic messages, mailing lists, bounces and unsafe reply targets are skipped to avoid reply loops. Replies are rate-limited. The review log records the exact result."), 12, SpamMuted),
            new Expander
            {
                Header = Localization.T("Advanced: custom IMAP reply trust"),
                Content = Ui.Column(
                    SpamText(Localization.T("Trusted receiver authentication server IDs · one per line"), 11, SpamMuted),
                    auth,
                    SpamText(Localization.T("For custom IMAP only. Enter the authentication server ID used by your receiving mail provider, not the sender’s domain. Leave blank unless you know this value. Quarantine works without this setting."), 11, SpamMuted))
            }));
        var privacy = SpamCard(Ui.Column(
            SpamText(Localization.T("How it works"), 19),
            SpamText(Localization.T("1   New mail arrives\n2   The local AI checks it\n3   Your configured reply is queued, if eligible\n4   The sender is banned in TORTERIX\n5   The message is parked in AI SPAM"), 13),
            SpamDivider(),
            SpamText(Localization.T("AI SPAM is saved on this PC; protection follows TORTERIX while it runs. Your provider’s original message is retained. Review a mistake and choose Not spam to restore it and teach the local model."), 12, SpamMuted)));
        var controlsAndReply = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 16, Margin = new Thickness(22, 16, 22, 8) };
        controlsAndReply.Children.Add(Ui.Column(controls, mailboxCard));
        var nextState = Ui.Column(reliability, privacy);
        nextState.SetValue(Grid.ColumnProperty, 1);
        controlsAndReply.Children.Add(nextState);
        // The reply box is enabled only while replies are on, and the per-account boxes only while
        // "all accounts" is off. It runs on both checkbox changes and once at build time.
        void refreshReplyScope()
        {
            reply.IsEnabled = replies.IsChecked == true;
            accountChoices.IsEnabled = allAccounts.IsChecked != true;
        }
        replies.IsCheckedChanged += (_, _) => refreshReplyScope();
        allAccounts.IsCheckedChanged += (_, _) => refreshReplyScope();
        refreshReplyScope();

        var recentList = new ListBox { BorderThickness = new Thickness(0), Background = Brushes.Transparent };
        var recentDetail = SpamText(Localization.T("Choose a detection to review its decision and delivery status."), 12, SpamMuted);
        // restoreGuard blocks re-entry while a restore runs. On no selection or on an error it is
        // cleared at once. After success it is cleared through Dispatcher.UIThread.Post, so it
        // stays set until after the handler has returned.
        var restoreGuard = false;
        var restore = SpamButton(Localization.T("Not spam · restore & trust"), () =>
        {
            if (restoreGuard) return;
            restoreGuard = true;
            // The pattern accepts only six-field tuple rows and binds the first field as the
            // message identity.
            if (recentList.SelectedItem is not (string identity, string, string, string, int, int))
            {
                restoreGuard = false;
                return;
            }
            try
            {
                // Restores the message and trusts the sender, then trains the local model with the
                // outcome's sample as not spam, and finally reloads all three lists.
                var outcome = AiSpamService.RestoreAndTrustReviewed(store, messageId: identity);
                new Torterix.Core.AiSpamModel(Path.Combine(store.DataDir, "AiSpamGuard")).Learn(outcome.Sample, spam: false);
                refreshAll();
                // The toast wording depends on whether the outcome reports an in-place restore or
                // a restored copy in Inbox.
                toast(outcome.Result == "Restored in place"
                    ? Localization.T("The message was restored and the sender is trusted")
                    : Localization.T("A restored copy was placed in Inbox and the sender is trusted"));
                Dispatcher.UIThread.Post(() => restoreGuard = false);
            }
            catch (Exception ex) { restoreGuard = false; this.ErrorBox(Localization.T("Could not restore and trust the sender"), ex.Message); }
        });
        var refreshRecent = SpamButton(Localization.T("Refresh history"), () => refreshAll());
        // Stays disabled until a selected detection passes the checks in SelectionChanged.
        restore.IsEnabled = false;
        var recent = SpamCard(recentList);
        recent.Padding = new Thickness(7);
        var recentLayout = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto"), RowSpacing = 12, Margin = new Thickness(22, 16) };
        refreshRecent.SetValue(Grid.ColumnProperty, 1);
        restore.SetValue(Grid.ColumnProperty, 2);
        recentLayout.Children.Add(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            ColumnSpacing = 8,
            Children = { SpamHeader(Localization.T("The noise, neatly parked."), Localization.T("Recent detections and the exact automatic-reply outcome.")), refreshRecent, restore }
        });
        recent.SetValue(Grid.RowProperty, 1);
        recentLayout.Children.Add(recent);
        recentDetail.SetValue(Grid.RowProperty, 2);
        recentLayout.Children.Add(recentDetail);
        recentList.SelectionChanged += (_, _) =>
        {
            restore.IsEnabled = false;
            // Placeholder rows carry an empty identity, so selecting one leaves Restore disabled
            // and shows the default hint.
            if (recentList.SelectedItem is not (string identity, string, string, string, int, int) || string.IsNullOrWhiteSpace(identity))
            {
                recentDetail.Text = Localization.T("Choose a detection to review its decision and delivery status.");
                return;
            }
            // Looks the record up again in the store by id. A record removed since the list was
            // built resets the detail text.
            var record = AiSpamService.Records(store).FirstOrDefault(item => item.Id == identity);
            if (record is null) { recentDetail.Text = Localization.T("Choose a detection to review its decision and delivery status."); return; }
            // A record counts as unavailable when placeholder recovery claims it or when its id is
            // among replyFlow's unreadable ids. When recovery succeeds, repaired supplies the
            // summary.
            var unavailable = TryGarbledPlaceholderRecovery(record.Id, record.DecisionEvidence, out var repaired, out var unavailableSender) || replyFlow.UnreadableIds.Contains(record.Id);
            var summary = repaired?.Summary;
            // The sender falls back in order: the recovery's sender, then the summary's From, then
            // the store's detection sender.
            var sender = unavailableSender ?? summary?.From ?? store.AiSpamDetectionSender(record);
            var subject = summary is null ? Localization.T("Original message is temporarily unavailable.") : actualEmailList.Subject(summary.Subject);
            recentDetail.Text = Localization.T($"{(unavailable ? Localization.T("Original message unavailable for review") : "")}{SpamStatusLabel(record)}") + Environment.NewLine +
                Localization.FormatDataText(sender, store.DisplayText(sender)) + Environment.NewLine + Localization.FormatDataText(subject, store.DisplayText(subject)) + Environment.NewLine +
                (unavailable ? Localization.T("Recovery is in progress; Not spam becomes available after the original message returns.") : Localization.T("Mistake? Restore the message into Inbox and this sender will stay trusted."));
            // Restore is enabled only for an available record that has a summary, and then only if
            // the message was moved, replies were off, or a reply was already attempted.
            restore.IsEnabled = !unavailable && summary is not null && (store.AiSpamHasMovedMessage(record.Evidence, summary) || !record.Evidence.ReplyEnabled || record.Evidence.ReplyAttempted);
        };

        var banControls = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto"), RowSpacing = 12, Margin = new Thickness(22, 16) };
        var bansList = new ListBox { BorderThickness = new Thickness(0), Background = Brushes.Transparent };
        var banDetail = SpamText(Localization.T("Bans apply inside TORTERIX across your accounts. Unban & trust adds an exact-address exception without deleting the history."), 12, SpamMuted);
        var unban = SpamButton(Localization.T("Unban & trust"), () =>
        {
            // Unban calls RestoreAndTrustReviewed with the ban row's id, so unbanning also
            // restores and trusts, just as on the Recent tab.
            if (bansList.SelectedItem is not (string identity, string, string, string, int, int)) return;
            // sender is declared outside the try so the error message can name the sender when the
            // lookup succeeded but the restore failed.
            string? sender = null;
            try
            {
                // First throws when no record matches; the catch then falls back to the generic
                // wording for the sender.
                var record = AiSpamService.Records(store).First(record => record.Id == identity);
                sender = record.DecisionEvidence?.Sender;
                AiSpamService.RestoreAndTrustReviewed(store, messageId: identity);
                refreshAll();
                toast(Localization.T($"{sender ?? Localization.T("Sender")} is trusted and can mail you again"));
            }
            catch (Exception ex) { this.ErrorBox(Localization.T($"Could not unban {sender ?? Localization.T("the sender")}"), ex.Message); }
        });
        unban.IsEnabled = false;
        unban.SetValue(Grid.ColumnProperty, 1);
        banControls.Children.Add(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 10,
            Children = { SpamHeader(Localization.T("A firm ‘not today’."), Localization.T("Senders banned by AI Spam Guardian, saved on this PC.")), unban }
        });
        var banned = SpamCard(bansList);
        banned.Padding = new Thickness(7);
        banned.SetValue(Grid.RowProperty, 1);
        banControls.Children.Add(banned);
        banDetail.SetValue(Grid.RowProperty, 2);
        banControls.Children.Add(banDetail);
        bansList.SelectionChanged += (_, _) =>
        {
            unban.IsEnabled = false;
            if (bansList.SelectedItem is not (string identity, string, string, string, int, int) || string.IsNullOrWhiteSpace(identity)) { banDetail.Text = Localization.T("Bans apply inside TORTERIX across your accounts. Unban & trust adds an exact-address exception without deleting the history."); return; }
            try
            {
                var record = AiSpamService.Records(store).First(record => record.Id == identity);
                // Prefers the decision evidence's sender and falls back to the evidence's own
                // sender.
                var sender = record.DecisionEvidence?.Sender ?? record.Evidence.Sender;
                var subject = AiSpamService.SubjectFor(record);
                banDetail.Text = Localization.T("Bans apply inside TORTERIX across your accounts. Unban & trust adds an exact-address exception without deleting the history.") + Environment.NewLine +
                    Localization.FormatDataText(sender, store.DisplayText(sender ?? Localization.T("Unknown sender"))) + Environment.NewLine + Localization.FormatDataText(subject, store.DisplayText(subject)) + Environment.NewLine +
                    Localization.T($"{Localization.T("Ban")} {SpamStatusLabel(record).ToLowerInvariant()}") + Environment.NewLine + Localization.FormatDataText(Dates.Absolute(AiSpamGuardianActions.DateText(record.DetectedAt)));
                // Unban is enabled only when the sender passes OutgoingAddressValidator.
                unban.IsEnabled = OutgoingAddressValidator.IsValid(sender);
            }
            catch { banDetail.Text = Localization.T("Bans apply inside TORTERIX across your accounts. Unban & trust adds an exact-address exception without deleting the history."); }
        };

        var trustedList = new ListBox { BorderThickness = new Thickness(0), Background = Brushes.Transparent };
        var trustedDetail = SpamText(Localization.T("Your contacts are already protected. These additional exceptions trust an exact sender address."), 12, SpamMuted);
        var untrust = SpamButton(Localization.T("Remove trusted exception"), () =>
        {
            if (trustedList.SelectedItem is not (string identity, string, string, string, int, int)) return;
            // For trusted rows the identity field holds the address itself, so it is passed
            // straight to RemoveAiSpamTrustedSender.
            try { store.RemoveAiSpamTrustedSender(identity); refreshAll(); toast(Localization.T("Trusted exception removed")); }
            catch (Exception ex) { this.ErrorBox(Localization.T("Could not remove the trusted exception"), ex.Message); }
        });
        untrust.IsEnabled = false;
        trustedList.SelectionChanged += (_, _) =>
        {
            untrust.IsEnabled = false;
            if (trustedList.SelectedItem is not (string identity, string, string, string, int, int) || string.IsNullOrWhiteSpace(identity)) { trustedDetail.Text = Localization.T("Your contacts are already protected. These additional exceptions trust an exact sender address."); return; }
            trustedDetail.Text = Localization.FormatDataText(identity, store.DisplayText(identity)) + Environment.NewLine + Localization.T("Remove this trusted exceptions only; saved contacts stay trusted.");
            untrust.IsEnabled = true;
        };
        var trusted = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto,Auto"), RowSpacing = 12 };
        trusted.Children.Add(SpamHeader(Localization.T("Your trusted exceptions."), Localization.T("People who should keep reaching your inbox.")));
        var trustedCard = SpamCard(trustedList);
        trustedCard.Padding = new Thickness(7);
        trustedCard.SetValue(Grid.RowProperty, 1);
        trusted.Children.Add(trustedCard);
        trustedDetail.SetValue(Grid.RowProperty, 2);
        trusted.Children.Add(trustedDetail);
        untrust.SetValue(Grid.RowProperty, 3);
        trusted.Children.Add(untrust);
        var senderControls = new Grid { ColumnDefinitions = new ColumnDefinitions("1.1*,*"), ColumnSpacing = 16, Margin = new Thickness(22, 16) };
        banControls.Margin = new Thickness(0);
        senderControls.Children.Add(banControls);
        trusted.SetValue(Grid.ColumnProperty, 1);
        senderControls.Children.Add(trusted);
        void refreshTrust()
        {
            trustedList.ItemsSource = new AvaloniaList<(string Identity, string Title, string Detail, string Style, int Position, int Count)>();
            // Trusted contacts' addresses are collected case-insensitively and left out of the
            // exceptions. An address that is both a trusted contact and an exception is therefore
            // not listed.
            var contacts = store.Contacts().Where(item => item.IsTrusted).Select(item => item.Email).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var exceptions = store.AiSpamTrustedSenderAddresses().Where(address => !contacts.Contains(address)).ToList();
            // With no exceptions, one placeholder row with an empty identity is shown. Otherwise
            // rows are numbered from 1 and carry the total as Count, so three exceptions give
            // positions 1, 2 and 3, each with count 3.
            var rows = exceptions.Count == 0
                ? new AvaloniaList<(string Identity, string Title, string Detail, string Style, int Position, int Count)> { ("", Localization.T("No trusted exceptions yet"), Localization.T("You can still add one from a recent detection."), "", 1, 1) }
                : new AvaloniaList<(string Identity, string Title, string Detail, string Style, int Position, int Count)>(exceptions.Select((address, index) => (address, Localization.T($"Trusted exception {index + 1}"), Localization.FormatDataText(address, store.DisplayText(address)) + Environment.NewLine + Dates.Short(AiSpamGuardianActions.DateText(store.AiSpamTrustedSeenAt(address))), "", index + 1, exceptions.Count)));
            trustedList.ItemsSource = rows;
            // Tag holds the count as text, or is empty when there are no exceptions.
            trustedList.Tag = exceptions.Count == 0 ? "" : exceptions.Count.ToString();
        }
        // Rebuilds the recent, trusted and banned lists from the store. Rows still under
        // placeholder recovery are placed first in the recent list.
        refreshAll = () =>
        {
            var rows = new AvaloniaList<(string Identity, string Title, string Detail, string Style, int Position, int Count)>();
            // The Where predicate adds a warning row for each detection that placeholder recovery
            // claims. ToList forces it to run now, so those rows come before all the others.
            var unavailableRecentRows = store.AiSpamDetections(200).Where(detection =>
            {
                if (!TryGarbledPlaceholderRecovery(detection.Id, detection.DecisionEvidence, out var repaired, out _)) return false;
                rows.Add((detection.Id,
                    SpamStatusLabel(detection),
                    $"{actualEmailList.SenderListWithExactAddress(repaired.Summary.From)}{Environment.NewLine}{actualEmailList.Subject(repaired.Summary.Subject)}  ·  {Dates.List(repaired.Summary.ReceivedAtUtc)}",
                    "warning", rows.Count + 1, 0));
                return true;
            }).ToList();
            // Each detection under recovery is also handed to background recovery.
            foreach (var detection in unavailableRecentRows)
                TryBackgroundGarbledPlaceholderRecovery(detection.Id, detection.DecisionEvidence);
            var count = 0;
            // Reads the detections a second time and skips those the recovery check claims. Each
            // detection appears once when the check gives the same answer both times.
            foreach (var detection in store.AiSpamDetections(200))
            {
                if (TryGarbledPlaceholderRecovery(detection.Id, detection.DecisionEvidence, out _, out _)) continue;
                rows.Add((detection.Id,
                    SpamStatusLabel(detection),
                    $"{store.AiSpamDetectionSender(detection)}{Environment.NewLine}{store.AiSpamDetectionSubject(detection)}  ·  {Dates.List(AiSpamGuardianActions.DateText(detection.DetectedAt))}",
                    replyFlow.UnreadableIds.Contains(detection.Id) ? "warning" : "",
                    ++count, count));
            }
            // When there is nothing to list, a placeholder row with an empty identity is shown.
            if (rows.Count == 0) rows.Add(("", Localization.T("No recent detections"), Localization.T("New mail scans will appear here."), "", 1, 1));
            recentList.ItemsSource = rows;
            // Tag is the plain count, or a sentence containing the count when any rows are under
            // recovery.
            recentList.Tag = unavailableRecentRows.Count == 0
                ? count.ToString()
                : Localization.T($"{count} moved because body unavailable; review after recovery.");
            recentDetail.Text = Localization.T("Choose a detection to review its decision and delivery status.");
            refreshTrust();
            // Lists up to 200 bans, numbered from 1 with the total as Count. sender.Id is asserted
            // non-null with the ! operator.
            var senders = store.AiSpamBannedSenders(200);
            var bans = senders.Count == 0
                ? new AvaloniaList<(string Identity, string Title, string Detail, string Style, int Position, int Count)> { ("", Localization.T("No banned senders"), Localization.T("New spam decisions will ban their sender."), "", 1, 1) }
                : new AvaloniaList<(string Identity, string Title, string Detail, string Style, int Position, int Count)>(senders.Select((sender, index) => (
                    sender.Id!,
                    Localization.T($"Ban {index + 1}"),
                    Localization.FormatDataText(sender.Address, store.DisplayText(sender.Address)) + Environment.NewLine + Localization.FormatDataText(Dates.Absolute(AiSpamGuardianActions.DateText(sender.BannedAt))),
                    "", index + 1, senders.Count)));
            bansList.ItemsSource = bans;
            bansList.Tag = senders.Count == 0 ? "" : senders.Count.ToString();
        };

        // Opens on Recent detections when aiSpamOpenSection is "recent", and otherwise on
        // Protection.
        var tabs = new TabControl
        {
            ItemsSource = new[]
            {
                new TabItem { Header = Localization.T("Protection"), Content = new ScrollViewer { Content = controlsAndReply, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled } },
                new TabItem { Header = Localization.T("Recent detections"), Content = recentLayout },
                new TabItem { Header = Localization.T("Sender controls"), Content = senderControls }
            },
            SelectedIndex = aiSpamOpenSection == "recent" ? 1 : 0
        };
        aiSpamTabs = tabs;
        // On every tab switch, the strength text is refreshed and the Protection and Recent
        // contents are hidden unless their own tab is selected.
        tabs.SelectionChanged += (_, _) =>
        {
            var isRecent = tabs.SelectedIndex == 1;
            refreshStrength();
            strengthControl.IsVisible = tabs.SelectedIndex == 0;
            controlsAndReply.IsVisible = !isRecent;
            recentLayout.IsVisible = isRecent;
        };
        tabs.SetValue(Grid.RowProperty, 1);
        layout.Children.Add(tabs);
        // Fills every list once before the dialog shows, then resets the requested section for
        // later calls.
        refreshAll();
        aiSpamOpenSection = "protection";
        var result = SpamText(Localization.T("Settings and learning stay on this PC and travel in your encrypted backup."), 11, SpamMuted);
        var footer = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), ColumnSpacing = 8, Margin = new Thickness(24, 10) };
        footer.Children.Add(result);
        var done = SpamButton(Localization.T("Done"), () => dialog.Close());
        done.SetValue(Grid.ColumnProperty, 1);
        footer.Children.Add(done);
        // save is declared before it is assigned so its own click handler can disable and
        // re-enable the button.
        Button save = null!;
        save = SpamButton(Localization.T("Save changes"), () =>
        {
            try
            {
                // Nothing is written when AiSpamPolicyChanged reports no difference from original
                // for the values passed in.
                if (!toggleGuard.AiSpamPolicyChanged(original, replies.IsChecked == true, reply.Text ?? "",
                        mailboxChoices.Where(choice => choice.Key.IsChecked == true).Select(choice => choice.Value),
                        allAccounts.IsChecked == true, auth.Text ?? "", animation.IsChecked == true,
                        AiSpamStrength.FromSlider(strength.Value)))
                    return;
                // If the active profile changed since the dialog opened, Save refuses and asks the
                // user to reopen the dialog.
                if (profileGeneration != generation)
                {
                    result.Text = Localization.T("The active email account changed. Reopen this dialog to save settings for the current account.");
                    return;
                }
                save.IsEnabled = false;
                // Splits on CR and LF, drops blank entries and trims each one. For example,
                // "a\r\n\r\n b " saves as "a" and "b".
                var trustedServers = (auth.Text ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                var selectedAccounts = mailboxChoices.Where(choice => choice.Key.IsChecked == true).Select(choice => choice.Value);
                // original is passed as the expected state. A false result means the stored
                // settings changed since original was read; the dialog then reloads accounts and
                // lists and re-enables Save.
                var installed = store.SetAiSpamPolicy(enabled.IsChecked == true, AiSpamStrength.FromSlider(strength.Value), replies.IsChecked == true, reply.Text ?? "",
                    trustedServers, usePersonalization: true, accountIds: selectedAccounts, allAccounts: allAccounts.IsChecked == true, enableAnimations: animation.IsChecked == true,
                    expected: original, exactExpectedSenders: false, stopBackgroundService: false);
                file.ScheduleIndependentSync();
                // Removing the handler before adding it keeps a single subscription of
                // OfferAiSpamBackground, however many times Save runs.
                AiSpamService.BackgroundUnavailable -= OfferAiSpamBackground;
                AiSpamService.BackgroundUnavailable += OfferAiSpamBackground;
                if (!installed)
                {
                    LoadAccounts(accountId); refreshAll();
                    save.IsEnabled = true;
                    result.Text = Localization.T("Settings changed elsewhere. The latest saved values are ready for review.");
                    return;
                }
                // The flag is true only around the read of store.AiSpamOptions that becomes the
                // new baseline.
                applyingAiSpamPreferences = true;
                original = store.AiSpamOptions;
                applyingAiSpamPreferences = false;
                // Background setup runs only when the loaded settings' AiSpamGuard differs from
                // the Enabled box that was just saved.
                if (Settings.Load().AiSpamGuardian.AiSpamGuard != (enabled.IsChecked == true))
                    AiSpamService.EnsureBackground(store, (accountId, options) => started.Add(accountId), options => installAiSpamService(options));
                AiSpamService.EnsureProtection(store);
                refreshAll();
                result.Text = enabled.IsChecked == true
                    ? Localization.T("Background scanning is on and the sender safeguards are saved.")
                    : Localization.T("Background scanning is off and sender safeguards are saved.");
                toast(Localization.T("AI Spam protection saved"));
                isUnsavedAiSpamSettings = false;
            }
            catch (Exception ex) { save.IsEnabled = true; result.Text = Localization.T("Settings could not be changed"); this.ErrorBox(Localization.T("Could not save AI Spam Guardian"), ex.Message); }
        }, true);
        save.SetValue(Grid.ColumnProperty, 2);
        footer.Children.Add(save);
        footer.SetValue(Grid.RowProperty, 2);
        layout.Children.Add(footer);
        dialog.Content = layout;
        // Clearing these fields lets the next call build a new dialog instead of activating a
        // closed one.
        dialog.Closed += (_, _) =>
        {
            dialogGone = true;
            aiSpamSettingsWindow = null;
            aiSpamTabs = null;
            aiSpamOpenSection = "";
        };
        // Awaiting ShowDialog keeps this method pending until the dialog closes.
        await dialog.ShowDialog(this);
    }
}
