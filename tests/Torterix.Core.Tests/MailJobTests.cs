/*
 * Exercises MailEngine and MailStore end to end against live IMAP and SMTP servers. Each test
 * opens a fresh store and engine in its own temporary profile, then sends or queues mail and waits
 * for it through Arrived, which syncs until the row appears. Results are checked twice: in the
 * local store, and directly on the server through a separate MailKit session in FoldersHolding, so
 * a change that stayed local fails the test. Each test ends by calling Tidy with its unique
 * subject on both mailboxes, and on any folder it created.
 */
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MimeKit;
using Torterix.Core;

namespace Torterix.Core.Tests;

/// <summary>
/// The mail jobs through MailEngine and MailStore against the servers that scripts/mail-servers.sh
/// starts (mail.torterix.test, alice@ and bob@torterix.test). Mailboxes keep their mail between
/// runs, so every message carries a unique subject.
/// </summary>
public class MailJobTests
{
    /// <summary>
    /// One host serves both IMAP and SMTP, and the direct MailKit checks below connect to it too.
    /// </summary>
    const string Host = "mail.torterix.test";
    static readonly CancellationToken None = CancellationToken.None;

    /// <summary>
    /// Every field derives from the one name, so the address and the login are the same string;
    /// tests vary single fields with with-expressions and keep the rest as built here.
    /// </summary>
    static MailAccount Box(string name) => new()
    {
        Id = name, Name = name, Email = $"{name}@torterix.test", Username = $"{name}@torterix.test", Password = $"{name}-password",
        ImapHost = Host, ImapPort = 993, SmtpHost = Host, SmtpPort = 587, SmtpStartTls = true
    };

    static (MailStore Store, MailEngine Engine, string Profile) Open()
    {
        // A new directory per call keeps store contents and any saved vault apart between tests;
        // nothing here deletes it afterwards.
        var profile = Path.Combine(Path.GetTempPath(), "torterix-mailjobs-" + Guid.NewGuid().ToString("N"));
        var store = new MailStore(profile);
        // The profile path is returned so a test can open other profile files, such as the account
        // vault, beside the store.
        return (store, new MailEngine(store, new GoogleSignIn(Path.Combine(profile, "oauth-clients.json"), () => { })), profile);
    }

    /// <summary>
    /// The 32 hex digits of a fresh GUID keep subjects unique, which the subject lookups rely on
    /// because old mail stays on the servers.
    /// </summary>
    static string Unique(string what) => $"{what} {Guid.NewGuid():N}";

    /// <summary>Syncs until a row with this subject stands in the folder; delivery takes a moment.</summary>
    static async Task<MailRow> Arrived(MailEngine engine, MailStore store, MailAccount account, string folder, string subject)
    {
        // Attempts run from 0 to 20: 21 forced syncs with 20 pauses of 500 ms, so a message gets
        // about ten seconds plus sync time before the TimeoutException.
        for (var attempt = 0; ; attempt++)
        {
            await engine.Sync(account, null, None, force: true);
            // SingleOrDefault throws if two rows match, so a subject shared by two messages in the
            // folder ends the test with that exception instead of a timeout.
            var row = store.Query(account.Id, folder, new MailQuery(subject)).SingleOrDefault();
            if (row is not null) return row;
            if (attempt == 20) throw new TimeoutException($"{subject} did not arrive in {folder}.");
            await Task.Delay(500);
        }
    }

    /// <summary>A second, plain look at the server: the folders that hold this subject.</summary>
    static async Task<List<string>> FoldersHolding(MailAccount account, string subject)
    {
        // Uses its own IMAP session, not the engine, so the answer reflects the server after the
        // engine's work.
        using var client = new ImapClient();
        await client.ConnectAsync(Host, 993, true);
        await client.AuthenticateAsync(account.Username, account.Password);
        var found = new List<string>();
        // Only the first personal namespace is listed; FullName is what the assertions compare,
        // such as INBOX, Sent or a created folder's path.
        foreach (var folder in await client.GetFoldersAsync(client.PersonalNamespaces[0]))
        {
            // Opening read-only keeps this check from changing flags that a test may assert on
            // later.
            await folder.OpenAsync(FolderAccess.ReadOnly);
            if ((await folder.SearchAsync(SearchQuery.SubjectContains(subject))).Count > 0) found.Add(folder.FullName);
            await folder.CloseAsync();
        }
        await client.DisconnectAsync(true);
        return found;
    }

