/*
 * Implements the main window's message commands: moving or copying selected rows into a folder,
 * cross-account special moves, permanent deletion, folder creation, .eml import, message
 * properties, printing, switching offline mode, a scripted reader check, and the sender cleanup
 * loop. Most commands read the current selection through SelectedRows or table.SelectedItem and
 * open a modal Dialog. The real work is handed to QueueAction, the store or the engine. Calls into
 * the engine and longer store work are bracketed by operation.WaitAsync and a matching
 * operation.Release, usually in a finally block. Local changes are followed by RefreshFolders so
 * the sidebar reflects them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Torterix.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MimeKit;
using MailKit.Search;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Shows a folder picker for the selected messages and queues a "copy" or "move" action to the
    /// chosen folder path; copy only switches the dialog labels and the action name.
    /// </summary>
    async Task PickDestination(bool copy)
    {
        var selected = SelectedRows().ToList();
        if (selected.Count == 0) return;
        // Folder paths belong to one account, so a selection spanning two accounts is refused with
        // an explanation instead of guessing a target.
        var accountIds = selected.Select(r => r.AccountId).Distinct().ToList();
        if (accountIds.Count != 1) { await Info(Localization.T("Choose one account"), Localization.T("Select messages from the same account to move or copy them into one of that account’s folders. Archive and Trash support messages from several accounts.")); return; }
        var account = accounts.FirstOrDefault(a => a.Id == accountIds[0]);
        // Local-only accounts, or an id no longer in the account list, end the command silently.
        if (account is null || account.LocalOnly) return;
        var d = Dialog(copy ? Localization.T("Copy to folder") : Localization.T("Move to folder"), 460, 460, true);
        // Folders of kind "local" are left out of the list, so only host folders can be chosen as
        // a target.
        var list = new ListBox { ItemsSource = store.Folders(account.Id).Where(f => f.Kind != "local").ToList() };
        var panel = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto"), RowSpacing = 8 };
        panel.Children.Add(Ui.Text(account.Email, 12, Ui.Muted));
        Grid.SetRow(list, 1); panel.Children.Add(list);
        var apply = Ui.Button(copy ? Localization.T("Copy") : Localization.T("Move"), async () =>
        {
            // Clicking without a selected folder does nothing and leaves the dialog open.
            if (list.SelectedItem is not MailFolder folder) return;
            // The dialog is closed before the queued action is awaited, so it does not stay on
            // screen during the operation.
            d.Close(); await QueueAction(copy ? "copy" : "move", folder.Path);
        }, true);
        Grid.SetRow(apply, 2); panel.Children.Add(apply);
        d.Content = panel;
        await d.ShowDialog(this);
    }

    /// <summary>
    /// Moves the selected rows into a special folder named by kind, one account at a time, inside a
    /// PriorityMailboxAction whose steps report progress per account.
    /// </summary>
    async Task SpecialMove(string kind)
    {
        // The selection is captured before the action starts, so changes to the table selection
        // while work runs do not affect which messages move.
        var captured = SelectedRows().ToList(); if (captured.Count == 0) return;
        await PriorityMailboxAction(Localization.T("Moving emails"), async work =>
        {
            // Local-only accounts are skipped, and accounts with no selected rows produce no step.
            foreach (var account in accounts.Where(a => !a.LocalOnly).ToList())
            {
                var selected = captured.Where(r => r.AccountId == account.Id).ToList();
                if (selected.Count == 0) continue;
                await work.Step(account.Email, account, async ct =>
                {
                    var ids = selected.Select(r => r.Id).ToList();
                    // Each account must have a folder of kind "inbox", or First throws. When the
                    // selected ids equal, in the same order, what PendingUids returns for that
                    // inbox, the engine's ArchiveMoveAsync is used and its callback does the
                    // queueing and local removal.
                    if (ids.SequenceEqual(store.PendingUids(account, store.Folders(account.Id).First(f => f.Kind == "inbox").Path)))
                        await engine.ArchiveMoveAsync(account, store.Folders(account.Id).First(f => f.Kind == "inbox").Path, captured.Where(r => r.AccountId == account.Id).Select(r => r.Uid).ToArray(), kind, action =>
                        {
                            store.QueueAction(account.Id, kind, store.Folders(account.Id).First(f => f.Kind == "inbox").Path, ids, kind);
                            store.RemoveLocal(ids, kind);
                        }, ct);
                    else
                    {
                        // Otherwise the move is only queued and the rows are removed locally,
                        // leaving the host change to FlushActions below.
                        store.QueueAction(account.Id, kind, store.Folders(account.Id).First(f => f.Kind == "inbox").Path, ids, kind);
                        store.RemoveLocal(ids, kind);
                    }
                });
            }
            // Folder counts are refreshed after all accounts are handled, then the queued actions
            // are flushed with the same progress reporter.
            RefreshFolders();
            await FlushActions(work.Progress);
        });
    }

    /// <summary>
    /// Permanently deletes the selected rows after an explicit confirmation checkbox.
    /// </summary>
    async Task PermanentDeleteSelected()
    {
        // The rows are captured when the dialog opens, so the deletion applies to the selection at
        // that moment, not when the button is pressed.
        var selected = SelectedRows().ToList(); if (selected.Count == 0) return;
        var d = Dialog(Localization.T("Permanently delete"), 460, 270, true); var confirm = new CheckBox { Content = Localization.F($"Permanently delete {selected.Count} selected message(s) from the host") };
        d.Content = Ui.Column(confirm, Ui.Button(Localization.T("Delete permanently"), async () =>
        {
            // An unchecked box or offline mode makes the button do nothing, and the dialog stays
            // open.
            if (confirm.IsChecked != true || settings.Offline) return;
            // A null folder path is passed because a delete has no destination.
            d.Close(); await QueueAction("delete", null, selected);
        }, true), Ui.Button(Localization.T("Cancel"), d.Close));
        await d.ShowDialog(this);
    }

    /// <summary>
    /// Asks for a name and creates a folder on the active account, showing any error inside the
    /// dialog.
    /// </summary>
    async Task NewFolder()
    {
        var account = Active; if (account is null) return;
        var d = Dialog(Localization.T("New mail folder"), 450, 260, true);
        var name = Ui.Input(Localization.T("Folder name")); var error = Ui.Text("", 12, Ui.Coral);
        // As an async void handler, this must catch its own exceptions; any failure, including
        // from the engine call, ends up in the error text and keeps the dialog open.
        async void CreateFolder()
        {
            // The operation gate is released in the inner finally before the dialog closes, so a
            // failed creation never leaves it held.
            try { await operation.WaitAsync(default, "NewFolder"); try { await engine.CreateFolder(account, name.Text!); } finally { operation.Release(); } d.Close(); RefreshFolders(); status.Text = Localization.T("The new folder appears in the list immediately, even before the first message is copied into it."); }
            catch (Exception e) { error.Text = e.Message; }
        }
        d.Content = Ui.Column(name, error, Ui.Button(Localization.T("Create folder"), CreateFolder, true));
        await d.ShowDialog(this);
    }

    /// <summary>
    /// Imports chosen .eml files into the active account's local store; with no active account it
    /// starts adding an account instead.
    /// </summary>
    async Task ImportMessages()
    {
        var account = Active; if (account is null) { await AddAccount(); return; }
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = Localization.T("Import complete .eml messages"), AllowMultiple = true, FileTypeFilter = new[] { new FilePickerFileType("Email messages") { Patterns = new[] { "*.eml" } } } });
        // The gate is taken only after the picker returns, so it is not held while the user
        // browses for files.
        await operation.WaitAsync(default, "ImportMessages");
        try
        {
            // Files are imported one by one on a worker thread; an exception stops the remaining
            // files and is shown in an info dialog.
            await Task.Run(() =>
            {
                foreach (var file in files) store.ImportEml(account, file.Path.LocalPath);
            });
            RefreshFolders();
            status.Text = Localization.F($"Imported {files.Count} message(s) locally.");
        }
        catch (Exception e) { await Info(Localization.T("Import"), e.Message); }
        finally { operation.Release(); }
    }

    /// <summary>
    /// Shows folder, local id, Message-ID, received date and only the first 15 headers of the
    /// single selected row.
    /// </summary>
    async Task MessageProperties()
    {
        if (table.SelectedItem is not MailRow row) return;
        var message = store.Message(row.Id);
        await Info(Localization.T("Message properties"), $"Folder: {row.Folder}\nLocal identity: {row.Id}\nMessage-ID: {message.MessageId}\nReceived: {row.Date}\n\n" +
            string.Join('\n', message.Headers.Take(15).Select(h => $"{h.Field}: {h.Value}")));
    }

    void PrintSelected()
    {
        if (table.SelectedItem is not MailRow row) return;
        var message = store.Message(row.Id);
        // The subject falls back to a fixed title, and the body uses the plain text part or,
        // failing that, text derived from the HTML part (an empty string if both are missing).
        // Printing errors go to the status bar rather than a dialog.
        try { NativePrinting.Print(this, message.Subject ?? "TORTERIX message", message.From + "\nTo: " + message.To + "\n" + message.Date.LocalDateTime.ToString("f", Localization.Culture) + "\n\n" + (message.TextBody ?? MailText.FromHtml(message.HtmlBody ?? ""))); }
        catch (Exception e) { status.Text = Localization.Format("Printing: {0}", e.Message); }
    }

    /// <summary>
    /// Switching offline or online tears down sync, listening and connections in a set order, then
    /// starts listening again under the new setting.
    /// </summary>
    async Task ToggleOffline()
    {
        settings.Offline = !settings.Offline;
        // Going offline clears the two grants and closes the notice before the setting is stored.
        if (settings.Offline) { afterDark?.ClearGrant(); superheroes?.ClearGrant(); afterDarkNotice?.Close(); }
        store.Settings = settings;
        // Sync is cancelled and listening stopped before connections close, so nothing starts a
        // new connection while they are being shut.
        syncCancel?.Cancel();
        await StopListening();
        // Connections are closed only while the operation gate is held, so they are not closed
        // under a running operation.
        await operation.WaitAsync(default, "ToggleOffline");
        try { engine.CloseConnections(); }
        finally { operation.Release(); }
        watchPaused = false;
        StartListening();
        UpdateStatus(new SyncProgress(settings.Offline ? "Offline" : "Ready to check", "", 0, 0, 0, 0));
        // Back online, queued actions are flushed first, then mail is checked, deliveries
        // processed and sender cleanup woken.
        if (!settings.Offline) { await FlushActions(); await CheckMail(null, false); ProcessDeliveries(); WakeSenderCleanup(); }
    }


    /// <summary>
    /// Scripted reader check: it replaces settings and saved accounts with an offline two-account
    /// setup, seeds one message per account, drives selection, copy, export, spam teaching and
    /// notice states, records screenshots, writes reader-ui-report.json and exits the process with
    /// code 0 on success or 1 on any exception.
    /// </summary>
    async Task RunReaderQa()
    {
        var checks = new List<string>();
        try
        {
            settings = new UserSettings { Offline = true, AutoCheck = false, CheckOnStartup = false, LiveListening = false, AutomaticUpdates = false, Sound = false, SetupComplete = true, AutoMarkRead = false, MailboxAccountId = AllAccountsId };
            store.Settings = settings;
            // Any network access the engine attempts is refused with this message.
            engine.NetworkAccessPolicy = () => "External network prohibited during reader QA.";
            accounts = new List<MailAccount> { new() { Id = "reader-one", Email = "jamie@example.invalid", Provider = "google" }, new() { Id = "reader-two", Email = "sam@example.invalid", Provider = "imap" } };
            vault.Save(accounts);
            // Seeds a placeholder message into the account's Inbox and returns its local id, used
            // later to find the row.
            string Seed(MailAccount a, uint uid, string html) => store.Placeholder(a, new MailItem(uid, "Reader model test", "Friend ←→ <friend@example.invalid>", DateTimeOffset.Now, true, html, null, null), "Inbox").Id;
            var first = Seed(accounts[0], 1, "<p>First paragraph: hello Jamie.</p><p>Second paragraph: café ไทย.</p><p>Third paragraph: goodbye.</p>");
            var second = Seed(accounts[1], 1, "<p>Another mailbox message.</p>");
            QaReload();
            Width = 1300; Height = 900;
            await Wait(() => rows.Any(r => r.Id == first) && rows.Any(r => r.Id == second), "Both fixture inboxes populate the combined view");
            table.SelectedItem = rows.Single(r => r.Id == first);
            await Wait(() => htmlView is not null, "HTML message renders three selectable paragraphs");
            var view = htmlView!; var blocks = view.GetVisualDescendants().OfType<SelectableTextBlock>().ToArray();
            // Offset 6 skips the six characters "First " of the first paragraph, and offset 15
            // ends right after "Third paragraph" in the third, which is what the following check
            // expects.
            view.Selection.Select(blocks[0], 6, blocks[2], 15);
            var selection = view.Selection.SelectedText;
            Require(selection.Contains("paragraph: hello Jamie.") && selection.Contains("Second paragraph: café ไทย.") && selection.EndsWith("Third paragraph"), "One formatted selection crosses all three paragraphs including international text");
            // Selecting the same range with anchor and focus swapped must give identical text.
            view.Selection.Select(blocks[2], 15, blocks[0], 6);
            Require(view.Selection.SelectedText == selection, "Reverse selection preserves the same continuous text");
            UpdateLayout(); await Task.Delay(100);
            var pointer = new Avalonia.Input.Pointer(8732, Avalonia.Input.PointerType.Mouse, true);
            var start = blocks[0].TranslatePoint(new Point(42, 7), this)!.Value;
            var end = blocks[2].TranslatePoint(new Point(80, 7), this)!.Value;
            blocks[0].RaiseEvent(new Avalonia.Input.PointerPressedEventArgs(blocks[0], pointer, this, start, 1, new Avalonia.Input.PointerPointProperties(Avalonia.Input.RawInputModifiers.LeftMouseButton, Avalonia.Input.PointerUpdateKind.LeftButtonPressed), Avalonia.Input.KeyModifiers.None, 1));
            blocks[0].RaiseEvent(new Avalonia.Input.PointerEventArgs(Avalonia.Input.InputElement.PointerMovedEvent, blocks[0], pointer, this, end, 2, new Avalonia.Input.PointerPointProperties(Avalonia.Input.RawInputModifiers.LeftMouseButton, Avalonia.Input.PointerUpdateKind.Other), Avalonia.Input.KeyModifiers.None));
            view.RaiseEvent(new Avalonia.Input.PointerReleasedEventArgs(view, pointer, this, end, 3, new Avalonia.Input.PointerPointProperties(Avalonia.Input.RawInputModifiers.None, Avalonia.Input.PointerUpdateKind.LeftButtonReleased), Avalonia.Input.KeyModifiers.None, Avalonia.Input.MouseButton.Left));
            // The selection diagnostic is written before the check so it is on disk even when the
            // drag check fails.
            File.WriteAllText(Path.Combine(profile, "selection-diagnostic.json"), Json.Write(view.Selection.Diagnostic));
            Require(blocks[0].SelectionEnd > blocks[0].SelectionStart && blocks[1].SelectedText.Contains("café ไทย") && blocks[2].SelectionEnd > 0, "A real routed mouse drag extends selection between separate HTML paragraphs");
            view.Selection.Select(blocks[0], 6, blocks[2], 15);
            string? copied = null;
            // The clipboard writer is swapped for one that stores the text, so the copy can be
            // compared without touching the system clipboard.
            view.Selection.ClipboardWriter = text => { copied = text; return Task.CompletedTask; };
            // Ctrl+C is raised on the middle block to show the whole selection is copied, not just
            // that block's part.
            blocks[1].RaiseEvent(new Avalonia.Input.KeyEventArgs { RoutedEvent = Avalonia.Input.InputElement.KeyDownEvent, Key = Avalonia.Input.Key.C, KeyModifiers = Avalonia.Input.KeyModifiers.Control });
            await Task.Delay(30);
            Require(copied == selection, "Ctrl+C copies the full cross-paragraph selection rather than the focused block");
            blocks[1].RaiseEvent(new Avalonia.Input.KeyEventArgs { RoutedEvent = Avalonia.Input.InputElement.KeyDownEvent, Key = Avalonia.Input.Key.A, KeyModifiers = Avalonia.Input.KeyModifiers.Control });
            Require(view.Selection.SelectedText.StartsWith("First paragraph") && view.Selection.SelectedText.EndsWith("goodbye."), "Ctrl+A selects the entire formatted email");
            await NativeQa.Capture(this, profile, "reader-continuous-selection");
            Require(Find(reader, "Save HTML…").IsVisible && Find(reader, "Save JSON…").IsVisible && Find(reader, "Copy all text").IsVisible, "Export and whole-message copy controls appear directly above the email body");
            ClickButton(reader, "Select text");
            await Task.Delay(60);
            // In plain-text mode the reader must contain exactly one selectable block; Single
            // throws otherwise.
            var plain = reader.GetVisualDescendants().OfType<SelectableTextBlock>().Single();
            Require(plain.Text!.Contains("First paragraph") && plain.Text.Contains("Third paragraph") && plain.Text.Contains("café ไทย"), "Select text gives one continuous selectable surface for the complete email");
            ClickButton(reader, "Formatted email");
            await Wait(() => htmlView is not null, "Formatted email restores the sender's original layout");
            await QaOpenMessage();
            await Task.Delay(80);
            // The message window opened by QaOpenMessage is taken as the most recently owned
            // window.
            var separateWindow = OwnedWindows.Last();
            ClickButton(separateWindow, "Select text");
            Require(separateWindow.GetVisualDescendants().OfType<SelectableTextBlock>().Single().Text!.Contains("Third paragraph"), "The separate message window supports continuous selection too");
            Require(Find(separateWindow, "Save HTML…").IsVisible && Find(separateWindow, "Save JSON…").IsVisible, "The separate message window offers both exports");
            separateWindow.Close();
            table.SelectedItems.Clear();
            table.SelectedItems.Add(rows.Single(r => r.Id == first));
            table.SelectedItems.Add(rows.Single(r => r.Id == second));
            // The gate is held before teaching so the notice can be checked in its waiting state;
            // releasing it at 223 lets the lesson finish.
            await operation.WaitAsync(default, "RunReaderQa");
            var lesson = TeachAiSpam(true);
            await Wait(() => aiLearningNotice is { Succeeded: false } && aiLearningNotice.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == Localization.T("Teaching your AI…")), "A training animation appears immediately while the mail operation is waiting");
            Require(!aiLearningNotice!.Succeeded && aiLearningNotice.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == "Teaching your AI…"), "The animation displays training before the correction is committed");
            await NativeQa.Capture(aiLearningNotice!, profile, "ai-learning-in-progress");
            operation.Release();
            await lesson;
            Require(aiLearningNotice!.Succeeded, "The robot confirms learning only after the durable move completes");
            await Task.Delay(400);
            await NativeQa.Capture(aiLearningNotice!, profile, "ai-lesson-learned");
            await Wait(() => rows.Count >= 2, "Manual spam moves selected messages from multiple inboxes immediately");
            // Item2.Item1 of the unified query is read as the message count; both seeded messages
            // must be in AI SPAM and the reader must be empty.
            Require(store.UnifiedAiSpam(accounts.Select(a => a.Id), new MailQuery("", "all", "newest", null, null, null, null, false), 0, 500).Item2.Item1 == 2 &&
                htmlView is null && !reader.GetVisualDescendants().OfType<SelectableTextBlock>().Any(),
                "Both messages appear in combined AI SPAM and the stale inbox preview is cleared");
            Require(store.DeliveryRecords().Count == 0 && !store.AiSpamOptions.Enabled, "Manual correction works with automatic detection disabled and sends no reply");
            // Opens the special folder whose path is "__ai_spam" from the sidebar list.
            folders.SelectedItem = ((IEnumerable<MailFolder>)folders.ItemsSource!).Single(f => f.Path == "__ai_spam");
            await Wait(() => rows.Count >= 2, "The AI SPAM sidebar shows both moved messages");
            await NativeQa.Capture(this, profile, "reader-manual-ai-spam");
            table.SelectedItems.Clear(); table.SelectedItem = rows[0];
            await TeachAiSpam(false);
            Require(aiLearningNotice?.Succeeded == true, "Not-spam corrections receive the same successful learning feedback");
            // After teaching one message as not spam, the counts must split one in the inbox and
            // one in AI SPAM.
            Require(store.UnifiedInbox(accounts.Select(a => a.Id), new MailQuery("", "all", "newest", null, null, null, null, false), 0, 500).Item2.Item1 == 1 &&
                store.UnifiedAiSpam(accounts.Select(a => a.Id), new MailQuery("", "all", "newest", null, null, null, null, false), 0, 500).Item2.Item1 == 1, "Teaching an AI SPAM message as ordinary mail restores it to its inbox");

            var linkMessage = new MimeMessage { Body = new TextPart("html") { Text = "<p>Visit <a href='https://example.invalid'>our website</a> today.</p>" } };
            // The message and view are both disposed when this block ends, after the window
            // closes.
            using (linkMessage)
            {
                using var linkedView = new NativeHtmlView(linkMessage);
                var linkWindow = Dialog("Selection fixture", 500, 250, true); linkWindow.Content = linkedView; linkWindow.Show(this);
                await Task.Delay(60);
                linkedView.Selection.SelectAll();
                Require(linkedView.Selection.SelectedText.Contains("Visit our website today."), "Selecting formatted mail includes the visible labels of inline links in the correct position");
                linkWindow.Close();
            }
            // Built with true, which the next check expects to give a reduced-motion stage; Failed
            // must then show the failure text and no success.
            var learningNotice = new AiLearningNotice(this, true, lifetime.Token);
            Require(learningNotice.GetVisualDescendants().OfType<AiLearningStage>().Single().ReducedMotion, "Reduced-motion users receive a static learning illustration");
            learningNotice.Failed();
            Require(!learningNotice.Succeeded && learningNotice.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == "Could not finish this lesson."), "Failed learning never shows a successful saved lesson");
            learningNotice.Close();
            File.WriteAllText(Path.Combine(profile, "reader-ui-report.json"), Json.Write(new { ok = true, checks, separatePreview = true, offline = false, skipped = 0, networkUsed = false, replySent = false }));
            Environment.Exit(0);
        }
        catch (Exception e) { File.WriteAllText(Path.Combine(profile, "reader-ui-report.json"), Json.Write(new { ok = false, checks, error = e.ToString(), offline = false })); Environment.Exit(1); }
    }

    /// <summary>
    /// Recovers any interrupted sender cleanup state, then wakes cleanup every three seconds and
    /// once immediately.
    /// </summary>
    void StartSenderCleanup()
    {
        store.RecoverSenderCleanup(false);
        senderCleanupTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        senderCleanupTimer.Tick += (_, _) => WakeSenderCleanup();
        senderCleanupTimer.Start();
        WakeSenderCleanup();
    }

    /// <summary>
    /// Starts a new cleanup pass unless the app is stopping or a previous pass is still running, so
    /// timer ticks never overlap passes.
    /// </summary>
    void WakeSenderCleanup()
    {
        if (quiescing || lifetime.IsCancellationRequested || senderCleanupWork is { IsCompleted: false }) return;
        // The previous token source is disposed before being replaced; linking the new one to
        // lifetime makes application shutdown cancel the pass.
        senderCleanupCancel?.Dispose();
        senderCleanupCancel = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        senderCleanupWork = ProcessSenderCleanup(senderCleanupCancel.Token);
    }
}
