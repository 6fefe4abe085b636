/*
 * Runs an end-to-end check of the sender-folder rule feature against local fixture accounts and
 * messages, with engine networking refused and counted. It seeds two IMAP accounts and later a
 * Google account. It then drives the rule dialog, the existing-message review, the Outbox preview
 * for held actions and the general rule editor by setting controls and raising clicks directly.
 * Every assertion goes through Check, which records a passing description or throws on the first
 * failure; the catch turns that into a failure report and exit code 1, while reaching the end
 * writes a passing report and exits 0. Steps must run in order: each dialog task is started, its
 * window awaited with WaitFor, driven, and the task awaited before store state is inspected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Security;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Torterix.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Never returns normally, since both the success path and the catch end the process with
    /// Environment.Exit.
    /// </summary>
    async Task RunSenderFolderRuleQa()
    {
        // Passed check descriptions in order; both reports include them, so a failure report shows
        // how far the run got.
        var checks = new List<string>();
        // Incremented by the network policy delegate each time the engine asks for access; several
        // checks require it to still be zero.
        var networkAttempts = 0;

        // A failed check throws with its own description, which aborts the run and becomes the
        // report's error; only passing checks are recorded.
        void Check(bool passed, string description)
        {
            if (!passed) throw new InvalidOperationException(description);
            checks.Add(description);
        }
        async Task WaitFor(Func<bool> ready, string description)
        {
            // Polls up to 160 times at 25 ms, about four seconds, then evaluates once more, so a
            // condition that turns true after the last delay still passes.
            for (int i = 0; i < 160 && !ready(); i++) await Task.Delay(25);
            Check(ready(), description);
        }
        // Counts a control as shown only when it is effectively visible and laid out with a
        // nonzero size, so collapsed or not yet measured controls fail.
        bool IsShown(Control control) => control.IsEffectivelyVisible && control.Bounds.Width > 0 && control.Bounds.Height > 0;
        // On screen means the whole control lies inside the window, so nothing needs scrolling.
        bool IsOnScreen(Window window, Control control) => control.TranslatePoint(default, window) is { } corner
            && corner.X >= 0 && corner.Y >= 0 && corner.X + control.Bounds.Width <= window.Bounds.Width + 1 && corner.Y + control.Bounds.Height <= window.Bounds.Height + 1;
        // Single requires exactly one button whose content equals the label, so a missing or
        // duplicated label throws and fails the run; Click is raised directly rather than through
        // pointer input.
        void ClickLabelled(Window window, string label) => window.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, label)).RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
        // A fixture message from the given sender, saved unread in the account's folder; the
        // stored row's id is returned.
        string AddRuleMessage(MailAccount account, uint uid, string folder, string sender, string subject)
        {
            // Composes a message from the account to itself, then swaps the sender below so the
            // exact-sender rule has a known address to match.
            using var message = MailEngine.Compose(account, account.Email, subject, "Sender-folder rule fixture.", Array.Empty<string>());
            // Clearing first leaves exactly one From address, the one the rule dialog and the
            // review filter read.
            message.From.Clear();
            message.From.Add(MimeKit.MailboxAddress.Parse(sender));
            using var raw = new MemoryStream();
            // The raw bytes are written after the sender swap, so the stored raw copy carries the
            // same sender as the parsed message.
            message.WriteTo(raw);
            return store.SaveMessage(account, folder, uid, "1", message, raw.ToArray(), false, false);
        }

        try
        {
            // Replaces the settings with offline mode and the automatic checks, listening,
            // updates, read marking and sound all off, so nothing starts a mail check during the
            // run.
            settings = new UserSettings { Offline = true, SetupComplete = true, AutoCheck=false, CheckOnStartup=false, LiveListening=false, AutomaticUpdates=false, AutoMarkRead=false, Sound=false };
            store.Settings = settings;
            // Every network request the engine would make is counted and refused with this message
            // instead of connecting.
            engine.NetworkAccessPolicy = () => { networkAttempts++; return "Sender-folder rule QA must not use mail, Google, update, or remote-content networking"; };
            var home = new MailAccount { Id = "rule-home", Name = "Home", Email = "home@example.invalid", Provider = "imap", Default = true };
            var work = new MailAccount { Id = "rule-work", Name = "Work", Email = "work@example.invalid", Provider = "imap" };
            accounts = new List<MailAccount> { home, work };
            vault.Save(accounts);
            // Home gets its own archive folder so the dialog can be checked to offer only the
            // selected message's mailbox.
            store.SaveFolders(home.Id, new[] { new MailFolder(home.Id, "INBOX", "Inbox", "inbox", 0), new MailFolder(home.Id, "HomeArchive", "Home archive", "archive", 0) });
            // Receipts is an ordinary folder that later appears among the general rule editor's
            // IMAP destinations.
            store.SaveFolders(work.Id, new[] { new MailFolder(work.Id, "INBOX", "Inbox", "inbox", 0), new MailFolder(work.Id, "WorkArchive", "Work archive", "archive", 0), new MailFolder(work.Id, "Receipts", "Receipts", "folder", 0) });
            // Of these fixtures, only the first two match account, folder and exact sender; the
            // other three each differ in exactly one of sender, folder or account, and must never
            // be reviewed or moved.
            var first = AddRuleMessage(work, 1, "INBOX", "friend@sender.example", "Work inbox one");
            var second = AddRuleMessage(work, 2, "INBOX", "friend@sender.example", "Work inbox two");
            var other = AddRuleMessage(work, 3, "INBOX", "other@sender.example", "Different sender");
            var elsewhere = AddRuleMessage(work, 4, "WorkArchive", "friend@sender.example", "Already archived");
            var homeMessage = AddRuleMessage(home, 1, "INBOX", "friend@sender.example", "Home inbox");
            ShowWorkspace();
            accountPicker.SelectedItem = allAccountsChoice;
            // Rows load asynchronously after the picker changes, so the wait must finish before
            // the row is selected.
            await WaitFor(() => table.ItemsSource is IEnumerable<MailRow> list && list.Any(r => r.AccountId == work.Id && r.Id == first), "A message from the intended account appears in the combined inbox");
            table.SelectedItem = rows.Single(r => r.Id == first);
            // Gives the selection time to reach the context menu before its items are inspected.
            await Task.Delay(100);
            Check(table.ContextMenu.Items.OfType<MenuItem>().Any(m => Equals(m.Header, "Always move mail from this sender…")),
                "The message context menu offers the sender-folder rule");

            // Started but not awaited, because it only completes once its dialog closes; it is
            // awaited after Cancel is clicked.
            var cancelled = CreateSenderFolderRule();
            await WaitFor(() => OwnedWindows.Any(w => w.Title == "Automatically move this sender"), "The selected message opens the sender rule dialog");
            var dialog = OwnedWindows.Single(w => w.Title == "Automatically move this sender");
            var destinations = Control<ComboBox>(dialog, "Sender rule destination");
            // Options are read from the combo's items, and every entry must belong to the work
            // account.
            var options = ((IEnumerable<MailFolder>)destinations.ItemsSource).ToList();
            Check(WindowText(dialog).Contains("friend@sender.example") && WindowText(dialog).Contains(work.Email)
                && options.All(f => f.AccountId == work.Id) && options.Any(f => f.Path == "WorkArchive") && options.All(f => f.Path != "HomeArchive"),
                "The sender, mailbox and folder choices come from the selected message in the combined inbox");
            Check(destinations.SelectedItem == null,
                "A new sender rule starts with no destination selected");
            ClickNamed(dialog, "Save sender folder rule");
            // An empty rule list confirms that the validation message also stopped the save.
            Check(WindowText(dialog).Contains("Choose a folder in this mailbox") && store.Rules.Count == 0,
                "Saving without a destination shows an error and creates no rule");
            destinations.SelectedItem = options.Single(f => f.Path == "WorkArchive");
            // Lets the combo render the selected item's template before its text blocks are
            // searched.
            await Task.Delay(150);
            Check(destinations.GetVisualDescendants().OfType<TextBlock>().Any(t => t.IsEffectivelyVisible && t.Text == "Work archive"),
                "The selected destination folder name is visibly rendered");
            Check(!WindowText(dialog).Contains("Choose a folder in this mailbox"),
                "Selecting a valid folder clears the earlier validation error");
            Check(IsShown(Control<CheckBox>(dialog, "Enable sender folder rule")) && IsShown(Control<CheckBox>(dialog, "Review existing sender messages")),
                "Enable and review options are visible at the normal dialog size");
            // Found by its content because it is matched by label rather than by name.
            var modalCancel = dialog.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, "Cancel"));
            Check(IsOnScreen(dialog, Control<Button>(dialog, "Save sender folder rule")) && IsOnScreen(dialog, modalCancel),
                "Save and Cancel remain visible in the rule dialog");
            await NativeQa.Capture(dialog, profile, "sender-folder-rule-dialog");
            ClickLabelled(dialog, "Cancel");
            // Awaiting the dialog task confirms it finished before the store is inspected.
            await cancelled;
            Check(store.Rules.Count == 0 && store.Actions.Count == 0,
                "Cancelling rule creation leaves rules and message actions unchanged");

            var create = CreateSenderFolderRule();
            await WaitFor(() => OwnedWindows.Any(w => w.Title == "Automatically move this sender"), "The rule can be reopened after cancellation");
            dialog = OwnedWindows.Single(w => w.Title == "Automatically move this sender");
            destinations = Control<ComboBox>(dialog, "Sender rule destination");
            destinations.SelectedItem = ((IEnumerable<MailFolder>)destinations.ItemsSource).Single(f => f.Path == "WorkArchive");
            // With review enabled, saving opens the review window, so the dialog task stays
            // pending until the review closes.
            Control<CheckBox>(dialog, "Review existing sender messages").IsChecked = true;
            ClickNamed(dialog, "Save sender folder rule");
            await WaitFor(() => OwnedWindows.Any(w => w.Title == "Review existing messages"), "Saving the rule opens the optional existing-message review");
            var review = OwnedWindows.Single(w => w.Title == "Review existing messages");
            var reviewRows = ((IEnumerable<string>)Control<ListBox>(review, "Existing sender messages").ItemsSource).ToList();
            // Exactly two entries are expected, first and second; the home, other-sender and
            // archived fixtures must be absent.
            Check(reviewRows.Count == 2 && reviewRows.Any(e => e.Contains("Work inbox one")) && reviewRows.Any(e => e.Contains("Work inbox two"))
                && !reviewRows.Any(e => e.Contains("Home inbox") || e.Contains("Different sender") || e.Contains("Already archived")),
                "Review lists only the selected mailbox’s existing exact-sender inbox messages");
            await NativeQa.Capture(review, profile, "sender-folder-review-before-cancel");
            ClickLabelled(review, "Keep messages where they are");
            await create;
            // Single also checks that exactly one rule was stored, throwing on none or on a
            // duplicate.
            var savedRule = store.Rules.Single();
            Check(savedRule.Field == "sender-exact" && savedRule.Contains == "friend@sender.example" && savedRule.Action == "move" && savedRule.Destination == "WorkArchive" && savedRule.AccountId == work.Id && savedRule.Enabled,
                "The saved rule is exact-sender, destination- and account-specific");
            Check(store.Actions.Count == 0 && store.Row(first)?.Folder == "INBOX" && store.Row(second)?.Folder == "INBOX",
                "Cancelling existing-message review keeps the rule but moves no mail");

            // Pauses the rule through a record copy; the list is read, changed and assigned back
            // so the change goes through the Rules setter.
            var disabled = savedRule with { Enabled = false };
            // Assigning the list back rather than editing it in place is what passes the paused
            // rule to the store.
            var ruleList = store.Rules; ruleList[0] = disabled; store.Rules = ruleList;
            var update = CreateSenderFolderRule();
            await WaitFor(() => OwnedWindows.Any(w => w.Title == "Automatically move this sender"), "The existing rule can be edited");
            dialog = OwnedWindows.Single(w => w.Title == "Automatically move this sender");
            Check(WindowText(dialog).Contains("Update automatic rule"),
                "An existing sender rule is updated instead of duplicated");
            Check((Control<CheckBox>(dialog, "Enable sender folder rule").IsChecked == false) &&
                  ((Control<ComboBox>(dialog, "Sender rule destination").SelectedItem as MailFolder)?.Path == "WorkArchive"),
                "A paused rule stays paused and retains its destination while editing");
            Control<CheckBox>(dialog, "Review existing sender messages").IsChecked = true;
            ClickNamed(dialog, "Save sender folder rule");
            await WaitFor(() => OwnedWindows.Any(w => w.Title == "Review existing messages"), "The existing-message review can be reopened");
            review = OwnedWindows.Single(w => w.Title == "Review existing messages");
            // Added while the review window is open, after its list was built, to show that
            // confirming moves only the reviewed messages and not a fresh query.
            var late = AddRuleMessage(work, 5, "INBOX", "friend@sender.example", "Arrived after review");
            ClickNamed(review, "Move reviewed sender messages");
            await update;
            // The queued moves are polled for, since they may land after the dialog task
            // completes.
            await WaitFor(() => store.Actions.Count(a => a.Action == "move") == 2, "Confirming review queues the two reviewed messages");
            var queued = store.Actions.Where(a => a.Action == "move").ToList();
            // The moves stay queued because the client is offline: they wait in the
            // queue rather than being applied.
            Check(queued.Select(a => a.MessageId).ToHashSet().SetEquals(new[] { first, second }) && queued.All(a => a.AccountId == work.Id && a.Destination == "WorkArchive" && a.Status == "queued"),
                "Only the two reviewed messages are queued to the correct account and folder while offline");
            Check(!queued.Any(a => a.MessageId == other || a.MessageId == elsewhere || a.MessageId == homeMessage || a.MessageId == late) && store.Row(late)?.Folder == "INBOX",
                "A later arrival, another sender, another folder and the other mailbox are not moved");
            // One remaining rule shows that the edit replaced the rule instead of adding a second
            // one.
            Check(store.Rules.Count == 1 && !store.Rules.Single().Enabled && networkAttempts == 0,
                "Editing preserves one paused rule and no external connection occurs");

            // Goes online only for the Outbox checks; the network policy still counts and refuses
            // any attempt.
            settings.Offline = false;
            // Two held moves on the same messages: one identified as the sender rule's and one as
            // a manual change, so their previews can be compared.
            store.Actions = new List<PendingAction>
            {
                new("sender-rule-fixture", work.Id, first, "move", "WorkArchive", false, DateTimeOffset.UtcNow, "held", "Synthetic automatic hold"),
                new("manual-fixture", work.Id, second, "move", "WorkArchive", false, DateTimeOffset.UtcNow.AddSeconds(-1), "held", "Synthetic manual hold")
            };
            // Opens the local Outbox on its actions tab, where pending changes are listed.
            OpenLocalFolder("__outbox");
            localOutboxTab = "actions";
            await ShowLocalMailbox();
            await WaitFor(() => localPreviewPanel?.IsEffectivelyVisible == true, "The Outbox lists the held automatic rule move");
            localMailTable.SelectedItem = ((IEnumerable<LocalMailEntry>)localMailTable.ItemsSource)
                .Single(x => x.Id == "sender-rule-fixture");
            await Task.Delay(100);
            var outboxPreview = localPreviewPanel;
            var previewButtons = outboxPreview.GetVisualDescendants().OfType<Button>().Select(b => b.Content?.ToString()).ToList();
            var previewText = string.Join(" ", outboxPreview.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text));
            // A held automatic move must offer cancellation and manual-review guidance, but not
            // Apply when online.
            Check(previewButtons.Contains("Cancel change") && !previewButtons.Contains("Apply when online")
                    && previewText.Contains("Check the server folder first")
                    && previewText.Contains("move the message manually"),
                "The held sender rule shows cancellation and safe manual-review guidance without Apply when online");
            await NativeQa.Capture(this, profile, "held-sender-rule-outbox");
            localMailTable.SelectedItem = ((IEnumerable<LocalMailEntry>)localMailTable.ItemsSource)
                .Single(x => x.Id == "manual-fixture");
            await Task.Delay(100);
            var manualPreviewButtons = outboxPreview.GetVisualDescendants().OfType<Button>().Select(b => b.Content?.ToString()).ToList();
            Check(manualPreviewButtons.Contains("Cancel change") && manualPreviewButtons.Contains("Apply when online"),
                "An ordinary held folder change still offers both Cancel and Apply when online");
            // Only viewing both held changes while online must leave them held and make no network
            // attempt.
            Check(networkAttempts == 0 && store.Actions.All(a => a.Status == "held"),
                "Reviewing both held changes online does not run a mailbox action or use the network");
            // Returns to offline mode, and assigns the settings back to the store, before the
            // Gmail checks.
            settings.Offline = true; store.Settings = settings;

            var google = new MailAccount { Id = "rule-google", Name = "Google fixture", Email = "google@example.invalid", Provider = "google" };
            accounts.Add(google);
            // Mixes one user label and Archive with system labels, so the picker's filtering can
            // be checked against a known set.
            store.SaveFolders(google.Id, new[]
            {
                new MailFolder(google.Id, "INBOX", "Inbox", "inbox", 0), new MailFolder(google.Id, "gmail:Label_123", "Personal", "folder", 0),
                new MailFolder(google.Id, "gmail:ARCHIVE", "Archive", "archive", 0), new MailFolder(google.Id, "gmail:ALL", "All Mail", "all", 0),
                new MailFolder(google.Id, "gmail:TRASH", "Trash", "trash", 0), new MailFolder(google.Id, "gmail:SPAM", "Spam", "junk", 0),
                new MailFolder(google.Id, "gmail:SENT", "Sent", "sent", 0), new MailFolder(google.Id, "gmail:DRAFT", "Drafts", "drafts", 0),
                new MailFolder(google.Id, "gmail:IMPORTANT", "Important", "folder", 0), new MailFolder(google.Id, "gmail:CATEGORY_SOCIAL", "Social", "folder", 0)
            });
            var googleMessage = AddRuleMessage(google, 1, "INBOX", "google-sender@example.invalid", "Google fixture");
            // Resets the folder to the inbox and reloads rows so the new Google fixture shows in
            // the combined view.
            selectedFolder = "INBOX"; ShowWorkspace();
            accountPicker.SelectedItem = allAccountsChoice;
            ReloadRows();
            await WaitFor(() => table.ItemsSource is IEnumerable<MailRow> rowsList && rowsList.Any(r => r.Id == googleMessage), "The isolated Gmail fixture appears in the combined inbox");
            table.SelectedItem = rows.Single(r => r.Id == googleMessage);
            var googleRule = CreateSenderFolderRule();
            await WaitFor(() => OwnedWindows.Any(w => w.Title == "Automatically move this sender"), "The Gmail sender-rule dialog opens");
            var googleDialog = OwnedWindows.Single(w => w.Title == "Automatically move this sender");
            var googleOptions = ((IEnumerable<MailFolder>)Control<ComboBox>(googleDialog, "Sender rule destination").ItemsSource).Select(f => f.Path).ToHashSet();
            // Only the user label and Archive may be offered; every other system label must be
            // filtered out.
            Check(googleOptions.SetEquals(new[] { "gmail:Label_123", "gmail:ARCHIVE" }),
                "The Gmail sender-rule picker offers user labels and Archive, excluding unsupported system labels");
            ClickLabelled(googleDialog, "Cancel"); await googleRule;
            // Puts a rule aimed at Trash straight into the store, bypassing the dialog's filter,
            // to check how editing treats an existing system destination.
            var unsafeGoogle = new MailRule("existing-google", "Old rule", "sender-exact", "google-sender@example.invalid", "move", "gmail:TRASH") { AccountId = google.Id };
            store.Rules = store.Rules.Append(unsafeGoogle).ToList();
            var editGoogle = CreateSenderFolderRule();
            await WaitFor(() => OwnedWindows.Any(w => w.Title == "Automatically move this sender"), "A previously saved Gmail rule can be reopened");
            googleDialog = OwnedWindows.Single(w => w.Title == "Automatically move this sender");
            Check((Control<ComboBox>(googleDialog, "Sender rule destination").SelectedItem as MailFolder)?.Path == "gmail:TRASH",
                "A previously saved Gmail system destination remains visible while editing");
            ClickLabelled(googleDialog, "Cancel"); await editGoogle;
            // Record equality confirms the stored rule still matches the one added, after the
            // editor was cancelled.
            Check(store.Rules.Any(r => r == unsafeGoogle),
                "Existing Gmail rules are preserved without mutation");

            var rulesDialogTask = RulesAndBlocked();
            await WaitFor(() => OwnedWindows.Any(w => w.Title == "Message rules & blocked senders"), "The general rules dialog opens");
            var rulesDialog = OwnedWindows.Single(w => w.Title == "Message rules & blocked senders");
            ClickLabelled(rulesDialog, "Add rule");
            // The editor is owned by the rules dialog rather than the main window, so it is
            // searched among that dialog's owned windows.
            await WaitFor(() => rulesDialog.OwnedWindows.Any(w => w.Title == "Message rule"), "The general rule editor opens");
            var rule = rulesDialog.OwnedWindows.Single(w => w.Title == "Message rule");
            Control<ComboBox>(rule, "Rule match field").SelectedItem = "sender-exact";
            Control<ComboBox>(rule, "Rule mailbox").SelectedItem = google;
            var actions = ((IEnumerable<string>)Control<ComboBox>(rule, "Rule action").ItemsSource).ToHashSet();
            var destinationsForRule = ((IEnumerable<MailFolder>)Control<ComboBox>(rule, "Rule destination").ItemsSource).Select(f => f.Path).ToHashSet();
            // For an exact-sender Gmail rule, actions are limited to move, read and flag, and
            // destinations match the sender dialog's two.
            Check(actions.SetEquals(new[] { "move", "read", "flag" }) && destinationsForRule.SetEquals(new[] { "gmail:Label_123", "gmail:ARCHIVE" }),
                "New exact Gmail rules cannot use unsafe direct actions or unsupported system destinations");
            Control<ComboBox>(rule, "Rule mailbox").SelectedItem = work;
            actions = ((IEnumerable<string>)Control<ComboBox>(rule, "Rule action").ItemsSource).ToHashSet();
            destinationsForRule = ((IEnumerable<MailFolder>)Control<ComboBox>(rule, "Rule destination").ItemsSource).Select(f => f.Path).ToHashSet();
            // Switching the mailbox to the work account rebuilds the destination list: its two
            // non-inbox folders appear and the inbox does not.
            Check(actions.SetEquals(new[] { "move", "read", "flag" }) && destinationsForRule.SetEquals(new[] { "WorkArchive", "Receipts" }),
                "Exact IMAP rules keep normal folders while excluding direct destructive actions");
            // Changing the match field to subject is expected to bring back the trash and junk
            // actions.
            Control<ComboBox>(rule, "Rule match field").SelectedItem = "subject";
            actions = ((IEnumerable<string>)Control<ComboBox>(rule, "Rule action").ItemsSource).ToHashSet();
            Check(actions.Contains("trash") && actions.Contains("junk"),
                "Legacy non-exact rules retain their existing actions");
            // The editor closes first, then the rules dialog, whose task is awaited before the
            // final network check.
            rule.Close(); rulesDialog.Close(); await rulesDialogTask;
            Check(networkAttempts == 0,
                "Gmail and general-rule picker checks use no network");

            // The success report goes into the profile folder with every passed check and the
            // network attempt count.
            File.WriteAllText(Path.Combine(profile, "sender-folder-rule-ui-report.json"), Json.Write(new { passed = true, checks, destructive = false, networkAttempts, reactReplaced = false }));
            Environment.Exit(0);
        }
        catch (Exception exception)
        {
            // The failure report keeps the checks passed so far and the full exception text,
            // including the failing description.
            File.WriteAllText(Path.Combine(profile, "sender-folder-rule-ui-report.json"), Json.Write(new { passed = false, checks, error = exception.ToString() }));
            Environment.Exit(1);
        }
    }
}