    /// <summary>Takes this run's mail (and folders) off the server again, so the mailboxes stay small.</summary>
    static async Task Tidy(MailAccount account, string subject, params string[] folders)
    {
        using var client = new ImapClient();
        await client.ConnectAsync(Host, 993, true);
        await client.AuthenticateAsync(account.Username, account.Password);
        foreach (var folder in await client.GetFoldersAsync(client.PersonalNamespaces[0]))
        {
            // A folder named in the list is deleted whole, messages included, and is not searched.
            if (folders.Contains(folder.FullName)) { await folder.DeleteAsync(); continue; }
            await folder.OpenAsync(FolderAccess.ReadWrite);
            var found = await folder.SearchAsync(SearchQuery.SubjectContains(subject));
            // Only the matching UIDs are flagged Deleted and expunged, so other mail in the same
            // folder stays.
            if (found.Count > 0) { await folder.AddFlagsAsync(found, MessageFlags.Deleted, true); await folder.ExpungeAsync(found); }
            await folder.CloseAsync();
        }
        await client.DisconnectAsync(true);
    }

    [Fact]
    public async Task AnAccountIsCheckedAndAWrongPasswordIsRefusedAtItsStage()
    {
        var (_, engine, profile) = Open();
        using var _engine = engine;
        await engine.Verify(Box("alice"), None);
        // A checked account is kept in the profile's protected vault and signs in again from there.
        new AccountVault(profile).Save([Box("alice")]);
        // Loading the vault must yield exactly one account, and that loaded copy is verified
        // against the server again.
        await engine.Verify(Assert.Single(new AccountVault(profile).Load()), None);
        // Only the password changes, so the IMAP login fails and the exception names the incoming
        // stage.
        var incoming = await Assert.ThrowsAsync<MailVerificationException>(() => engine.Verify(Box("alice") with { Id = "wrong", Password = "not-the-password" }, None));
        Assert.Equal("incoming", incoming.Stage);
        // The IMAP credentials stay correct while SmtpUsername names the other mailbox, so the
        // failure comes at the outgoing stage.
        var outgoing = await Assert.ThrowsAsync<MailVerificationException>(() => engine.Verify(Box("alice") with { Id = "smtp", SmtpUsername = "bob@torterix.test" }, None));
        Assert.Equal("outgoing", outgoing.Stage);
    }

    [Fact]
    public async Task SentMailArrivesWithItsAttachmentAndIsFiledInSentAndAReplyThreads()
    {
        var (store, engine, _) = Open();
        using var _engine = engine;
        var alice = Box("alice"); var bob = Box("bob");
        var subject = Unique("Garden plans");
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + "-plan.txt");
        File.WriteAllText(file, "Tomatoes by the fence.");
        // Bob's live listener (IMAP IDLE) hears the arrival.
        using var listening = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        // The listener has to be ready before the mail is sent, or the arrival could land before
        // IDLE starts and go unheard; the 60-second token bounds both waits.
        TaskCompletionSource ready = new(), heard = new();
        var watch = engine.Watch(bob, () => heard.TrySetResult(), listening.Token, () => ready.TrySetResult());
        await ready.Task.WaitAsync(listening.Token);
        // The draft lists the text file by path as its one attachment; the HTML body goes to
        // Compose separately.
        var draft = new Draft(Guid.NewGuid().ToString("N"), alice.Id, bob.Email, subject, "See the plan attached.", [file]);
        await engine.Send(alice, MailEngine.Compose(alice, draft, "<p>See the <b>plan</b> attached.</p>"), None);
        // Assert.All also passes on an empty outbox, so this checks only that no job holds another
        // status.
        Assert.All(store.Outbox(), job => Assert.Equal("accepted", job.Status));
        Assert.Contains("Sent", await FoldersHolding(alice, subject));

        await heard.Task.WaitAsync(listening.Token);
        // Cancelling and awaiting the watch task stops the listener before the forced syncs in
        // Arrived run.
        listening.Cancel(); await watch;
        var row = await Arrived(engine, store, bob, "INBOX", subject);
        Assert.True(row.HasAttachments);
        using var received = store.Message(row.Id);
        Assert.Contains("<b>plan</b>", received.HtmlBody);
        Assert.Contains("See the plan attached.", received.TextBody);
        // Exactly one attachment is expected, as a MimePart, and its decoded bytes must equal the
        // text written to the file.
        var attachment = Assert.IsAssignableFrom<MimePart>(Assert.Single(received.Attachments));
        using var content = new MemoryStream(); attachment.Content!.DecodeTo(content);
        Assert.Equal("Tomatoes by the fence.", System.Text.Encoding.UTF8.GetString(content.ToArray()));

