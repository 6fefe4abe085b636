using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Search;
using MimeKit;
using Torterix.Core;
using MailStore = Torterix.Core.MailStore;

namespace Torterix.Desktop.Tests;

// New mail arriving: the program's own check (CheckMail, as Get mail / F5 run it) through its engine and the local
// mail servers, then the chosen notifier (the retro Butler Bob, picked in the profile's settings).
[Collection("Desktop")]
public sealed class NewMailTests
{
    const string Host = "mail.torterix.test";

    [Fact]
    public void ACheckThatBringsNewMailReportsItAndTheChosenNotifierShowsIt()
    {
        var profile = HeadlessDesktop.NewProfile("newmail");
        var subject = "New mail " + Guid.NewGuid().ToString("N");
        // Alice's account as the program's vault keeps it; checks run only when the test asks.
        Directory.CreateDirectory(profile);
        new AccountVault(profile).Save([new MailAccount { Id = "alice", Name = "Alice", Email = "alice@torterix.test", Username = "alice@torterix.test", Password = "alice-password",
            ImapHost = Host, ImapPort = 993, SmtpHost = Host, SmtpPort = 587, SmtpStartTls = true }]);
        new MailStore(profile).Settings = new UserSettings { SetupComplete = true, CheckOnStartup = false, AutoCheck = false, LiveListening = false, Sound = false,
            NotifierEdition = RetroCollection.Edition, Animal = CreativeAccess.ButlerBobId };
        MainWindow window = null!;
        void Check() { var check = window.CheckMail(); Assert.True(HeadlessDesktop.Until(() => check.IsCompleted, 60), "the check did not end"); }
        // The first check takes in what the mailbox already holds.
        HeadlessDesktop.Run(() => { window = HeadlessDesktop.Open(profile); HeadlessDesktop.BehindTheCheck(window); Check(); });
        try
        {
            using (var smtp = new SmtpClient())
            {
                smtp.Connect(Host, 465, true); smtp.Authenticate("bob@torterix.test", "bob-password");
                smtp.Send(new MimeMessage([new MailboxAddress("Bob", "bob@torterix.test")], [MailboxAddress.Parse("alice@torterix.test")], subject, new TextPart("plain") { Text = "Hello Alice." }));
            }
            HeadlessDesktop.Run(() =>
            {
                var store = new MailStore(profile);
                for (var attempt = 0; attempt < 20 && !store.Query("alice", "INBOX", new MailQuery(subject)).Any(); attempt++) { Thread.Sleep(500); Check(); }
                var status = string.Join(" | ", HeadlessDesktop.Shown(window).Select(t => t.Text).Where(t => t?.Contains("account(s) checked") == true || t?.StartsWith("Mail check failed") == true));
                Assert.Matches(@"^\d+ new emails? · ", status);
                var notifier = Assert.Single(HeadlessDesktop.Windows(), w => w.Title == "Butler Bob — IncrediMail Retro Notifiers");
                // The bubble speaks once the arrival scene has played.
                Assert.True(HeadlessDesktop.Until(() => HeadlessDesktop.Shown(notifier).Any(t => t.Text is "You've got new mail!" || t.Text?.EndsWith(" new emails!") == true)), "the notifier does not tell of the new mail");
                Assert.Contains(HeadlessDesktop.Shown(notifier), t => t.Text?.StartsWith("From Bob · bob@torterix.test") == true);
                notifier.Close();
            });
        }
        finally
        {
            using var imap = new ImapClient();
            imap.Connect(Host, 993, true); imap.Authenticate("alice@torterix.test", "alice-password");
            imap.Inbox.Open(FolderAccess.ReadWrite);
            imap.Inbox.AddFlags(imap.Inbox.Search(SearchQuery.SubjectContains(subject)), MessageFlags.Deleted, true); imap.Inbox.Expunge();
        }
    }
}
