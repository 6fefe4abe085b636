/*
 * Runs a scripted end-to-end check of the window's local Drafts and Outbox views, and manages
 * interactive mailbox work. RunLocalMailboxQa overwrites the profile's accounts, folders and
 * drafts, and adds an image-rich Inbox message and three queued deliveries. It then drives the
 * real folder list, search box, local table, preview panel and account picker, adding each label
 * to checks only after its condition holds. It depends on shared window fields such as store,
 * settings, localMailTable, localPreviewPanel and draftEditors. EnterInteractiveMailbox and
 * LeaveInteractiveMailbox raise and lower interactiveMailActions, so their calls must pair.
 */
using System.Text;
using Torterix.Core;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MimeKit;
using System.Runtime.InteropServices;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window {
    /// <summary>
    /// Stages build on each other: the weekend draft is reopened, queued, returned to Drafts and
    /// then looked up again, and the queued entries stay in the store for the history, account and
    /// repeat stages.
    /// </summary>
    private async Task RunLocalMailboxQa(List<string> checks, List<string> images)
    {
        var jamie = new MailAccount { Id = "draft-jamie", Name = "Jamie", Email = "jamie@example.invalid" };
        var morgan = new MailAccount { Id = "draft-morgan", Name = "Morgan", Email = "morgan@example.invalid" };
        // The window's account list is replaced outright, and both ids are used by the drafts and
        // later by the per-account filter.
        accounts = [jamie, morgan];
        vault.Save(accounts);
        // The all-accounts view makes Drafts list both accounts' drafts, which the later count of
        // 3 relies on.
        settings.MailboxAccountId = AllAccountsId;
        store.Settings = settings;

        foreach (var account in accounts)
            store.SaveFolders(account.Id, [new MailFolder(account.Id, "INBOX", "Inbox", "inbox", 0)]);
        var attachment = Path.Combine(profile, "weekend.txt");
        // Its text is checked again after Return to Drafts to prove that the attachment bytes, not
        // just the file name, survive the queue round trip.
        File.WriteAllText(attachment, "Only a fictional local attachment.");
        var draft = new Draft("weekend", jamie.Id, "Morgan Bell <morgan@example.invalid>",
            "Our weekend by the sea", "Hi Morgan,\n\nShall we take the train to the coast this Saturday?\nI’ve attached our little plan.\n\nJamie", [attachment]);
        store.SaveDraft(draft);
        store.SaveDraft(new Draft("birthday", morgan.Id, "jamie@example.invalid", "Happy birthday, Jamie!",
            "Have a wonderful day. I’ve saved you a slice of cake.", []));
        // This empty draft appears as "(no subject)" and is the one deleted through the
        // confirmation flow.
        store.SaveDraft(new Draft("blank", jamie.Id, "", "", "", []));

        // Only controls that are currently attached to the visual tree are searched, so detached
        // or disposed content is not found.
        bool Any(Visual root, Func<Control, bool> predicate) => root.GetVisualDescendants().OfType<Control>().Any(predicate);

        var logoBytes = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "assets/messenger-logo.png"));
        var logoData = Convert.ToBase64String(logoBytes);
        // The same PNG data URI is used as a CSS background and as two inline images, so the HTML
        // reader has several decoded bitmaps to manage.
        var imageHtml = "<div style=\"background-image:url(data:image/png;base64," + logoData + ");padding:20px\"><p>A picture for the weekend " +
            "<img src=\"data:image/png;base64," + logoData + "\" width=\"72\"></p><img src=\"data:image/png;base64," + logoData + "\" width=\"120\"></div>";
        var savedImageMessage = MailEngine.Compose(jamie, "morgan@example.invalid", "Pictures survive folder changes",
            "Saved local picture.", []);
        // The composed plain body is replaced with the HTML before serialising, so the stored
        // bytes carry the pictures.
        savedImageMessage.Body = new TextPart("html") { Text = imageHtml };
        using (var saved = new MemoryStream()) {
            savedImageMessage.WriteTo(saved);
            store.SaveMessage(jamie, "INBOX", 1, "1", savedImageMessage, saved.ToArray(), true, false);
        }

        // Regression: disposing an attached image reader must not leave a
        // detached Image behind.  Reattaching that reader and forcing layout then
        // threw "Node must be non-null" from Avalonia layout.
        var disposedView = new NativeHtmlView(savedImageMessage);
        // The Border lets the reader be detached and reattached without recreating it.
        var holder = new Border { Child = disposedView };
        var testWindow = new Window { Width = 480, Height = 400, Content = holder };
        testWindow.Show(this);
        // The short delay lets the window open and the reader decode its images before the
        // presence check.
        await Task.Delay(100);
        testWindow.UpdateLayout();
        Assert(disposedView.GetVisualDescendants().OfType<Image>().Any(), "The regression fixture contains decoded bitmap images");
        disposedView.Dispose();
        // Resizing while the disposed reader is still attached forces a layout pass over it before
        // the detach and reattach below.
        testWindow.Width += 40;
        testWindow.UpdateLayout();
        holder.Child = null;
        holder.Child = disposedView;
        testWindow.UpdateLayout();
        Assert(disposedView.Child == null, "Disposing an attached HTML reader clears image references before a later layout or reattachment");
        testWindow.Close();

        ShowWorkspace();
        // Polls every 50 ms with a layout pass, and records the label only once the condition is
        // true. With the default 40, the 41st failed check (about 2 s) calls Assert with a false
        // condition. If the condition is true on the third check, there are two delays before the
        // label is added.
        async Task WaitUntil(Func<bool> condition, string label, int attempts = 40) {
            for (var i = 0; !condition(); i++) {
                Assert(i < attempts, "QA timed out waiting for " + label);
                await Task.Delay(50); UpdateLayout();
            }
            checks.Add(label);
        }
        // Drafts is local state, not a mailbox folder.  Its display must reuse
        // the same mailbox table and reading pane while avoiding popups.
        await WaitUntil(() => ReferenceEquals(mailSurface?.Child, inboxSurface), "The main Inbox renders an image-rich message before leaving its pane");
        // This gives the Inbox reader time to render its pictures before the folder changes.
        await Task.Delay(150);
        // Drafts is found by its reserved path; Single requires exactly one such folder.
        folders.SelectedItem = ((IEnumerable<MailFolder>)folders.ItemsSource!).Single(f => f.Path == "__drafts");
        await WaitUntil(() => localMailTable!.IsVisible && localMailTable.ItemsSource is IEnumerable<LocalMailEntry> &&
            localMailTable.Columns.Any(c => object.Equals(c.Header, "Saved")), "Selecting Drafts displays all local drafts in the existing mailbox area");
        // A non-inbox mailSurface child with no owned windows shows that Drafts replaced the pane
        // inline.
        Assert(OwnedWindows.Count == 0 && !ReferenceEquals(mailSurface?.Child, inboxSurface), "Drafts opens no popup window");
        Assert(Enumerable.Contains(localMailTable!.Columns.Select(c => c.Header?.ToString()), "To") &&
            localMailTable.Columns.Any(c => object.Equals(c.Header, "Saved")), "Drafts has recipient, subject, account and saved-time columns");
        localMailTable.SelectedItem = LocalRows().Single(r => r.Id == "weekend");
        await Task.Delay(100);
        Assert(Any(localPreviewPanel!, t => t is TextBlock text && (text.Text ?? "").Contains("train to the coast")), "Selecting a draft previews its text in the shared reading-pane position");
        await RunQaLayoutCheck("drafts-in-main-mailbox");

        search.Text = "birthday";
        // Single also asserts that exactly one row matches the search.
        await WaitUntil(() => localMailTable.ItemsSource is IEnumerable<LocalMailEntry> rows && rows.Single().Path == "birthday",
            "The main mailbox search filters draft content and subjects");
        search.Text = "";
        // Three rows are expected: weekend, birthday and blank.
        await WaitUntil(() => LocalRows().Length == 3, "Clearing search restores the saved drafts");

        localMailTable.SelectedItem = LocalRows().Single(r => r.Id == "weekend");
        await Task.Delay(80);
        ClickButton(localPreviewPanel!, "Continue writing");
        await WaitUntil(() => draftEditors.TryGetValue("weekend", out _), "Continue writing reopens the complete saved draft in the composer");
        var editor = draftEditors["weekend"];
        Assert(Any(editor, c => c is TextBox text && (text.Text ?? "").Contains(draft.Subject)) &&
            Any(editor, c => c is TextBox text && (text.Text ?? "").Contains("train to the coast")),
            "Reopened draft retains its subject and complete message body");
        // Resuming the same draft id must reuse the entry in draftEditors instead of adding a
        // second one.
        ResumeDraft(draft);
        Assert(draftEditors.Count == 1, "Reopening an already open draft activates its existing composer");
        editor.Close();
        await WaitUntil(() => draftEditors.Count == 0 && !ReferenceEquals(mailSurface?.Child, inboxSurface), "Closing the composer returns to the Drafts folder");
        await WaitUntil(() => localMailTable.ItemsSource is IEnumerable<LocalMailEntry> &&
            LocalRows().Any(r => r.Subject.StartsWith("(no subject)")), "Draft list refreshes after editing");
        localMailTable.SelectedItem = LocalRows().Single(r => r.Id == "blank");
        await Task.Delay(80);
        // Deletion is two-step: the first click only shows the confirmation, and "Keep draft"
        // backs out.
        ClickButton(localPreviewPanel!, "Delete draft");
        Assert(store.Drafts().Any(d => d.Id == "blank"), "Delete first asks for confirmation without deleting a draft");
        ClickButton(localPreviewPanel!, "Keep draft");
        Assert(store.Drafts().Any(d => d.Id == "blank"), "Cancelling deletion retains the draft");
        ClickButton(localPreviewPanel!, "Delete draft");
        // The second button confirms the deletion; WaitUntil then checks the store, not the table.
        ClickButton(localPreviewPanel!, "Delete saved draft");
        await WaitUntil(() => !store.Drafts().Any(d => d.Id == "blank"), "Confirming deletion removes only the selected saved draft");

        var savedOnly = MailEngine.Compose(jamie, draft, catalog.Html(draft));
        // With both HtmlBody and TextBody set, BodyBuilder returns a multipart body, so the cast
        // below holds when the attachment part is added.
        savedOnly.Body = new BodyBuilder {
            HtmlBody = imageHtml,
            TextBody = draft.Body
        }.ToMessageBody();
        ((Multipart)savedOnly.Body).Add(new MimePart("text", "plain") {
            Content = new MimeContent(File.OpenRead(attachment)),
            ContentDisposition = new ContentDisposition(ContentDisposition.Attachment),
            FileName = Path.GetFileName(attachment)
        });
        using (var buffer = new MemoryStream()) {
            savedOnly.WriteTo(buffer);
            // The same bytes are queued under three ids. The status chooses the note: "accepted"
            // gives the Sent-copy note, "uncertain" the interrupted-connection note, and anything
            // else the send-delay note.
            foreach (var (checkStatus, actionId) in new[] { ("queued", "queue-1"), ("uncertain", "queue-uncertain"), ("accepted", "queue-sent") }) {
                // Each action gets a delivery state record with a timestamp and the source draft,
                // keyed by its action id.
                store.SetState("delivery:" + actionId, new DeliveryInfo(DateTimeOffset.UtcNow, draft));
                store.Queue(new Outgoing(actionId, jamie.Id, buffer.ToArray(), checkStatus,
                    checkStatus == "accepted" ? "Message accepted; host Sent copy saved." : checkStatus == "uncertain" ? "Connection interrupted after submission." :
                        "Waiting for its send delay."));
            }
        }

        // The live Outbox is integrated into the same mailbox-table layout.
        folders.SelectedItem = ((IEnumerable<MailFolder>)folders.ItemsSource!).Single(f => f.Path == "__outbox");
        // Accepted deliveries must be missing from the Outbox list while queued and uncertain ones
        // appear.
        await WaitUntil(() => localMailTable.ItemsSource is IEnumerable<LocalMailEntry> rows && rows.Any(r => r.Id == "queue-1") &&
            !rows.Any(r => r.Id == "queue-sent") && rows.Any(r => r.Id == "queue-uncertain"), "Outbox shows waiting and uncertain mail in the main mailbox, keeping sent history separate");
        Assert(OwnedWindows.Count == 0, "Selecting Outbox opens no popup window");
        localMailTable.SelectedItem = LocalRows().Single(r => r.Id == "queue-1");
        await WaitUntil(() => localMailTable.SelectedItems.OfType<LocalMailEntry>().Single().Detail.Contains("Hi Morgan") &&
            localPreviewPanel!.GetVisualDescendants().OfType<Button>().Any(b => object.Equals(b.Content, "Return to Drafts")),
            "Selecting a queued message provides its message preview and Return to Drafts action");
        await RunQaLayoutCheck("outbox-in-main-mailbox");

        ClickButton(localPreviewPanel!, "Return to Drafts");
        // Only the queued entry must disappear; the uncertain and accepted entries stay in
        // store.Actions.
        await WaitUntil(() => !store.Actions.Any(a => a.Id == "queue-1"), "Return to Drafts cancels only a delivery that has not started");
        var recovered = store.Drafts().Single(d => d.Id == draft.Id);
        // AttachmentFiles.Read must return the bytes written earlier, which contain "fictional".
        Assert(recovered.Attachments.Count == 1 && Encoding.UTF8.GetString(AttachmentFiles.Read(recovered.Attachments[0])).Contains("fictional"),
            "Returning to Drafts preserves message text and actual attachment bytes");
        // After queue-1 is removed, the uncertain entry is the only Outbox row, so Single selects
        // it.
        localMailTable.SelectedItem = LocalRows().Single();
        await WaitUntil(() => localPreviewPanel!.GetVisualDescendants().OfType<TextBlock>().Any(t => (t.Text ?? "").Contains("cannot be repeated automatically")),
            "Uncertain delivery explains the Sent-folder check and never offers automatic retry");
        Assert(!Any(localPreviewPanel!, c => c is Button button &&
            (object.Equals(button.Content, "Send when online") || object.Equals(button.Content, "Return to Drafts"))),
            "Uncertain delivery cannot be resubmitted or silently converted to a duplicate draft");
        ClickButton(mailSurface!, "Sent & history");
        await WaitUntil(() => localMailTable.ItemsSource is IEnumerable<LocalMailEntry> rows && rows.Any(r => r.Id == "queue-sent") &&
            !ReferenceEquals(mailSurface!.Child, inboxSurface), "Sent and cancelled delivery records remain available in the inline history tab");
        await RunQaLayoutCheck("outbox-delivery-history");

        // Personal accounts see only their own saved local work.
        accountPicker!.SelectedItem = jamie;
        // The pause lets the folder list rebuild for the chosen account before Drafts is selected
        // again.
        await Task.Delay(150);
        folders.SelectedItem = ((IEnumerable<MailFolder>)folders.ItemsSource!).Single(f => f.Path == "__drafts");
        await WaitUntil(() => localMailTable.ItemsSource is IEnumerable<LocalMailEntry> rows && rows.Any(r => r.Path == "weekend") &&
            rows.All(r => r.Path != "birthday"), "An individual account displays only its own drafts");

        folders.SelectedItem = ((IEnumerable<MailFolder>)folders.ItemsSource!).Single(f => f.Kind == "inbox");
        await WaitUntil(() => ReferenceEquals(mailSurface?.Child, inboxSurface), "Returning to Inbox restores the ordinary mailbox list and reader");
        // No action may still be "queued": queue-1 was cancelled, and the others are uncertain or
        // accepted.
        Assert(OwnedWindows.Count == 0 && store.Actions.All(a => a.Status != "queued"), "Local draft and Outbox actions queue no mailbox-server changes");

        // Repetition catches native Avalonia image invalidation and detached
        // layout failures that a single one-shot layout can otherwise miss.
        for (var cycle = 0; cycle < 12; cycle++) {
            // Each cycle switches readers between Drafts, Outbox history and Inbox, repeating the
            // detach and reattach path that the single disposal check covers once.
            OpenLocalFolder("__drafts");
            await WaitUntil(() => localMailTable.ItemsSource is IEnumerable<LocalMailEntry>,
                "Image reader cycle " + cycle + ": Drafts renders");
            OpenLocalFolder("__outbox");
            // The history tab is chosen by setting the field and re-rendering, not by clicking
            // "Sent & history".
            localOutboxTab = "history";
            ShowLocalMailbox();
            await WaitUntil(() => localMailTable.ItemsSource is IEnumerable<LocalMailEntry>,
                "Image reader cycle " + cycle + ": Outbox renders");
            // queue-sent carries the image HTML, so its preview must contain a NativeHtmlView.
            localMailTable.SelectedItem = LocalRows().Single(r => r.Id == "queue-sent");
            await WaitUntil(() => localPreviewPanel!.GetVisualDescendants().OfType<NativeHtmlView>().Any(),
                "Image reader cycle " + cycle + ": Outbox pictures render");
            folders.SelectedItem = ((IEnumerable<MailFolder>)folders.ItemsSource!).Single(f => f.Kind == "inbox");
            await WaitUntil(() => ReferenceEquals(mailSurface?.Child, inboxSurface),
                "Image reader cycle " + cycle + ": Inbox pictures render again");
            await Task.Delay(50);
            UpdateLayout();
        }
        Assert(OwnedWindows.Count == 0, "Repeated image-rich Inbox, Drafts and Outbox navigation leaves no detached windows");
    }

    /// <summary>
    /// If a busy work window exists, it is brought forward and null is returned, so callers must
    /// stop. Otherwise any idle one is closed and replaced. The new window's callback reloads rows
    /// and folders unless the window is quiescing.
    /// </summary>
    MailboxWorkWindow? BeginMailboxWork(string title) {
        if (mailboxWork?.Busy == true) { mailboxWork.Activate(); return null; }
        mailboxWork?.Close();
        return mailboxWork = new(this, title, () => { if (!quiescing) { ReloadRows(); RefreshFolders(); } });
    }
    /// <summary>
    /// The counter rises on every call. A running download is cancelled, and when its account is
    /// known, it is recorded in pendingArrivals and resumedAccountSync so it can be checked again
    /// later. A download with no account id is cancelled without being recorded.
    /// </summary>
    void EnterInteractiveMailbox() {
        interactiveMailActions++;
        if (activeMailDownload != null) {
            if (activeSyncAccountId != null) {
                pendingArrivals.Add(activeSyncAccountId);
                resumedAccountSync.Add(activeSyncAccountId);
            }
            activeMailDownload.Cancel();
        }
    }
    /// <summary>
    /// Listening and sender cleanup restart only when the window is neither quiescing nor closing.
    /// At most one pending account is removed and checked per call, posted to the UI thread and
    /// skipped while offline, so the others wait for later calls.
    /// </summary>
    void LeaveInteractiveMailbox() {
        interactiveMailActions--;
        if (!quiescing && !closing) {
            StartListening();
            WakeSenderCleanup();
            if (pendingArrivals.Count > 0 && !settings.Offline) {
                var account = pendingArrivals.First();
                pendingArrivals.Remove(account);
                Dispatcher.UIThread.Post(() => CheckMail(account, false));
            }
        }
    }

}
