/*
 * Implements several MainWindow features. There is an advanced search dialog that edits
 * `mailQuery` and the search box, then reloads the message list. A background indexing pass runs
 * at startup, and a row query chooses between one folder, the unified inbox and the unified AI
 * spam view. A timed corner notice plays the detection animation, and the AI SPAM settings window
 * has tabs for overview, recent detections, banned senders and trusted senders. A nested helper
 * drives these windows in automated checks. Three fields act as single-instance guards:
 * `advancedSearchWindow`, `aiSpamNoticeWindow` and `aiSpamSettingsWindow` each point at the open
 * window and are cleared when it closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Torterix.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MimeKit;
using Loc = Torterix.Core.Localization;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    private void OpenAdvancedSearch()
    {
        // Only one advanced search dialog can exist; a second request brings the open one to the
        // front instead of building another.
        if (advancedSearchWindow is not null) { advancedSearchWindow.Activate(); return; }
        var from = Box(Loc.T("Sender name or address"), mailQuery.Sender);
        var subject = Box(Loc.T("Subject"), mailQuery.Subject);
        var since = new DatePicker { Header = Loc.T("From") }; if (mailQuery.Since is { } afterDate) since.SelectedDate = afterDate;
        var until = new DatePicker { Header = Loc.T("To") }; if (mailQuery.Until is { } beforeDate) until.SelectedDate = beforeDate.AddDays(-1);
        var all = new CheckBox { Content = Loc.T("Search every folder"), IsChecked = mailQuery.AllFolders };
        var words = Box(Loc.T("Containing"), search?.Text ?? "");
        // Declared first so the button callbacks can close the dialog; they only run on a click,
        // after the assignment below has happened.
        Window dialog = null!;
        dialog = Ui.Modal(Loc.T("Advanced search"), Loc.T("Search the message body and narrow the results by sender, subject or date."), 450,
            Ui.Field(Loc.T("Sender name or address"), from),
            Ui.Field(Loc.T("Subject"), subject),
            Ui.Row(8, Ui.Stretch(Ui.Field(Loc.T("From"), since)), Ui.Stretch(Ui.Field(Loc.T("To"), until))),
            all,
            Ui.Field(Loc.T("Containing"), words),
            Actions(Loc.T("Clear search and filters"), Loc.T("Search"), () =>
            {
                // The `with` expression keeps every member of the current query that the dialog
                // does not edit and replaces only the sender, subject, date range and all-folders
                // flag.
                mailQuery = mailQuery with
                {
                    Sender = from.Text, Subject = subject.Text,
                    Since = since.SelectedDate,
                    Until = until.SelectedDate?.AddDays(1),
                    AllFolders = all.IsChecked == true
                };
                // The dialog's Containing text is copied into the main search box before the
                // reload, so both filters apply together.
                search!.Text = words.Text;
                ReloadRows();
                dialog.Close();
            }, () =>
            {
                // Clearing replaces the whole query with the same unfiltered `MailQuery("",
                // "all")` that `QueryRows` uses for its spam count, and it also empties the search
                // box.
                mailQuery = new MailQuery("", "all");
                search!.Text = "";
                ReloadRows();
                dialog.Close();
            }));
        // Registered before showing so that any way of closing the dialog frees the guard field
        // for the next open.
        dialog.Closed += (_, _) => advancedSearchWindow = null;
        advancedSearchWindow = dialog;
        dialog.Show(this);
    }

    /// <summary>
    /// Runs `IndexMissing` on the thread pool inside a timing scope. It reloads rows only if the
    /// window is not closing and `generation` still equals `profileGeneration`, so a profile
    /// switched during indexing is not overwritten with stale rows. Cancellation ends silently; any
    /// other failure is logged as `mail.index.failed`.
    /// </summary>
    private async Task StartupChecks(CancellationToken token, int generation)
    {
        try
        {
            using (DiagnosticLog.Measure("mail.index"))
                await Task.Run(() => store.IndexMissing(token));
            if (!closing && generation == profileGeneration) ReloadRows();
        }
        catch (OperationCanceledException) { }
        catch (Exception error) { DiagnosticLog.Event("mail.index.failed", null, null, null, error); }
    }

    /// <summary>
    /// Returns the first `limit` rows from offset 0 together with unread/total style counts keyed
    /// by folder name. `unifiedSpam` takes priority over `unified`. Only the single-folder path
    /// uses `account` and `folder`; both unified paths query across `inboxAccounts`.
    /// </summary>
    private (List<MailRow> Rows, Dictionary<string, (int, int)> Counts) QueryRows(MailAccount account, string folder, MailQuery query, int limit, bool unified, bool unifiedSpam, string[] inboxAccounts)
    {
        if (unifiedSpam)
        {
            var spam = store.UnifiedAiSpam(inboxAccounts, query, 0, limit);
            return (spam.Item1, new Dictionary<string, (int, int)> { ["__ai_spam"] = spam.Item2 });
        }
        if (!unified) return (store.Query(account.Id, folder, query, 0, limit), store.FolderCounts(account.Id));
        var inbox = store.UnifiedInbox(inboxAccounts, query, 0, limit);
        // A second query with an unfiltered MailQuery and a limit of 1 is made only for its count
        // (`Item2`), so the AI spam badge shows the full total whatever filter the inbox view has.
        var quarantine = store.UnifiedAiSpam(inboxAccounts, new MailQuery("", "all"), 0, 1);
        return (inbox.Item1, new Dictionary<string, (int, int)> { [AllInboxes] = inbox.Item2, ["__ai_spam"] = quarantine.Item2 });
    }

    /// <summary>
    /// Each folder in a bound list is rendered by `FolderRow`; the template ignores the name scope
    /// argument.
    /// </summary>
    private FuncDataTemplate<MailFolder> FolderTemplate() => new((folder, _) => FolderRow(folder));

    /// <summary>
    /// The predicate matches rows whose Id is in the set; set lookup keeps this cheap when applied
    /// to every row.
    /// </summary>
    private static Func<MailRow, bool> InSelection(HashSet<string> selection) => row => selection.Contains(row.Id);

    private static Func<MailRow, bool> IsSelected(string selected) => row => row.Id == selected;

    private void ShowAiSpamNotice(AiSpamRecord detected, bool preview)
    {
        // Calls from other threads are re-posted to the UI thread and return at once, so
        // everything below runs on the UI thread.
        if (!Dispatcher.UIThread.CheckAccess()) { Dispatcher.UIThread.Post(() => ShowAiSpamNotice(detected, preview)); return; }
        // The field is cleared before the old notice closes. The old window's Closed handler then
        // fails its ReferenceEquals check and does not wipe the new title set below.
        var previousNotice = aiSpamNoticeWindow; aiSpamNoticeWindow = null; previousNotice?.Close();
        if (preview)
        { aiSpamNoticeTitle = Loc.T("Preview only. No email was scanned or sent."); aiSpamNoticeWindow?.Close(); }
        else
        {
            // A restored record always gets the restored title; otherwise ReplyStatus "sent" or
            // "throttled" picks its own text, and any other status says no reply was sent.
            aiSpamNoticeTitle = detected.IsRestored ? Loc.T("Message restored.") : detected.ReplyStatus switch
            {
                "sent" => Loc.T("AI SPAM detected suspicious email. They were automatically verified."),
                "throttled" => Loc.T("AI SPAM detected suspicious email. Automatic verification is paused safely."),
                _ => Loc.T("AI SPAM detected suspicious email. No reply was sent.")
            };
            aiSpamNoticeWindow?.Close();
        }
        var stage = new AiSpamRobotStage();
        // Borderless, transparent, always-on-top window with no taskbar entry and a fixed 500 by
        // 214 size.
        var noticeWindow = new Window
        {
            Title = Loc.T("AI Spam Guardian"), Icon = Windows.AppIcon(), Width = 500, Height = 214, CanResize = false,
            WindowStartupLocation = WindowStartupLocation.Manual, SystemDecorations = SystemDecorations.None,
            TransparencyLevelHint = [WindowTransparencyLevel.Transparent, WindowTransparencyLevel.None],
            Background = Brushes.Transparent, ShowInTaskbar = false, Topmost = true,
            CornerRadius = new CornerRadius(12)
        };
        var close = Ui.Button(Loc.T("Close"), null, () => noticeWindow.Close());
        var actions = new List<Control>();
        // Only a real, unrestored detection gets the Open AI SPAM button. It sets
        // `aiSpamOpenSection` to "recent" before opening the settings window.
        if (!preview && !detected.IsRestored) actions.Add(Ui.Button(Loc.T("Open AI SPAM"), null, () => { noticeWindow.Close(); Reveal(); aiSpamOpenSection = "recent"; AiSpamDialog(); }));
        actions.Add(close);
        noticeWindow.Content = AiNoticeCard(aiSpamNoticeTitle!, detected, preview, stage, actions);
        aiSpamNoticeWindow = noticeWindow;
        // Closes the notice if the window lifetime is cancelled; the registration is disposed in
        // the Closed handler.
        var registration = lifetime.Token.Register(() => Dispatcher.UIThread.Post(() => noticeWindow.Close()));
        // Places the notice 18 pixels in from the bottom-right corner of the primary screen's
        // working area, converting its size to physical pixels. For example, at scaling 1.5 and a
        // right edge of 1920 the width is 750 px, so x = 1920 − 750 − 18 = 1152. With no primary
        // screen it leaves the position alone.
        var place = () =>
        {
            if (Screens.Primary is not { } screen) return;
            var area = screen.WorkingArea;
            var scale = screen.Scaling;
            noticeWindow.Position = new PixelPoint(
                area.Right - (int)Math.Ceiling(500 * scale) - 18, area.Bottom - (int)Math.Ceiling(214 * scale) - 18);
        };
        place();
        noticeWindow.Show();
        place();
        var watch = Stopwatch.StartNew();
        // Ticks about every 16 ms, feeds the elapsed milliseconds to the robot stage and repaints
        // it. The notice closes itself after 10 s for a preview or 12 s for a real detection.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        timer.Tick += (_, _) => { stage.Time = watch.Elapsed.TotalMilliseconds; stage.InvalidateVisual();
            if (watch.Elapsed > TimeSpan.FromSeconds(preview ? 10 : 12)) noticeWindow.Close(); };
        timer.Start();
        // Stops the timer and drops the cancellation hook. The shared fields are reset only if
        // this window is still the current notice, so a newer notice keeps its own state.
        noticeWindow.Closed += (_, _) => { timer.Stop(); registration.Dispose();
            if (ReferenceEquals(aiSpamNoticeWindow, noticeWindow)) { aiSpamNoticeWindow = null; aiSpamNoticeTitle = null; } };
    }

    /// <summary>
    /// Single-instance like the search dialog; `section` is passed through to select the starting
    /// tab.
    /// </summary>
    private void AiSpamDialog(int section = -1)
    {
        if (aiSpamSettingsWindow is not null) { aiSpamSettingsWindow.Activate(); return; }
        var dialog = AiSpamContent(section);
        aiSpamSettingsWindow = dialog;
        dialog.Closed += (_, _) => aiSpamSettingsWindow = null;
        dialog.Show(this);
    }

    /// <summary>
    /// Reads `store.AiSpamOptions` once when the window is built. Both save paths use `options with
    /// { … }`, so option members this window does not edit keep their stored values.
    /// </summary>
    private Window AiSpamContent(int section = -1)
    {
        var options = store.AiSpamOptions;
        var enabled = Ui.Check(Loc.T("Enable AI SPAM on this computer"), options.Enabled);
        var animation = Ui.Check(Loc.T("Play the detection animation"), options.Animation);
        var trained = new TextBlock { Text = Loc.Format("The model has learned from {0} corrections.", store.AiSpamLearning()), Foreground = Muted };
        var lastTrained = options.LastTrained is { } last
            ? Loc.Format("Last trained {0}", last.LocalDateTime.ToString("dd MMM yyyy, HH:mm", Loc.Culture))
            : Loc.T("Not trained yet");
        var statusDot = new Border { Width = 10, Height = 10, CornerRadius = new CornerRadius(5), VerticalAlignment = VerticalAlignment.Center, Background = Teal };
        statusDot.Classes.Add("torterix-heartbeat");
        var state = Card(new StackPanel { Spacing = 10, Children =
        { Ui.Row(10, statusDot, new TextBlock { Text = Loc.T("AI spam detection · Active"), FontFamily = Headline, FontWeight = FontWeight.Bold, FontSize = 20, VerticalAlignment = VerticalAlignment.Center }),
          new TextBlock { Text = lastTrained, Foreground = Muted }, trained, enabled, animation } });

        // The stored strength is normalized into the slider's 0–100 range before display.
        var strength = new Slider { Minimum = 0, Maximum = 100, Value = AiSpamStrength.Normalize(options.Strength), TickFrequency = 1 };
        var strengthLabel = new TextBlock { Text = Loc.T(AiSpamStrength.Label(strength.Value)), FontFamily = Headline, FontWeight = FontWeight.Bold };
        var strengthHint = new TextBlock { Foreground = Muted, TextWrapping = TextWrapping.Wrap };
        void UpdateStrength()
        {
            strengthLabel.Text = Loc.T(AiSpamStrength.Label(strength.Value));
            // Values below 34 describe the cautious end, 34 to below 67 the balanced middle, and
            // 67 or more the aggressive end. For example, 50 shows the balance text.
            strengthHint.Text = strength.Value < 34 ? Loc.T("Only the strongest matches are quarantined. Fewer mistakes; more unwanted mail may reach your Inbox.")
                : strength.Value < 67 ? Loc.T("A balance between catching unwanted mail and keeping uncertain messages in your Inbox.")
                : Loc.T("More messages can be quarantined. Review AI SPAM regularly for genuine messages.");
        }
        strength.ValueChanged += (_, _) => UpdateStrength();
        UpdateStrength();
        var strengthGrid = new Grid { ColumnDefinitions = new("*,86,46"), ColumnSpacing = 8, VerticalAlignment = VerticalAlignment.Center,
            Children = { Disabled(new TextBlock { Text = Loc.T("Less spam") }), Disabled(strengthLabel, 1), Disabled(new TextBlock { Text = Loc.T("More spam"), HorizontalAlignment = HorizontalAlignment.Right }, 2) } };
        var strengthCard = Card(new StackPanel { Spacing = 10,
            Children = { Ui.Header(Loc.T("Detection strength")), strengthGrid, strength, Disabled(strengthHint) } });

        var reply = Box(Loc.T("Verification message"), options.ReplyText);
        // The checkbox is ticked only when replies are enabled and the stored minimum score equals
        // `ReplyMinimum`; its label shows that minimum with at most one decimal.
        var replies = Ui.Check($"{Loc.T("Automatically reply to click-here-to-prove-you-are-human spam")} ({AiSpamStrength.ReplyMinimum:0.#}%)", options.ReplyEnabled && options.ReplyMinimumScore == AiSpamStrength.ReplyMinimum);
        var accountChoices = new StackPanel { Spacing = 4 };
        foreach (var account in accounts)
            accountChoices.Children.Add(new CheckBox { Content = account.Email, Tag = account.Id, IsChecked = options.OwnerAccountIds.Contains(account.Id) });
        // With no saved owner accounts, the catching-account option starts ticked.
        var allAccounts = Ui.Check(Loc.T("Use the account that caught the message"), !options.OwnerAccountIds.Any());
        var safety = new TextBlock { Text = Loc.T("No HTML required, one verification per sender each day, and AI SPAM never verifies itself."), Foreground = Muted, TextWrapping = TextWrapping.Wrap };
        var replyCard = Card(new StackPanel { Spacing = 8, Children = { Ui.Header(Loc.T("Reply from"), Loc.T("Choose one inbox, or let AI SPAM use the account that caught the message.")), accountChoices, allAccounts, replies, Ui.Field(Loc.T("Message sent to the suspected sender"), reply), safety } });
        // Local function declared further down; called here so the reply box and account list
        // start with the right enabled state.
        UpdateReplyAccountFields();

        var restoreGuard = false;
        var recent = new ListBox();
        var recentDetail = new TextBlock { Foreground = Muted, TextWrapping = TextWrapping.Wrap };
        var restore = Ui.Button(Loc.T("Not spam"));
        var recentCard = Card(new StackPanel { Spacing = 8, Children =
        { Ui.Row(10, Ui.Stretch(Ui.Header(Loc.T("Recent detections"), Loc.T("Select a detected message to reveal or correct it."))), restore), recent, recentDetail } }, 4);
        // Rebuilds the list from the 100 most recent records. The restore button is disabled
        // because rebuilding drops the selection. An empty store shows a disabled placeholder item
        // with no Tag.
        void RefreshRecent()
        {
            recent.Items.Clear();
            restore.IsEnabled = false;
            foreach (var item in store.AiSpamRecent(100))
            {
                var grid = new Grid { ColumnDefinitions = new("*,145"), ColumnSpacing = 12, Margin = new Thickness(7, 8) };
                var text = Ui.Column(SpamText(item.Subject.Length > 0 ? item.Subject : Loc.T("(No subject)"), 14, null),
                    SpamText(item.Sender + " · " + item.Created.LocalDateTime.ToString("dd MMM, HH:mm", Loc.Culture), 11, SpamMuted),
                    SpamText(AiSpamReplyCaption(item.ReplyStatus), 11, item.IsRestored ? SpamMuted : SpamTeal));
                text.Spacing = 4;
                // Every text line in the left column is limited to one line with an ellipsis, so
                // long subjects cannot stretch the row.
                foreach (var line in text.Children.OfType<TextBlock>()) { line.TextTrimming = TextTrimming.CharacterEllipsis; line.MaxLines = 1; }
                grid.Children.Add(text);
                var result = Ui.Column(SpamTag(item.IsRestored ? Loc.T("RESTORED") : Loc.T("AI DETECTED SPAM"), null),
                    SpamText(Loc.Format("Model score {0}", item.Score.ToString("0.#", CultureInfo.CurrentCulture)), 11, SpamMuted));
                result.Spacing = 6; Grid.SetColumn(result, 1); grid.Children.Add(result);
                recent.Items.Add(new ListBoxItem { Tag = item, Content = grid, HorizontalContentAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(7), Margin = new Thickness(0, 1) });
            }
            if (recent.Items.Count == 0) recent.Items.Add(new ListBoxItem { IsEnabled = false, Content = SpamEmpty(Loc.T("A quieter inbox starts here."), Loc.T("Detections appear when enabled protection checks new incoming mail. Preview the animation any time; it does not send mail.")) });
        }
        recent.SelectionChanged += (_, _) =>
        {
            // Restore is offered only for a record that is not already restored; the detail text
            // joins the summary, the reply caption and a restored marker.
            if (recent.SelectedItem is ListBoxItem { Tag: AiSpamRecord record })
            {
                restore.IsEnabled = !record.IsRestored && !restoreGuard;
                recentDetail.Text = record.Summary + "\n" + AiSpamReplyCaption(record.ReplyStatus) + (record.IsRestored ? " · Restored by you." : "");
                return;
            }
            restore.IsEnabled = false;
        };
        var bans = new ListBox();
        var banDetail = new TextBlock { Foreground = Muted, TextWrapping = TextWrapping.Wrap };
        // Declared before the unban button so its handler can call it; it is assigned once all
        // three refresh functions exist.
        Action refreshAll = null!;
        var unban = Ui.Button(Loc.T("Unban"), null, async () =>
        {
            if (bans.SelectedItem is not ListBoxItem { Tag: AiSpamBan selected }) return;
            // After unbanning, all three lists are refreshed rather than only the ban list,
            // because the confirmation says the sender is now trusted as well. Store errors are
            // shown in place of the detail text.
            try { await OnMainAsync(() => store.UnbanAiSpam(selected.Sender)); banDetail.Text = Loc.Format("{0} is unbanned and trusted. Use Not spam in Recent detections to restore a message too.", selected.Sender); refreshAll(); }
            catch (Exception error) { banDetail.Text = error.Message; }
        });
        void RefreshBans()
        {
            bans.Items.Clear();
            unban.IsEnabled = false;
            foreach (var item in store.AiSpamBans())
            {
                var row = Ui.Column(SpamText(item.Sender, 14, null), SpamText(Loc.Format("Banned {0}", item.Created.LocalDateTime.ToString("dd MMM yyyy, HH:mm", Loc.Culture)), 11, SpamMuted), SpamText(item.Reason, 12, SpamMuted));
                row.Spacing = 4; bans.Items.Add(new ListBoxItem { Content = row, Tag = item, Padding = new Thickness(14, 10), HorizontalContentAlignment = HorizontalAlignment.Stretch });
            }
            if (bans.Items.Count == 0) bans.Items.Add(new ListBoxItem { IsEnabled = false, Content = SpamEmpty(Loc.T("No one on the naughty list."), Loc.T("A banned sender appears here after a confident spam detection. You can unban an address or correct a mistake at any time.")) });
        }
        // The placeholder row has no `AiSpamBan` tag, so selecting it leaves Unban disabled.
        bans.SelectionChanged += (_, _) => unban.IsEnabled = bans.SelectedItem is ListBoxItem { Tag: AiSpamBan };
        var unbanCard = Card(new StackPanel { Spacing = 8, Children =
        { Ui.Row(10, Ui.Stretch(Ui.Header(Loc.T("Banned senders"), Loc.T("Analysis continues when one of these senders writes again."))), unban), bans, banDetail } }, 4);
        var trusted = new ListBox();
        var trustedDetail = new TextBlock { Foreground = Muted, TextWrapping = TextWrapping.Wrap };
        var untrust = Ui.Button(Loc.T("Remove trust"));
        void RefreshTrusted()
        {
            trusted.Items.Clear();
            untrust.IsEnabled = false;
            foreach (var item in store.AiSpamTrustedSenders())
            {
                var row = SpamText(item, 14, null);
                trusted.Items.Add(new ListBoxItem { Content = row, Tag = item, Padding = new Thickness(14, 10), HorizontalContentAlignment = HorizontalAlignment.Stretch });
            }
            if (trusted.Items.Count == 0) trusted.Items.Add(new ListBoxItem { IsEnabled = false, Content = SpamEmpty(Loc.T("No trusted senders have been confirmed yet."), Loc.T("AI SPAM never verifies itself. Senders become trusted only when you confirm that a message is genuine or unban and restore one.")) });
        }
        untrust.Click += (_, _) =>
        {
            // The `string` tag pattern skips the placeholder row, which has no Tag.
            if (trusted.SelectedItem is not ListBoxItem { Tag: string selected }) return;
            try { store.UntrustAiSpam(selected); trustedDetail.Text = Loc.Format("{0} must send a new confirmation before AI SPAM trusts them.", selected); RefreshTrusted(); }
            catch (Exception error) { trustedDetail.Text = error.Message; }
        };
        trusted.SelectionChanged += (_, _) => untrust.IsEnabled = trusted.SelectedItem is ListBoxItem { Tag: string };
        var trustedCard = Card(new StackPanel { Spacing = 8, Children =
        { Ui.Row(10, Ui.Stretch(Ui.Header(Loc.T("Trusted senders"), Loc.T("AI SPAM will not analyse future messages from these addresses."))), untrust), trusted, trustedDetail } }, 4);
        refreshAll = () => { RefreshRecent(); RefreshBans(); RefreshTrusted(); };
        // Marks the record restored, then looks up its account; `First` throws if that account is
        // gone, and the error is shown in the detail text. Pending replies are then flushed with
        // credentials from `keybox`. An internal "__" folder or AI spam folder has its row removed
        // under `listLock`, and the filter, reading pane, folders and rows are reloaded. Any other
        // folder is simply refreshed.
        restore.Click += async (_, _) =>
        {
            if (recent.SelectedItem is not ListBoxItem { Tag: AiSpamRecord selected }) return;
            restore.IsEnabled = false;
            try
            {
                await OnMainAsync(() => store.RestoreAiSpam(selected.Id));
                var account = accounts.First(account => account.Id == selected.AccountId);
                await store.FlushAiSpamRepliesWithWorkAsync(account, await keybox.Get(account.Id, lifetime.Token), accounts, lifetime.Token);
                if (selected.Folder.StartsWith("__", StringComparison.Ordinal) || IsAiSpamFolder(selected.Folder)) { object lockObject = listLock; await OnMainAsync(() => { lock (lockObject) { rows.Remove(selected.Id); } ApplyFilter(); ShowReadingPane(detail.SelectedItem); }); await ReloadFolders(); await LoadRows(clearSelection: false); }
                else await RefreshFolderAsync(account, selected.Folder, false);
                recentDetail.Text = Loc.T("Message restored and visible again."); RefreshBans(); RefreshTrusted(); RefreshRecent();
            }
            catch (Exception error) { recentDetail.Text = error.Message; }
            finally { restore.IsEnabled = recent.SelectedItem is ListBoxItem { Tag: AiSpamRecord { IsRestored: false } } && !restoreGuard; }
        };
        // Fills all three lists once before the tabs are shown.
        RefreshRecent(); RefreshBans(); RefreshTrusted();
        var tabs = new TabControl { Classes = { "torterix-tabs" }, TabStripPlacement = Dock.Top, Items =
        {
            new TabItem { Header = Loc.T("Overview"), Content = new StackPanel { Spacing = 14, Margin = new Thickness(0, 16, 0, 6), Children = { Linked(state), Linked(strengthCard), Linked(replyCard) } } },
            new TabItem { Header = Loc.T("Recent detections"), Content = new StackPanel { Margin = new Thickness(0, 16, 0, 6), Children = { Linked(recentCard) } } },
            new TabItem { Header = Loc.T("Banned senders"), Content = new StackPanel { Margin = new Thickness(0, 16, 0, 6), Children = { Linked(unbanCard) } } },
            new TabItem { Header = Loc.T("Trusted senders"), Content = new StackPanel { Margin = new Thickness(0, 16, 0, 6), Children = { Linked(trustedCard) } } }
        } };
        // Tab indexes follow the Items order: 0 Overview, 1 Recent detections, 2 Banned senders, 3
        // Trusted senders; the default −1 keeps the first tab.
        if (section >= 0) tabs.SelectedIndex = section;
        var result = new TextBlock { Foreground = Muted, TextWrapping = TextWrapping.Wrap };
        // Starts one `AiSpamWorkflow.Process` per account on the thread pool so they run together.
        // It then awaits them in account order, summing their counts with `+`. An exception from
        // any account propagates out of the loop before the summary is written.
        async Task<AiSpamBatch> ProcessMailboxes()
        {
            var watch = Stopwatch.StartNew();
            var batch = new AiSpamBatch(0, 0);
            var checks = new List<Task<AiSpamBatch>>();
            for (var accIdx = 0; accIdx < accounts.Count; accIdx++)
            {
                var account = accounts[accIdx];
                checks.Add(Task.Run(() => new AiSpamWorkflow(store).Process(account, accounts, lifetime.Token), lifetime.Token));
            }
            foreach (var check in checks)
                batch += await check;
            result.Text = Loc.Format("Checked {0} messages in {1}. {2} need a closer look. {3} verifications were sent.", batch.Scanned, watch.Elapsed.TotalSeconds.ToString("0.0", CultureInfo.CurrentCulture), batch.Needs, batch.Replies);
            return batch;
        }
        var dialog = new Window
        {
            Title = Loc.T("AI SPAM"), Icon = Windows.AppIcon(), Width = 720, Height = 700, MinWidth = 620, MinHeight = 660,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = MainContentDepthBrush(Theme.SurfaceLow)
        };
        bool dialogGone = false;
        // Sets `dialogGone` before closing so a save still awaiting its scan stops instead of
        // touching the closed window.
        void CloseDialog() { dialogGone = true; dialog.Close(); }
        Button save = null!;
        save = Ui.Button(Loc.T("Save changes"), primary: true, run: async () =>
        {
            // Turning on replies with an empty or whitespace-only verification message is rejected
            // before anything is saved.
            if (replies.IsChecked == true && reply.Text.Trim().Length == 0)
                throw new InvalidOperationException(Loc.T("Enter the message AI SPAM should send."));
            // Keeps account order and includes an account only if its checkbox, matched by Tag id,
            // is ticked and the catching-account option is off.
            var ownerIds = accounts.Where((_, index) => allAccounts.IsChecked != true && accountChoices.Children.OfType<CheckBox>().Any(check => check.IsChecked == true && check.Tag as string == accounts[index].Id)).Select(account => account.Id).ToList();
            // When protection is off or no owner account is chosen, options are saved with `false`
            // and no scan runs. This path leaves ReplyPreset, ReplyMinimumScore and LastTrained at
            // their stored values.
            if (!enabled.IsChecked.GetValueOrDefault() || ownerIds.Count == 0)
            { store.SaveAiSpamOptions(options with { Enabled = enabled.IsChecked.GetValueOrDefault(), OwnerAccountIds = ownerIds, Animation = animation.IsChecked.GetValueOrDefault(), ReplyText = reply.Text.Trim(), Strength = AiSpamStrength.Normalize(strength.Value) }, false); CloseDialog(); return; }
            // The button is disabled for the whole scan so a second click cannot start another
            // batch.
            save.IsEnabled = false;
            try
            {
                var batch = await ProcessMailboxes();
                // If the window was closed during the scan, the new options are discarded.
                if (dialogGone || !dialog.IsVisible) return;
                // LastTrained moves to now only if this batch scanned something or the model
                // already has corrections; ReplyPreset changes only when replies are ticked.
                store.SaveAiSpamOptions(options with { Enabled = enabled.IsChecked.GetValueOrDefault(), OwnerAccountIds = ownerIds, Animation = animation.IsChecked.GetValueOrDefault(), ReplyText = reply.Text.Trim(), ReplyPreset = replies.IsChecked == true ? reply.Text.Trim() : options.ReplyPreset, Strength = AiSpamStrength.Normalize(strength.Value), ReplyMinimumScore = repliesChoice(), LastTrained = batch.Scanned > 0 || store.AiSpamLearning() > 0 ? DateTimeOffset.UtcNow : options.LastTrained }, true);
                refreshAll();
                CloseDialog();
            }
            finally { save.IsEnabled = !dialogGone; }
            // A ticked reply box stores `ReplyMinimum` as the threshold; otherwise `ReplyOff` is
            // stored.
            double repliesChoice() => replies.IsChecked == true ? AiSpamStrength.ReplyMinimum : AiSpamStrength.ReplyOff;
        });
        // Closing from the title bar also marks the dialog gone for a pending save.
        dialog.Closed += (_, _) => dialogGone = true;
        GlassSurface(dialog);
        // The preview passes a sample record with ReplyStatus "disabled" and the preview flag set;
        // nothing is written to the store.
        var preview = Ui.Button(Loc.T("Preview animation"), null, () =>
            ShowAiSpamNotice(new AiSpamRecord("preview", "", "", "", "preview@example.invalid",
                "A sample unwanted message", DateTimeOffset.UtcNow, 99.7, "Preview only. No email was scanned or sent.",
                "", "disabled", false), true));
        var reset = Ui.Button(Loc.T("Forget learning"), null, async () =>
        {
            // `loadLock` keeps the reset from overlapping other loads. Cancellation is rethrown,
            // and other errors appear in `result`. The lock is released in `finally` only after
            // `WaitAsync` succeeded, because the wait sits outside the try.
            await loadLock.WaitAsync(lifetime.Token); try
            {
                await Task.Run(store.ResetAiSpam);
                RefreshRecent(); RefreshBans(); RefreshTrusted();
                status.Text = Loc.T("Learned corrections erased. The starter model is ready for new lessons.");
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception error) { result.Text = error.Message; }
            finally { loadLock.Release(); }
        });
        // The reply message can be edited only while replies are ticked, and the account list only
        // while the catching-account option is off.
        void UpdateReplyAccountFields()
        {
            reply.IsEnabled = replies.IsChecked == true;
            accountChoices.IsEnabled = allAccounts.IsChecked != true;
        }
        replies.Click += (_, _) => UpdateReplyAccountFields();
        allAccounts.Click += (_, _) => UpdateReplyAccountFields();
        // The heading embeds `StatusName` of the main status text as it is when the window is
        // built; it does not update afterwards.
        dialog.Content = Ui.Form($"{Loc.T("AI SPAM")} · {StatusName(status.Text ?? "")}",
            Shield, 580, tabs, Linked(new StackPanel { Spacing = 8, Orientation = Avalonia.Layout.Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0), Children = { save, preview, reset } }), result);
        return dialog;
    }

    /// <summary>
    /// Helper for automated UI checks of the AI SPAM windows. `Check` throws with the step name on
    /// failure and records passing names in `Checks`; `Images` collects the PNG file names written
    /// by `Capture`.
    /// </summary>
    private sealed class AiSpamQaSteps(MainWindow owner)
    {
        public List<string> Checks { get; } = [];
        public List<string> Images { get; } = [];

        public void Check(bool pass, string name)
        {
            if (!pass) throw new InvalidOperationException(name);
            Checks.Add(name);
        }

        /// <summary>
        /// Finds the button by caption, asserts it is enabled and raises its Click event directly,
        /// so enabled-state handling is checked as well.
        /// </summary>
        public void Click(Window window, string caption)
        {
            var button = FindButton(window, caption);
            Check(button.IsEnabled, caption + " is available");
            button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        }

        /// <summary>
        /// Polls every 30 ms until the condition holds or `timeout` milliseconds (6000 by default)
        /// pass, then checks the condition one last time so a timeout fails with `description`.
        /// </summary>
        public async Task WaitFor(Func<bool> complete, string description, int timeout = 6000)
        {
            var clock = Stopwatch.StartNew();
            while (!complete() && clock.ElapsedMilliseconds < timeout) await Task.Delay(30);
            Check(complete(), description);
        }

        /// <summary>
        /// The notice window's height is changed by one pixel and back to force a layout pass. The
        /// method then waits, updates layout and invalidates every visual. The notice's content is
        /// rendered to a bitmap on the UI thread at Render priority; other windows go through
        /// `NativeQa.Capture`. For example, scale 2 on a 500×214 surface gives a 1000×428 PNG at
        /// 192 DPI in the profile folder.
        /// </summary>
        public async Task Capture(Window window, string name, double scale = 1)
        {
            if (window.Title == "AI Spam Guardian")
            {
                var height = window.Height;
                window.Height = height + 1;
                await Task.Delay(50);
                window.Height = height;
            }
            await Task.Delay(100);
            window.UpdateLayout();
            foreach (var visual in window.GetVisualDescendants()) visual.InvalidateVisual();
            window.InvalidateVisual();
            await Task.Delay(80);
            if (window.Title == "AI Spam Guardian" && window.Content is Control surface)
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    using var bitmap = new RenderTargetBitmap(new PixelSize((int)(surface.Bounds.Width * scale), (int)(surface.Bounds.Height * scale)), new Vector(96 * scale, 96 * scale));
                    bitmap.Render(surface);
                    bitmap.Save(Path.Combine(owner.profile, name + ".png"), new PngBitmapEncoderOptions());
                }, DispatcherPriority.Render);
            }
            else await NativeQa.Capture(window, owner.profile, name, scale);
            Images.Add(name + ".png");
        }

        /// <summary>
        /// Builds a plain-text MIME message dated one minute ago, with a MessageId made from the
        /// account id and uid and a Return-Path of the sender. When `authenticated` is set, it adds
        /// an Authentication-Results header with spf and dmarc passing. The message is stored
        /// through the provider-specific store method, and that method's returned id is passed on.
        /// </summary>
        public string SaveFixture(MailAccount account, uint uid, string sender, string subject, string body, bool authenticated = true)
        {
            using var message = new MimeMessage
            {
                MessageId = $"ai-spam-qa-{account.Id}-{uid}@fixture.invalid", Subject = subject,
                Date = DateTimeOffset.UtcNow.AddMinutes(-1), Body = new TextPart("plain") { Text = body }
            };
            message.From.Add(new MailboxAddress("Fixture sender", sender));
            message.To.Add(new MailboxAddress("Fixture recipient", account.Email));
            message.Headers.Add("Return-Path", "<" + sender + ">");
            // Takes the text after the last '@'; a sender without '@' gives `LastIndexOf` −1, so
            // the whole string becomes the domain.
            var domain = sender.Substring(sender.LastIndexOf('@') + 1);
            // The receiving host in the authentication header depends on the provider: Google and
            // IMAP each get their own host, and any other provider gets a third one.
            var receiver = account.Provider == "google" ? "mx.google.com" : account.Provider == "imap" ? "mx.fixture.invalid" : "untrusted-receiver.fixture.invalid";
            if (authenticated) message.Headers.Add("Authentication-Results", receiver + "; spf=pass smtp.mailfrom=" + sender + "; dmarc=pass header.from=" + domain);
            using var stream = new MemoryStream();
            message.WriteTo(stream);
            // Google stores the uid as lowercase hex, Microsoft as "graph-" plus the uid in a
            // fixed folder, and any other provider by the numeric uid in INBOX.
            return account.Provider == "google" ? owner.store.GmailSave(account, "INBOX", uid.ToString("x"), message, stream.ToArray(), false, false)
                : account.Provider == "microsoft" ? owner.store.SaveGraph(account, "fixture-inbox", "graph-" + uid, message, stream.ToArray(), false, false)
                : owner.store.SaveMessage(account, "INBOX", uid, "fixture-7", message, stream.ToArray(), false, false);
        }

        public bool IsVisible(string id) => !owner.store.IsAiSpamHidden(id);

        public bool SettingsOpen() => owner.aiSpamSettingsWindow is not null;

        public bool MinimumScoreIs(double score) => owner.store.AiSpamOptions.MinimumScore == score;

        /// <summary>
        /// Indexes `accounts[1]`, so this needs at least two accounts.
        /// </summary>
        public bool FromSecondAccount(ListBoxItem item) => item.Tag is AiSpamRecord record && record.AccountId == owner.accounts[1].Id;

        public bool RepliesOff() => !owner.store.AiSpamOptions.ReplyEnabled;

        public bool NoticeOpen() => owner.aiSpamNoticeWindow is not null;

        public static bool Outside(List<string> sources, MailRow row) => !sources.Contains(row.Id);

        public static bool SaveAvailable(Window dialog) => FindButton(dialog, "Save changes").IsEnabled;

        /// <summary>
        /// True only when the record with the same Key is marked restored, its sender is trusted
        /// and no ban remains for that sender. `Single` throws if the key matches no record or
        /// several records among the latest 100.
        /// </summary>
        public bool RestoreSettled(AiSpamRecord restored) =>
            owner.store.AiSpamRecent(100).Single(record => record.Key == restored.Key).IsRestored
            && owner.store.AiSpamTrustedSenders().Contains(restored.Sender)
            && owner.store.AiSpamBans().All(ban => ban.Sender != restored.Sender);

        /// <summary>
        /// Runs the workflow synchronously on the calling thread with the window lifetime token and
        /// an explicit null final argument.
        /// </summary>
        public AiSpamBatch Process(MailAccount account) =>
            new AiSpamWorkflow(owner.store).Process(account, owner.accounts, owner.lifetime.Token, null);
    }
}
