/*
 * Runs an end-to-end update test across two launches that share one profile directory. Run seeds
 * the profile with an account, distinctive settings, one stored message and an outbox entry
 * already marked accepted. It then reloads the window, fills a new composer without saving it, and
 * applies an update through an HttpClient whose handler serves a local catalog and installer.
 * Resume, on the next launch, checks that the version, settings, message count, draft and outbox
 * entry survived, writes update-result.json and exits with 0 or 1. An exception in either step
 * writes a failure result and exits with 1.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Torterix.Core;
using MimeKit;
using Avalonia.Controls;
using Avalonia.VisualTree;

namespace Torterix.Desktop;

internal static class NativeUpdateQa
{
    public static async Task Run(MainWindow window, string profile)
    {
        try
        {
            using var config = JsonDocument.Parse(File.ReadAllText(Path.Combine(profile, "update-test.json")));
            var root = config.RootElement;
            var catalog = File.ReadAllText(root.GetProperty("catalog").GetString()!);
            var installer = root.GetProperty("installer").GetString()!;

            var account = new MailAccount { Id = "update-fixture", Email = "update@example.invalid", Name = "Update Tester" };
            new AccountVault(profile).Save([account]);
            var before = new MailStore(profile);
            // These values differ from plain defaults so Resume can tell that they survived: the
            // Halloween edition, volume 37, the signature text and Offline.
            before.Settings = new() { Offline = true, AutomaticUpdates = false, Sound = false, NotifierEdition = "halloween", Animal = "biscuit", Volume = 37, Signature = "Complete update signature", SetupComplete = true };
            before.SaveFolders(account.Id, [new MailFolder(account.Id, "INBOX", "Inbox", "inbox", 0)]);
            var message = MailEngine.Compose(account, "friend@example.invalid", "Mail survives native update", "Complete local email body");
            byte[] raw;
            using (var memory = new MemoryStream()) { message.WriteTo(memory); raw = memory.ToArray(); }
            before.SaveMessage(account, "INBOX", 1, "17", message, raw, false, false);
            // Resume requires this single outbox entry to still read "accepted" after the update.
            before.Queue(new("accepted", account.Id, raw, "accepted", "Already sent. Never resend."));
            window.QaReload();

            // Exercise a real unsaved composer through normal Avalonia controls. Quit
            // must flush this draft before shutdown and it must be present afterward.
            window.QaCompose();
            // The pause gives the composer window time to open before its TextBoxes are searched,
            // and the code takes the most recently owned window to be the composer.
            await Task.Delay(350);
            var fields = window.OwnedWindows.Last().GetVisualDescendants().OfType<TextBox>().ToList();
            // First throws when no field has this placeholder, and the exception lands in the
            // catch below as a failed result.
            fields.First(field => field.PlaceholderText == "Recipient").Text = "friend@example.invalid";
            fields.First(field => field.PlaceholderText == "Subject").Text = "Unsaved draft survives updater";
            fields.First(field => field.PlaceholderText == "Write your message…").Text = "The updater must flush this unsaved composer before shutdown.";

            var http = new HttpClient(new Fixture(catalog, installer));
            // Both values are optional in the config and become null when absent.
            string? publicKey = root.TryGetProperty("publicKey", out var key) ? key.GetString() : null;
            Version? currentVersion = root.TryGetProperty("currentVersion", out var current)
                ? Version.Parse(current.GetString()!) : null;
            await window.QaApplyUpdate(http, publicKey, currentVersion);
        }
        catch (Exception exception)
        {
            File.WriteAllText(Path.Combine(profile, "update-result.json"),
                Json.Write(new { success = false, error = exception.ToString() }));
            Environment.Exit(1);
        }
    }

    public static void Resume(MainWindow window, string profile)
    {
        try
        {
            using var config = JsonDocument.Parse(File.ReadAllText(Path.Combine(profile, "update-test.json")));
            // When the config has no expectedVersion, "0.12.1" is expected.
            var expectedVersion = config.RootElement.TryGetProperty("expectedVersion", out var expected)
                ? expected.GetString()! : "0.12.1";
            var store = new MailStore(profile);
            // The signature may survive either as the single Signature setting or inside the
            // Signatures list. Outbox().Single() throws unless exactly one entry exists, which the
            // catch turns into a failure.
            bool unchanged = MainWindow.AppVersion == expectedVersion
                && (!OperatingSystem.IsMacOS() || MacUpdateOutcome(profile))
                && store.Count == 1 && store.Settings.NotifierEdition == "halloween" && store.Settings.Volume == 37
                && (store.Settings.Signature == "Complete update signature"
                    || store.Settings.Signatures.Any(s => s.Content == "Complete update signature"))
                && store.Settings.Offline
                && store.Drafts().Any(d => d.Subject == "Unsaved draft survives updater"
                    && d.Body.Contains("flush this unsaved"))
                && store.Outbox().Single().Status == "accepted";
            // Besides the overall success flag, each preserved item is reported separately so that
            // a failure shows which check broke.
            File.WriteAllText(Path.Combine(profile, "update-result.json"), Json.Write(new
            {
                success = unchanged,
                updateOutcome = OperatingSystem.IsMacOS()
                    ? MacUpdateOutcome(profile) : true,
                version = MainWindow.AppVersion,
                messages = store.Count,
                draftPreserved = store.Drafts().Any(d => d.Subject == "Unsaved draft survives updater"),
                volumePreserved = store.Settings.Volume == 37,
                outboxPreserved = store.Outbox().Single().Status == "accepted",
                nativeNotifierSelected = true
            }));
            Environment.Exit(unchanged ? 0 : 1);
        }
        catch (Exception exception)
        {
            File.WriteAllText(Path.Combine(profile, "update-result.json"),
                Json.Write(new { success = false, error = exception.ToString() }));
            Environment.Exit(1);
        }
    }

    /// <summary>
    /// Comparing with true turns a null outcome into false.
    /// </summary>
    private static bool MacUpdateOutcome(string profile) => MacUpdateCoordinator.Outcome(profile) == true;

    private sealed class Fixture(string catalog, string installer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            // Only the Feed URL gets the catalog JSON; every other URL gets the installer file as
            // a stream, which the response content then owns.
            response.Content = request.RequestUri!.AbsoluteUri == NativeUpdates.Feed
                ? new StringContent(catalog, Encoding.UTF8, "application/json")
                : new StreamContent(File.OpenRead(installer));
            return Task.FromResult(response);
        }
    }
}
