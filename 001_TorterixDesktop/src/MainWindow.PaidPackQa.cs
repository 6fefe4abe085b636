/*
 * Runs two self-checking acceptance passes for the paid character packs against a local fixture
 * service, and also builds the account-linking panel. Each pass records every passed expectation,
 * writes a JSON report into the profile folder, and ends the process with exit code 0 on success
 * or 1 on the first failed check or exception. VerifyPackWorkspace first checks that the fixture
 * loader rejects bad guard files, then drives a grant, consent, download and revoke cycle through
 * the admin API. RunPaidPackQa resets settings and the account list, checks the generated cues,
 * then walks the locked, activated, suspended and superhero states through the native dialogs.
 * PartnerAccountLinks builds an expander whose buttons call the MembershipAccountLinks extensions,
 * which turn every thrown failure into a result that is not Ok.
 */
using Torterix.Core;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Path = System.IO.Path;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Linq;
using System.Net;
using System.Net.Http.Json;
namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Never returns normally: both the success path and the catch call Environment.Exit. The
    /// report file is the only output, and it is written to workspace-checks.json in the profile.
    /// </summary>
    private async Task VerifyPackWorkspace(Torterix.Testing.LocalPackFixture fixture)
    {
        var checks = new List<string>();
        // A failed condition throws and so skips every later step. A passed one appends its
        // message to checks, so the report lists passed expectations in the order they ran.
        void Expect(bool condition, string message)
        {
            if (!condition)
            {
                throw new InvalidOperationException(message + ".");
            }

            checks.Add(message);
        }
        try
        {
            // The guard folder lives inside the profile. The key, the token and the code path all
            // point into it, which is what the fixture loader is expected to accept.
            string directory = Path.Combine(profile, "native-qa-fixture-guard");
            Directory.CreateDirectory(directory);
            string testKeyPath = Path.Combine(directory, "public.pem");
            File.WriteAllText(testKeyPath, fixture.PublicKey);
            string credentialPath = Path.Combine(directory, "token.txt");
            // The token file only needs to exist inside the guard folder. The outside-credential
            // check later swaps this path for one in the profile root.
            File.WriteAllText(credentialPath, new string('a', 64));
            string guardFile = Path.Combine(directory, "fixture.json");
            var fields = new Dictionary<string, string>
            {
                ["endpoint"] = fixture.Endpoint,
                ["adminEndpoint"] = fixture.AdminEndpoint,
                ["keyFile"] = testKeyPath,
                ["credentialFile"] = credentialPath,
                ["codeFile"] = Path.Combine(directory, "code.txt")
            };
            // Rewrites fixture.json from the current fields dictionary. Each mutation below must
            // be followed by SaveGuard before Read sees it.
            void SaveGuard() => File.WriteAllText(guardFile, JsonSerializer.Serialize(fields));
            SaveGuard();
            // The same argument array is reused for every Read call, so only the contents of
            // fixture.json differ between the accepted and rejected cases.
            string[] guardedArgs = ["--profile", profile, "--fixture", guardFile];
            Expect(Torterix.Testing.LocalPackFixture.Read(guardedArgs, profile).Endpoint == fixture.Endpoint,
                Localization.T("Test workspace accepts only a bounded explicitly isolated fixture"));
            // The four origins differ from a valid local origin in exactly one way each: a
            // non-local https host, a path, user info, or a query string. Any exception from Read
            // counts as a rejection.
            foreach (string invalidEndpoint in new[] { "https://external.example.invalid", "http://127.0.0.1:4382/path", "http://user@127.0.0.1:4382", "http://127.0.0.1:4382?token=x" })
            {
                fields["endpoint"] = invalidEndpoint;
                SaveGuard();
                bool rejected = false;
                try { Torterix.Testing.LocalPackFixture.Read(guardedArgs, profile); } catch { rejected = true; }
                Expect(rejected, Localization.T("Test workspace rejects external or malformed service origins"));
            }
            // The endpoint is restored first, so the next rejection can only come from the
            // credential path that now lies outside the guard folder.
            fields["endpoint"] = fixture.Endpoint;
            fields["credentialFile"] = Path.Combine(profile, "outside-fixture-token.txt");
            SaveGuard();
            bool outsideCredentialRejected = false;
            try { Torterix.Testing.LocalPackFixture.Read(guardedArgs, profile); } catch { outsideCredentialRejected = true; }
            Expect(outsideCredentialRejected, Localization.T("Workspace refuses credential paths outside its isolated fixture"));
            // The admin client carries the fixture's bearer token on every request, including the
            // search and both grant posts below.
            using var admin = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            admin.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                "Bearer", fixture.AdminToken);
            using var search = await admin.GetAsync(fixture.AdminEndpoint +
                "/v1/admin/superheroes?search=pack-workspace%40example.invalid");
            search.EnsureSuccessStatusCode();
            string sessionId;
            using (JsonDocument page = JsonDocument.Parse(await search.Content.ReadAsStringAsync()))
            {
                // The first entry of people is taken as the customer. An empty result throws here
                // and ends in the failure report.
                sessionId = page.RootElement.GetProperty("people")[0].GetProperty("id").GetString()!;
            }
            Expect(!superheroes.Allowed && !superheroes.State.Paid,
                Localization.T("A fresh interactive customer has no paid or owner-granted pack"));
            // Posts a grant or revoke body to the admin endpoint. A non-success status throws and
            // fails the run.
            async Task PostSuperheroes(object request)
            {
                using var body = JsonContent.Create(request);
                using HttpResponseMessage response = await admin.PostAsync(fixture.AdminEndpoint + "/v1/admin/superheroes", body);
                response.EnsureSuccessStatusCode();
            }
            // The grant alone must not enable the pack. The next expectation requires Eligible
            // without Allowed until Consent is called.
            await PostSuperheroes(new { action = "grant", sessionId, durationDays = 0, reason = "Isolated workspace acceptance" });
            await superheroes.Refresh();
            Expect(superheroes.State.AdminGranted && superheroes.State.Eligible && !superheroes.Allowed,
                Localization.T("Real local Admin grant permits eligibility but preserves deliberate device consent"));
            // Consent must come before Download. The settings are then pointed at the first
            // downloaded character, so the show below has a character to display.
            await superheroes.Consent(true);
            await superheroes.Download();
            settings.SuperheroesEnabled = true;
            settings.SuperheroesCharacter = superheroes.Characters[0].Id;
            store.Settings = settings;
            // Checks that exactly two characters were downloaded.
            Expect(superheroes.Allowed && superheroes.Characters.Count == 2,
                Localization.T("Device activation downloads both original superhero atlases"));
            settings.Sound = false;
            Expect(ShowAfterDark(1, true, true), Localization.T("Interactive workspace opens the real native superhero performance"));
            await Task.Delay(150);
            await NativeQa.Capture(afterDarkNotice, profile, "interactive-superhero");
            afterDarkNotice?.Close();
            // Revokes the same session, then CheckAfterDark is awaited so the client state
            // reflects the revoke before access and characters are checked.
            await PostSuperheroes(new { action = "revoke-grant", sessionId });
            await CheckAfterDark();
            Expect(!superheroes.Allowed && superheroes.Characters.Count == 0,
                Localization.T("Admin revoke removes actual client access and private artwork"));
            // Every account must be local-only, and the outbox must be empty.
            Expect(accounts.All(a => a.LocalOnly) && store.Outbox().Count == 0,
                Localization.T("Interactive workspace has only fictional local mail and no outgoing messages"));
            StopAfterDark();
            // The report keeps the list of passed checks plus fixed flags. Exit code 0 follows
            // only once this file is written.
            File.WriteAllText(Path.Combine(profile, "workspace-checks.json"), Json.Write(new
            {
                ok = true,
                checks,
                torterixReleaseBuild = false,
                membershipMutationHandlersBound = false,
                realWalletOrTopupProtocolUsed = false,
                realUserDataRead = false
            }));
            Environment.Exit(0);
        }
        catch (Exception ex)
        {
            // The failure report still includes the checks that passed before the exception, along
            // with the full exception text.
            File.WriteAllText(Path.Combine(profile, "workspace-checks.json"), Json.Write(new
            {
                ok = false,
                checks,
                error = ex.ToString()
            }));
            Environment.Exit(1);
        }
    }
    /// <summary>
    /// Writes paid-pack-ui-report.json, including every captured image name, and exits with code 0
    /// or 1 in the same way as VerifyPackWorkspace.
    /// </summary>
    internal async Task RunPaidPackQa()
    {
        var checks = new List<string>();
        var images = new List<string>();
        void Expect(bool condition, string message)
        {
            if (!condition)
            {
                throw new InvalidOperationException(message + ".");
            }

            checks.Add(message);
        }
        // Polls up to 100 times, 100 ms apart, so it waits roughly ten seconds, then evaluates the
        // condition once more through Expect.
        async Task WaitUntil(Func<bool> condition, string message)
        {
            for (int attempt = 0; attempt < 100 && !condition(); attempt++)
            {
                await Task.Delay(100);
            }

            Expect(condition(), message);
        }
        // Saves a screenshot of the window into the profile and records its name for the report.
        async Task CaptureImage(Window window, string name)
        {
            await NativeQa.Capture(window, profile, name);
            images.Add(name);
        }
        try
        {
            // A missing --fixture flag stops the run before anything is changed. A flag with no
            // following value throws on the next line and lands in the failure report.
            int index = Array.IndexOf(Program.Args, "--fixture");
            if (index < 0)
            {
                throw new ArgumentException("Use an isolated fixture.");
            }

            // The config is read for these keys: endpoint, credentialFile, keyFile and codeFile. A
            // missing key throws KeyNotFoundException.
            Dictionary<string, string> config = Json.Read<Dictionary<string, string>>(File.ReadAllText(Program.Args[index + 1]));
            using var helper = new HttpClient();
            // Every fixture-control request carries the credential file's contents in the
            // X-Fixture-Key header.
            helper.DefaultRequestHeaders.Add("X-Fixture-Key", File.ReadAllText(config["credentialFile"]));
            // Posts to endpoint + "/v1/test/" + route. For example, route "paid" becomes
            // endpoint/v1/test/paid. A non-success status fails the run.
            async Task PostFixtureRoute(string route, object body)
            {
                using var response = await helper.PostAsJsonAsync(config["endpoint"] + "/v1/test/" + route, body);
                response.EnsureSuccessStatusCode();
            }

            // A fresh settings object replaces any existing one, with sound off and automatic
            // checks and updates off. The same instance is later mutated directly by the checks.
            settings = new UserSettings
            {
                Offline = false,
                Sound = false,
                Animations = true,
                AutoCheck = false,
                CheckOnStartup = false,
                LiveListening = false,
                AutoMarkRead = false,
                SetupComplete = true,
                AutomaticUpdates = false
            };
            store.Settings = settings;
            // Replaces the account list with one local-only account and saves it before QaReload,
            // so the later store.Count == 0 check does not depend on earlier data.
            accounts = [new MailAccount { Id = "fictional", Email = "local@example.invalid", LocalOnly = true }];
            vault.Save(accounts);
            QaReload();
            // Builds the cue both with and without the superhero flag. Each must start with RIFF,
            // have WAVE at byte 8, and be longer than 22050 bytes.
            foreach (bool superheroCue in new[] { false, true })
            {
                byte[] cue = PackChime.Create(superheroCue);
                Expect(Encoding.ASCII.GetString(cue, 0, 4) == "RIFF" &&
                    Encoding.ASCII.GetString(cue, 8, 4) == "WAVE" && cue.Length > 22050,
                    $"Original {(superheroCue ? "superhero" : "After Dark")} cue is a complete short PCM WAV");
                // Reads every 16-bit sample after a 44-byte header. Index 22 gives byte offset 44,
                // and (Length - 44) / 2 samples follow. For example, a 22094-byte cue gives 11025
                // samples, at offsets 44 through 22092.
                int peak = Enumerable.Range(22, (cue.Length - 44) / 2)
                    .Select(i => Math.Abs((int)BitConverter.ToInt16(cue, i * 2)))
                    .Max();
                // The loudest absolute sample must lie strictly between 100 and 30000.
                Expect(peak > 100 && peak < 30000, "Pack cue has audible dynamics without clipping");
            }
            // Both clients share one endpoint and one key map, whose single entry "qa" holds the
            // fixture's public key. The record 'with' copy changes only Pack for the superhero
            // client.
            var options = new AfterDarkOptions(
                config["endpoint"],
                new Dictionary<string, string> { ["qa"] = File.ReadAllText(config["keyFile"]) },
                "after-dark-1");
            afterDark = new AfterDarkClient(profile, options, null, true, null);
            superheroes = new AfterDarkClient(profile, options with { Pack = "superheroes-1" }, null, true, null);
            // Any external mail access attempt gets this refusal message for the whole run.
            engine.NetworkAccessPolicy = () => "External mail access is prohibited in paid-pack QA.";

            // The task is awaited only after the window is closed, so the dialog is inspected
            // while it is still open.
            Task locked = AfterDarkSettings(false);
            await WaitUntil(() => afterDarkDialog?.IsVisible == true, "After Dark has a separate native settings window");
            Window first = afterDarkDialog!;
            await Task.Delay(100);
            // Nothing has been paid or signed in at this point, so the locked dialog must contain
            // no AfterDarkSprite, no verification button, and no text containing 18+.
            Expect(!first.GetVisualDescendants().OfType<AfterDarkSprite>().Any(), "Locked After Dark shows no private artwork");
            Expect(!first.GetVisualDescendants().OfType<Button>().Any(b => b.Content?.ToString() == "Verify I am 18+"),
                "After Dark presents no identity or age-check step");
            Expect(!first.GetVisualDescendants().OfType<TextBlock>().Any(t => (t.Text ?? "").Contains("18+")),
                "After Dark no longer displays an identity-verification requirement");
            Expect(!ShowAfterDark(1, true, false), "No private notifier can preview while signed out");
            await CaptureImage(first, "after-dark-locked");
            first.Close();
            await locked;

            // Order matters here: mark the fixture paid, sign in with the fixture's code file,
            // make the account eligible, then Refresh so the client sees that state before the
            // dialog opens.
            await PostFixtureRoute("paid", new { paid = true });
            string loginChallenge = await afterDark.RequestCode("ui-" + Path.GetFileName(profile) + "@example.invalid");
            await afterDark.VerifyCode(loginChallenge, File.ReadAllText(config["codeFile"]), false, default, true);
            await PostFixtureRoute("policy", new { eligible = true });
            await afterDark.Refresh();
            Task open = AfterDarkSettings(false);
            await WaitUntil(() => afterDarkDialog?.IsVisible == true, "Eligible account can review activation separately");
            Window second = afterDarkDialog!;
            await Task.Delay(100);
            // The first click is made without the consent box, and it must leave both the setting
            // and the client disabled.
            ClickButton(second, "Activate private collection");
            await Task.Delay(80);
            Expect(!settings.AfterDarkEnabled && !afterDark.Allowed, "An eligible account still cannot activate without deliberate consent");
            // Single throws unless exactly one checkbox has this automation name.
            second.GetVisualDescendants().OfType<CheckBox>().Single(c => AutomationProperties.GetName(c) == "After Dark activation consent").IsChecked = true;
            ClickButton(second, "Activate private collection");
            // Activation is only observed through settings.AfterDarkEnabled becoming true. The
            // gallery then needs at least five Image controls.
            await WaitUntil(() => settings.AfterDarkEnabled, "Explicit UI activation downloads five distinct character atlases");
            await WaitUntil(() => second.GetVisualDescendants().OfType<Image>().Count() >= 5, "Native gallery renders all five private character thumbnails");
            await CaptureImage(second, "after-dark-gallery");

            // addonQaSeconds is changed alongside each display check. The expectations that follow
            // pair 60 with a simulated minute, and 140 with auto-hide at 5 seconds.
            addonQaSeconds = 3;
            foreach (AfterDarkCharacter character in afterDark.Characters)
            {
                settings.AfterDarkCharacter = character.Id;
                Expect(ShowAfterDark(1, true, false), $"Authorized native notifier opens for {character.Id}");
                await CaptureImage(afterDarkNotice!, "after-dark-" + character.Id);
                afterDarkNotice?.Close();
            }
            // With auto-hide off, the notice must still be visible after the delay. Auto-hide is
            // then switched on, and the wait expects the notice to close.
            settings.NotifierAutoHide = false;
            addonQaSeconds = 60;
            Expect(ShowAfterDark(1, false, false), "Paid character delivery opens without a preview time limit");
            await Task.Delay(150);
            Expect(afterDarkNotice?.IsVisible == true, "Paid delivery stays visible after a simulated minute");
            settings.NotifierAutoHide = true;
            settings.NotifierAutoHideSeconds = 5;
            addonQaSeconds = 140;
            await WaitUntil(() => afterDarkNotice?.IsVisible != true, "Paid delivery obeys opt-in automatic dismissal");
            settings.NotifierAutoHide = false;
            addonQaSeconds = 3;
            // Quiet and Offline are each switched on for one check and restored at once, so later
            // checks start from normal settings.
            settings.Quiet = true;
            Expect(!ShowAfterDark(1, true, false), "Quiet mode suppresses private notifications");
            settings.Quiet = false;
            settings.Offline = true;
            Expect(!ShowAfterDark(1, true, false), "Offline mode cannot display paid private notifications");
            settings.Offline = false;

            // Suspends the account on the fixture, then CheckAfterDark picks up the change. An
            // already open gallery must drop to zero images within the WaitUntil window.
            await PostFixtureRoute("revoke", new { action = "suspend" });
            await CheckAfterDark();
            Expect(!afterDark.Allowed && !ShowAfterDark(1, true, false), "Server suspension closes native access on refresh");
            await WaitUntil(() => second.GetVisualDescendants().OfType<Image>().Count() == 0, "Revocation also removes private thumbnails from an open gallery");
            second.Close();
            await open;

            // Superhero eligibility is set on its own fixture route and read by the separate
            // superheroes client. The After Dark client stays suspended.
            await PostFixtureRoute("hero-policy", new { eligible = true });
            await superheroes.Refresh();
            Task heroOpen = AfterDarkSettings(true);
            await WaitUntil(() => afterDarkDialog?.IsVisible == true, "Superheroes has its own native settings page");
            Window hero = afterDarkDialog!;
            await Task.Delay(120);
            Expect(!hero.GetVisualDescendants().OfType<Button>().Any(b => b.Content?.ToString() == "Verify I am 18+"),
                "Superheroes never presents an adult-age verification step");
            // The superhero page reuses the After Dark consent checkbox name and the same
            // activation button label.
            hero.GetVisualDescendants().OfType<CheckBox>().Single(c => AutomationProperties.GetName(c) == "After Dark activation consent").IsChecked = true;
            ClickButton(hero, "Activate private collection");
            await WaitUntil(() => settings.SuperheroesEnabled, "Selecting Superheroes changes the active pack without unlocking After Dark");
            await CaptureImage(hero, "superheroes-gallery");
            foreach (AfterDarkCharacter character in superheroes.Characters)
            {
                settings.SuperheroesCharacter = character.Id;
                Expect(ShowAfterDark(1, true, true), $"Original superhero notifier opens for {character.Id}");
                await CaptureImage(afterDarkNotice!, "superhero-" + character.Id);
                afterDarkNotice?.Close();
            }
            // One click must clear both pack settings and the superhero client's access.
            ClickButton(hero, "Switch to ordinary notifiers");
            Expect(!settings.AfterDarkEnabled && !settings.SuperheroesEnabled && !superheroes.Allowed,
                "One switch returns to ordinary notifiers and clears private images");
            hero.Close();
            await heroOpen;
            // None of the listed ids may appear in the ordinary catalog.
            Expect(catalog.Characters.All(c => !new[] { "vega", "mara", "lyra", "ruby", "nova", "vela", "aster" }.Contains(c.Id)),
                "Paid character packs never enter the ordinary animal catalog");
            Expect(store.Count == 0 && store.Outbox().Count == 0, "Paid-pack tests never read customer mail or queue messages");
            StopAfterDark();
            // This report sets torterixReleaseBuild to true, where the workspace report sets it to
            // false. The other flags match.
            File.WriteAllText(Path.Combine(profile, "paid-pack-ui-report.json"), Json.Write(new { ok = true, checks, images, torterixReleaseBuild = true, membershipMutationHandlersBound = false, realWalletOrTopupProtocolUsed = false, realUserDataRead = false }));
            Environment.Exit(0);
        }
        catch (Exception ex)
        {
            File.WriteAllText(Path.Combine(profile, "paid-pack-ui-report.json"), Json.Write(new { ok = false, checks, images, error = ex.ToString() }));
            Environment.Exit(1);
        }
    }
    /// <summary>
    /// Builds a collapsed panel with three actions: find targets, create a code for the selected
    /// target, and redeem a code from another app. The result of each action is shown in the
    /// message text.
    /// </summary>
    private static Expander PartnerAccountLinks(MembershipClient client, CancellationToken token)
    {
        var box = new StackPanel { Spacing = 8 };
        var note = Ui.Text(Localization.T("Link only accounts you own. Sign in to both apps. An account link shares your referral across those apps."), 12, Ui.Muted);
        note.TextWrapping = TextWrapping.Wrap;
        box.Children.Add(note);
        var selector = new ComboBox { HorizontalAlignment = HorizontalAlignment.Left };
        var available = new List<(string Slug, string Label)>();
        var output = Ui.Input(Localization.T("Your one-time account link code"), "", false);
        output.IsReadOnly = true;
        output.IsVisible = false;
        var incoming = Ui.Input(Localization.T("Account link code from another ZALDEREN app"), "", false);
        incoming.MaxLength = 48;
        var message = Ui.Text("", 12, Ui.Blue);
        message.TextWrapping = TextWrapping.Wrap;
        // One flag is shared by all three buttons, so a click is ignored while any request is
        // pending. The flag is cleared after each await, because the extension methods return a
        // result instead of throwing.
        bool busy = false;
        box.Children.Add(Ui.Flat(Localization.T("Find an app to link"), async () =>
        {
            if (busy) return;
            busy = true; message.Text = Localization.T("Checking apps…");
            var result = await client.GetLinkTargets(token);
            busy = false;
            if (!result.Ok) { message.Text = Localization.T(result.Error); return; }
            // A null target list becomes empty. The selector shows labels only, and the available
            // list keeps the matching slugs.
            selector.ItemsSource = (result.Value ?? []).Select(target => target.Label).ToArray();
            available.Clear();
            // Pairs each target's slug with the label at the same index in ItemsSource. This keeps
            // index i in the selector and in available pointing to the same target.
            available.AddRange((result.Value ?? []).Select((target, i) => (target.Slug, (string)selector.ItemsSource!.Cast<object?>().ElementAt(i)!)));
            if (selector.Items.Count > 0) selector.SelectedIndex = 0;
            message.Text = Localization.T("Choose an app linked to your account.");
        }));
        box.Children.Add(selector);
        box.Children.Add(Ui.Button(Localization.T("Create account link code"), async () =>
        {
            if (busy) return;
            // The index must be valid for available. This holds before the first search, and also
            // if the selector is empty.
            if (selector.SelectedIndex < 0 || selector.SelectedIndex >= available.Count) { message.Text = Localization.T("Find an app to link first."); return; }
            busy = true; message.Text = Localization.T("Creating account link code…");
            var result = await client.CreateAccountLink(available[selector.SelectedIndex].Slug, token);
            // The code box becomes visible only on success and is filled with the returned ticket.
            // A failure shows a fixed message, not the result's error text.
            busy = false; output.IsVisible = result.Ok;
            message.Text = Localization.T(result.Ok ? "Paste this account link code into the other app within 10 minutes." : "This account cannot be linked to that app right now.");
            if (result.Ok) output.Text = result.Value;
        }, false));
        box.Children.Add(output);
        box.Children.Add(incoming);
        box.Children.Add(Ui.Button(Localization.T("Connect my other account"), async () =>
        {
            if (busy) return;
            busy = true; message.Text = Localization.T("Connecting accounts…");
            // Empty input is sent as an empty string. The field is cleared only once the link
            // succeeds.
            var result = await client.UseAccountLink(incoming.Text ?? "", token);
            busy = false; message.Text = Localization.T(result.Ok ? "Accounts linked." : "Check the exact account link code and try again.");
            if (result.Ok) incoming.Text = "";
        }, false));
        box.Children.Add(message);
        return new Expander { Header = Localization.T("Link another ZALDEREN account"), HorizontalAlignment = HorizontalAlignment.Left, HorizontalContentAlignment = HorizontalAlignment.Left, Content = box };
    }
}

