using MimeKit;
using Torterix.Core;

namespace Torterix.Stubs.Tests;

public class MailApiTests
{
    /// <summary>
    /// The program signs in through the system browser (xdg-open here). A browser script on PATH hands the
    /// address to this test, which opens it as a browser would: the authorize page redirects to the program's
    /// own loopback listener with the code.
    /// </summary>
    static async Task Browse(Func<Task> signIn)
    {
        string bin = StandIn.NewProfile(), opened = Path.Combine(bin, "opened");
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\nprintf '%s' \"$1\" > '{opened}.part' && mv '{opened}.part' '{opened}'\n");
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        string path = Environment.GetEnvironmentVariable("PATH") ?? "";
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            var signing = signIn();
            for (int i = 0; i < 100 && !File.Exists(opened) && !signing.IsCompleted; i++) await Task.Delay(100);
            using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            using var page = await browser.GetAsync(File.ReadAllText(opened));
            Assert.Equal(System.Net.HttpStatusCode.Redirect, page.StatusCode);
            using var back = await browser.GetAsync(page.Headers.Location);
            await signing;
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    static byte[] Mime(string from, string to, string subject)
    {
        var message = new MimeMessage();
        message.From.Add(MailboxAddress.Parse(from));
        message.To.Add(MailboxAddress.Parse(to));
        message.Subject = subject;
        message.Body = new TextPart("plain") { Text = "Sent through the stand-in.\n" };
        using var bytes = new MemoryStream();
        message.WriteTo(bytes);
        return bytes.ToArray();
    }

    /// <summary>Syncs until a row with the subject is in the folder; delivery runs after the send call answers.</summary>
    static async Task<MailRow> Arrived(MailStore store, MailAccount account, string folder, string subject, Func<Task> sync)
    {
        for (int i = 0; ; i++)
        {
            await sync();
            if (store.Rows(account.Id, folder).FirstOrDefault(r => r.Subject == subject) is { } row) return row;
            if (i == 20) Assert.Fail($"{subject} did not arrive in {folder}");
            await Task.Delay(250);
        }
    }

    [Fact]
    public async Task GmailAndGraphMessagesSyncedAndSent()
    {
        string profile = StandIn.NewProfile(), clients = StandIn.DesktopFile("oauth-clients.json"), run = Guid.NewGuid().ToString("N")[..8];
        var store = new MailStore(profile);
        var google = new GoogleSignIn(clients, () => { });
        var microsoft = new MicrosoftSignIn(clients, () => { });
        var carol = new MailAccount { Id = "gmail-" + run, Email = $"carol.{run}@gmail.com", Provider = "google" };
        var dave = new MailAccount { Id = "graph-" + run, Email = $"dave.{run}@outlook.com", Provider = "microsoft" };
        await Browse(() => google.SignIn(carol, CancellationToken.None));
        await Browse(() => microsoft.SignIn(dave, CancellationToken.None));
        using var gmail = new GmailMail(store, google);
        using var graph = new GraphMail(store, microsoft);
        await gmail.Verify(carol, CancellationToken.None);
        await graph.Verify(dave, CancellationToken.None);

        // Gmail sends to the Microsoft mailbox; Graph syncs it into the inbox, Gmail syncs its sent copy.
        await gmail.Send(carol, new Outgoing("out-" + run, carol.Id, Mime(carol.Email, dave.Email, "From Gmail " + run), "queued", ""), CancellationToken.None);
        var received = await Arrived(store, dave, "inbox", "From Gmail " + run, () => graph.Sync(dave, new Progress<SyncProgress>(), CancellationToken.None, force: true));
        Assert.Contains(carol.Email, received.From);
        await Arrived(store, carol, "gmail:SENT", "From Gmail " + run, () => gmail.Sync(carol, null, CancellationToken.None));

        // Graph answers; Gmail syncs the reply into its inbox, unread.
        await graph.Send(dave, new Outgoing("back-" + run, dave.Id, Mime(dave.Email, carol.Email, "From Graph " + run), "queued", ""), CancellationToken.None);
        var reply = await Arrived(store, carol, "INBOX", "From Graph " + run, () => gmail.Sync(carol, null, CancellationToken.None));
        Assert.False(reply.Read);
        await Arrived(store, dave, "sentitems", "From Graph " + run, () => graph.Sync(dave, new Progress<SyncProgress>(), CancellationToken.None, force: true));
    }
}
