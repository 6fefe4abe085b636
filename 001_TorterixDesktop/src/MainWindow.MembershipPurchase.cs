/*
 * Drives the membership purchase path of the main window and checks it end to end.
 * RunMembershipPurchaseQa points the installation and membership clients at local endpoints,
 * clicks through the membership dialog, and steers the local service through its /v1/test control
 * actions. It writes each passed check, each screenshot and any failure to
 * membership-purchase-report.json in the profile. AwaitMembershipPayment stores a 30-minute
 * checkout deadline and starts a 15-second monitor, whose ticks call RefreshMembership while the
 * client is signed in and online. RefreshMembership polls faster before that deadline, reacts when
 * paid status turns on or off, and then updates the edition, badge and paper orders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Torterix.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Torterix.Testing;
using MimeKit;
using MimeKit.Text;
using SkiaSharp;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Walks one buyer from the offer page through email verification, a failed checkout, a
    /// successful checkout, webhook activation, sign-out and sign-in again. Passing --vip switches
    /// the labels and expectations to the VIP offer. Adding --vip-used as well covers a returning
    /// customer who must accept the higher price. The first failed Check ends the walk, and the
    /// catch block records it.
    /// </summary>
    async Task RunMembershipPurchaseQa()
    {
        // Names of passed checks, in the order they passed. They are written to the report whether
        // the run succeeds or fails.
        var checks = new List<string>();
        var images = new List<string>();
        // Every URI the dialog tried to open for billing, captured through
        // membershipBillingOpenedForQa instead of a browser. Later checks count these entries and
        // inspect the first one.
        var opened = new List<Uri>();
        var vipQa = Program.Args.Contains("--vip");
        var startLabel = vipQa ? "Choose Premium VIP · US$65 first year" : "Activate annual membership · US$45/year";
        var continueLabel = vipQa ? "Continue to VIP checkout · US$65 first year" : "Continue to secure checkout · US$45/year";
        // A failed condition throws InvalidDataException carrying the check's name, which skips
        // the rest of the try block. Only conditions that hold are appended to checks.
        void Check(bool condition, string name) { if (!condition) throw new InvalidDataException(name); checks.Add(name); }
        // Polls the condition every 40 ms for up to 20 seconds, then checks it one final time. A
        // condition still false after the timeout therefore fails with the given label.
        async Task WaitForAsync(Func<bool> ok, string label)
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            while (!ok() && watch.ElapsedMilliseconds < 20000) await Task.Delay(40);
            Check(ok(), label);
        }
        // The purchase flow asks for an email first: the account email box is showing in the dialog.
        bool EnterEmailForVerification() => membershipDialog?.GetVisualDescendants().OfType<TextBox>()
            .Any(box => box.PlaceholderText == Localization.T("Your account email") && box.IsEffectivelyVisible) == true;
        // Fails the run if the button is not effectively enabled. Otherwise it raises the routed
        // Click event directly on the button, so no pointer input is involved.
        void PressButton(Window w, string name)
        {
            var button = Button(w, name);
            Check(button.IsEffectivelyEnabled, name + " is enabled");
            button.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
        }
        // Waits 100 ms before capturing the window into the profile, then records the file name as
        // name plus .png.
        async Task Shot(Window w, string name)
        {
            await Task.Delay(100);
            await NativeQa.Capture(w, profile, name);
            images.Add(name + ".png");
        }
        try
        {
            // Local endpoints, keys, admin token and the code file come from the fixture named on
            // the command line.
            var local = LocalPackFixture.Read(Program.Args, profile);
            // The path is the argument that follows --fixture, and its controlEndpoint must be an
            // absolute http loopback URI. Any other value stops the run before a client is
            // replaced.
            if (!Uri.TryCreate(Json.Read<Dictionary<string, string>>(File.ReadAllText(Program.Args[Array.IndexOf(Program.Args, "--fixture") + 1]))["controlEndpoint"], UriKind.Absolute, out var control) || !control.IsLoopback || control.Scheme != Uri.UriSchemeHttp) throw new InvalidDataException("Local fixture required.");
            using var helper = new HttpClient();
            // Sends a GET to /v1/test/{action} on the control endpoint and returns the counters it
            // answers with. The same call reads counts such as checkouts and customers, and
            // switches service modes such as billing-off, billing-on and paid.
            async Task<Dictionary<string, long>> Stats(string action)
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(control, $"/v1/test/{action}"));
                using var response = await helper.SendAsync(request);
                response.EnsureSuccessStatusCode();
                return Json.Read<Dictionary<string, long>>(await response.Content.ReadAsStringAsync());
            }
            // Set before any Stats call runs, so every control request carries the fixture key.
            helper.DefaultRequestHeaders.Add("X-Fixture-Key", local.AdminToken);
            var activationRoot = Path.Combine(profile, "activation");
            // Replaces the live clients with ones bound to the local endpoints. Unlike
            // PrepareMembership, the membership clock here is plain UTC time rather than
            // installationAccess.TrustedNow.
            installationAccess = new InstallationAccess(activationRoot, AppVersion, new OperationsClientOptions(local.AdminEndpoint, local.PublicKey, "beta"), allowLocalhost: true, testDeviceHash: new string('a', 64));
            membership = new MembershipClient(profile, activationRoot, new AfterDarkOptions(local.Endpoint, new() { ["fixture"] = local.PublicKey }, "after-dark-1"), () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), test: true);
            // While this hook is set, OpenMembershipBilling only records the URI. The finally
            // block clears it.
            membershipBillingOpenedForQa = uri => opened.Add(uri);
            // Turns off background checking, listening, notifications, sound and updates, so
            // nothing but the purchase flow touches the account state.
            settings = new() { AutoCheck = false, CheckOnStartup = false, LiveListening = false, Notifier = false, Sound = false, AutomaticUpdates = false, SetupComplete = true };
            store.Settings = settings;
            ShowWorkspace();
            await CheckInstallation(true);
            var trialEnd = installationAccess.TrialEndsAt;
            MembershipDialog();
            await WaitForAsync(() => membershipDialog is not null, "The trial badge opens the account and licence page");
            var dialog = membershipDialog!;
            await Shot(dialog, "00-membership-offers");
            Check(VisibleText(dialog).Contains("US$65 first year, then US$99/year automatically until canceled."), "VIP renewal terms are visible before purchase");
            PressButton(dialog, startLabel);
            await WaitForAsync(() => EnterEmailForVerification() && membershipDialog?.Title == "Annual membership · US$45/year",
                "Annual activation opens a dedicated purchase form, not existing-licence sign-in");
            await WaitForAsync(() => membershipDialog?.Title == "Annual membership · US$45/year" && string.Join(' ', membershipDialog.GetVisualDescendants().OfType<TextBlock>().Select(v => v.Text)).Contains(AfterDarkCopy.NewPurchaseGuidance) && Button(membershipDialog, "Verify & continue to checkout").IsEnabled,
                "A new buyer gets clear verification and checkout steps without an error");
            // Expects exactly one CheckBox in the dialog, hidden on the purchase form. Single
            // throws if there are none or several.
            Check(!dialog.GetVisualDescendants().OfType<CheckBox>().Single().IsEffectivelyVisible, "New purchasers are not asked to transfer an existing licence");
            await Shot(dialog, "01-start-annual-membership");
            PressButton(dialog, "Already have a licence? Sign in");
            Check(dialog.GetVisualDescendants().OfType<Expander>().Any(e => Equals(e.Header, "Already have a licence? Sign in") && e.IsExpanded), "Existing-licence sign-in remains a separate action");
            // The checkout counter must still be 0, and no URI may have been opened, after moving
            // to sign-in.
            Check(opened.Count == 0 && (await Stats("stats"))["checkouts"] == 0, "Switching to existing-licence sign-in never opens checkout");
            dialog.Close();
            await WaitForAsync(() => membershipDialog is null, "The existing-licence form closes normally");
            MembershipDialog();
            await WaitForAsync(() => membershipDialog is not null, "The purchase can be started again");
            dialog = membershipDialog!;
            PressButton(dialog, startLabel);
            // Pressing verify before any code exists must bring back the email box instead of
            // starting checkout.
            PressButton(dialog, "Verify & continue to checkout");
            await WaitForAsync(EnterEmailForVerification, "Checkout cannot start without email verification");
            dialog.GetVisualDescendants().OfType<TextBox>().Single(t => t.PlaceholderText == "Your account email").Text = "purchase.customer@example.invalid";
            PressButton(dialog, "Email me a verification code");
            await WaitForAsync(() => membershipDialog?.Title == "Annual membership · US$45/year" && string.Join(' ', membershipDialog.GetVisualDescendants().OfType<TextBlock>().Select(v => v.Text)).Contains(AfterDarkCopy.NewPurchaseSent),
                "Purchase verification sends one code through the real local account service");
            var code = File.ReadAllText(local.CodeFile);
            var input = dialog.GetVisualDescendants().OfType<TextBox>().Single(t => t.PlaceholderText == "Six-digit verification code");
            // Picks a code guaranteed to differ from the real one. If the service wrote 000000 it
            // uses 111111, otherwise it uses 000000.
            input.Text = code == "000000" ? "111111" : "000000";
            PressButton(dialog, "Verify & continue to checkout");
            await WaitForAsync(() => membershipDialog?.Title == "Annual membership · US$45/year" && string.Join(' ', membershipDialog.GetVisualDescendants().OfType<TextBlock>().Select(v => v.Text)).Contains(AfterDarkCopy.Invalid),
                "An incorrect code stays in the purchase flow");
            // The customer count stays 0, which shows a rejected code created nothing server-side.
            Check(!membership.SignedIn && (await Stats("stats"))["customers"] == 0 && opened.Count == 0, "An incorrect code creates no account, licence or checkout");
            // Makes the service refuse checkout, so the next verification succeeds but checkout
            // fails. That leaves a verified, unpaid account for the retry.
            await Stats("billing-off");
            input.Text = code;
            PressButton(dialog, "Verify & continue to checkout");
            await WaitForAsync(() => membershipDialog?.Title == "Annual membership · US$45/year" && string.Join(' ', membershipDialog.GetVisualDescendants().OfType<TextBlock>().Select(v => v.Text)).Contains("Your account is verified"),
                "Unavailable billing keeps the verified account and gives an actionable checkout error");
            Check(!membership.Paid && (await Stats("stats"))["checkouts"] == 0 && opened.Count == 0, "Email verification alone never activates or charges a subscription");
            await Shot(dialog, "02-checkout-retry");
            // Restores billing before the retry, so the next press can create a checkout.
            await Stats("billing-on");
            if (vipQa && Program.Args.Contains("--vip-used"))
            {
                PressButton(dialog, continueLabel);
                await WaitForAsync(() => membershipDialog?.Title == "Premium VIP · US$99/year" && string.Join(' ', membershipDialog.GetVisualDescendants().OfType<TextBlock>().Select(v => v.Text)).Contains(AfterDarkCopy.ReturningPriceWarning), "Returning customers must explicitly accept US$99 before checkout");
                Check(opened.Count == 0, "The expired US$65 offer never silently opens a US$99 purchase");
                continueLabel = "Continue to VIP checkout · US$99/year";
                await Shot(dialog, "05-returning-price-confirmation");
            }
            PressButton(dialog, continueLabel);
            await WaitForAsync(() => membershipDialog?.Title == "Annual membership · US$45/year" && string.Join(' ', membershipDialog.GetVisualDescendants().OfType<TextBlock>().Select(v => v.Text)).Contains(AfterDarkCopy.Paying),
                "A verified buyer can retry checkout without entering another email code");
            // This is the first billing URI recorded in the whole run, and the service must count
            // exactly one checkout.
            Check(opened[0].Host == "checkout.stripe.com" && (await Stats("stats"))["checkouts"] == 1, "The annual membership opens the service-issued validated Stripe checkout URL");
            // The fragment must arrive byte for byte, so the QA compares it to the exact expected
            // value.
            Check(opened[0].Fragment == "#fidkdWxOYHwnPyd1blppbHNgWjA0Jz8nZEpQb2lJY25WJz8nKSdqYWQnPyd1bGwnKSd2cHFiJz8nMnNqZCdn", "The complete Stripe Checkout fragment survives HTTP, validation and the browser handoff");
            Check(!membership.Paid && installationAccess.TrialEndsAt == trialEnd, "Opening checkout preserves the trial and grants no paid access");
            await Shot(dialog, "03-checkout-opened");
            dialog.Close();
            await WaitForAsync(() => membershipDialog is null, "Purchase progress survives closing its window");
            // A returning VIP customer's reopened dialog offers the US$99 label, so the start
            // button name must follow.
            if (vipQa && Program.Args.Contains("--vip-used")) startLabel = "Choose Premium VIP · US$99/year";
            MembershipDialog();
            await WaitForAsync(() => membershipDialog is not null, "The verified account page reopens");
            dialog = membershipDialog!;
            PressButton(dialog, startLabel);
            await WaitForAsync(() => membershipDialog?.Title == "Annual membership · US$45/year" && string.Join(' ', membershipDialog.GetVisualDescendants().OfType<TextBlock>().Select(v => v.Text)).Contains(AfterDarkCopy.Paying),
                "A signed-in buyer goes straight to checkout without the sign-in form");
            dialog.Close();
            await WaitForAsync(() => membershipDialog is null, "Closing the checkout window does not stop payment monitoring");
            // Tells the service to mark the subscription paid. The app must then discover this
            // through its own refresh cycle while no dialog is open.
            await Stats("paid");
            await WaitForAsync(() => membership.Paid, "A signed invoice.paid webhook automatically activates the licence with its dialog closed");
            // Asks the admin endpoint with a bearer token and takes the first listed customer as
            // the buyer. Its paidUntil must equal the expiry held in the membership state.
            using (var request = new HttpRequestMessage(HttpMethod.Get, local.AdminEndpoint + "/v1/admin/customers"))
            {
                request.Headers.Authorization = new("Bearer", local.AdminToken);
                using var response = await helper.SendAsync(request);
                response.EnsureSuccessStatusCode();
                using var customers = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                var bought = customers.RootElement.GetProperty("items")[0];
                Check(bought.GetProperty("subscriptionId").GetString() == "sub_payment_fixture" && bought.GetProperty("billingStatus").GetString() == "active" && bought.GetProperty("paidUntil").GetInt64() == membership.State.PaidUntil, "Admin returns the real paid subscription, active billing state and exact app expiry");
            }
            Check(membership.Vip == vipQa, "Only the verified VIP payment grants the signed VIP feature");
            Check(ActivationHistory.Seen.GetValueOrDefault(vipQa ? "vip" : "standard")?.Active == true, "Verified payment records the actual activation in the celebration journal");
            // Runs the celebration pump once by hand rather than waiting for a monitor tick, so
            // activationWindow can be checked right away.
            PumpActivationCelebrations();
            Check(activationWindow is not null, "Verified payment opens its welcome celebration automatically");
            activationWindow!.Close();
            // A forced refresh must neither queue another welcome nor leave a checkout deadline,
            // because RefreshMembership sets it to 0 once the account is paid.
            await RefreshMembership(true);
            Check(ActivationHistory.Pending.Count == 0, "Repeated payment reconciliation does not repeat the welcome");
            Check(store.GetState<long>("membership:checkout-until") == 0, "Confirmed payment clears fast polling without a duplicate purchase");
            MembershipDialog();
            await WaitForAsync(() => membershipDialog is not null, "The automatically activated membership page opens");
            dialog = membershipDialog!;
            Check(!dialog.GetVisualDescendants().OfType<Button>().Any(b => b.IsEffectivelyVisible && b.Content is string label && (label.StartsWith("Activate annual") || label.StartsWith("Continue to secure"))), "Active members are not offered another purchase");
            await Shot(dialog, "04-membership-active");
            dialog.Close();
            await WaitForAsync(() => membershipDialog is null, "The active membership window closes");
            // Signing out locally lets the same account be restored through the sign-in form.
            membership.SignOut();
            await Stats("stats");
            ShowWorkspace();
            MembershipDialog();
            await WaitForAsync(() => membershipDialog is not null, "An existing member can open the separate sign-in form");
            dialog = membershipDialog!;
            // Expands the dialog's only Expander, then updates the layout so the sign-in controls
            // inside it can be found before they are filled in.
            dialog.GetVisualDescendants().OfType<Expander>().Single().IsExpanded = true;
            dialog.UpdateLayout();
            dialog.GetVisualDescendants().OfType<TextBox>().Single(t => t.PlaceholderText == "Your account email").Text = "purchase.customer@example.invalid";
            PressButton(dialog, "Email me a sign-in code");
            await WaitForAsync(() => membershipDialog?.Title == "Sign in to your licence" && string.Join(' ', membershipDialog.GetVisualDescendants().OfType<TextBlock>().Select(v => v.Text)).Contains(AfterDarkCopy.SignInSent),
                "An existing member requests their sign-in code");
            dialog.GetVisualDescendants().OfType<TextBox>().Single(t => t.PlaceholderText == "Six-digit sign-in code").Text = File.ReadAllText(local.CodeFile);
            // Ticks the dialog's only CheckBox before verifying.
            dialog.GetVisualDescendants().OfType<CheckBox>().Single().IsChecked = true;
            PressButton(dialog, "Verify account");
            await WaitForAsync(() => opened.Count == 2, "Existing-licence sign-in restores the active membership");
            Check(opened.Count == 2 && (await Stats("stats"))["checkouts"] == 2, "Existing members sign in without creating another checkout");
            // Success report. checks and images then hold every step and screenshot of the run.
            File.WriteAllText(Path.Combine(profile, "membership-purchase-report.json"), Json.Write(new { ok = true, checks, images }));
        }
        catch (Exception ex)
        {
            // Failure report. It keeps the checks passed so far, plus the exception text, whose
            // message is the failing check's name.
            File.WriteAllText(Path.Combine(profile, "membership-purchase-report.json"), Json.Write(new { ok = false, checks, images, error = ex.ToString() }));
        }
        finally
        {
            // Always detaches the billing hook and closes any open dialog before the app shuts
            // down, whether the run passed or failed.
            membershipBillingOpenedForQa = null;
            membershipDialog?.Close();
            await CloseSafely();
        }
    }
    /// <summary>
    /// Starting it again does nothing, because the existing timer is kept. Each 15-second tick
    /// refreshes membership only when not quiescing, online and signed in. The celebration pump
    /// runs on every tick regardless of those conditions.
    /// </summary>
    void StartMembershipMonitor()
    {
        if (membershipTimer is not null) return;
        membershipTimer = new() { Interval = TimeSpan.FromSeconds(15) };
        membershipTimer.Tick += (_, _) => { if (!quiescing && !settings.Offline && membership?.SignedIn == true) _ = RefreshMembership(); PumpActivationCelebrations(); };
        membershipTimer.Start();
    }
    /// <summary>
    /// Rebuilds the edition shown for the current account, then notifies any membershipChanged
    /// listeners.
    /// </summary>
    void AccountIdentityChanged()
    {
        RefreshEdition(); membershipChanged?.Invoke();
    }
    /// <summary>
    /// Sets a deadline 30 minutes ahead. Until it passes, RefreshMembership uses a 10-second
    /// interval instead of 30, and once paid it resets the deadline to 0. With the 15-second timer,
    /// that means every tick can refresh during checkout.
    /// </summary>
    void AwaitMembershipPayment()
    {
        store.SetState("membership:checkout-until", DateTimeOffset.UtcNow.AddMinutes(30).ToUnixTimeMilliseconds());
        StartMembershipMonitor();
    }

    /// <summary>
    /// In QA runs with the hook set, the URI only goes to the hook. Otherwise its absolute form is
    /// opened through WindowsDesktop.Open.
    /// </summary>
    void OpenMembershipBilling(Uri uri)
    {
        if (Program.IsQa && membershipBillingOpenedForQa is { } opened) opened(uri);
        else WindowsDesktop.Open(uri.AbsoluteUri);
    }

    /// <summary>
    /// Skipped in QA runs, where the client is built directly. Disposes any earlier client before
    /// reading settings from the embedded after-dark-client.json resource. A missing resource
    /// throws a localized error.
    /// </summary>
    void PrepareMembership()
    {
        if (Program.IsQa) return;
        membership?.Dispose();
        using var stream = typeof(MainWindow).Assembly.GetManifestResourceStream("Torterix.Desktop.after-dark-client.json") ?? throw new InvalidDataException(Localization.T("Membership configuration is missing."));
        using var reader = new StreamReader(stream);
        // Activation data lives under the user's local application data folder. The clock prefers
        // the installation's trusted time and falls back to system UTC while installationAccess is
        // null.
        membership = new MembershipClient(profile, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TORTERIX Installation"), Json.Read<AfterDarkOptions>(reader.ReadToEnd()), () => installationAccess?.TrustedNow ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    /// <summary>
    /// Returns at once while another refresh is running or the app is quiescing, which also skips
    /// the edition, badge and paper-order updates at the end. Without force, a signed-in client
    /// contacts the service only after the interval has passed. For example, 12 seconds after the
    /// last refresh it contacts the service during checkout, but not otherwise.
    /// </summary>
    async Task RefreshMembership(bool force = false)
    {
        if (membershipRefreshing || quiescing) return;
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var interval = store.GetState<long>("membership:checkout-until") > now ? 10000 : 30000;
        if (membership?.SignedIn == true && (force || membershipLastRefresh < now - interval))
        {
            membershipRefreshing = true;
            // Paid status and installation block are captured before the refresh, so the code
            // below acts only on changes.
            var wasPaid = membership.Paid;
            var wasBlocked = InstallationProblem is not null;
            try
            {
                await membership.Refresh(lifetime.Token);
                ObserveMembershipActivation();
                membershipLastRefresh = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                if (membership.Paid)
                {
                    store.SetState("membership:checkout-until", 0L);
                    // A newly paid account that was blocked by an installation problem, which the
                    // refresh has now cleared, resumes listening. It also checks mail if accounts
                    // exist and startup checking is on.
                    if (!wasPaid)
                    {
                        status.Text = Localization.T("Membership activated. Your mail is ready.");
                        if (wasBlocked && InstallationProblem is null)
                        {
                            watchPaused = false; StartListening(); if (accounts.Count > 0 && settings.CheckOnStartup) CheckMail();
                        }
                    }
                }
                else if (wasPaid && InstallationProblem is not null)
                {
                    syncCancel?.Cancel(); await StopListening();
                }
                membershipChanged?.Invoke();
            }
            catch (Exception ex)
            {
                // A failed refresh drops both activation confirmations and logs the exception.
                // membershipLastRefresh stays unchanged, so the next eligible call tries again.
                activationConfirmed.Remove("vip"); activationConfirmed.Remove("standard"); DiagnosticLog.Event("membership.refresh", exception: ex);
            }
            finally { membershipRefreshing = false; }
        }
        // Runs after every call that gets past the guard, even when no refresh happened, so the
        // badge and edition follow the current state.
        if (!settings.Offline && installationAccess is not null && membership is not null) installationAccess.ReportMembership(membership, lifetime.Token);
        RefreshEdition();
        UpdateMembershipBadge();
        RefreshPurchasedPaperOrders(false);
    }
}

/// <summary>
/// The texts the membership purchase flow shows, as the purchase QA looks for them.
/// </summary>
static class AfterDarkCopy
{
    /// <summary>
    /// Each property looks up its localized text on every access. The QA waits search the dialog's
    /// TextBlock texts for these values, so changing one changes what those waits need to find.
    /// </summary>
    internal static string NewPurchaseGuidance => Localization.T("1. Verify your email.  2. Continue to secure checkout.\nUse an email you can open. We’ll create your TORTERIX account if needed. You don’t need an existing licence. No charge until checkout.");
    internal static string NewPurchaseSent => Localization.T("Check your email for the TORTERIX code. Enter it below to continue to secure checkout.");
    internal static string SignInSent => Localization.T("Check your email for the TORTERIX code. No password is needed.");
    internal static string ReturningPriceWarning => Localization.T("This account has already used its signup offer. Premium VIP is US$99/year. Choose Continue to VIP checkout to accept this price.");
    internal static string Paying => Localization.T("Your account is ready. Complete the US$45/year checkout securely, then return here. Your licence refreshes automatically, or choose Refresh licence.");
    internal static string Invalid => Localization.T("That code is not valid. Request a new one.");
}

