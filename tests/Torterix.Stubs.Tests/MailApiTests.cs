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

    static MimeMessage Mime(string from, string to, string subject)
    {
        var message = new MimeMessage();
        message.From.Add(MailboxAddress.Parse(from));
        message.To.Add(MailboxAddress.Parse(to));
        message.Subject = subject;
        message.Body = new TextPart("plain") { Text = "Sent through the stand-in.\n" };
        return message;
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
        // As the desktop builds them: the engine holds the Google sign-in and makes the Gmail and Graph adapters itself.
        using var google = new GoogleSignIn(clients, () => { });
        using var engine = new MailEngine(store, google);
        var carol = new MailAccount { Id = "gmail-" + run, Email = $"carol.{run}@gmail.com", Provider = "google" };
        var dave = new MailAccount { Id = "graph-" + run, Email = $"dave.{run}@outlook.com", Provider = "microsoft" };
        await Browse(() => google.SignIn(carol, CancellationToken.None));
        await Browse(() => new MicrosoftSignIn(clients, () => { }).SignIn(dave, CancellationToken.None));
        await engine.Verify(carol, CancellationToken.None);
        await engine.Verify(dave, CancellationToken.None);
        Task Sync(MailAccount account) => engine.Sync(account, null, CancellationToken.None, force: true);

        // Gmail sends to the Microsoft mailbox; Graph syncs it into the inbox, Gmail syncs its sent copy.
        await engine.Send(carol, Mime(carol.Email, dave.Email, "From Gmail " + run), CancellationToken.None);
        var received = await Arrived(store, dave, "inbox", "From Gmail " + run, () => Sync(dave));
        Assert.Contains(carol.Email, received.From);
        await Arrived(store, carol, "gmail:SENT", "From Gmail " + run, () => Sync(carol));

        // Graph answers; Gmail syncs the reply into its inbox, unread, and Graph its sent copy.
        await engine.Send(dave, Mime(dave.Email, carol.Email, "From Graph " + run), CancellationToken.None);
        var reply = await Arrived(store, carol, "INBOX", "From Graph " + run, () => Sync(carol));
        Assert.False(reply.Read);
        await Arrived(store, dave, "sentitems", "From Graph " + run, () => Sync(dave));
    }

    [Fact]
    public async Task GraphMailUnreadOnTheServerIsSyncedUnread()
    {
        string profile = StandIn.NewProfile(), clients = StandIn.DesktopFile("oauth-clients.json"), run = Guid.NewGuid().ToString("N")[..8];
        var store = new MailStore(profile);
        using var google = new GoogleSignIn(clients, () => { });
        using var engine = new MailEngine(store, google);
        var erin = new MailAccount { Id = "graph-" + run, Email = $"erin.{run}@outlook.com", Provider = "microsoft" };
        await Browse(() => new MicrosoftSignIn(clients, () => { }).SignIn(erin, CancellationToken.None));
        await engine.Send(erin, Mime(erin.Email, erin.Email, "Note to self " + run), CancellationToken.None);
        var received = await Arrived(store, erin, "inbox", "Note to self " + run, () => engine.Sync(erin, null, CancellationToken.None, force: true));
        Assert.False(received.Read);
    }
}
