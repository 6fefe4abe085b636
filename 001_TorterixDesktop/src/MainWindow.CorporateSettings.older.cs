/*
 * Wires a corporate-commission dialog: a sample-artwork gallery button, a timer that polls orders,
 * a Closed handler, and local functions for email-code sign-in, order reload, sample unlock and
 * brief submission. The local functions share `challenge` and `busy`, and `busy` keeps them from
 * overlapping. After each await, `generation` is compared with profileGeneration, and the function
 * stops touching the UI once the profile has changed. Sign-in runs in order: SendCode stores a
 * challenge token, then Verify consumes it with the typed code, stores the tokens, starts polling
 * and reloads orders. Purchase first verifies any pending challenge.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Torterix.Core;
using Avalonia.Controls;
using Avalonia.Media;

namespace Torterix.Desktop;

// The first-commit steps of CorporateSettings (MainWindow.CorporateAndCreative.cs) that talk to the account service
// through a raw HTTP helper and an artwork-unlock flow which no file defines (W, Request.Json,
// IsAuthentication, AccountMaintenance, RenderOrders, LocalDiagnostics, SaveSession,
// RememberArtworkPermission, UnlockMemory, OpenUnlock, UnlockGroups, YieldBriefly, profileLoaded,
// token/refresh/access): the example button's sample-unlock handler, the 25-second poll, the Closed
// handler and the local functions SendCode, Verify, ReloadOrders, SendCorporateExample and Purchase.
// The built dialog runs the same steps through CorporateDialogState (MainWindow.CorporateDialogState.cs, MainWindow.CorporateDialogActions.cs):
// StartSignIn, VerifyCode, RefreshOrders, SubmitBrief, OpenCorporateDesignExample, OnActivated and
// OnClosed, over the core's MembershipClient and CorporateClient.
public sealed partial class MainWindow : Window {
	async Task CorporateSettingsOlder(Window dialog, System.Threading.CancellationTokenSource cancel, Avalonia.Threading.DispatcherTimer timer, int generation, StackPanel orders, TextBox email, TextBox code, TextBox business, TextBox website, TextBox design, TextBlock ready, TabControl tabs, Button? purchase, Avalonia.Media.Imaging.Bitmap? example) {
			// Holds the challenge token from SendCode; null means no code is pending. Verify
			// requires it, and Purchase calls Verify whenever it is set.
			string? challenge = null;
			var busy = false;
			var chooseOrders = true;
			// Choosing a gallery item starts SendCorporateExample without awaiting it.
			controls.Children.Add(Ui.Button(Localization.T("View the BLUEHARBOR STUDIO example"), () => _ = CartoonGallery(dialog, item => _ = SendCorporateExample(item)), false));
			timer.Tick += async (_, _) => {
				var result = await W(client => client.GetAsync("/v1/corporate/orders"));
				// The staleness check runs after the request completes, so a tick that outlived
				// its profile or dialog discards the result and stops the timer if it is still
				// running.
				if (generation != profileGeneration || cancel.IsCancellationRequested || !dialog.IsVisible) {
					if (!timer.IsEnabled) return;
					timer.Stop();
					return;
				}
				// On a failed response, only authentication failures trigger AccountMaintenance;
				// other failures wait for the next tick.
				if (!Request.Json(result, out var response)) {
					if (IsAuthentication(result)) {
						await AccountMaintenance();
					}
					return;
				}
				ready.Text = Localization.T("Signed in · submit your brief to begin the commission.");
				RenderOrders(orders, response);
			};

			// Closing cancels pending work, stops polling, disposes the example bitmap and clears
			// the corporateDialog reference.
			dialog.Closed += delegate { cancel.Cancel(); timer.Stop(); example?.Dispose(); corporateDialog = null; };

			async Task SendCode() {
				if (busy) return;
				var address = email.Text?.Trim() ?? "";
				// An empty address is rejected before `busy` is set, so the user can correct it
				// and retry at once.
				if (address.Length is 0) {
					ready.Text = Localization.T("Enter the TORTERIX account email first.");
					ready.Foreground = Ui.Coral;
					return;
				}
				busy = true;
				ready.Text = Localization.T("Preparing one private verification challenge…");
				ready.Foreground = Ui.Muted;
				try {
					var result = await W(client => client.PostAsync("/v1/auth/email/request", JsonContent.Create(new { email = address, purpose = "login" })));
					// A stale reply returns without touching the UI; the finally block still
					// resets `busy`.
					if (generation != profileGeneration) return;
					// A failed request is turned into an exception so the catch shows its cleaned
					// message, falling back to the status when there is no error text.
					if (!Request.Json(result, out var response)) throw new InvalidOperationException(result.error ?? $"{result.status}");
					challenge = response.RootElement.GetProperty("challenge_token").GetString();
					ready.Text = Localization.T("Code sent. An active session will stay active while you submit your brief.");
					code.Focus();
				} catch (Exception exception) {
					if (generation != profileGeneration) return;
					// Clearing the challenge on failure makes Verify ask for a new code instead of
					// consuming an old token.
					challenge = null;
					ready.Text = LocalDiagnostics.Cleaned(exception.Message);
					ready.Foreground = Ui.Coral;
				} finally {
					busy = false;
				}
			}
			async Task Verify() {
				if (busy) return;
				if (string.IsNullOrWhiteSpace(challenge)) {
					ready.Text = Localization.T("Request a sign-in code first.");
					ready.Foreground = Ui.Coral;
					return;
				}
				busy = true;
				ready.Text = Localization.T("Signing in and loading orders…");
				ready.Foreground = Ui.Muted;
				try {
					var result = await W(client => client.PostAsync("/v1/auth/email/consume", JsonContent.Create(new { challenge_token = challenge, code = code.Text })));
					if (generation != profileGeneration) return;
					if (!Request.Json(result, out var response)) throw new InvalidOperationException(result.error ?? $"{result.status}");
					var payload = response.RootElement.GetProperty("payload");
					token = payload.GetProperty("access_token")!.GetString();
					refresh = payload.GetProperty("refresh_token")!.GetString();
					// Expiry is now plus expires_in seconds. For example, 3600 gives one hour
					// ahead; a missing field gives 0, so the access time equals the moment of
					// sign-in.
					access = DateTimeOffset.UtcNow.AddSeconds(payload.TryGetProperty("expires_in", out var expires) ? expires.GetInt32() : 0);
					// The session is saved before the input fields and challenge are cleared.
					await SaveSession();
					email.Text = "";
					code.Text = "";
					challenge = null;
					// Polling starts only once, however many times the user signs in.
					if (!timer.IsEnabled) timer.Start();
					ready.Text = Localization.T("Signed in · submit your brief to begin the commission.");
					// Awaited while `busy` is still true, so no other action can start until the
					// orders have loaded.
					await ReloadOrders();
				} catch (Exception exception) {
					if (generation != profileGeneration) return;
					ready.Text = LocalDiagnostics.Cleaned(exception.Message);
					ready.Foreground = Ui.Coral;
				} finally {
					busy = false;
				}
			}
			async Task ReloadOrders() {
				var result = await W(client => client.GetAsync("/v1/corporate/orders"));
				if (generation != profileGeneration) return;
				if (Request.Json(result, out var document)) {
					RenderOrders(orders, document);
				} else {
					// On failure a sign-in hint is appended to the orders panel rather than
					// replacing what is there.
					orders.Children.Add(CorporateText(Localization.T("Sign in with your account to view your private corporate orders."), 12, Ui.Muted));
					if (IsAuthentication(result)) {
						await AccountMaintenance();
					}
				}
			}
			async Task SendCorporateExample(CreativeItem item) {
				if (busy) return;
				busy = true;
				ready.Text = Localization.T("Sending the private Torterix Team artwork protection code…");
				ready.Foreground = Ui.Muted;
				try {
					var unlock = await W(client => client.PostAsync("/v1/corporate/example/unlock", JsonContent.Create(new { edition = item.Edition })));
					if (generation != profileGeneration) return;
					// Any failed unlock response is reported as not being signed in.
					if (!Request.Json(unlock, out var document)) {
						ready.Text = Localization.T("Sign in to your TORTERIX account before requesting this sample.");
						ready.Foreground = Ui.Coral;
						return;
					}
					// The artwork permission is recorded before the profile is re-checked and the
					// dialog is closed.
					await RememberArtworkPermission(item, "torterix-team", "Torterix Team");
					if (generation != profileGeneration) return;
					var root = document.RootElement;
					// This `challenge` is local to the unlock flow and does not touch the sign-in
					// challenge captured above.
					var challenge = root.GetProperty("challenge_token").GetString()!;
					var destination = root.GetProperty("email").GetString()!;
					// Closing here fires the Closed handler above, which cancels the source and
					// stops polling before the unlock window opens.
					dialog.Close();
					var memory = new UnlockMemory(challenge, destination);
					// On unlock, the challenge and destination are saved to secure storage without
					// awaiting, the company palette is applied, and compose opens with the
					// unlocked item.
					OpenUnlock(item, UnlockGroups.TorterixTeam, memory, unlocked => {
						_ = SaveSecure("unlock:torterix-team:challenge", challenge);
						_ = SaveSecure("unlock:torterix-team:email", destination);
						ApplyCompanyPalette(unlocked.CompanyName);
						Compose(false, false, null, false, null, unlocked);
					}, true);
				} catch (Exception exception) {
					if (generation != profileGeneration) return;
					ready.Text = LocalDiagnostics.Cleaned(exception.Message);
					ready.Foreground = Ui.Coral;
				} finally {
					busy = false;
				}
			}
			async Task Purchase() {
				if (busy) return;
				// A pending challenge is verified first; if Verify fails, the token stays empty
				// and the check below stops the order.
				if (challenge is not null) await Verify();
				if (!profileLoaded || string.IsNullOrWhiteSpace(token)) {
					ready.Text = Localization.T("Request and verify your sign-in code before ordering.");
					ready.Foreground = Ui.Coral;
					return;
				}
				var brand = business.Text?.Trim() ?? "";
				var note = design.Text?.Trim() ?? "";
				var siteText = website.Text?.Trim() ?? "";
				// Business name and brief are required; the website is optional.
				if (brand.Length is 0 || note.Length is 0) {
					ready.Text = Localization.T("Add your business name and detailed design brief before ordering.");
					ready.Foreground = Ui.Coral;
					return;
				}
				if (siteText.Length > 0) {
					// A non-empty website must parse as an absolute http or https URI. A bare host
					// name with no scheme fails TryCreate and is rejected.
					if (!Uri.TryCreate(siteText, UriKind.Absolute, out var parsedWebsite) || parsedWebsite.Scheme is not ("http" or "https")) {
						ready.Text = Localization.T("Use an http:// or https:// address, or leave the website empty.");
						ready.Foreground = Ui.Coral;
						return;
					}
				}
				busy = true;
				// The first tab is selected while the brief is sent, and the second tab after it
				// succeeds.
				if (tabs?.Items is not null) {
					chooseOrders = false;
					tabs.SelectedIndex = 0;
				}
				ready.Text = Localization.T("Sending your private business brief…");
				ready.Foreground = Ui.Muted;
				try {
					// The UI gets a chance to update before the request, and the profile is
					// re-checked afterwards.
					await YieldBriefly.YieldAsync();
					if (generation != profileGeneration) return;
					var result = await W(client => client.PostAsync("/v1/corporate/orders", JsonContent.Create(new { business = brand, website = siteText, brief = note })));
					if (generation != profileGeneration) return;
					if (!Request.Json(result, out var document)) throw new InvalidOperationException(result.error ?? Localization.T("Could not save the brief."));
					// The brief is stored in local state only after the server accepted it.
					store.SetState("corporate:brief", new CorporateBrief(brand, siteText, note));
					ready.Text = Localization.T("✦ Brief delivered. We will contact you by email to agree the scope, schedule and payment.");
					ready.Foreground = Ui.Teal;
					if (tabs?.Items is not null) {
						chooseOrders = true;
						tabs.SelectedIndex = 1;
					}
					RenderOrders(orders, document);
				} catch (Exception exception) {
					if (generation != profileGeneration) return;
					ready.Text = LocalDiagnostics.Cleaned(exception.Message);
					ready.Foreground = Ui.Coral;
				} finally {
					// If the profile changed during the request, `busy` is left set.
					if (generation == profileGeneration) busy = false;
				}
			}

	}
}
