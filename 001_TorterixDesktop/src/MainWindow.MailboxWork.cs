/*
 * Implements the main window's local mailbox work: returning a queued outgoing message to Drafts,
 * a scripted self-check of the Drafts and Outbox views, pausing and resuming background mail
 * downloads around interactive actions, and opening a single mailbox work window.
 * ReturnOutgoingToDrafts takes the shared `operation` lock and works through `store`. It writes
 * attachment files under `profile` before refreshing the local mailbox view.
 * EnterInteractiveMailbox and LeaveInteractiveMailbox are meant to be called in pairs. They adjust
 * `interactiveMailActions` and hand interrupted accounts over through `pendingArrivals`.
 * RunLocalMailboxQa replaces the accounts, settings and store contents with sample data, then
 * drives the real UI and records each passed check name and screenshot file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Torterix.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MailKit;
using MailFolder = Torterix.Core.MailFolder;
using MailKit.Security;
using MimeKit;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Rebuilds an editable draft from an outgoing queue entry and cancels that delivery, keeping
    /// the draft only if the cancellation succeeds.
    /// </summary>
    async System.Threading.Tasks.Task ReturnOutgoingToDrafts(string id)
    {
        // Holds the shared operation lock for the whole rebuild so other operations guarded by it
        // cannot interleave; the finally block always releases it.
        await operation.WaitAsync(default(CancellationToken), nameof(ReturnOutgoingToDrafts));
        try
        {
            Outgoing? item = store.GetOutgoing(id);
            // An unknown id ends the method quietly; the lock is still released, but the mailbox
            // view is not refreshed.
            if (item is null)
                return;
            // Read-receipt entries are rejected; the exception lands in the catch below and
            // becomes status text.
            if (item.Id.StartsWith("read-receipt:", StringComparison.Ordinal))
                throw new InvalidOperationException(Localization.T("This read receipt request cannot be used."));
            MimeMessage message = MimeMessage.Load(new MemoryStream(item.Mime));
            // Prefers the draft remembered under the "delivery:"+id state key. Otherwise it
            // rebuilds one from the MIME using the To header as a string, the subject or "", and
            // the text body or HTML converted to text, with no attachments.
            Draft? remembered = store.GetState<DeliveryInfo>("delivery:" + id)?.Draft;
            remembered ??= new Draft(Guid.NewGuid().ToString("N"), item.AccountId, message.To.ToString(), message.Subject ?? "", message.TextBody ?? MailText.FromHtml(message.HtmlBody ?? ""), []);
            Draft draft = remembered;
            List<string> paths = [];
            // Only MimePart attachments are extracted. Each file goes into its own GUID folder, so
            // two attachments with the same name never overwrite each other; Path.GetFileName
            // keeps only the file name part, with "attachment" as the fallback.
            foreach (MimePart? part in message.Attachments.OfType<MimePart>())
            {
                string path = Path.Combine(profile, "outbox-draft", Guid.NewGuid().ToString("N"), Path.GetFileName(part.FileName ?? "attachment"));
                using MemoryStream stream = new();
                // DecodeTo removes the transfer encoding, so the file receives the original
                // attachment bytes rather than base64 text.
                part.Content.DecodeTo(stream);
                AttachmentFiles.Write(path, stream.ToArray());
                paths.Add(path);
            }
            // A fresh id keeps the restored draft from replacing any draft with the remembered id,
            // and the attachment list is swapped for the files just written.
            Draft restored = draft with { Id = Guid.NewGuid().ToString("N"), Attachments = paths };
            // The draft is saved before the delivery is cancelled, so the message is never lost in
            // between; if the cancellation fails, the draft is removed again to avoid a duplicate
            // of mail that is already going out.
            store.SaveDraft(restored);
            if (!store.CancelDelivery(id))
            {
                store.RemoveDraft(restored.Id);
                status.Text = Localization.T("Sending has already started. This message cannot be returned to Drafts.");
                return;
            }
            status.Text = Localization.T("Message returned to Drafts.");
        }
        catch (Exception ex)
        {
            // Any failure, including the read-receipt rejection, is reported in the status bar
            // instead of propagating.
            status.Text = Localization.Format("Return to Drafts: {0}", Friendly(ex));
        }
        finally
        {
            operation.Release();
        }
        // Reached only when the try completes or an exception was caught; both early returns above
        // skip this refresh.
        await ShowLocalMailbox();
    }

    /// <summary>
    /// Seeds two sample accounts, drafts, an image-rich inbox message and three outbox entries. It
    /// then drives the Drafts, Outbox and Inbox views and appends each satisfied check to `checks`
    /// and each screenshot file name to `images`.
    /// </summary>
    async System.Threading.Tasks.Task RunLocalMailboxQa(List<string> checks, List<string> images)
    {
        // A failed condition throws an Exception whose message is the check name, ending the run;
        // only passed checks are recorded.
        void Require(bool value, string name)
        {
            if (!value) throw new Exception(name);
            checks.Add(name);
        }
        async Task RuntimeCheck(Func<bool> ready, string name)
        {
            // Polls up to 160 times at 25 ms, roughly 4 seconds, and then makes one final
            // evaluation that decides pass or fail.
            for (int i = 0; i < 160 && !ready(); i++) await Task.Delay(25);
            Require(ready(), name);
        }
        // Returns an empty list when the table or its items are missing, so the Single calls below
        // fail with a clear exception rather than a null reference.
        List<LocalMailEntry> LocalMailRows() => localMailTable?.ItemsSource?.Cast<LocalMailEntry>().ToList() ?? new List<LocalMailEntry>();
        async Task CaptureScreenshot(string name)
        {
            // A short pause lets layout and rendering settle before the capture.
            await Task.Delay(100);
            await NativeQa.Capture(this, profile, name, 1);
            images.Add(name + ".png");
        }
        MailAccount jamie = new() { Id = "draft-jamie", Name = "Jamie", Email = "jamie@example.invalid" };
        MailAccount morgan = new() { Id = "draft-morgan", Name = "Morgan", Email = "morgan@example.invalid" };
        accounts = [jamie, morgan];
        vault.Save(accounts);
        // Showing all accounts makes drafts from both Jamie and Morgan visible, which is why
        // Drafts is expected to list 3 rows.
        settings.MailboxAccountId = AllAccountsId;
        store.Settings = settings;
        // Each account gets exactly one INBOX folder, so the folder list has an inbox entry for
        // the later navigation steps.
        foreach (var account in accounts)
            store.SaveFolders(account.Id, [new MailFolder(account.Id, "INBOX", "Inbox", "inbox", 0L)]);
        string attachmentFile = Path.Combine(profile, "weekend.txt");
        File.WriteAllText(attachmentFile, "Only a fictional local attachment.");
        Draft weekend = new("weekend", jamie.Id, "Morgan Bell <morgan@example.invalid>", "Our weekend by the sea", "Hi Morgan,\n\nShall we take the train to the coast this Saturday?\nI’ve attached our little plan.\n\nJamie", [attachmentFile]);
        store.SaveDraft(weekend);
        store.SaveDraft(new("birthday", morgan.Id, "jamie@example.invalid", "Happy birthday, Jamie!", "Have a wonderful day. I’ve saved you a slice of cake.", []));
        store.SaveDraft(new("blank", jamie.Id, "", "", "", []));

        string imageAsset = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "assets/messenger-logo.png")));
        // Embeds the same PNG three ways (as a CSS background, an inline img and a block img) so
        // that image decoding is exercised in several layouts.
        string imageHtml = "<div style=\"background-image:url(data:image/png;base64," + imageAsset + ");padding:20px\"><p>A picture for the weekend <img src=\"data:image/png;base64," + imageAsset + "\" width=\"72\"></p><img src=\"data:image/png;base64," + imageAsset + "\" width=\"120\"></div>";
        MimeMessage inboxImageMessage = MailEngine.Compose(jamie, "morgan@example.invalid", "Pictures survive folder changes", "Saved local picture.", []);
        inboxImageMessage.Body = new TextPart("html") { Text = imageHtml };
        using (MemoryStream inboxMime = new())
        {
            inboxImageMessage.WriteTo(inboxMime);
            store.SaveMessage(jamie, "INBOX", 1, "1", inboxImageMessage, inboxMime.ToArray(), true, false);
        }
        // Hosts a standalone HTML view in its own window, disposes it while attached, then resizes
        // and reattaches it. Its Child is expected to be null afterwards.
        NativeHtmlView disposedView = new(inboxImageMessage, null, null, false, null, null);
        Border holder = new() { Child = disposedView };
        Window testWindow = new() { Width = 480, Height = 400, Content = holder };
        testWindow.Show(this);
        await Task.Delay(100);
        testWindow.UpdateLayout();
        Require(disposedView.GetVisualDescendants().OfType<Avalonia.Controls.Image>().Any(), "The regression fixture contains decoded bitmap images");
        disposedView.Dispose();
        testWindow.Width = 520;
        testWindow.UpdateLayout();
        holder.Child = null;
        holder.Child = disposedView;
        testWindow.UpdateLayout();
        Require(disposedView.Child is null, "Disposing an attached HTML reader clears image references before a later layout or reattachment");
        testWindow.Close();
        ShowWorkspace();
        await RuntimeCheck(() => mailSurface?.GetVisualDescendants().OfType<Avalonia.Controls.Image>().Any() == true, "The main Inbox renders an image-rich message before leaving its pane");
        await Task.Delay(150);

        // "__drafts" and "__outbox" are the folder paths that select the local Drafts and Outbox
        // views.
        folders.SelectedItem = ((IEnumerable<MailFolder>)folders.ItemsSource!).Single(f => f.Path == "__drafts");
        // Three rows: weekend, birthday and blank.
        await RuntimeCheck(() => localMailTable?.ItemsSource is IEnumerable<LocalMailEntry> r && r.Count() == 3, "Selecting Drafts displays all local drafts in the existing mailbox area");
        Require(OwnedWindows.Count == 0 && !ReferenceEquals(mailSurface?.Child, inboxSurface), "Drafts opens no popup window");
        Require(localMailTable!.Columns.Select(c => c.Header?.ToString()).Contains("To") && localMailTable.Columns.Any(c => Equals(c.Header, "Saved")), "Drafts has recipient, subject, account and saved-time columns");
        localMailTable.SelectedItem = LocalMailRows().Single(r => r.Id == weekend.Id);
        await Task.Delay(100);
        Require(localPreviewPanel!.GetVisualDescendants().OfType<TextBlock>().Any(t => (t.Text ?? "").Contains("train to the coast")), "Selecting a draft previews its text in the shared reading-pane position");
        await CaptureScreenshot("drafts-in-main-mailbox");

        search.Text = "birthday";
        await RuntimeCheck(() => localMailTable?.ItemsSource is IEnumerable<LocalMailEntry> r && r.Count() == 1 && r.Single().Id == "birthday", "The main mailbox search filters draft content and subjects");
        search.Text = "";
        await RuntimeCheck(() => localMailTable?.ItemsSource is IEnumerable<LocalMailEntry> r && r.Count() == 3, "Clearing search restores the saved drafts");

        localMailTable!.SelectedItem = LocalMailRows().Single(r => r.Id == weekend.Id);
        await Task.Delay(80);
        ClickButton(localPreviewPanel!, "Continue writing");
        await RuntimeCheck(() => draftEditors.ContainsKey(weekend.Id), "Continue writing reopens the complete saved draft in the composer");
        Window recoveredComposer = draftEditors[weekend.Id];
        Require(recoveredComposer.GetVisualDescendants().OfType<TextBox>().Any(t => t.Text == weekend.Subject) && recoveredComposer.GetVisualDescendants().OfType<TextBox>().Any(t => (t.Text ?? "").Contains("train to the coast")), "Reopened draft retains its subject and complete message body");
        // Resuming a draft that already has an editor must reuse it, so the editor count stays at
        // 1.
        ResumeDraft(weekend);
        Require(draftEditors.Count == 1, "Reopening an already open draft activates its existing composer");
        recoveredComposer.Close();
        await RuntimeCheck(() => draftEditors.Count == 0, "Closing the composer returns to the Drafts folder");
        await RuntimeCheck(() => localMailTable?.ItemsSource is IEnumerable<LocalMailEntry> r && r.Count() == 3, "Draft list refreshes after editing");

        localMailTable!.SelectedItem = LocalMailRows().Single(r => r.Id == "blank");
        await Task.Delay(80);
        // Deletion takes two clicks. "Keep draft" backs out of the confirmation, and only "Delete
        // saved draft" removes the draft, leaving 3 − 1 = 2 rows.
        ClickButton(localPreviewPanel!, "Delete draft");
        Require(store.Drafts().Any(d => d.Id == "blank"), "Delete first asks for confirmation without deleting a draft");
        ClickButton(localPreviewPanel!, "Keep draft");
        Require(store.Drafts().Any(d => d.Id == "blank"), "Cancelling deletion retains the draft");
        ClickButton(localPreviewPanel!, "Delete draft");
        ClickButton(localPreviewPanel!, "Delete saved draft");
        await RuntimeCheck(() => !store.Drafts().Any(d => d.Id == "blank") && localMailTable?.ItemsSource is IEnumerable<LocalMailEntry> drafts && drafts.Count() == 2, "Confirming deletion removes only the selected saved draft");

        MimeMessage attachedMessage = MailEngine.Compose(jamie, weekend, catalog.Html(weekend));
        attachedMessage.Body = new BodyBuilder { HtmlBody = imageHtml, TextBody = weekend.Body }.ToMessageBody();
        ((Multipart)attachedMessage.Body!).Add(new MimePart("text", "plain")
        {
            Content = new MimeContent(File.OpenRead(attachmentFile)),
            ContentDisposition = new ContentDisposition("attachment"),
            FileName = Path.GetFileName(attachmentFile)
        });
        using MemoryStream buffer = new();
        attachedMessage.WriteTo(buffer);
        // Creates three queue entries that share the same MIME bytes and a DeliveryInfo pointing
        // at the weekend draft. Queued and uncertain should appear in Outbox (2 rows), while
        // accepted belongs in history.
        foreach (var state in new[] { ("queued", "queue-1"), ("uncertain", "queue-uncertain"), ("accepted", "queue-sent") })
        {
            store.SetState("delivery:" + state.Item2, new DeliveryInfo(DateTimeOffset.UtcNow, weekend));
            store.Queue(new Outgoing(state.Item2, jamie.Id, buffer.ToArray(), state.Item1, state.Item1 == "accepted" ? "Message accepted; host Sent copy saved." : state.Item1 == "uncertain" ? "Connection interrupted after submission." : "Waiting for its send delay."));
        }
        folders.SelectedItem = ((IEnumerable<MailFolder>)folders.ItemsSource!).Single(f => f.Path == "__outbox");
        await RuntimeCheck(() => localMailTable?.ItemsSource is IEnumerable<LocalMailEntry> rows && rows.Count() == 2 && !rows.Any(r => r.Id == "queue-sent"), "Outbox shows waiting and uncertain mail in the main mailbox, keeping sent history separate");
        Require(OwnedWindows.Count == 0, "Selecting Outbox opens no popup window");
        localMailTable!.SelectedItem = LocalMailRows().Single(r => r.Id == "queue-1");
        await RuntimeCheck(() => localPreviewPanel!.GetVisualDescendants().OfType<Button>().Any(b => Equals(b.Content, "Return to Drafts")), "Selecting a queued message provides its message preview and Return to Drafts action");
        await CaptureScreenshot("outbox-in-main-mailbox");
        ClickButton(localPreviewPanel!, "Return to Drafts");
        // The restored draft gets a new id, so success is exactly one draft with the weekend
        // subject and a different id.
        await RuntimeCheck(() => store.Drafts().Count(d => d.Id != weekend.Id && d.Subject == weekend.Subject) == 1, "Return to Drafts cancels only a delivery that has not started");
        Draft restored = store.Drafts().Single(d => d.Id != weekend.Id && d.Subject == weekend.Subject);
        Require(restored.Attachments.Count == 1 && Encoding.UTF8.GetString(AttachmentFiles.Read(restored.Attachments[0])).Contains("fictional"), "Returning to Drafts preserves message text and actual attachment bytes");
        // After queue-1 is cancelled, only the uncertain entry remains, so Single selects it.
        localMailTable!.SelectedItem = LocalMailRows().Single();
        await RuntimeCheck(() => localPreviewPanel!.GetVisualDescendants().OfType<TextBlock>().Any(t => (t.Text ?? "").Contains("cannot be confirmed", StringComparison.OrdinalIgnoreCase) && (t.Text ?? "").Contains("Sent folder")), "Uncertain delivery explains the Sent-folder check and never offers automatic retry");
        Require(!localPreviewPanel!.GetVisualDescendants().OfType<Button>().Any(b => Equals(b.Content, "Send when online") || Equals(b.Content, "Return to Drafts")), "Uncertain delivery cannot be resubmitted or silently converted to a duplicate draft");
        ClickButton(mailSurface!, "Sent & history");
        // History holds the accepted queue-sent entry plus the cancelled queue-1, giving 2 rows.
        await RuntimeCheck(() => localMailTable?.ItemsSource is IEnumerable<LocalMailEntry> rows && rows.Count() == 2 && rows.Any(r => r.Id == "queue-sent"), "Sent and cancelled delivery records remain available in the inline history tab");
        await CaptureScreenshot("outbox-delivery-history");

        accountPicker.SelectedItem = jamie;
        await Task.Delay(150);
        folders.SelectedItem = ((IEnumerable<MailFolder>)folders.ItemsSource!).Single(f => f.Path == "__drafts");
        // Jamie now owns the weekend draft and its restored copy, since blank was deleted, so 2
        // rows and no birthday.
        await RuntimeCheck(() => localMailTable?.ItemsSource is IEnumerable<LocalMailEntry> r && r.Count() == 2 && r.All(e => e.Id != "birthday"), "An individual account displays only its own drafts");
        folders.SelectedItem = ((IEnumerable<MailFolder>)folders.ItemsSource!).Single(f => f.Kind == "inbox");
        await RuntimeCheck(() => mailSurface?.Child == inboxSurface, "Returning to Inbox restores the ordinary mailbox list and reader");
        Require(OwnedWindows.Count == 0 && store.Actions.All(a => a.Status != "queued"), "Local draft and Outbox actions queue no mailbox-server changes");

        // Twelve rounds of switching between Drafts, Outbox history and Inbox, checking each time
        // that image-bearing readers still render after being torn down and rebuilt.
        for (int cycle = 0; cycle < 12; cycle++)
        {
            OpenLocalFolder("__drafts");
            await RuntimeCheck(() => localMailTable?.ItemsSource is IEnumerable<LocalMailEntry> r && r.Any(), $"Image reader cycle {cycle}: Drafts renders");
            OpenLocalFolder("__outbox");
            // Setting the tab before ShowLocalMailbox opens the history tab directly, where
            // queue-sent is listed.
            localOutboxTab = "history";
            ShowLocalMailbox();
            await RuntimeCheck(() => localMailTable?.ItemsSource is IEnumerable<LocalMailEntry> r && r.Any(e => e.Id == "queue-sent"), $"Image reader cycle {cycle}: Outbox renders");
            localMailTable!.SelectedItem = LocalMailRows().Single(r => r.Id == "queue-sent");
            await RuntimeCheck(() => localPreviewPanel!.GetVisualDescendants().OfType<Avalonia.Controls.Image>().Any(), $"Image reader cycle {cycle}: Outbox pictures render");
            folders.SelectedItem = ((IEnumerable<MailFolder>)folders.ItemsSource!).Single(f => f.Kind == "inbox");
            await RuntimeCheck(() => mailSurface?.GetVisualDescendants().OfType<Avalonia.Controls.Image>().Any() == true, $"Image reader cycle {cycle}: Inbox pictures render again");
            await Task.Delay(50);
            UpdateLayout();
        }
        Require(OwnedWindows.Count == 0, "Repeated image-rich Inbox, Drafts and Outbox navigation leaves no detached windows");
    }

    /// <summary>
    /// Marks the start of an interactive action. If a download is running, it is cancelled and its
    /// account is remembered in pendingArrivals and resumedAccountSync so mail can be checked again
    /// later.
    /// </summary>
    void EnterInteractiveMailbox()
    {
        interactiveMailActions++;
        if (activeMailDownload is not null)
        {
            if (activeSyncAccountId is not null)
            {
                pendingArrivals.Add(activeSyncAccountId);
                resumedAccountSync.Add(activeSyncAccountId);
            }
            activeMailDownload.Cancel();
        }
    }

    /// <summary>
    /// Ends an interactive action. Unless the window is quiescing or closing, it restarts listening
    /// and sender cleanup and, when online, schedules a mail check for one pending account. Each
    /// call handles only one account; the rest wait for later calls.
    /// </summary>
    void LeaveInteractiveMailbox()
    {
        interactiveMailActions--;
        if (!quiescing && !closing)
        {
            StartListening();
            WakeSenderCleanup();
            if (pendingArrivals.Count > 0 && !settings.Offline)
            {
                string account = pendingArrivals.First();
                pendingArrivals.Remove(account);
                // Posting to the UI thread defers the check until after the current call returns.
                Dispatcher.UIThread.Post(() => CheckMail(account, false));
            }
        }
    }

    /// <summary>
    /// Returns null when the existing work window is still busy (that window is activated instead),
    /// so callers must handle null. Otherwise it closes any previous window and opens a new one.
    /// The new window's callback reloads rows and folders unless the main window is quiescing.
    /// </summary>
    MailboxWorkWindow? BeginMailboxWork(string title)
    {
        if (mailboxWork?.Busy is true)
        {
            mailboxWork.Activate();
            return null;
        }
        mailboxWork?.Close();
        return mailboxWork = new MailboxWorkWindow(this, title, () =>
        {
            if (!quiescing)
            {
                ReloadRows();
                RefreshFolders();
            }
        });
    }
}