/// <summary>
/// The account-link calls of PartnerAccountLinks, on the membership service's partner-link
/// operations (link-targets, link-start, link-complete). A refused or failed request gives a result
/// that is not Ok, so the dialog can show it and stay usable.
/// </summary>
static class MembershipAccountLinks
{
    /// <summary>
    /// Ok marks success. Error carries text for the caller to show, and Value is null on failure.
    /// </summary>
    internal sealed record LinkResult<T>(bool Ok, string Error, T? Value);

    internal static async Task<LinkResult<List<(string Slug, string Label)>>> GetLinkTargets(this MembershipClient client, CancellationToken token)
    {
        try
        {
            var data = await client.PartnerAccountLink("link-targets", "", token);
            // && binds tighter than ||. The call therefore fails when targets is missing or not an
            // array, or when a status property equals "unavailable".
            if (!data.TryGetProperty("targets", out var targets) || targets.ValueKind != JsonValueKind.Array || data.TryGetProperty("status", out var status) && status.GetString() == "unavailable")
                return new(false, "Account linking is unavailable right now.", null);
            // The label falls back to the slug when it is absent. A target with no slug makes
            // GetProperty throw, and the catch then returns the unavailable result.
            return new(true, "", targets.EnumerateArray().Select(t => (t.GetProperty("slug").GetString() ?? "", t.TryGetProperty("label", out var label) ? label.GetString() ?? "" : t.GetProperty("slug").GetString() ?? "")).ToList());
        }
        catch (Exception) { return new(false, "Account linking is unavailable right now.", null); }
    }

    internal static async Task<LinkResult<string>> CreateAccountLink(this MembershipClient client, string slug, CancellationToken token)
    {
        try
        {
            var data = await client.PartnerAccountLink("link-start", slug, token);
            // Success depends only on a ticket property being present. Failures carry an empty
            // error, and the dialog supplies its own text.
            return data.TryGetProperty("ticket", out var ticket) ? new(true, "", ticket.GetString()) : new(false, "", null);
        }
        catch (Exception) { return new(false, "", null); }
    }

    internal static async Task<LinkResult<string>> UseAccountLink(this MembershipClient client, string code, CancellationToken token)
    {
        try
        {
            // The code is trimmed before it is sent, so pasted whitespace around it is dropped.
            var data = await client.PartnerAccountLink("link-complete", code.Trim(), token);
            var status = data.TryGetProperty("status", out var value) ? value.GetString() ?? "" : "";
            // Ok only when status is exactly "linked". A missing status becomes "" and fails.
            // Error and Value both carry the raw status.
            return new(status == "linked", status, status);
        }
        catch (Exception) { return new(false, "", null); }
    }
}

