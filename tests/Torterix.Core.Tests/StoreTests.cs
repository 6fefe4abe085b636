/*
 * Checks MailStore and its helpers on disk, without a server. Each test gets a new profile
 * directory, and the Save helper turns a small MimeMessage into raw bytes and stores it in INBOX
 * under a given UID and validity. The tests cover local search, trash and removal that outlast a
 * reopen, sender cleanup counting across label rows, cleanup batches held to one mailbox, the
 * plain-database header check, atomic file replacement, contact CSV export and message identities.
 */
using MimeKit;
using Torterix.Core;

namespace Torterix.Core.Tests;

public class StoreTests
{
    static string NewProfile()
    {
        var directory = Path.Combine(Path.GetTempPath(), "torterix-store-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        return directory;
    }

    /// <summary>
    /// Returns the id SaveMessage gives the new row; validity defaults to local, and the sender is
    /// the fixed address that the cleanup tests search for.
    /// </summary>
    static string Save(MailStore store, MailAccount account, uint uid, string subject, string body, string validity = "local")
    {
        using var message = new MimeMessage { Subject = subject, Date = DateTimeOffset.UtcNow, Body = new TextPart("plain") { Text = body } };
        message.From.Add(new MailboxAddress("Robin", "robin@example.invalid"));
        message.To.Add(new MailboxAddress("Jamie", account.Email));
        using var raw = new MemoryStream();
        message.WriteTo(raw);
        return store.SaveMessage(account, "INBOX", uid, validity, message, raw.ToArray(), false, false);
    }

    [Fact]
    public void SavedMailIsFoundMovedDeletedAndStillThereAfterReopening()
    {
        var profile = NewProfile();
        var account = new MailAccount { Id = "home", Email = "jamie@example.invalid", LocalOnly = true };
        var store = new MailStore(profile);
        store.SaveFolders(account.Id, [new(account.Id, "INBOX", "Inbox", "inbox")]);
        var keep = Save(store, account, 1, "Garden party", "Bring the lemonade.");
        var drop = Save(store, account, 2, "Invoice", "Pay by Friday.");

        // The word lemonade is only in the first message's body, so exactly one row is expected.
        Assert.Equal(keep, Assert.Single(store.Query(account.Id, "INBOX", new MailQuery("lemonade"))).Id);
        store.TrashLocal(store.Row(drop)!);
        // TrashLocal moves the row into the TORTERIX Local Trash folder, where an empty query
        // finds it.
        Assert.Equal(drop, Assert.Single(store.Query(account.Id, "TORTERIX Local Trash", new MailQuery())).Id);
        store.Remove(drop);

        // A second MailStore on the same profile shows that both the removal and the remaining
        // message were written to disk.
        var reopened = new MailStore(profile);
        Assert.Null(reopened.Row(drop));
        // The lowercase query garden still finds the subject Garden party.
        Assert.Equal("Garden party", Assert.Single(reopened.Query(account.Id, "INBOX", new MailQuery("garden"))).Subject);
        // Plain must report false for the store's own database file, unlike a file that opens with
        // the standard SQLite header.
        Assert.False(MailDatabase.Plain(reopened.FilePath));
    }

    [Fact]
    public void SenderCleanupCountsAGmailMessageOnceAndLeavesOneInSentOrTrash()
    {
        var store = new MailStore(NewProfile());
        var account = new MailAccount { Id = "gmail", Email = "jamie@gmail.example" };
        store.SaveFolders(account.Id, [new(account.Id, "INBOX", "Inbox", "inbox"), new(account.Id, "gmail:SENT", "Sent mail", "sent"),
            new(account.Id, "gmail:TRASH", "Trash", "trash"), new(account.Id, "gmail:Label_1", "Receipts", "folder"),
            new(account.Id, "gmail:ALL", "All Mail", "all"), new(account.Id, "gmail:ARCHIVE", "Archive", "archive")]);
        // GmailMail keeps one row per label of a message, all under its Gmail id.
        void Save(string remote, string from, params string[] labels)
        {
            // Each label gets its own row through SaveGraph, with the same remote id and the same
            // raw bytes.
            var message = new MimeMessage { Subject = "Message " + remote, Date = DateTimeOffset.UtcNow, Body = new TextPart("plain") { Text = "Hello." } };
            message.From.Add(MailboxAddress.Parse(from));
            message.To.Add(MailboxAddress.Parse(account.Email));
            using var raw = new MemoryStream();
            message.WriteTo(raw);
            foreach (var label in labels) store.SaveGraph(account, label, remote, message, raw.ToArray(), true, false);
        }
        // Traced: a1 from the newsletter address has three labels, and a2 sits only in Trash; a3
        // and a4 come from the account's own address and both carry the Sent label.
        Save("a1", "news@post.example", "INBOX", "gmail:Label_1", "gmail:ALL");
        Save("a2", "news@post.example", "gmail:TRASH");
        Save("a3", account.Email, "gmail:SENT", "gmail:ALL", "gmail:ARCHIVE");
        Save("a4", account.Email, "gmail:SENT", "INBOX", "gmail:ALL");

        var received = store.PreviewSenderCleanup(new("news@post.example", [account.Id]), [account]);
        // Only a1 is listed, once, with its three label rows counted as copies; a2 in Trash is not
        // listed.
        Assert.Equal(3, Assert.Single(received.Items).Copies);
        // All mail from the account's own address carries the Sent label, so the preview lists
        // nothing.
        Assert.Empty(store.PreviewSenderCleanup(new(account.Email, [account.Id]), [account]).Items);
    }

    [Fact]
    public async Task ACleanupBatchForOneMailboxIsNotFilledByAnotherMailboxsMail()
    {
        var store = new MailStore(NewProfile());
        // The dormant mailbox's ids sort first, so its queued item would fill a batch of one.
        MailAccount dormant = new() { Id = "a-dormant", Email = "jamie@dormant.example" }, active = new() { Id = "b-active", Email = "jamie@active.example" };
        // Each mailbox gets one message from the same sender, stored with validity 7 rather than
        // local.
        foreach (var account in new[] { dormant, active })
        {
            store.SaveFolders(account.Id, [new(account.Id, "INBOX", "Inbox", "inbox")]);
            Save(store, account, 1, "Offer", "Buy now.", "7");
        }
        var job = store.QueueSenderCleanup(store.PreviewSenderCleanup(new("robin@example.invalid", [dormant.Id, active.Id]), [dormant, active]), [dormant, active]);
        var moved = new List<string>();
        await new SenderCleanupRunner(store, (account, _, _) => { moved.Add(account.Id); return Task.CompletedTask; })
            .RunBatch([dormant, active], true, CancellationToken.None, 1, null, active.Id);
        // Only the active mailbox's item was moved, and the dormant mailbox's item is still queued
        // in the job.
        Assert.Equal([active.Id], moved);
        Assert.Equal(dormant.Id, Assert.Single(store.SenderCleanupItems(job)).Row.AccountId);
    }

    [Fact]
    public void OnlyAStandardSqliteHeaderCountsAsAPlainDatabase()
    {
        var profile = NewProfile();
        var plain = Path.Combine(profile, "plain.sqlite");
        // Sixteen header bytes plus 4080 zeros make a 4096-byte file that opens with the standard
        // SQLite header.
        File.WriteAllBytes(plain, [.. "SQLite format 3\0"u8, .. new byte[4080]]);
        var encrypted = Path.Combine(profile, "encrypted.sqlite");
        File.WriteAllBytes(encrypted, Enumerable.Range(0, 4096).Select(i => (byte)(i * 37 + 11)).ToArray());
        var empty = Path.Combine(profile, "empty.sqlite");
        File.WriteAllBytes(empty, []);

        // Only the file with the header counts as plain; the empty file and the missing file do
        // not.
        Assert.True(MailDatabase.Plain(plain));
        Assert.False(MailDatabase.Plain(encrypted));
        Assert.False(MailDatabase.Plain(empty));
        Assert.False(MailDatabase.Plain(Path.Combine(profile, "missing.sqlite")));
    }

    [Fact]
    public void AtomicWriteReplacesTheWholeFileAndLeavesNothingBeside()
    {
        var profile = NewProfile();
        var file = Path.Combine(profile, "accounts.dpapi");
        File.WriteAllBytes(file, new byte[1000]);
        // The old 1000-byte file is replaced by exactly the three new bytes.
        Profile.AtomicWrite(file, [1, 2, 3]);
        Assert.Equal([1, 2, 3], File.ReadAllBytes(file));
        // No temporary or backup file is left beside the target.
        Assert.Equal([file], Directory.GetFiles(profile));
    }

    [Fact]
    public void ExportedContactsCannotRunAsFormulasAndReadBackWithTheirPhoneNumbers()
    {
        // A name beginning with = is exported quoted with an apostrophe in front, so a spreadsheet
        // reads it as text, not a formula.
        var csv = MailStore.ContactsCsv([new Contact("1", "=HYPERLINK(\"http://x.invalid\")", "robin@example.invalid") { Phone = "+1 (555) 010-2000" }]);
        Assert.Contains("\"'=HYPERLINK(", csv);
        var contact = Assert.Single(MailStore.ParseCsv(csv));
        Assert.Equal("robin@example.invalid", contact.Email);
        Assert.Equal("+1 (555) 010-2000", contact.Phone);
        // Parsing the CSV back keeps the apostrophe in the name, and the address and phone come
        // back unchanged.
        Assert.StartsWith("'=", contact.Name);
    }

    [Fact]
    public void AMessageIdChangesWithTheFolderValidityAndSurvivesColonsInTheFolderName()
    {
        var first = MailStore.Identity("home", "Work:Projects", "1", 7);
        // The four values, one a folder name that holds a colon, still split into four pieces, so
        // that colon does not appear as a separator.
        Assert.Equal(4, first.Split(':').Length);
        // Changing only the folder validity from 1 to 2 gives a different id.
        Assert.NotEqual(first, MailStore.Identity("home", "Work:Projects", "2", 7));
    }
}
