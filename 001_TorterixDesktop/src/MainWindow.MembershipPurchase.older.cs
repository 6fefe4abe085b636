/*
 * Runs a scripted end-to-end check of the membership purchase flow against a local fixture
 * service. It also holds the runtime pieces that flow exercises: the periodic membership monitor,
 * the checkout fast-polling window, the billing-link opener, building the membership client, and
 * the refresh routine. The check builds its own installation and membership clients aimed at
 * loopback endpoints and sends billing links into a list instead of a browser. It then clicks
 * through the dialog and writes the outcome to a JSON report in the profile folder.
 * RefreshMembership is the shared hub: each timer tick calls it, it throttles by the
 * checkout-until state that AwaitMembershipPayment writes, and it resumes or stops mail listening
 * when paid status changes.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System.Net.Http.Headers;
using System.Text.Json;
using Torterix.Core;
using Torterix.Testing;
using MimeKit;
using MailKit;
using SkiaSharp;
using System.IO.Compression;
using System.Net.Mail;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Security;
namespace Torterix.Desktop;
public sealed partial class MainWindow : Window
{
	/// <summary>
	/// Each step either waits with QaAssert.Until or asserts at once with Qa.Assert. Any exception
	/// from those, from parsing or from HTTP lands in the catch, which writes a report with ok
	/// false and the error text. The finally step clears the billing hook, closes any open dialog
	/// and closes the window.
	/// </summary>
	private async Task RunMembershipPurchaseQa()
	{
		// The --vip argument selects which offer's button labels the run clicks. continueLabel is
		// reassigned later for a returning VIP customer.
		var vipQa = Program.Args.Contains("--vip");
		var startLabel = vipQa ? "Choose Premium VIP · US$65 first year" : "Activate annual membership · US$45/year";
		var continueLabel = vipQa ? "Continue to VIP checkout · US$65 first year" : "Continue to secure checkout · US$45/year";
		// Both lists go into the JSON report on success and on failure.
		List<string> checks = [], images = [];
		// Collects every billing URI the dialog would have launched, through the hook set below,
		// so checkouts can be counted without a browser.
		var opened = new List<Uri>();
		try
		{
			var local = LocalPackFixture.Read(Program.Args, profile);
			// The JSON file after --fixture must give a controlEndpoint that is absolute, loopback
			// and plain http. Otherwise the run stops with the failure report before any client is
			// built.
			if (!Uri.TryCreate(Json.Read<Dictionary<string, string>>(File.ReadAllText(Program.Args[Array.IndexOf(Program.Args, "--fixture") + 1]))["controlEndpoint"], UriKind.Absolute, out var control) || !control.IsLoopback || control.Scheme != "http") throw new InvalidDataException("Local fixture required.");
			// Every fixture control request made through this client carries the admin token in
			// the X-Fixture-Key header.
			using var helper = new HttpClient(); helper.DefaultRequestHeaders.Add("X-Fixture-Key", local.AdminToken);
			var activationFolder = Path.Combine(profile, "activation");
			installationAccess = new InstallationAccess(activationFolder, AppVersion, new(local.AdminEndpoint, local.PublicKey, "beta", true), null, true, new string('a', 64), null);
			// This client reads the wall clock directly, whereas PrepareMembership prefers
			// installationAccess.TrustedNow.
			membership = new(profile, activationFolder, new(local.Endpoint, new() { ["fixture"] = local.PublicKey }, "after-dark-1"), () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), null, true);
			membershipBillingOpenedForQa = u => opened.Add(u);
			// Turns off automatic checks, listening, notifications, sound and updates so
			// background work cannot change the dialog or the counters during the run.
			settings = new UserSettings { AutoCheck = false, CheckOnStartup = false, LiveListening = false, Notifier = false, Sound = false, AutomaticUpdates = false, SetupComplete = true };
			store.Settings = settings; ShowWorkspace();
			await CheckInstallation(true);
			// Kept so a later assertion can prove that opening checkout leaves the trial end
			// unchanged.
			var trialEnd = installationAccess!.TrialEndsAt;
			MembershipDialog();
			await QaAssert.Until(() => membershipDialog is not null, "The trial badge opens the account and licence page");
			var dialog = membershipDialog!;
			await Evidence(dialog, "00-membership-offers");
			Qa.Assert(Text(dialog).Contains("US$65 first year, then US$99/year automatically until canceled."), "VIP renewal terms are visible before purchase");
			ClickButton(dialog, startLabel);
			await QaAssert.Until(() => membershipDialog is not null && membership.Panel != "sign-in", "Annual activation opens a dedicated purchase form, not existing-licence sign-in");
			await QaAssert.Until(() => dialog.GetVisualDescendants().OfType<Button>().Any(b => b.IsEffectivelyVisible && b.Content is "Verify & continue to checkout") && Text(dialog).Contains("Check this email for your verification code and continue in the TORTERIX window"), "A new buyer gets clear verification and checkout steps without an error");
			Qa.Assert(!dialog.GetVisualDescendants().OfType<CheckBox>().Single().IsEffectivelyVisible, "New purchasers are not asked to transfer an existing licence");
			await Evidence(dialog, "01-start-annual-membership");
			ClickButton(dialog, "Already have a licence? Sign in");
			Qa.Assert(dialog.GetVisualDescendants().OfType<Expander>().Any(e => Equals(e.Header, "Already have a licence? Sign in") && e.IsExpanded), "Existing-licence sign-in remains a separate action");
			// Stats reads the fixture's counters. The checkout count must still be zero after only
			// switching to sign-in.
			Qa.Assert(opened.Count == 0 && (await Stats(helper, control))["checkouts"] == 0, "Switching to existing-licence sign-in never opens checkout");
			dialog.Close();
			await QaAssert.Until(() => membershipDialog is null, "The existing-licence form closes normally");
			MembershipDialog();
			await QaAssert.Until(() => membershipDialog is not null, "The purchase can be started again");
			dialog = membershipDialog!;
			ClickButton(dialog, startLabel); ClickButton(dialog, "Verify & continue to checkout");
			await QaAssert.Until(() => membershipDialog is not null && Text(membershipDialog).Contains("Enter verification code"), "Checkout cannot start without email verification");
			dialog.GetVisualDescendants().OfType<TextBox>().Single(t => t.PlaceholderText == "Your account email").Text = "purchase.customer@example.invalid";
			ClickButton(dialog, "Email me a verification code");
			// Either an activation or the licence-ready phrase counts as the code having been
			// handled.
			await QaAssert.Until(() => membershipDialog is not null && (membership.State.ActivatedAt is not null || Text(membershipDialog).Contains(Qa.LicenceReadyPhrase)), "Purchase verification sends one code through the real local account service");
			var code = File.ReadAllText(local.CodeFile);
			var input = dialog.GetVisualDescendants().OfType<TextBox>().Single(t => t.PlaceholderText == "Six-digit verification code");
			// Picks a code that differs from the real one: if the real code is 000000 it enters
			// 111111, otherwise it enters 000000.
			input.Text = code == "000000" ? "111111" : "000000";
			ClickButton(dialog, "Verify & continue to checkout");
			await QaAssert.Until(() => membershipDialog is not null && (Text(membershipDialog).Contains("This email code was not accepted") || Text(membershipDialog).Contains(Qa.LicenceErrorPhrase)), "An incorrect code stays in the purchase flow");
			Qa.Assert(!membership.SignedIn && (await Stats(helper, control))["customers"] == 0 && opened.Count == 0, "An incorrect code creates no account, licence or checkout");
			// Billing is made unavailable before the correct code is submitted, so verification
			// succeeds but the checkout attempt fails. Billing is turned back on after the
			// evidence capture, before the retry.
			await PutBilling(helper, control, false); input.Text = code; ClickButton(dialog, "Verify & continue to checkout");
			await QaAssert.Until(() => membershipDialog is not null && Text(membershipDialog).Contains("Verified account"), "Unavailable billing keeps the verified account and gives an actionable checkout error");
			Qa.Assert(!membership.Paid && (await Stats(helper, control))["checkouts"] == 0 && opened.Count == 0, "Email verification alone never activates or charges a subscription");
			await Evidence(dialog, "02-checkout-retry"); await PutBilling(helper, control, true);
			// With --vip-used as well, the first click only shows the regular-price notice.
			// continueLabel then switches to the US$99 label for the click that actually opens
			// checkout.
			if (vipQa && Program.Args.Contains("--vip-used"))
			{
				ClickButton(dialog, continueLabel);
				await QaAssert.Until(() => membershipDialog is not null && Text(membershipDialog).Contains("will automatically return to the regular annual price where available"), "Returning customers must explicitly accept US$99 before checkout");
				Qa.Assert(opened.Count == 0, "The expired US$65 offer never silently opens a US$99 purchase");
				continueLabel = "Continue to VIP checkout · US$99/year";
				await Evidence(dialog, "05-returning-price-confirmation");
			}
			ClickButton(dialog, continueLabel);
			// Exactly one URI must have been captured, and ActivatedAt must still be null, because
			// opening checkout is not payment.
			await QaAssert.Until(() => opened.Count == 1 && membershipDialog is not null && Text(membershipDialog).Contains("Checkout opened") && membership.State.ActivatedAt is null, "A verified buyer can retry checkout without entering another email code");
			Qa.Assert(opened[0].Host == "checkout.stripe.com" && (await Stats(helper, control))["checkouts"] == 1, "The annual membership opens the service-issued validated Stripe checkout URL");
			Qa.Assert(opened[0].Fragment == "#STRIPE_CHECKOUT_FRAGMENT_PLACEHOLDER", "The complete Stripe Checkout fragment survives HTTP, validation and the browser handoff");
			Qa.Assert(!membership.Paid && installationAccess.TrialEndsAt == trialEnd, "Opening checkout preserves the trial and grants no paid access");
			await Evidence(dialog, "03-checkout-opened"); dialog.Close();
			await QaAssert.Until(() => membershipDialog is null, "Purchase progress survives closing its window");
			if (vipQa && Program.Args.Contains("--vip-used")) startLabel = "Choose Premium VIP · US$99/year";
			MembershipDialog();
			await QaAssert.Until(() => membershipDialog is not null, "The verified account page reopens");
			dialog = membershipDialog!;
			ClickButton(dialog, startLabel);
			await QaAssert.Until(() => membershipDialog is not null && Text(membershipDialog).Contains("Continue to secure checkout"), "A signed-in buyer goes straight to checkout without the sign-in form");
			dialog.Close();
			await QaAssert.Until(() => membershipDialog is null, "Closing the checkout window does not stop payment monitoring");
			// Tells the fixture that this customer has paid. No dialog is open, so membership.Paid
			// has to change without any dialog action.
			await Post(helper, control, "paid", new() { ["customerId"] = membership.State.CustomerId });
			await QaAssert.Until(() => membership.Paid, "A signed invoice.paid webhook automatically activates the licence with its dialog closed");
			// Calls the admin customer list with a Bearer token and compares the first item's
			// paidUntil with the app's own PaidUntil.
			using (var customers = new HttpRequestMessage(HttpMethod.Get, local.AdminEndpoint + "/v1/admin/customers")) { customers.Headers.Authorization = new("Bearer", local.AdminToken); using var response = await helper.SendAsync(customers); response.EnsureSuccessStatusCode(); using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync()); var item = document.RootElement.GetProperty("items")[0]; Qa.Assert(item.GetProperty("subscriptionId").GetString() == "sub_payment_fixture" && item.GetProperty("billingStatus").GetString() == "active" && item.GetProperty("paidUntil").GetInt64() == membership.State.PaidUntil, "Admin returns the real paid subscription, active billing state and exact app expiry"); }
			Qa.Assert(membership.Vip == vipQa, "Only the verified VIP payment grants the signed VIP feature");
			Qa.Assert(ActivationHistory.Seen.GetValueOrDefault(vipQa ? "vip" : "standard")?.Active == true, "Verified payment records the actual activation in the celebration journal");
			PumpActivationCelebrations(); Qa.Assert(activationWindow is not null, "Verified payment opens its welcome celebration automatically"); activationWindow!.Close();
			// A forced second refresh must not queue the welcome again.
			await RefreshMembership(true); Qa.Assert(ActivationHistory.Pending.Count == 0, "Repeated payment reconciliation does not repeat the welcome");
			// RefreshMembership resets checkout-until to 0 once it sees a paid membership.
			Qa.Assert(store.GetState<long>("membership:checkout-until") == 0, "Confirmed payment clears fast polling without a duplicate purchase");
			MembershipDialog();
			await QaAssert.Until(() => membershipDialog is not null, "The automatically activated membership page opens");
			dialog = membershipDialog!; Qa.Assert(!dialog.GetVisualDescendants().OfType<Button>().Any(b => b.IsEffectivelyVisible && b.Content is string label && (label.StartsWith("Activate annual") || label.StartsWith("Continue to secure"))), "Active members are not offered another purchase");
			await Evidence(dialog, "04-membership-active"); dialog.Close();
			await QaAssert.Until(() => membershipDialog is null, "The active membership window closes");
			// Signs out and reopens the dialog so the remaining steps go through existing-licence
			// sign-in. The Stats result here is discarded.
			membership.SignOut(); await Stats(helper, control); ShowWorkspace(); MembershipDialog();
			await QaAssert.Until(() => membershipDialog is not null, "An existing member can open the separate sign-in form");
			dialog = membershipDialog!;
			// The sign-in fields sit inside the only expander. A layout pass runs after expanding
			// it and before the text box lookup.
			dialog.GetVisualDescendants().OfType<Expander>().Single().IsExpanded = true;
			dialog.UpdateLayout();
			dialog.GetVisualDescendants().OfType<TextBox>().Single(t => t.PlaceholderText == "Your account email").Text = "purchase.customer@example.invalid";
			ClickButton(dialog, "Email me a sign-in code");
			await QaAssert.Until(() => membershipDialog is not null && Text(membershipDialog).Contains(Qa.SignInCodeSent), "An existing member requests their sign-in code");
			dialog.GetVisualDescendants().OfType<TextBox>().Single(t => t.PlaceholderText == "Six-digit sign-in code").Text = File.ReadAllText(local.CodeFile);
			// The single checkbox is the licence-transfer option that stayed hidden for new
			// purchasers.
			dialog.GetVisualDescendants().OfType<CheckBox>().Single().IsChecked = true;
			ClickButton(dialog, "Verify account");
			await QaAssert.Until(() => membershipDialog is not null && Text(membershipDialog).Contains("Torterix Premium PLUS VIP") && membership.Paid, "Existing-licence sign-in restores the active membership");
			Qa.Assert(opened.Count == 2 && (await Stats(helper, control))["checkouts"] == 2, "Existing members sign in without creating another checkout");
			// Written only when every step above has passed.
			File.WriteAllText(Path.Combine(profile, "membership-purchase-report.json"), Json.Write(new { ok = true, checks, images, unverifiedCharge = false, duplicateCheckout = false, trialLost = false, silentPriceChange = false }));
		}
		catch (Exception failure) { File.WriteAllText(Path.Combine(profile, "membership-purchase-report.json"), Json.Write(new { ok = false, checks, images, error = failure.ToString() })); }
		finally { membershipBillingOpenedForQa = null; membershipDialog?.Close(); await CloseSafely(); }
	}
	private void StartMembershipMonitor()
	{
		// Guards against creating a second timer, so only one monitor exists per window.
		if (membershipTimer is not null) return;
        membershipTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
		// A refresh starts only when the app is not quiescing, not offline and signed in, and its
		// task is not awaited. Pending activation celebrations are pumped on every tick
		// regardless.
		membershipTimer.Tick += (_, _) => { if (!quiescing && !settings.Offline && membership?.SignedIn == true) _ = RefreshMembership(); PumpActivationCelebrations(); };
        membershipTimer.Start();
	}
	/// <summary>
	/// Opens a 30-minute (1,800,000 ms) fast-polling window. While it lasts, RefreshMembership uses
	/// a 10 s throttle instead of 30 s, so with 15 s ticks it refreshes about every tick instead of
	/// every second or third.
	/// </summary>
	private void AwaitMembershipPayment() { store.SetState("membership:checkout-until", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 1_800_000L); StartMembershipMonitor(); }
	/// <summary>
	/// In QA, when a hook is set, the URI goes to the hook instead of the system opener.
	/// </summary>
	private void OpenMembershipBilling(Uri uri) { if (Program.IsQa && membershipBillingOpenedForQa is { } opened) opened(uri); else WindowsDesktop.Open(uri.AbsoluteUri); }
	private void PrepareMembership()
	{
		// QA runs build their own fixture client, so this setup is skipped for them.
		if (Program.IsQa) return;
		// Disposes the previous client before replacing it.
		membership?.Dispose();
		// The client options come from an embedded resource. If it is absent, a localized error is
		// thrown.
		using var stream = typeof(MainWindow).Assembly.GetManifestResourceStream("Torterix.Desktop.after-dark-client.json") ?? throw new InvalidDataException(Localization.T("Membership configuration is missing."));
		using var reader = new StreamReader(stream);
		var options = Json.Read<AfterDarkOptions>(reader.ReadToEnd());
		// The clock prefers the installation's trusted time and falls back to the wall clock when
		// there is no installation access.
		membership = new MembershipClient(profile, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TORTERIX Installation"), options, () => installationAccess?.TrustedNow ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), null, false);
	}
	private async Task RefreshMembership(bool force = false)
	{
		// Prevents overlapping refreshes from timer ticks and forced calls, and does nothing while
		// shutting down.
		if (membershipRefreshing || quiescing) return;
		var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
		var faster = store.GetState<long>("membership:checkout-until") > now;
		// Example: now = 100000 and last refresh = 85000. In the fast window the limit is 90000,
		// and 85000 < 90000, so it refreshes. Normally the limit is 70000, so it skips. force
		// bypasses the throttle but still requires sign-in.
		if (membership?.SignedIn == true && (force || membershipLastRefresh < now - (faster ? 10_000 : 30_000)))
		{
			membershipRefreshing = true;
			// Snapshots paid and blocked state so the transitions below can be detected.
			var wasPaid = membership.Paid; var wasBlocked = InstallationProblem is not null;
			// The last-refresh time is set only after a successful refresh, so a failure is
			// retried on the next eligible tick.
			try { await membership.Refresh(lifetime.Token); ObserveMembershipActivation(); membershipLastRefresh = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
				// On the first transition to paid, it clears fast polling and shows a status
				// message. If the installation was blocked before and is not now, it resumes
				// listening, and it checks mail if there are accounts and start-up checks are on.
				if (membership.Paid) { store.SetState("membership:checkout-until", 0L); if (!wasPaid) { status.Text = Localization.T("Membership activated. Your mail is ready."); if (wasBlocked && InstallationProblem is null) { watchPaused = false; StartListening(); if (accounts.Count > 0 && settings.CheckOnStartup) CheckMail(null, false); } } }
				else if (wasPaid && InstallationProblem is not null) { syncCancel?.Cancel(); await StopListening(); }
				membershipChanged?.Invoke();
			}
			catch (Exception failure) { activationConfirmed.Remove("vip"); activationConfirmed.Remove("standard"); DiagnosticLog.Event("membership.refresh", error: failure); }
			finally { membershipRefreshing = false; }
		}
		// Membership is reported even when the throttle skipped the refresh, unless the app is
		// offline.
		if (!settings.Offline && installationAccess is not null && membership is not null) installationAccess.ReportMembership(membership, lifetime.Token);
		UpdateMembershipBadge();
		// Prompts at most once per session, when the trial has ended by trusted time and the
		// membership is unpaid. The dialog is posted to the UI thread instead of being opened
		// inline.
		if (!membershipPrompted && membership?.Paid != true && installationAccess?.TrialEndsAt is { } trialEnd && installationAccess.TrustedNow >= trialEnd) { membershipPrompted = true; Dispatcher.UIThread.Post(() => MembershipDialog()); }
	}
}
