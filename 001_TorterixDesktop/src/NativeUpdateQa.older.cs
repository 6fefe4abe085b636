/*
 * Rehearses a native update in two process runs that share the profile directory and its
 * update-test.json. Run seeds the profile with an account, settings, one INBOX message and an
 * accepted outbox entry, then fills a composer without saving it. It then passes an HttpClient
 * backed by the local Fixture to QaApplyUpdate. Resume runs after relaunch and checks that the
 * version, message, settings, draft and outbox came through. Both methods write update-result.json
 * and exit the process, with code 1 on any exception.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Torterix.Core;
using Avalonia.Controls;
using Avalonia.VisualTree;

namespace Torterix.Desktop;

// Native updater rehearsal: seeds the profile with an account, settings, a
// stored message, an accepted outbox entry and an unsaved composer, applies an
// update served by a local fixture, and after relaunch verifies that the
// mail, settings, draft and outbox survived.
static class NativeUpdateQa
{
    public static async Task Run(MainWindow window, string profile)
    {
        try
        {
            // A missing "catalog" or "installer" property throws here and is reported through the
            // catch block below.
            using var config = JsonDocument.Parse(File.ReadAllText(Path.Combine(profile,
                "update-test.json")));

            // The catalog is read into memory once, but the installer stays a path that Fixture
            // opens on each request.
            string catalog = File.ReadAllText(
                config.RootElement.GetProperty("catalog").GetString()!);

            string installer = config.RootElement.GetProperty("installer")
                .GetString()!;

            var account = new MailAccount { Id = "update-fixture",
                Email = "update@example.invalid", Name = "Update Tester" };

            new AccountVault(profile).Save([account]);

            var store = new MailStore(profile);

            store.Settings = new UserSettings
            {
                Offline = true,
                AutomaticUpdates = false,
                Sound = false,
                NotifierEdition = "halloween",
                Animal = "biscuit",
                Volume = 37,
                Signature = "Complete update signature",
                SetupComplete = true
            };

            // Resume requires store.Count == 1, so exactly one message is saved into this single
            // folder.
            store.SaveFolders(account.Id, [new MailFolder(account.Id, "INBOX",
                "Inbox", "inbox", 0L)]);

            var raw = MailEngine.Compose(account, "friend@example.invalid",
                "Mail survives native update",
                "Complete local email body", []);

            using (var rawBytes = new MemoryStream())
            {
                // The MIME bytes are serialized once and reused for both the stored message and
                // the outbox entry.
                raw.WriteTo(rawBytes);

                store.SaveMessage(account, "INBOX", 1, "17", raw,
                    rawBytes.ToArray(), true, false);

                // Resume calls Outbox().Single() and needs status "accepted", so the update must
                // leave exactly this one entry with its status unchanged.
                store.Queue(new Outgoing("accepted", account.Id,
                    rawBytes.ToArray(),
                    "accepted", "Already sent. Never resend."));

                // Reload and compose happen only after the store is seeded, and the 350 ms delay
                // gives the composer window time to appear before its text boxes are searched.
                window.QaReload();
                window.QaCompose();
                await Task.Delay(350);

                // The composer is taken to be the last owned window, and fields are matched by
                // placeholder text; First throws if a placeholder differs.
                var fields = window.OwnedWindows.Last().GetVisualDescendants()
                    .OfType<TextBox>().ToList();

                fields.First(b => b.PlaceholderText == "Recipient").Text =
                    "friend@example.invalid";

                fields.First(b => b.PlaceholderText == "Subject").Text =
                    "Unsaved draft survives updater";

                // The text is only set on the controls, so the draft exists nowhere but the open
                // composer until the update path persists it.
                fields.First(b => b.PlaceholderText == "Write your message…").Text =
                    "The updater must flush this unsaved composer before shutdown.";

                var activeFixture = new HttpClient(new Fixture(catalog, installer));

                await window.QaApplyUpdate(activeFixture);
            }
        }
        catch (Exception ex)
        {
            // On failure the result records ok false with the exception text, so no relaunch check
            // takes place.
            File.WriteAllText(Path.Combine(profile, "update-result.json"),
                Json.Write(new { ok = false, error = ex.ToString() }));

            Environment.Exit(1);
        }
    }

    public static void Resume(MainWindow window, string profile)
    {
        try
        {
            using var config = JsonDocument.Parse(File.ReadAllText(Path.Combine(profile,
                "update-test.json")));

            // expectedVersion is optional and falls back to "0.12.1".
            string expected = config.RootElement.TryGetProperty("expectedVersion",
                out var value) ? value.GetString()! : "0.12.1";

            var store = new MailStore(profile);

            // The signature passes either as the single Signature value or as an entry in
            // Signatures, and Offline must still be true.
            bool ok = MainWindow.AppVersion == expected &&
                store.Count == 1 &&
                store.Settings.NotifierEdition == "halloween" &&
                store.Settings.Volume == 37 &&
                (store.Settings.Signature == "Complete update signature" ||
                 store.Settings.Signatures.Any(s => s.Content ==
                     "Complete update signature")) &&
                store.Settings.Offline &&
                store.Drafts().Any(d => d.Subject ==
                    "Unsaved draft survives updater" &&
                    d.Body.Contains("flush this unsaved")) &&
                store.Outbox().Single().Status == "accepted";

            // The separate fields sit beside ok to show which check failed; Outbox().Single()
            // throws on zero or several entries, which sends control to the catch block.
            File.WriteAllText(Path.Combine(profile, "update-result.json"),
                Json.Write(new
                {
                    ok,
                    version = MainWindow.AppVersion,
                    store.Count,
                    draft = store.Drafts().Any(d => d.Subject ==
                        "Unsaved draft survives updater"),
                    settings = store.Settings.Volume == 37,
                    outbox = store.Outbox().Single().Status == "accepted",
                    relaunched = true
                }));

            Environment.Exit(ok ? 0 : 1);
        }
        catch (Exception ex)
        {
            File.WriteAllText(Path.Combine(profile, "update-result.json"),
                Json.Write(new { ok = false, error = ex.ToString() }));

            Environment.Exit(1);
        }
    }

    // Serves the signed catalog for the release endpoint and the installer
    // file for every other request.
    sealed class Fixture(string catalog, string installer) : HttpMessageHandler
    {
        /// <summary>
        /// Only an exact AbsoluteUri match returns the catalog, and every other URI, with status
        /// OK, gets a new stream over the installer file owned by the response content.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
            CancellationToken ct)
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = request.RequestUri!.AbsoluteUri ==
                    "https://updates.example/releases/torterix-native.json"
                    ? new StringContent(catalog, Encoding.UTF8, "application/json")
                    : new StreamContent(File.OpenRead(installer))
            };

            return Task.FromResult(response);
        }
    }
}
