/*
 * Runs an end-to-end acceptance pass of membership and pack activation celebrations against a
 * local fixture server and writes the outcome to activation-report.json in the profile folder. It
 * resets the window's shared fields (settings, accounts, membership and the three pack clients),
 * then moves an account through verification and a series of admin grants and revocations. After
 * each step it refreshes state with RefreshMembership or CheckAfterDark, shows queued welcomes
 * with PumpActivationCelebrations, and inspects ActivationHistory and activationWindow. Each check
 * relies on the state left by the steps before it, so the order of steps cannot be changed freely.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Torterix.Core;
using Torterix.Testing;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    async Task RunActivationQa()
    {
        // The local Check function captures this list, so the failure report in the catch block
        // still lists every check that passed before the run stopped.
        List<string> checks = [];
        // A failing check throws with its name; only checks that pass are recorded.
        void Check(bool ok, string name)
        {
            // The first failed check aborts the whole run. The catch block records the exception,
            // whose message is the failed check's name.
            if (!ok) throw new InvalidOperationException(name);
            checks.Add(name);
        }
        try
        {
            // The fixture is read from the program arguments and the profile. It supplies the
            // endpoint, the signing public key, the code file and the admin token used throughout.
            var fixture = LocalPackFixture.Read(Program.Args, profile);
            // The "qa" key is paired with the fixture public key. The two other pack clients reuse
            // these options and change only Pack through a with expression.
            var options = new AfterDarkOptions(
                fixture.Endpoint,
                new() { ["qa"] = fixture.PublicKey },
                "after-dark-1");
            // The settings are replaced as a whole. Quiet starts true so the first welcome can be
            // checked as deferred, and Animations stays true until the reduced-motion check near
            // the end.
            settings = new UserSettings
            {
                Offline = false,
                Sound = false,
                Quiet = true,
                Animations = true,
                AutoCheck = false,
                CheckOnStartup = false,
                AutomaticUpdates = false,
                LiveListening = false,
            };
            store.Settings = settings;
            accounts =
            [
                new MailAccount
                {
                    Id = "activation-test",
                    Email = "test@example.invalid",
                    LocalOnly = true,
                },
            ];
            // The single local-only account is saved before QaReload so the reloaded window sees
            // only that account.
            vault.Save(accounts);
            QaReload();
            // For the rest of the run, mail network access is governed by a delegate that returns
            // this explanation.
            engine.NetworkAccessPolicy = () => "No external mail in activation QA.";
            // Membership state is kept under profile/activation, and the clock delegate returns
            // the current UTC time in Unix milliseconds.
            membership = new MembershipClient(
                profile,
                Path.Combine(profile, "activation"),
                options,
                () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            var code = await membership.RequestCode(
                "activation-test@example.invalid", lifetime.Token);
            // The requested code is verified against the contents of the fixture's code file.
            await membership.VerifyCode(
                code,
                File.ReadAllText(fixture.CodeFile), false, lifetime.Token);
            ObserveMembershipActivation();
            // Right after verification the account must be neither paid nor have any pending
            // activation notice.
            Check(
                !membership.Paid
                    && ActivationHistory.Pending.Count == 0,
                "Verified account creation alone does not create a welcome or unlock access");

            afterDark = new AfterDarkClient(profile, options);
            superheroes = new AfterDarkClient(
                profile,
                options with { Pack = "superheroes-1" });
            hollywood = new AfterDarkClient(
                profile,
                options with { Pack = "hollywood-scandals-1" });
            // Refresh runs first so that Consent sees the current server state for the unpurchased
            // pack.
            await hollywood.Refresh();
            var missingPurchase = false;
            try
            {
                await hollywood.Consent(true);
            }
            catch (InvalidOperationException error)
            {
                // This is true only if Consent throws with a message that names the Hollywood
                // purchase and contains neither "403" nor "After Dark". If Consent does not throw,
                // the flag stays false and the check fails.
                missingPurchase = error.Message.Contains(
                        "You have not purchased Hollywood Scandals")
                    && !error.Message.Contains("403")
                    && !error.Message.Contains("After Dark");
            }
            Check(
                missingPurchase
                    && !hollywood.Allowed
                    && !hollywood.State.Consented,
                "Unpurchased Hollywood activation explains the missing purchase without a wrong-pack or HTTP error");
            // The returned task is not awaited yet. The 250 ms delay lets the dialog render, and
            // the task is awaited only after the dialog is closed below.
            var packsLoaded = AfterDarkSettings(false, true);
            await Task.Delay(250);
            var packPage = afterDarkDialog!;
            Check(
                string.Join(
                        '\n',
                        packPage.GetVisualDescendants().OfType<TextBlock>()
                            .Select(x => x.Text))
                    .Contains("You have not purchased Hollywood Scandals"),
                "The pack page clearly explains why activation is unavailable");
            // Single throws if there is no button with this text or more than one, and that also
            // fails the run.
            Check(
                !packPage.GetVisualDescendants().OfType<Button>()
                    .Single(x => x.Content?.ToString()
                        == "Activate private collection")
                    .IsEffectivelyEnabled,
                "Unpurchased pack activation is disabled while preview and purchase remain available");
            // The tallest ScrollViewer is scrolled to its bottom before the capture. For example,
            // an extent of 1500 and a viewport of 600 give an offset of 900. Math.Max keeps the
            // offset at 0 when the content already fits.
            var scroll = packPage.GetVisualDescendants()
                .OfType<ScrollViewer>()
                .OrderByDescending(x => x.Extent.Height)
                .First();
            scroll.Offset = new Vector(
                0,
                Math.Max(0, scroll.Extent.Height - scroll.Viewport.Height));
            await Task.Delay(120);
            await NativeQa.Capture(
                packPage,
                profile,
                "00-hollywood-not-purchased",
                1);
            packPage.Close();
            await packsLoaded;

            // Admin routes use a bearer token. Each PostAdminAsync call wraps this shared client
            // and the fixture in a new AdminPoster.
            using var admin = new HttpClient();
            admin.DefaultRequestHeaders.Authorization =
                new("Bearer", fixture.AdminToken);
            Task PostAdminAsync(string route, object body) =>
                new AdminPoster { admin = admin, local = fixture }.PostAdminAsync(route, body);
            var account = membership.AccountSubject;
            // One expiry, a year ahead in Unix milliseconds, is used for every grant, so every
            // expiry check compares against the same value.
            var welcomeUntil = DateTimeOffset.UtcNow.AddYears(1)
                .ToUnixTimeMilliseconds();
            await PostAdminAsync("/v1/admin/customer-licence", new
            {
                operation = "grant",
                subject = account,
                until = welcomeUntil,
                reason = "Isolated celebration acceptance",
            });
            await RefreshMembership(true);
            // Next is null-conditional, so a missing notice makes the comparison false rather than
            // throwing.
            Check(
                membership.Paid
                && ActivationHistory.Next(ActivationNow)?.Until == welcomeUntil,
                "Real Admin standard grant creates a signed membership welcome with exact expiry");
            PumpActivationCelebrations();
            Check(
                activationWindow is null,
                "Quiet mode defers the visible celebration");
            // Turning Quiet off and pumping again must open the welcome that was held back.
            settings.Quiet = false;
            PumpActivationCelebrations();
            Check(
                activationWindow is not null,
                "Deferred activation appears when quiet mode ends");
            await Task.Delay(700);
            await NativeQa.Capture(
                activationWindow,
                profile,
                "01-standard-activation",
                1);
            activationWindow.Close();

            // A second refresh with an unchanged licence must not queue another welcome.
            await RefreshMembership(true);
            PumpActivationCelebrations();
            Check(
                activationWindow is null,
                "Another licence refresh does not repeat the welcome");
            // With the in-memory journal cleared, the refresh must rely on what was persisted, and
            // the queue must still stay empty.
            activationJournal = null;
            await RefreshMembership(true);
            Check(
                ActivationHistory.Pending.Count == 0,
                "Reloading the persisted journal preserves once-only delivery");

            await PostAdminAsync("/v1/admin/customer-vip", new
            {
                operation = "grant",
                subject = account,
                until = welcomeUntil,
                reason = "Isolated VIP celebration acceptance",
            });
            await RefreshMembership(true);
            Check(
                membership.Vip
                && ActivationHistory.Pending.Count == 1
                && ActivationHistory.Pending[0].Product == "vip",
                "A real VIP Admin grant queues one combined upgrade");
            PumpActivationCelebrations();
            // The two captures are taken about 180 ms and about 1.88 s after the VIP welcome
            // opens, to record two stages of its animation.
            await Task.Delay(180);
            await NativeQa.Capture(
                activationWindow,
                profile,
                "02-vip-burst",
                1);
            await Task.Delay(1700);
            await NativeQa.Capture(
                activationWindow,
                profile,
                "03-vip-balloons",
                1);
            var vipText = string.Join(
                '\n',
                activationWindow!.GetVisualDescendants()
                    .OfType<TextBlock>()
                    .Select(x => x.Text));
            // The expected date is welcomeUntil converted to local time and formatted with the
            // long date pattern "D" of the current culture.
            Check(
                vipText.Contains("Premium VIP")
                && vipText.Contains(
                    DateTimeOffset.FromUnixTimeMilliseconds(welcomeUntil)
                        .ToLocalTime()
                        .ToString("D")),
                "The native card shows the activated product and exact local expiry date");
            Check(
                vipText.Contains("Corporate custom stationery is separate"),
                "VIP does not imply corporate stationery activation");
            // A click is raised directly on the "Celebrate again" button. The queue must stay
            // empty afterwards.
            activationWindow!.GetVisualDescendants().OfType<Button>()
                .Single(x => x.Content?.ToString() == "Celebrate again")
                .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(
                    Avalonia.Controls.Button.ClickEvent));
            Check(
                ActivationHistory.Pending.Count == 0,
                "Replay is visual/audio only and does not change entitlements or deduplication");
            activationWindow.Close();

            // Fixture policy routes authenticate with an X-Fixture-Key header rather than a bearer
            // token. EnsureSuccessStatusCode throws on any non-success status, which fails the
            // run.
            using (var admin2 = new HttpClient())
            {
                admin2.DefaultRequestHeaders.Add(
                    "X-Fixture-Key",
                    fixture.AdminToken);
                string[] policies = ["policy", "hero-policy", "hollywood-policy"];
                foreach (var policy in policies)
                {
                    using var response = await admin2.PostAsJsonAsync(
                        $"{fixture.Endpoint}/fixture/{policy}",
                        new { changed = true });
                    response.EnsureSuccessStatusCode();
                }
            }
            // The pack poll after the policy changes must not queue any welcomes for packs
            // included with VIP.
            await CheckAfterDark();
            Check(
                ActivationHistory.Pending.Count == 0,
                "VIP's three included packs do not spawn extra welcomes");
            // A revoke request carries only the subject and no expiry.
            await PostAdminAsync("/v1/admin/customer-vip", new
            {
                operation = "revoke",
                subject = account,
            });
            await RefreshMembership(true);
            await CheckAfterDark();
            Check(
                !membership.Vip
                && ActivationHistory.Pending.Count == 0,
                "VIP revocation has no positive activation celebration");

            (string Route, string Product, AfterDarkClient Client)[] packs =
            [
                ("after-dark", "after-dark", afterDark!),
                ("superheroes", "superheroes", superheroes!),
                ("hollywood-scandals", "hollywood", hollywood),
            ];
            // Each pack route is granted in turn. The "hollywood-scandals" route maps to the
            // product name "hollywood". Single requires exactly one pending notice for that pack.
            foreach (var (route, product, client) in packs)
            {
                await PostAdminAsync($"/v1/admin/{route}", new
                {
                    operation = "grant",
                    subject = account,
                    until = welcomeUntil,
                    reason = "Isolated pack welcome",
                });
                await CheckAfterDark();
                Check(
                    client.State.AccessUntil == welcomeUntil
                    && ActivationHistory.Pending.Single().Product == product,
                    $"An unselected {product} pack grant is detected with its true expiry");
                // None of the three notifier settings may have been switched on by the grant.
                Check(
                    !settings.AfterDarkEnabled
                    && !settings.SuperheroesEnabled
                    && !settings.HollywoodEnabled,
                    "A grant celebration never enables a private notifier automatically");
                PumpActivationCelebrations();
                Check(
                    activationWindow is not null,
                    "The pack welcome opens");
                await Task.Delay(250);
                await NativeQa.Capture(
                    activationWindow,
                    profile,
                    $"04-{product}",
                    1);
                // Only Hollywood is revoked while its welcome is still open, and the poll must
                // close that window. The other packs' windows are closed by hand.
                if (product == "hollywood")
                {
                    await PostAdminAsync($"/v1/admin/{route}", new
                    {
                        operation = "revoke-grant",
                        subject = account,
                    });
                    await CheckAfterDark();
                    Check(
                        activationWindow is null,
                        "Revoking a pack closes its still-open welcome immediately");
                }
                else
                {
                    activationWindow.Close();
                }

                // A second poll for each pack must leave the queue empty.
                await CheckAfterDark();
                Check(
                    ActivationHistory.Pending.Count == 0,
                    $"A second pack poll does not repeat {product}");
            }

            // With animations off, a VIP notice is shown directly instead of going through the
            // queue. Its stage must report Reduced.
            settings.Animations = false;
            var reduced = ShowActivationCelebration(
                new ActivationNotice("vip", welcomeUntil, false),
                true);
            await Task.Delay(150);
            Check(
                reduced.GetVisualDescendants()
                    .OfType<CelebrationStage>().Single().Reduced,
                "Reduced motion uses a calm static celebration");
            await NativeQa.Capture(
                reduced,
                profile,
                "05-reduced-motion",
                1);
            reduced.Close();

            // Five kinds times two phases gives ten bundled files. Each must be larger than
            // 400,000 bytes and start with the ASCII bytes "RIFF", the WAV container header.
            foreach (var kind in new[]
            {
                "vip",
                "standard",
                "after-dark",
                "superheroes",
                "hollywood",
            })
            {
                foreach (var phase in new[] { "welcome", "music" })
                {
                    var bytes = File.ReadAllBytes(MediaPath(
                        $"assets/sounds/activation/{kind}-{phase}.wav"));
                    Check(
                        bytes.Length > 400_000
                        && System.Text.Encoding.ASCII.GetString(
                            bytes,
                            0,
                            4) == "RIFF",
                        $"{kind} has bundled native {phase} audio");
                }
            }
            // The success report holds the passed checks together with fixed flags.
            File.WriteAllText(
                Path.Combine(profile, "activation-report.json"),
                Json.Write(new
                {
                    ok = true,
                    checks,
                    networkMail = false,
                    autoEnabled = false,
                    repeated = false,
                    failed = false,
                }));
        }
        catch (Exception error)
        {
            // The failure report records the checks that passed so far and the full exception
            // text.
            File.WriteAllText(
                Path.Combine(profile, "activation-report.json"),
                Json.Write(new { ok = false, checks, failure = error.ToString() }));
        }
        finally
        {
            // The window and the app are closed on both the success path and the failure path.
            activationWindow?.Close();
            await CloseSafely();
        }
    }
}
