using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading.Tasks;
using Torterix.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    async Task RunBulkSelectionServerQa()
    {
        var checks = new List<string>();

        void Check(bool passed, string name)
        {
            if (!passed) throw new InvalidOperationException(name);
            checks.Add(name);
        }

        async Task WaitFor(Func<bool> ready, string name)
        {
            var end = DateTime.UtcNow + TimeSpan.FromSeconds(20);
            while (!ready())
            {
                if (DateTime.UtcNow >= end) throw new TimeoutException(name);
                await Task.Delay(100);
            }
            checks.Add(name);
        }

        // The heading of the selected folder in the folder list.
        TextBlock? InboxHeading() => (folders.ContainerFromItem(folders.SelectedItem!) as ListBoxItem)?
            .GetVisualDescendants().OfType<TextBlock>().FirstOrDefault(t => t.TextTrimming == TextTrimming.CharacterEllipsis);

        try
        {
            var counts = Json.Read<Dictionary<string, int>>(File.ReadAllText(Path.Combine(profile, "bulk-fixture.json")));
            var account = new MailAccount { Id = "bulk-server", Name = "Local fixture", Email = "owner@example.com",
                Provider = "imap", Username = "owner", Password = "fixture-only", ImapHost = "localhost",
                ImapPort = counts["imapPort"], SmtpHost = "localhost", SmtpPort = counts["smtpPort"], Default = true };
            settings = new UserSettings { Offline = false, AutoCheck = false, CheckOnStartup = false,
                LiveListening = false, AutomaticUpdates = false, AutoMarkRead = false, Sound = false,
                Animations = false, SetupComplete = true };
            store.Settings = settings;
            accounts = [account];
            vault.Save(accounts);
            engine.NetworkAccessPolicy = () => "";
            var expected = counts.GetValueOrDefault("count", 24);
            await engine.Sync(account, null, lifetime.Token);
            ShowWorkspace();
            await WaitFor(() => InboxHeading()?.Text?.Contains("INBOX") == true && table.ItemsSource is IEnumerable<MailRow> mail && mail.Count() == expected && mail.Select(item => item.Uid).SequenceEqual(Enumerable.Range(1, expected).Select(uid => (long)uid)),
                "The local IMAP server's fictional messages appear in Inbox");
            using var ca = X509Certificate2.CreateFromPem(File.ReadAllText(Path.Combine(profile, "fixture-ca.pem")));

            async Task<(int Total, int Seen)> Counts()
            {
                var handler = new SocketsHttpHandler();
                handler.SslOptions.RemoteCertificateValidationCallback = (_, certificate, _, _) =>
                    certificate != null && new X509Certificate2(certificate).Thumbprint == ca.Thumbprint;
                using var client = new HttpClient(handler);
                var root = new Uri($"https://localhost:{counts["restPort"]}/");
                using var all = await client.GetAsync(new Uri(root, $"messages?limit={expected + 1}"));
                using var unread = await client.GetAsync(new Uri(root, "messages?limit=1&unread=true"));
                using var allDoc = JsonDocument.Parse(await all.Content.ReadAsStringAsync());
                using var unreadDoc = JsonDocument.Parse(await unread.Content.ReadAsStringAsync());
                var total = allDoc.RootElement.GetProperty("total").GetInt32();
                return (total, total - unreadDoc.RootElement.GetProperty("total").GetInt32());
            }

            async Task SelectAll()
            {
                var end = DateTime.UtcNow + TimeSpan.FromSeconds(20);
                while (DateTime.UtcNow < end)
                {
                    table.SelectAll();
                    if (table.SelectedItems.Count == expected) return;
                    await Task.Delay(100);
                }
                throw new TimeoutException("Not every message could be selected");
            }

            await SelectAll();
            table.ContextMenu!.Items.OfType<MenuItem>().Single(m => Equals(m.Header, Localization.T("Mark as read"))).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            await WaitFor(() => mailboxWork is { Busy: false } work && work.Displayed?.Completed == expected,
                "The read action finishes after the server confirms all selected messages");
            var read = await Counts();
            Check(read.Total == expected && read.Seen == expected, "Every selected message is actually marked read on the IMAP server");

            await SelectAll();
            table.ContextMenu!.Items.OfType<MenuItem>().Single(m => Equals(m.Header, Localization.T("Mark as unread"))).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            await WaitFor(() => mailboxWork is { Busy: false } work && work.Displayed?.Completed == expected,
                "The unread action finishes after the server confirms all selected messages");
            var unreadCounts = await Counts();
            Check(unreadCounts.Total == expected && unreadCounts.Seen == 0, "Every selected message is actually marked unread on the IMAP server");

            await SelectAll();
            var delete = DeleteSelected();
            if (counts.GetValueOrDefault("stop") == 1)
            {
                await WaitFor(() => mailboxWork is { Busy: true, Displayed.Completed: > 0 }, "The first server-confirmed batch is visible while deletion continues");
                mailboxWork.RequestStop();
            }
            await delete;
            if (counts.GetValueOrDefault("dropMove") == 1)
            {
                await WaitFor(() => store.Actions.Count(a => a.Action == "trash" && a.Status == "uncertain") == expected,
                    "A lost server reply is reported as uncertain for every affected message");
                var dropped = await Counts();
                Check(dropped.Total == 0 && store.Rows(account.Id, "INBOX", "", 0, expected + 1).Count == expected,
                    "The server moved the mail but the unconfirmed local copies remain for review");
                await engine.RunActions(accounts);
                Check(store.Actions.Count(a => a.Action == "trash" && a.Status == "uncertain") == expected,
                    "Uncertain moves are never automatically sent a second time");
                Check(mailboxWork?.Displayed?.Completed == 0, "Unconfirmed moves are not counted as server-confirmed progress");
            }
            else if (counts.GetValueOrDefault("stop") == 1)
            {
                var completed = store.Actions.Count(a => a.Action == "trash" && a.Status == "complete");
                var cancelled = store.Actions.Count(a => a.Action == "trash" && a.Status == "cancelled");
                var after = await Counts();
                Check(completed > 0 && completed < expected && cancelled > 0 && after.Total == expected - completed,
                    "Stopping keeps the unprocessed messages on the server");
                Check(mailboxWork is { Busy: false } work && work.Displayed?.Completed == completed, "Stopped progress counts only server-confirmed moves");
            }
            else
            {
                await WaitFor(() => mailboxWork is { Busy: false } work && work.Displayed?.Completed == expected,
                    "Bulk Delete finishes after the server confirms all selected moves");
                var deleted = await Counts();
                Check(deleted.Total == 0 && store.Rows(account.Id, "Bin", "", 0, expected + 1).Count == expected,
                    "The selected messages leave the server Inbox and are retained in Trash");
                Check(mailboxWork?.Displayed?.Total == expected && mailboxWork.Displayed.Completed == expected,
                    "The progress window reports every server-confirmed change");
            }
            mailboxWork?.Close();
            File.WriteAllText(Path.Combine(profile, "bulk-server-report.json"), Json.Write(new { ok = true, checks, screenshot = false, removedAccount = true, guiClosed = false }));
            Environment.Exit(0);
        }
        catch (Exception error)
        {
            File.WriteAllText(Path.Combine(profile, "bulk-server-report.json"), Json.Write(new { ok = false, checks, error = error.ToString(), screenshot = false, removedAccount = true, guiClosed = false }));
            Environment.Exit(1);
        }
    }
}
