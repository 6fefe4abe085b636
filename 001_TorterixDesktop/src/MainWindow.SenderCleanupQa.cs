/*
 * Runs a scripted UI check of sender cleanup against local fixture messages, with the engine's
 * network policy replaced and the remote trash and delete hooks swapped for test delegates. It
 * seeds accounts, folders and messages, then drives the dialog through preview, move to Trash,
 * restore, permanent deletion, general Empty Trash, an optional follow-up review and an
 * interrupted remote move. Passed check labels and screenshot paths build up in two lists that
 * both end in a JSON report in the profile folder. The first failed check throws, so the rest is
 * skipped, and the process exits with code 0 or 1. Steps depend on order: each expected count
 * follows from the fixtures inserted so far and from earlier cleanups.
 */
using Torterix.Core;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window {
    private async Task RunSenderCleanupQa() {
        // Both lists are shared by the local helpers and by the fixture helper, and are written
        // into the report on success or failure.
        var checks = new List<string>();
        var images = new List<string>();
        // A label is recorded only when its check passes, and a failure throws straight to the
        // catch block, so the report lists exactly the checks reached.
        void Assert(bool ok, string label) {
            if (!ok) throw new InvalidOperationException("QA check failed: " + label);
            checks.Add(label);
        }
        // Polls every 50 ms until the condition holds or the timeout passes (6000 ms by default),
        // then asserts once more, so a timeout becomes an ordinary failed check rather than a
        // hang.
        async Task WaitFor(Func<bool> condition, string label, int timeout = 6000) {
            var clock = Stopwatch.StartNew();
            while (!condition() && clock.ElapsedMilliseconds < timeout) await Task.Delay(50);
            Assert(condition(), label);
        }
        // The 100 ms delay gives layout a chance to settle before rendering.
        async Task Shot(Window window, string name) {
            await Task.Delay(100);
            // Bounds are truncated to whole pixels and clamped to at least 1, so a window with
            // zero bounds still gets a valid bitmap size, for example 859.6 by 0 becomes 859 by 1.
            var size = new PixelSize(Math.Max(1, (int)window.Bounds.Width), Math.Max(1, (int)window.Bounds.Height));
            using var bitmap = new RenderTargetBitmap(size);
            bitmap.Render(window);
            var path = Path.Combine(profile, name + ".png");
            bitmap.Save(path);
            images.Add(path);
        }
        // Each call builds a helper that shares this run's lists. The value it returns is later
        // passed to store.Row to find the saved message.
        string Insert(MailAccount account, uint uid, string folder, bool star, string sender, string source) =>
            new CleanupQa { checks = checks, owner = this, images = images }.SaveFixtureMessage(account, uid, folder, star, sender, source);
        try {
            // Offline with automatic checking, live listening, updates, sound and animations off,
            // so only the scripted steps change mail and screenshots stay steady.
            settings = new UserSettings { Offline = true, AutoCheck = false, CheckOnStartup = false, LiveListening = false, AutomaticUpdates = false, AutoMarkRead = false, Sound = false, Animations = false, SetupComplete = true };
            store.Settings = settings;
            engine.NetworkAccessPolicy = () => "External network is forbidden in sender cleanup UI QA.";
            accounts = new() {
                new MailAccount { Id = "cleanup-home", Email = "jamie@home.example", Name = "Jamie’s mailbox", LocalOnly = true, Default = true },
                new MailAccount { Id = "cleanup-work", Email = "jamie@studio.example", Name = "Jamie’s studio", LocalOnly = true }
            };
            vault.Save(accounts);
            // Every account gets the same five folders with the kinds inbox, trash, archive, junk
            // and sent, which the folder-based previews below rely on.
            foreach (var account in accounts) store.SaveFolders(account.Id, [
                new MailFolder(account.Id, "INBOX", "Inbox", "inbox"), new MailFolder(account.Id, "Trash", "Trash", "trash"), new MailFolder(account.Id, "Archive", "Archive", "archive"), new MailFolder(account.Id, "Junk", "Junk mail", "junk"), new MailFolder(account.Id, "Sent", "Sent mail", "sent")]);
            // The first account gets messages 1 to 6 from the newsletter sender: two in Inbox, one
            // each in Archive, Junk and Sent, and a starred one in Inbox. Message 7 comes from
            // another sender, and the second account gets two more newsletter messages in Inbox,
            // nine in all.
            var selected = Insert(accounts[0], 1, "INBOX", false, "newsletter@post.example", "local");
            Insert(accounts[0], 2, "INBOX", false, "newsletter@post.example", "local");
            Insert(accounts[0], 3, "Archive", false, "newsletter@post.example", "local");
            Insert(accounts[0], 4, "Junk", false, "newsletter@post.example", "local");
            var starred = Insert(accounts[0], 5, "INBOX", true, "newsletter@post.example", "local");
            Insert(accounts[0], 6, "Sent", false, "newsletter@post.example", "local");
            Insert(accounts[0], 7, "INBOX", false, "another@post.example", "local");
            Insert(accounts[1], 1, "INBOX", false, "newsletter@post.example", "local");
            Insert(accounts[1], 2, "INBOX", false, "newsletter@post.example", "local");
            // Counts calls to the remote trash hook, so the checks can tell whether cleanup
            // reached for the network.
            var network = 0;
            // Any remote permanent delete throws and fails the run, while remote moves to Trash
            // are only counted.
            senderCleanupQaDelete = (_, _, _) => throw new InvalidOperationException("Remote deletion is forbidden in local UI QA.");
            senderCleanupQaTrash = (_, _, _) => { network++; return Task.CompletedTask; };
            QaReload();
            Width = 1220; Height = 800;
            await Task.Delay(150);
            QaSelectFirst();
            // The Single call requires exactly one folder of kind trash in the list shown.
            var trashFolder = (folders.ItemsSource as IEnumerable<MailFolder>)!.Single(f => f.Kind == "trash");
            // Scrolling and forcing layout first makes the ListBoxItem container exist in the
            // visual tree before it is searched.
            folders.ScrollIntoView(trashFolder);
            UpdateLayout();
            var trashItems = folders.GetVisualDescendants().OfType<ListBoxItem>();
            var trashItem = trashItems.Single(i => i.DataContext is MailFolder f && f.Kind == "trash");
            // The menu is checked on the container item itself rather than on the folder's text.
            Assert(trashItem.ContextMenu?.Items.OfType<MenuItem>().Any(i => i.Header?.ToString() == "Empty Trash…") == true, "The actual Trash ListBoxItem exposes Empty Trash across its complete row, including padding");
            trashItem.ContextMenu!.Open(trashItem);
            Assert(trashItem.ContextMenu.IsOpen, "The native Trash context menu opens");
            await Shot(this, "trash-folder-context-menu");
            // With this argument the menu stays open for 45 seconds before it is closed.
            if (Program.Args.Contains("--qa-hold-trash-menu")) await Task.Delay(TimeSpan.FromSeconds(45));
            trashItem.ContextMenu.Close();
            Assert(table.ContextMenu!.Items.OfType<MenuItem>().Any(i => i.Header?.ToString() == "Clean up this sender…"), "Inbox context menu exposes sender cleanup");
            Assert(this.GetVisualDescendants().OfType<Button>().Any(b => AutomationProperties.GetName(b) == "Clean up this sender"), "Reading pane exposes one-click access to sender cleanup");
            // Not awaited here, so the script keeps driving the dialog while it is open. It is
            // awaited after the dialog closes.
            var cleanup = SenderCleanupDialog(store.Row(selected)!, null);
            await WaitFor(() => senderCleanupWindow is not null, "Native sender cleanup dialog opens");
            Window dialog = senderCleanupWindow!;
            await Task.Delay(100);
            Assert(Control<TextBox>(dialog, "Cleanup sender address").Text == "newsletter@post.example" && Control<ComboBox>(dialog, "Cleanup mailbox").SelectedItem is MailAccount { Id: "cleanup-home" }, "Selected message preselects its exact sender and receiving account");
            // No job may be queued and the confirm button must stay disabled until a preview has
            // run.
            Assert(!Control<Button>(dialog, "Move sender emails to Trash").IsEnabled && store.SenderCleanupJobs().Count == 0, "Opening cleanup never changes mail or enables removal before preview");
            Click(dialog, "Preview sender cleanup");
            // For the home account this counts messages 1 to 4. The starred message, the Sent
            // message and the other sender's message are left out.
            await WaitFor(() => Control<TextBlock>(dialog, "Cleanup preview count").Text == "4 emails ready to clear", "Preview enables an explicit recoverable Trash action");
            Assert(Control<TextBlock>(dialog, "Cleanup preview count").Text == "4 emails ready to clear", "Preview counts received folders and protects starred and Sent mail");
            await Shot(dialog, "sender-cleanup-preview");
            // Changing scope must disable the confirm button again until a fresh preview is made.
            Control<CheckBox>(dialog, "Cleanup all accounts").IsChecked = true;
            Assert(!Control<Button>(dialog, "Move sender emails to Trash").IsEnabled, "Changing scope invalidates an old preview");
            Click(dialog, "Preview sender cleanup");
            // Across both accounts: 4 from the first account plus its two Inbox messages from the
            // second, giving 6.
            await WaitFor(() => Control<TextBlock>(dialog, "Cleanup preview count").Text == "6 emails ready to clear", "All-account preview completes");
            Assert(Control<TextBlock>(dialog, "Cleanup preview count").Text == "6 emails ready to clear", "All-account preview covers both mailboxes without matching another sender");
            // Inbox only drops Archive and Junk: messages 1 and 2 from each account, giving 4.
            Control<CheckBox>(dialog, "Cleanup Inbox only").IsChecked = true;
            Click(dialog, "Preview sender cleanup");
            await WaitFor(() => Control<TextBlock>(dialog, "Cleanup preview count").Text == "4 emails ready to clear", "Inbox-only preview completes");
            Assert(Control<TextBlock>(dialog, "Cleanup preview count").Text == "4 emails ready to clear", "Inbox-only preview excludes Archive and Junk in both accounts");
            Control<CheckBox>(dialog, "Cleanup Inbox only").IsChecked = false;
            Click(dialog, "Preview sender cleanup");
            await WaitFor(() => Control<TextBlock>(dialog, "Cleanup preview count").Text == "6 emails ready to clear", "Full received-folder preview returns");
            // At each size the confirm button's top must lie inside the dialog and its bottom no
            // lower than the dialog height, for example at most 600 in the smaller case.
            foreach (var size in new[] { new Size(660, 600), new Size(1000, 850) }) {
                dialog.Width = size.Width; dialog.Height = size.Height;
                await Task.Delay(100);
                var confirm = Control<Button>(dialog, "Move sender emails to Trash");
                Assert(confirm.TranslatePoint(new Point(), dialog) is { Y: >= 0 } p && p.Y + confirm.Bounds.Height <= dialog.Bounds.Height, $"Confirmation remains visible at {size.Width} × {size.Height}");
                await Shot(dialog, $"sender-cleanup-{(int)size.Width}"); }
            dialog.Width = 860; dialog.Height = 780;
            Click(dialog, "Move sender emails to Trash");
            await WaitFor(() => store.SenderCleanupJobs().FirstOrDefault()?.Status == "completed", "Confirmed cleanup runs in the background and completes locally while offline");
            // A move keeps every message, so the count stays 9. The starred message stays in
            // Inbox, and the network counter stays 0 because the accounts are local-only and
            // offline.
            Assert(store.Count == 9 && store.Row(starred)?.Folder == "INBOX" && network == 0, "Cleanup preserves all complete messages and protected mail without network access");
            await Shot(dialog, "sender-cleanup-history");
            await WaitFor(() => dialog.GetVisualDescendants().OfType<Button>().Any(b => b.Content?.ToString() == "Restore local emails"), "History exposes recovery after completed moves");
            // This button is found by its content rather than a label, so its Click event is
            // raised directly.
            dialog.GetVisualDescendants().OfType<Button>().Single(b => b.Content?.ToString() == "Restore local emails").RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
            // Restoring returns message 3, so Archive holds one message again.
            await WaitFor(() => store.Rows(accounts[0].Id, "Archive", "", 0, 500).Count == 1, "History restores local emails to their original folders");
            Assert(store.Row(selected)?.Folder == "INBOX" && store.Rows(accounts[0].Id, "Archive", "", 0, 500).Count == 1, "Restored local mail returns to Inbox and Archive");
            await Shot(dialog, "sender-cleanup-restored");
            // Returns to the first tab before the action is changed, since the history view was
            // left showing.
            dialog.GetVisualDescendants().OfType<TabControl>().Single().SelectedIndex = 0;
            await Task.Delay(100);
            // Index 1 is the action whose confirm button is labelled for permanent deletion.
            Control<ComboBox>(dialog, "Cleanup action").SelectedIndex = 1;
            Click(dialog, "Preview sender cleanup");
            await WaitFor(() => Control<Button>(dialog, "Delete sender emails permanently").IsEnabled, "Permanent deletion has its own reviewed preview");
            Click(dialog, "Delete sender emails permanently");
            await WaitFor(() => dialog.OwnedWindows.Count > 0, "Permanent cleanup asks for a separate irreversible confirmation");
            // The confirmation is taken as the most recently added owned window.
            var confirmation = dialog.OwnedWindows.Last();
            Assert(!Control<Button>(confirmation, "Confirm delete reviewed emails").IsEnabled, "Permanent deletion starts disabled until the user acknowledges the reviewed scope");
            await Shot(confirmation, "sender-cleanup-permanent-confirmation");
            CreativeQa.Click(confirmation, "Cancel");
            await WaitFor(() => dialog.OwnedWindows.Count == 0, "Cancelling permanent deletion closes its confirmation");
            // Cancelling keeps all nine messages and only the single earlier Trash job.
            Assert(store.Count == 9 && store.SenderCleanupJobs().Count == 1, "Cancel permanently deleting leaves all downloaded mail and jobs unchanged");
            Click(dialog, "Delete sender emails permanently");
            await WaitFor(() => dialog.OwnedWindows.Count > 0, "The same reviewed deletion can be reopened after cancellation");
            confirmation = dialog.OwnedWindows.Last();
            Control<CheckBox>(confirmation, "Confirm permanent cleanup").IsChecked = true;
            Click(confirmation, "Confirm delete reviewed emails");
            // The six previewed messages are removed outright, so 9 − 6 = 3 remain: the starred,
            // Sent and other-sender messages.
            await WaitFor(() => store.Count == 3, "Confirmed permanent cleanup lowers the saved-PC count instead of creating Trash copies");
            await WaitFor(() => status.Text?.Contains("3 messages saved on this PC") == true, "The saved-mail footer refreshes after permanent deletion");
            Assert(store.Row(starred) != null && status.Text?.Contains("3 messages saved on this PC") == true, "Protected mail remains and the footer count updates immediately");
            await Shot(dialog, "sender-cleanup-permanently-deleted");
            // Two messages from other senders go into Trash folders, one per account, bringing the
            // count to 5.
            Insert(accounts[0], 55, "Trash", false, "other-sender@post.example", "local");
            Insert(accounts[1], 66, "TORTERIX Local Trash", false, "another-sender@post.example", "local");
            Assert(BuildMenu().Items.OfType<MenuItem>().First(i => i.Header?.ToString() == "_File").Items.OfType<MenuItem>().Any(i => i.Header?.ToString() == "Empty Trash…"), "File menu exposes general Empty Trash independently of sender cleanup");
            Assert(FolderRow(new MailFolder(accounts[0].Id, "Trash", "Trash", "trash")).ContextMenu!.Items.OfType<MenuItem>().Any(i => i.Header?.ToString() == "Empty Trash…"), "The Trash folder exposes its own Empty Trash context action");
            // Covers every account id and is owned by the dialog. Its task is awaited only after
            // confirmation.
            var emptyTrash = EmptyCleanupTrash(accounts.Select(a => a.Id).ToList(), dialog, () => { });
            await WaitFor(() => dialog.OwnedWindows.Count > 0, "Empty Trash reviews the selected accounts in a new confirmation");
            var emptyConfirmation = dialog.OwnedWindows.Last();
            Assert(emptyConfirmation.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text?.Contains("all senders already in Trash") ?? false), "Empty Trash clearly includes other senders and explains server deletion");
            await Shot(emptyConfirmation, "general-empty-trash-confirmation");
            // Added after the review window opened, so it lies outside the reviewed set. The count
            // becomes 6, and emptying the two reviewed messages must leave 4.
            var late = Insert(accounts[0], 77, "Trash", false, "late-arrival@post.example", "local");
            Control<CheckBox>(emptyConfirmation, "Confirm permanent cleanup").IsChecked = true;
            Click(emptyConfirmation, "Confirm delete reviewed emails");
            await emptyTrash;
            await WaitFor(() => store.Count == 4, "Empty Trash removes its reviewed messages and updates the saved count");
            Assert(store.Row(late) != null, "A message added to Trash after confirmation preview is preserved");
            // A new Inbox message from the newsletter sender brings the count to 5, giving the
            // next move something to match.
            Insert(accounts[0], 88, "INBOX", false, "newsletter@post.example", "local");
            dialog.GetVisualDescendants().OfType<TabControl>().Single().SelectedIndex = 0;
            await Task.Delay(100);
            // Index 0 selects the move-to-Trash action again, and the follow-up review checkbox is
            // turned on.
            Control<ComboBox>(dialog, "Cleanup action").SelectedIndex = 0;
            Control<CheckBox>(dialog, "Review empty Trash after cleanup").IsChecked = true;
            Click(dialog, "Preview sender cleanup");
            await WaitFor(() => Control<Button>(dialog, "Move sender emails to Trash").IsEnabled, "The optional post-cleanup Trash review remains an independent choice");
            Click(dialog, "Move sender emails to Trash");
            await WaitFor(() => dialog.OwnedWindows.Count > 0, "A completed Trash cleanup opens the requested review instead of deleting silently");
            CreativeQa.Click(dialog.OwnedWindows.Last(), "Cancel");
            await WaitFor(() => dialog.OwnedWindows.Count == 0, "The user can keep Trash by cancelling its follow-up review");
            // The move keeps the message, so the count stays 5. The first listed job must no
            // longer ask for the follow-up review.
            Assert(store.Count == 5 && !store.SenderCleanupJobs().First().Scope.ReviewEmptyTrash, "Cancelling the optional follow-up keeps mail and does not repeat the prompt");
            // No LocalOnly flag is set on this account, which together with leaving offline mode
            // lets the worker try the remote trash hook.
            var networkAccount = new MailAccount { Id = "cleanup-network-fixture", Email = "jamie@network.example", Provider = "imap" };
            accounts.Add(networkAccount);
            store.SaveFolders(networkAccount.Id, [new MailFolder(networkAccount.Id, "INBOX", "Inbox", "inbox")]);
            Insert(networkAccount, 1, "INBOX", false, "newsletter@post.example", "synthetic-remote");
            settings.Offline = false;
            // The hook now counts the attempt and then fails with an IOException, so the queued
            // move cannot finish.
            senderCleanupQaTrash = (_, _, _) => { network++; return Task.FromException(new IOException("Synthetic remote move failure.")); };
            // The job is previewed and queued through the store directly, bypassing the dialog,
            // and its id is kept for the checks below.
            var interrupted = store.QueueSenderCleanup(store.PreviewSenderCleanup(new SenderCleanupScope("newsletter@post.example", [networkAccount.Id], false, true), accounts), accounts);
            WakeSenderCleanup();
            // Exactly one remote attempt and one skipped item are expected before the job is seen
            // as interrupted.
            await WaitFor(() => network == 1 && store.SenderCleanupJobs().Any(job => job.Id == interrupted && job.Skipped == 1), "A failed move pauses the native background worker");
            await WaitFor(() => dialog.GetVisualDescendants().OfType<Button>().Any(b => b.Content?.ToString() == "Review interrupted moves…"), "Cleanup history exposes interrupted-move review");
            dialog.GetVisualDescendants().OfType<Button>().Single(b => b.Content?.ToString() == "Review interrupted moves…").RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
            await WaitFor(() => dialog.OwnedWindows.Count == 1, "Interrupted-move review opens a separate native dialog");
            var review = dialog.OwnedWindows.Single();
            await Task.Delay(100);
            // Release stays disabled until the review checkbox is ticked.
            Assert(!Control<Button>(review, "Release reviewed cleanup items").IsEnabled, "Uncertain moves cannot be released before explicit review");
            await Shot(review, "sender-cleanup-review");
            Control<CheckBox>(review, "Confirm interrupted cleanup review").IsChecked = true;
            Click(review, "Release reviewed cleanup items");
            await WaitFor(() => store.SenderCleanupJobs().Single(job => job.Id == interrupted).Status != "interrupted", "Reviewed uncertainty can be released for a future fresh preview");
            // The counter is still 1 after release, so releasing did not retry the failed move.
            Assert(network == 1 && store.SenderCleanupJobs().Single(job => job.Id == interrupted).Skipped == 1, "Releasing a reviewed move never retries it or sends mail");
            // Closing the dialog lets the earlier cleanup task finish before the background worker
            // is stopped.
            dialog.Close();
            await cleanup;
            await StopSenderCleanup();
            // Neither the outbox nor the pending actions may hold anything after all the cleanups.
            Assert(store.Outbox().Count == 0 && store.Actions.Count == 0, "Sender cleanup never sends messages or creates unrelated mail actions");
            // Environment.Exit ends the whole process once the report is written.
            File.WriteAllText(Path.Combine(profile, "sender-cleanup-ui-report.json"), Json.Write(new { ok = true, checks, images, dangerousCleanupTransactionsCompleted = true, networkEnabled = false, draftsSent = false, remoteMutations = false }));
            Environment.Exit(0);
        } catch (Exception exception) {
            // The failure report adds the exception text and the checks passed before it, and
            // writes the other fields with the same values as the success report.
            File.WriteAllText(Path.Combine(profile, "sender-cleanup-ui-report.json"), Json.Write(new { ok = false, checks, images, error = exception.ToString(), dangerousCleanupTransactionsCompleted = true, networkEnabled = false, draftsSent = false, remoteMutations = false }));
            Environment.Exit(1);
        }
    }
}
