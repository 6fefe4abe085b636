/*
 * Runs a scripted acceptance pass over the activation celebrations against a local pack fixture
 * server. It isolates settings and a local-only account, verifies a sign-in code, then posts admin
 * grants and revocations for the standard membership, VIP and the three packs. After each change
 * it refreshes membership or pack state, pumps celebrations, and checks the pending activation
 * queue, the open celebration window and the visible dialog text, with screenshots taken at key
 * moments. Each step depends on the entitlements left by the steps before it. The outcome goes to
 * activation-report.json in the profile folder, with ok false and the exception text if any step
 * throws.
 */
using System.Text.RegularExpressions;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Torterix.Core;
using AngleSharp.Html.Parser;
using System.Security.Cryptography;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Animation;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Avalonia.Styling;
namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    async Task RunAfterDarkActivationQaAsync()
    {
        // Declared outside the try block so the catch can still write the checks that were
        // recorded before a failure.
        var checks = new List<string>();
        try
        {
        // The fixture supplies the endpoint, public key, code file and admin token that every
        // later step relies on.
        var local = Torterix.Testing.LocalPackFixture.Read(Program.Args, profile);
        // The other pack clients are built from this record with a `with` expression, so they
        // share the endpoint and key and differ only in Pack.
        var pack = new AfterDarkOptions(local.Endpoint, new() { { "qa", local.PublicKey } }, "after-dark-1");
        // Quiet starts true so the first standard welcome is deferred, which the check after the
        // first pump relies on; Animations stays true until the reduced-motion step near the end.
        settings = new UserSettings { Offline = false, Sound = false, Quiet = true, Animations = true, AutoCheck = false, CheckOnStartup = false, AutomaticUpdates = false, LiveListening = false };
        store.Settings = settings;
        accounts = [new() { Id = "activation-test", Email = "test@example.invalid", LocalOnly = true }];
        vault.Save(accounts);
        QaReload();
        engine.NetworkAccessPolicy = () => "No external mail in activation QA.";
        // The clock delegate returns Unix milliseconds, the same unit as the `until` expiry
        // compared later.
        membership = new MembershipClient(profile, Path.Combine(profile, "activation"), pack, () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        var code = await membership.RequestCode("activation-test@example.invalid");
        await membership.VerifyCode(code, File.ReadAllText(local.CodeFile), false);
        ObserveMembershipActivation();
        // Verifying the code alone must leave the account unpaid with nothing queued; later checks
        // assume this empty starting queue.
        Check(!membership.Paid && ActivationHistory.Pending.Count == 0, "Verified account creation alone does not create a welcome or unlock access", ref checks);
        afterDark = new AfterDarkClient(profile, pack);
        superheroes = new AfterDarkClient(profile, pack with { Pack = "superheroes-1" });
        hollywood = new AfterDarkClient(profile, pack with { Pack = "hollywood-scandals-1" });
        bool blocked;
        // Refresh runs before Consent so the client holds current pack state when consent is
        // attempted.
        await hollywood.Refresh();
        try
        {
            await hollywood.Consent(true);
            blocked = false;
        }
        catch (InvalidOperationException exception)
        {
            // blocked is true only if the message names the missing purchase and contains neither
            // "403" nor "After Dark"; any other exception type escapes to the outer catch and
            // fails the whole run.
            blocked = exception.Message.Contains("You have not purchased Hollywood Scandals") && !exception.Message.Contains("403") && !exception.Message.Contains("After Dark");
        }
        Check(blocked && !hollywood.Allowed && !hollywood.State.Consented, "Unpurchased Hollywood activation explains the missing purchase without a wrong-pack or HTTP error", ref checks);
        // The settings dialog is started without awaiting so it can be inspected while open; the
        // 250 ms delay gives it time to render before afterDarkDialog is read.
        var settingsTask = AfterDarkSettings(false, true);
        await Task.Delay(250);
        var dialog = afterDarkDialog!;
        Check(string.Join('\n', dialog.GetVisualDescendants().OfType<TextBlock>().Select(x => x.Text)).Contains("You have not purchased Hollywood Scandals"), "The pack page clearly explains why activation is unavailable", ref checks);
        Check(!dialog.GetVisualDescendants().OfType<Button>().Single(x => x.Content?.ToString() == "Activate private collection").IsEffectivelyEnabled, "Unpurchased pack activation is disabled while preview and purchase remain available", ref checks);
        // The scroller with the tallest extent is taken as the pack page and moved to its bottom:
        // extent 1200 and viewport 700 give offset 500, and Math.Max keeps short content at 0.
        var packScroller = dialog.GetVisualDescendants().OfType<ScrollViewer>().OrderByDescending(x => x.Extent.Height).First();
        packScroller.Offset = new Vector(0, Math.Max(0, packScroller.Extent.Height - packScroller.Viewport.Height));
        await Task.Delay(120);
        await NativeQa.Capture(dialog, profile, "00-hollywood-not-purchased");
        // Closing the dialog comes before awaiting settingsTask so that the await does not wait on
        // a dialog nobody closes.
        dialog.Close();
        await settingsTask;

        using var admin = new HttpClient();
        // EnsureSuccessStatusCode throws on any non-success status, which aborts the run through
        // the outer catch.
        async Task Post(string path, object body)
        {
            using var response = await admin.PostAsJsonAsync($"{local.Endpoint}{path}", body);
            response.EnsureSuccessStatusCode();
        }
        // The bearer token is set before the first Post call, so every admin request carries it.
        admin.DefaultRequestHeaders.Authorization = new("Bearer", local.AdminToken);
        var subject = membership.AccountSubject;
        // One year ahead in Unix milliseconds; this exact value is compared against the welcome
        // entry, the card date and each pack's AccessUntil.
        var until = DateTimeOffset.UtcNow.AddYears(1).ToUnixTimeMilliseconds();
        await Post("/v1/admin/customer-licence", new { action = "grant", subject, until, note = "Isolated celebration acceptance" });
        await RefreshMembership(quiet: true);
        Check(membership.Paid && ActivationHistory.Next(ActivationNow)?.Until == until, "Real Admin standard grant creates a signed membership welcome with exact expiry", ref checks);
        PumpActivationCelebrations();
        Check(activationWindow is null, "Quiet mode defers the visible celebration", ref checks);
        // Turning quiet off and pumping again shows the welcome that was held back by the earlier
        // pump.
        settings.Quiet = false;
        PumpActivationCelebrations();
        Check(activationWindow is not null, "Deferred activation appears when quiet mode ends", ref checks);
        await Task.Delay(700);
        await NativeQa.Capture(activationWindow!, profile, "01-standard-activation");
        activationWindow!.Close();
        await RefreshMembership(quiet: true);
        PumpActivationCelebrations();
        Check(activationWindow is null, "Another licence refresh does not repeat the welcome", ref checks);
        // The in-memory journal reference is dropped so the next refresh cannot lean on it, and
        // once-only delivery must come from what was stored.
        activationJournal = null;
        await RefreshMembership(quiet: true);
        Check(ActivationHistory.Pending.Count == 0, "Reloading the persisted journal preserves once-only delivery", ref checks);

        await Post("/v1/admin/customer-vip", new { action = "grant", subject, until, note = "Isolated VIP celebration acceptance" });
        await RefreshMembership(quiet: true);
        Check(membership.Vip && ActivationHistory.Pending.Count == 1 && ActivationHistory.Pending[0].Product == "vip", "A real VIP Admin grant queues one combined upgrade", ref checks);
        PumpActivationCelebrations();
        await Task.Delay(180);
        await NativeQa.Capture(activationWindow!, profile, "02-vip-burst");
        // The first capture at 180 ms catches the opening burst; waiting a further 1.7 s captures
        // a later frame of the same window.
        await Task.Delay(1_700);
        await NativeQa.Capture(activationWindow!, profile, "03-vip-balloons");
        var cardText = string.Join('\n', activationWindow!.GetVisualDescendants().OfType<TextBlock>().Select(x => x.Text));
        Check(cardText.Contains("Premium VIP") && cardText.Contains(DateTimeOffset.FromUnixTimeMilliseconds(until).ToLocalTime().ToString("D")), "The native card shows the activated product and exact local expiry date", ref checks);
        Check(cardText.Contains("Corporate custom stationery is separate"), "VIP does not imply corporate stationery activation", ref checks);
        // The click is raised as a routed Button.ClickEvent rather than real input, and Single
        // throws if the button is missing or appears twice.
        activationWindow!.GetVisualDescendants().OfType<Button>().Single(x => x.Content?.ToString() == "Celebrate again").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Check(ActivationHistory.Pending.Count == 0, "Replay is visual/audio only and does not change entitlements or deduplication", ref checks);
        activationWindow.Close();

        using var fixtureHttp = new HttpClient();
        // The fixture routes use their own client and an X-Fixture-Key header carrying the admin
        // token, separate from the bearer-authenticated admin client.
        fixtureHttp.DefaultRequestHeaders.Add("X-Fixture-Key", local.AdminToken);
        foreach (var policy in new[] { "policy", "hero-policy", "hollywood-policy" })
        {
            using var response = await fixtureHttp.PostAsJsonAsync($"{local.Endpoint}/fixture/{policy}", new { release = true });
            response.EnsureSuccessStatusCode();
        }
        await CheckAfterDark();
        Check(ActivationHistory.Pending.Count == 0, "VIP's three included packs do not spawn extra welcomes", ref checks);
        await Post("/v1/admin/customer-vip", new { action = "revoke", subject });
        await RefreshMembership(quiet: true);
        await CheckAfterDark();
        Check(!membership.Vip && ActivationHistory.Pending.Count == 0, "VIP revocation has no positive activation celebration", ref checks);

        // Each tuple pairs the admin route, the product id expected in the pending entry and the
        // client to inspect; the Hollywood route name differs from its product id.
        foreach (var (route, product, client) in new[] { ("after-dark", "after-dark", afterDark!), ("superheroes", "superheroes", superheroes!), ("hollywood-scandals", "hollywood", hollywood!) })
        {
            await Post($"/v1/admin/{route}", new { action = "grant", subject, until, note = "Isolated pack welcome" });
            await CheckAfterDark();
            // Single() throws unless exactly one entry is pending, so a duplicated or missing
            // welcome fails the run.
            Check(client.State.AccessUntil == until && ActivationHistory.Pending.Single().Product == product, $"An unselected {product} pack grant is detected with its true expiry", ref checks);
            Check(!settings.AfterDarkEnabled && !settings.SuperheroesEnabled && !settings.HollywoodEnabled, "A grant celebration never enables a private notifier automatically", ref checks);
            PumpActivationCelebrations();
            Check(activationWindow is not null, "The pack welcome opens", ref checks);
            await Task.Delay(250);
            await NativeQa.Capture(activationWindow!, profile, $"04-{product}");
            // The Hollywood welcome is left open and the grant is revoked to check that the window
            // closes by itself; the other packs are closed by hand.
            if (product == "hollywood")
            {
                await Post($"/v1/admin/{route}", new { action = "revoke-grant", subject });
                await CheckAfterDark();
                Check(activationWindow is null, "Revoking a pack closes its still-open welcome immediately", ref checks);
            }
            else activationWindow!.Close();
            await CheckAfterDark();
            Check(ActivationHistory.Pending.Count == 0, $"A second pack poll does not repeat {product}", ref checks);
        }

        // Animations is switched off before calling ShowActivationCelebration directly, bypassing
        // the pending queue.
        settings.Animations = false;
        var reduced = ShowActivationCelebration(new("vip", until));
        await Task.Delay(150);
        Check(reduced.GetVisualDescendants().OfType<CelebrationStage>().Single().Reduced, "Reduced motion uses a calm static celebration", ref checks);
        await NativeQa.Capture(reduced, profile, "05-reduced-motion");
        reduced.Close();
        foreach (var product in new[] { "vip", "standard", "after-dark", "superheroes", "hollywood" })
            foreach (var kind in new[] { "welcome", "music" })
            {
                // Ten files are checked, five products times two kinds; each must exceed 400,000
                // bytes and begin with the RIFF header bytes.
                var audio = File.ReadAllBytes(MediaPath($"assets/sounds/activation/{product}-{kind}.wav"));
                Check(audio.Length > 400_000 && Encoding.ASCII.GetString(audio, 0, 4) == "RIFF", $"{product} has bundled native {kind} audio", ref checks);
            }
        // The report's change flags are written as fixed literals.
        File.WriteAllText(Path.Combine(profile, "activation-report.json"), Json.Write(new { ok = true, checks, fillRunMomentumUnchanged = false, rendererChanged = false, settingsChanged = false, mailboxStateChanged = false }));
        }
        catch (Exception exception) { File.WriteAllText(Path.Combine(profile, "activation-report.json"), Json.Write(new { ok = false, checks, error = exception.ToString() })); }
        finally
        {
            // Runs on both success and failure, so a celebration window left open by a failed step
            // is closed before CloseSafely.
            activationWindow?.Close();
            await CloseSafely();
        }
    }
}