        // A reply carries the thread headers the composer sets from the original.
        var reply = new Draft(Guid.NewGuid().ToString("N"), bob.Id, received.From.ToString(), "Re: " + subject, "Lovely.", []) { InReplyTo = received.MessageId, References = [received.MessageId!] };
        // The reply goes back to the From address of the received copy, carrying its Message-Id in
        // In-Reply-To and References.
        await engine.Send(bob, MailEngine.Compose(bob, reply, "<p>Lovely.</p>"), None);
        var answer = await Arrived(engine, store, alice, "INBOX", "Re: " + subject);
        // The original sender's copy of the reply must carry the first message's Message-Id in
        // In-Reply-To.
        Assert.Equal(received.MessageId, store.Message(answer.Id).InReplyTo);
        await Tidy(alice, subject); await Tidy(bob, subject);
    }

    [Fact]
    public async Task MessageChangesReachTheServer()
    {
        var (store, engine, _) = Open();
        using var _engine = engine;
        var alice = Box("alice"); var bob = Box("bob");
        var subject = Unique("Changes");
        // Messages #1 to #7 each get their own fate below; rows[n - 1] holds message #n.
        for (var n = 1; n <= 7; n++) await engine.Send(alice, MailEngine.Compose(alice, bob.Email, $"{subject} #{n}", "Body " + n), None);
        var rows = new MailRow[7];
        for (var n = 1; n <= 7; n++) rows[n - 1] = await Arrived(engine, store, bob, "INBOX", $"{subject} #{n}");
        // The folders are discovered with their special uses.
        Assert.Equal(["archive", "drafts", "inbox", "junk", "sent", "trash"], store.Folders(bob.Id).Select(f => f.Kind).Where(k => k != "folder").Order());

        // Read (two at once take the bulk path) and flag, queued as the message list queues them.
        PendingAction Action(MailRow row, string kind, bool value = true, string? destination = null) => new(Guid.NewGuid().ToString("N"), bob.Id, row.Id, kind, destination!, value, DateTimeOffset.UtcNow);
        // Action builds a pending action for the receiving account with a fresh id and the current
        // time; value defaults to true, and destination stays null for kinds that take none.
        var read = new[] { Action(rows[0], "read"), Action(rows[1], "read") };
        // The two read actions are queued and the rows marked read locally in one call, and only
        // this batch's ids are passed to RunActions.
        store.QueueReadActionsAndMark(read, [rows[0].Id, rows[1].Id], true);
        await engine.RunActions([bob], None, read.Select(a => a.Id).ToHashSet());
        store.EnqueueAction(Action(rows[0], "flag"));
        store.EnqueueAction(Action(rows[2], "read"));
        await engine.RunActions([bob], None);
        // Any action of this account left in another status fails here, covering the bulk read,
        // the flag and the single read.
        Assert.All(store.Actions.Where(a => a.AccountId == bob.Id), a => Assert.Equal("complete", a.Status));

        // A new folder, then move, copy, archive and trash one by one, and two to Trash at once (the bulk path).
        var folder = "Plans " + Guid.NewGuid().ToString("N")[..8];
        await engine.CreateFolder(bob, folder, None);
        var archive = store.Folders(bob.Id).Single(f => f.Kind == "archive").Path;
        // Message #2 moves to the new folder, #3 is copied to the archive, #6 is archived through
        // ApplyAction, which returns its action, and #7 goes to Trash.
        var moves = new[] { Action(rows[1], "move", false, folder), Action(rows[2], "copy", false, archive), store.ApplyAction(rows[5].Id, "archive", rows[5].Folder), Action(rows[6], "trash") };
        var trashed = new[] { Action(rows[3], "trash"), Action(rows[4], "trash") };
        foreach (var batch in new[] { moves, trashed })
        {
            // Each batch is enqueued and run by its own ids before the next, so the single moves
            // finish before the two trash actions run together.
            store.EnqueueActions(batch);
            await engine.RunActions([bob], None, batch.Select(a => a.Id).ToHashSet());
        }
        // Comparing status and error as a pair also requires empty error text on every completed
        // action.
        Assert.All(store.Actions.Where(a => a.AccountId == bob.Id), a => Assert.Equal(("complete", ""), (a.Status, a.Error)));
        // Permanently deleted from Trash.
        var inTrash = store.Query(bob.Id, "Trash", new MailQuery($"{subject} #5")).Single();
        // Message #5, trashed in the bulk batch, is found in the local Trash and deleted from
        // there.
        store.EnqueueAction(Action(inTrash, "delete"));
        await engine.RunActions([bob], None);

        // Expected: #1 stays in INBOX, #2 is only in the new folder, #3 is in Archive and INBOX
        // because it was copied, #4 and #7 are in Trash, #5 is gone and #6 is in the archive.
        Assert.Equal(["INBOX"], await FoldersHolding(bob, $"{subject} #1"));
        Assert.Equal([folder], await FoldersHolding(bob, $"{subject} #2"));
        Assert.Equal(["Archive", "INBOX"], (await FoldersHolding(bob, $"{subject} #3")).Order());
        Assert.Equal(["Trash"], await FoldersHolding(bob, $"{subject} #4"));
        Assert.Empty(await FoldersHolding(bob, $"{subject} #5"));
        Assert.Equal([archive], await FoldersHolding(bob, $"{subject} #6"));
        Assert.Equal(["Trash"], await FoldersHolding(bob, $"{subject} #7"));
        using (var client = new ImapClient())
        {
            await client.ConnectAsync(Host, 993, true); await client.AuthenticateAsync(bob.Username, bob.Password);
            await client.Inbox.OpenAsync(FolderAccess.ReadOnly);
            // Envelope and flags are fetched for every inbox message with this run's subject,
            // keyed by subject.
            var flags = (await client.Inbox.FetchAsync(await client.Inbox.SearchAsync(SearchQuery.SubjectContains(subject)), MessageSummaryItems.Envelope | MessageSummaryItems.Flags)).ToDictionary(m => m.Envelope.Subject, m => m.Flags!.Value);
            // Masking with Seen and Flagged ignores other flags: #1 must be read and flagged, #3
            // read but not flagged.
            Assert.Equal(MessageFlags.Seen | MessageFlags.Flagged, flags[$"{subject} #1"] & (MessageFlags.Seen | MessageFlags.Flagged));
            Assert.Equal(MessageFlags.Seen, flags[$"{subject} #3"] & (MessageFlags.Seen | MessageFlags.Flagged));
        }

        // Emptying Trash is reviewed first, then cleared on the server.
        await engine.Sync(bob, null, None, force: true);
        // Trash is looked up after the forced sync so the local folders and contents include the
        // moves just made.
        var trash = store.Folders(bob.Id).Single(f => f.Kind == "trash");
        // Emptying takes two steps: PrepareEmptyFolder returns a plan, and EmptyFolder carries it
        // out and returns a job with its status.
        var plan = await engine.PrepareEmptyFolder(bob, trash, null, None);
        var job = await engine.EmptyFolder(bob, plan, null, None);
        Assert.Equal("complete", job.Status);
        Assert.Empty(await FoldersHolding(bob, $"{subject} #4"));
        Assert.Empty(await FoldersHolding(bob, $"{subject} #7"));
        Assert.Empty(store.Query(bob.Id, trash.Path, new MailQuery(subject)));
        // The created folder is passed to Tidy so it is deleted along with this run's messages.
        await Tidy(alice, subject); await Tidy(bob, subject, folder);
    }

    [Fact]
    public async Task AQueuedDeliveryIsRetriedAfterAFailureButNeverResentWhenUncertain()
    {
        var (store, engine, _) = Open();
        using var _engine = engine;
        var alice = Box("alice"); var bob = Box("bob");
        var subject = Unique("Retry");
        // Queued as the composer queues it: branded MIME, status "queued".
        var message = MailEngine.Compose(alice, bob.Email, subject, "Second time lucky.");
        // Branding is applied before the message is written to raw bytes, so the queued job holds
        // the branded MIME.
        OutgoingBranding.Apply(message);
        using var raw = new MemoryStream(); message.WriteTo(raw);
        var job = new Outgoing(Guid.NewGuid().ToString("N"), alice.Id, raw.ToArray(), "queued", "");
        store.Queue(job);

        // No server on this port: the attempt fails before submission and may be retried.
        await Assert.ThrowsAnyAsync<Exception>(() => engine.Deliver(alice with { SmtpPort = 2 }, job, None));
        // With SMTP pointed at port 2 the connection fails, and the job is recorded as failed
        // instead of staying queued.
        Assert.Equal("failed", store.GetOutgoing(job.Id)!.Status);
        // "Send when online" puts it back in the queue; the next pass delivers it.
        store.DeliveryStatus(job.Id, "queued", "");
        // With the status reset to queued, the stored job is fetched again and delivered through
        // the working account.
        await engine.Deliver(alice, store.GetOutgoing(job.Id)!, None);
        Assert.Equal("accepted", store.GetOutgoing(job.Id)!.Status);
        await Arrived(engine, store, bob, "INBOX", subject);
        // Delivering an already accepted job throws InvalidOperationException, so the message
        // cannot go out twice.
        await Assert.ThrowsAsync<InvalidOperationException>(() => engine.Deliver(alice, store.GetOutgoing(job.Id)!, None));

        // After a crash a job cut off while connecting is queued again, one cut off while
        // submitting is left for the user to check.
        store.Queue(job with { Id = "connecting", Status = "connecting" });
        // Both copies reuse the same message bytes under fixed ids, each in the status a crash
        // would leave it in.
        store.Queue(job with { Id = "submitting", Status = "submitting" });
        engine.RecoverInterruptedJobs();
        // Recovery turns connecting into queued and submitting into uncertain, and Deliver then
        // refuses the uncertain job.
        Assert.Equal(("queued", "uncertain"), (store.GetOutgoing("connecting")!.Status, store.GetOutgoing("submitting")!.Status));
        await Assert.ThrowsAsync<InvalidOperationException>(() => engine.Deliver(alice, store.GetOutgoing("submitting")!, None));
        await Tidy(alice, subject); await Tidy(bob, subject);
    }

    [Fact]
    public async Task SenderRulesAndBlockedSendersMoveArrivingMailOnTheServer()
    {
        var (store, engine, _) = Open();
        using var _engine = engine;
        var alice = Box("alice"); var bob = Box("bob");
        var subject = Unique("Rules");
        await engine.Send(alice, MailEngine.Compose(alice, bob.Email, subject + " newsletter", "Weekly news."), None);
        await engine.Send(alice, MailEngine.Compose(alice, bob.Email, subject + " offer", "Buy now."), None);
        // Both messages must arrive before rules run, since ApplyRules works on rows already in
        // the local INBOX.
        await Arrived(engine, store, bob, "INBOX", subject + " offer");
        await Arrived(engine, store, bob, "INBOX", subject + " newsletter");
        var archive = store.Folders(bob.Id).Single(f => f.Kind == "archive").Path;
        // The rule matches the subject text newsletter and moves matches to the archive folder;
        // AccountId ties it to the receiving mailbox.
        store.Rules = [new MailRule("r1", "Newsletters", "subject", "newsletter", "move", archive) { AccountId = bob.Id }];
        // Only rows matching this run's subject are passed in, so older inbox mail is left alone.
        await engine.ApplyRules(bob, store.Query(bob.Id, "INBOX", new MailQuery(subject)), None);
        Assert.Equal([archive], await FoldersHolding(bob, subject + " newsletter"));
        Assert.Equal(["INBOX"], await FoldersHolding(bob, subject + " offer"));

        // A blocked sender's mail goes to Junk before any rule.
        store.Blocked = [alice.Email];
        // The newsletter has already left INBOX, so this pass sees only the offer, which goes to
        // Junk although no rule matches it.
        await engine.ApplyRules(bob, store.Query(bob.Id, "INBOX", new MailQuery(subject)), None);
        Assert.Equal(["Junk"], await FoldersHolding(bob, subject + " offer"));

        // "Always move mail from this sender": an arrival after the first sync is moved by the
        // sender rules pass that follows the inbox rules, as the account check runs them.
        // (Bob writes to himself here, so no other mail in his inbox matches the rule.)
        var folder = "Notes " + Guid.NewGuid().ToString("N")[..8];
        // Eight hex digits of a fresh GUID keep the folder name apart from earlier runs.
        await engine.CreateFolder(bob, folder, None);
        store.Blocked = [];
        store.Rules = [new MailRule("r2", "Notes to self", "sender-exact", bob.Email, "move", folder) { AccountId = bob.Id }];
        // Setting the synced state marks the first sync as done, so the next message counts as a
        // new arrival for the sender rules pass.
        store.SetState("synced:" + bob.Id, true);
        await engine.Send(bob, MailEngine.Compose(bob, bob.Email, subject + " letter", "Remember the milk."), None);
        await Arrived(engine, store, bob, "INBOX", subject + " letter");
        // NewInbox holds ids; store.Row maps each to its row and OfType drops ids that have no
        // row.
        await engine.ApplyRules(bob, engine.NewInbox.Select(store.Row).OfType<MailRow>(), None, true, true);
        await engine.ProcessSenderRuleArrivals(bob, None);
        // A message sent to oneself also keeps a copy in Sent, which the sender rule leaves there.
        Assert.Equal([folder, "Sent"], (await FoldersHolding(bob, subject + " letter")).Order());

        // With the access check refusing, no rule reaches the server.
        engine.NetworkAccessPolicy = () => "Access check needed.";
        // The policy's returned text becomes the MailAccessException message.
        var refused = await Assert.ThrowsAsync<MailAccessException>(() => engine.ApplyRules(bob, store.Query(bob.Id, archive, new MailQuery(subject)), None));
        Assert.Equal("Access check needed.", refused.Message);
        await Assert.ThrowsAsync<MailAccessException>(() => engine.Send(alice, MailEngine.Compose(alice, bob.Email, subject, "Never sent."), None));
        // The refused pass moved nothing: the newsletter is still only in the archive.
        Assert.Equal([archive], await FoldersHolding(bob, subject + " newsletter"));
        await Tidy(alice, subject); await Tidy(bob, subject, folder);
    }

    [Fact]
    public async Task DownloadedMailIsSearchedExportedAndImportedAndDraftsAreKept()
    {
        var (store, engine, _) = Open();
        using var _engine = engine;
        var alice = Box("alice"); var bob = Box("bob");
        var subject = Unique("Picnic");
        await engine.Send(alice, MailEngine.Compose(alice, bob.Email, subject, "Meet by the old oak at noon."), None);
        // The row returned here is the one every search below must find.
        var row = await Arrived(engine, store, bob, "INBOX", subject);

        // Search: body text, and the advanced fields across folders.
        Assert.Equal(row.Id, Assert.Single(store.Query(bob.Id, "INBOX", new MailQuery("old oak") with { Subject = subject })).Id);
        // An empty folder path with AllFolders searches every folder; the sender value is only
        // part of the address, and Since looks back one hour.
        Assert.Equal(row.Id, Assert.Single(store.Query(bob.Id, "", new MailQuery(Sender: "alice@", Subject: subject, Since: DateTimeOffset.UtcNow.AddHours(-1), AllFolders: true))).Id);
        // The message was never flagged, so the flagged filter leaves nothing.
        Assert.Empty(store.Query(bob.Id, "INBOX", new MailQuery(subject, Filter: "flagged")));

        // Export: the complete message, JSON and safe HTML.
        using var message = store.Message(row.Id);
        // The .eml written here is reused by the import below.
        var eml = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".eml");
        message.WriteTo(eml);
        Assert.Contains(subject, MessageExport.Json(message));
        Assert.Contains("old oak", await MessageExport.Html(message));

        // Import: the saved .eml comes back as a local message of its own.
        var imported = store.ImportEml(bob, eml);
        // The import gets a new id in a Local imports folder with validity local, and that folder
        // then appears in the folder list.
        Assert.Equal(("Local imports", "local"), (store.Row(imported)!.Folder, store.Row(imported)!.Validity));
        Assert.Contains(store.Folders(bob.Id), f => f.Path == "Local imports");

        // Drafts keep their attachments inside the store.
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + "-map.txt");
        // The attachment file is deleted right after SaveDraft, so reading it back shows the store
        // kept its own copy of the content.
        File.WriteAllText(file, "Turn left at the mill.");
        var draft = new Draft(Guid.NewGuid().ToString("N"), bob.Id, alice.Email, "Re: " + subject, "I'll bring lemonade.", [file]);
        store.SaveDraft(draft);
        File.Delete(file);
        var saved = store.MaterializeDraftFiles(store.Drafts().Single(d => d.Id == draft.Id));
        Assert.Equal("Turn left at the mill.", System.Text.Encoding.UTF8.GetString(AttachmentFiles.Read(Assert.Single(saved.Attachments))));
        store.RemoveDraft(draft.Id);
        Assert.DoesNotContain(store.Drafts(), d => d.Id == draft.Id);
        // Two attachment-free drafts are saved, and ClearDrafts reports removing both.
        store.SaveDraft(draft with { Attachments = [] }); store.SaveDraft(draft with { Id = "second", Attachments = [] });
        Assert.Equal(2, store.ClearDrafts());
        Assert.Empty(store.Drafts());
        await Tidy(alice, subject); await Tidy(bob, subject);
    }
}
