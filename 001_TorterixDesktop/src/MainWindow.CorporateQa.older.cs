/*
 * Builds the corporate stationery ordering dialog, refreshes add-on character pack grants in the
 * background, and shows the installation and access dialog. OpenCorporateStationery keeps its
 * state in local variables that its nested functions capture. Every network action goes through
 * ActionAsync, which sets the busy flag and disables the controls. RefreshCorporate reloads the
 * offer and orders, rebuilds the order list and calls UpdateControls to work out button state
 * again. A 15-second timer and the Closed handler share one cancellation source, and
 * corporateDialog points at the open dialog so the nested CorporateQa helpers can read its
 * visibility.
 */
using Torterix.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    sealed partial class CorporateQa
    {
        /// <summary>
        /// Passes the button's enabled state to Check before raising the Click routed event
        /// directly, so the click handlers run without pointer input.
        /// </summary>
        internal void ClickButton(Window window, string name)
        {
            var button = FindButton(window, name);
            Check(button.IsEnabled, name + " enabled");
            button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        }

        /// <summary>
        /// Reads false once the dialog has closed, because the Closed handler in
        /// OpenCorporateStationery sets corporateDialog back to null.
        /// </summary>
        internal bool IsCorporateDialogShown() => main.corporateDialog?.IsVisible ?? false;

        internal bool IsCorporateDialogStillShown() => main.corporateDialog?.IsVisible ?? false;
    }

    /// <summary>
    /// Shows the dialog without blocking and returns after the first refresh finishes; after that,
    /// button handlers and the timer do the work until the dialog closes.
    /// </summary>
    async Task OpenCorporateStationery()
    {
        // In QA runs the signed-in state comes from a flag instead of the membership object, so
        // the dialog can be driven without an account.
        bool SignedIn() => Program.IsQa ? corporateSignedInForQa : membership?.SignedIn == true;
        // A QA factory wins whenever it returns a client; otherwise each call wraps the current
        // membership in a new CorporateClient, or yields null when there is no membership.
        CorporateClient? Client() => corporateClientForQa?.Invoke() ?? (membership is null ? (CorporateClient?)null : new(membership));

        var cancel = new CancellationTokenSource();
        // Snapshot of the profile generation; RefreshCorporate drops its results if the profile
        // changes while its requests are in flight.
        int generation = profileGeneration;
        CorporateOffer? offer = null;
        bool busy = false;
        // Cleared by the first refresh that finds orders and switches to the orders tab, so later
        // refreshes leave the user's chosen tab alone.
        bool chooseOrders = true;
        // Set by RequestCode; the verify button refuses to run until a code has been requested in
        // this dialog.
        string? challenge = null;
        Button? purchase = null;
        var dialog = Dialog(Localization.T("TORTERIX Corporate Stationery"), 940, 760, false);
        dialog.Padding = new Thickness(0);
        // Published for the CorporateQa visibility checks and reset to null when the dialog
        // closes.
        corporateDialog = dialog;
        var status = Ui.Text("", 12, Ui.Muted);
        status.TextWrapping = TextWrapping.Wrap;
        var ready = Ui.Text("", 12, Ui.Muted);
        ready.TextWrapping = TextWrapping.Wrap;

        var signIn = new StackPanel { Spacing = 12, IsVisible = !SignedIn() };
        var email = Ui.TextBox(Localization.T("Account email"));
        var code = Ui.TextBox(Localization.T("6-digit sign-in code"));

        var request = Ui.Button(Localization.T("Send sign-in code"), () => ActionAsync(async () =>
        {
            if (membership is null) throw new InvalidOperationException(Localization.T("Account sign-in is unavailable."));
            challenge = await membership.RequestCode(email.Text ?? "", cancel.Token);
            status.Text = Localization.T("Check your email for the TORTERIX sign-in code. Signing in does not purchase anything.");
        }), true);
        var verify = Ui.Button(Localization.T("Open corporate stationery"), () => ActionAsync(async () =>
        {
            if (membership is null || challenge is null) throw new InvalidOperationException(Localization.T("Request a sign-in code first."));
            // The refresh runs inside the same ActionAsync call, so busy stays set until the offer
            // and orders are loaded and UpdateControls hides the sign-in panel.
            await membership.VerifyCode(challenge, code.Text ?? "", false, cancel.Token);
            await RefreshCorporate();
        }), true);
        signIn.Children.Add(Ui.Text(Localization.T("Sign in to order"), 21)); signIn.Children.Add(Ui.Text(Localization.T("Sign in or create an TORTERIX account first. Web services are switched on after secure payment."), 12, Ui.Muted));
        signIn.Children.Add(email); signIn.Children.Add(request); signIn.Children.Add(code); signIn.Children.Add(verify);

        var orders = new StackPanel { Spacing = 12 };
        var ordersScroll = new ScrollViewer { Content = orders };

        var business = Ui.TextBox(Localization.T("Business name"), "Harbor Lane Studio");
        var website = Ui.TextBox(Localization.T("Website (optional)"), "https://example.com");
        var brief = new TextBox { Text = Localization.T("Add your tagline, address, phone, email and any wording. Business card and letterhead are printed A4 landscape in Korean and English."), MinHeight = 96, TextWrapping = TextWrapping.Wrap };

        // The preview bitmap is optional: if loading fails, the Image stays empty and the dialog
        // still opens. The Closed handler disposes it.
        Bitmap? example = null;
        try { example = new Bitmap(MediaPath("assets/corporate/adl-letterhead-example.webp")); }
        catch { }
        var paper = new Image { Source = example, MinWidth = 118, MaxWidth = 120, MinHeight = 92, MaxHeight = 94, Stretch = Stretch.Uniform };
        var enlarge = Ui.Button(Localization.T("View letterhead example"), async () =>
        {
            var exampleDialog = Dialog(Localization.T("HARBOR LANE STUDIO — letterhead example"), 660, 760, false);
            // Each enlarge click loads its own bitmap, and the finally block disposes it after the
            // modal example dialog closes.
            Bitmap? image = null;
            try
            {
                image = new Bitmap(MediaPath("assets/corporate/adl-letterhead-example.webp"));
                exampleDialog.Content = new ScrollViewer { Content = new Image { Source = image, MaxWidth = 620, Stretch = Stretch.Uniform } };
                await exampleDialog.ShowDialog(dialog);
            }
            finally
            {
                image?.Dispose();
            }
        });

        // Polls every 15 seconds; the Tick handler skips a poll when signed out, busy, offline or
        // when the dialog is not the active window.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };

        purchase = Ui.Button(Localization.T("Pay and order corporate stationery"), () => ActionAsync(async () =>
        {
            var client = Client() ?? throw new InvalidOperationException(Localization.T("Account sign-in is unavailable."));
            var values = new CorporateBrief(business.Text ?? "", website.Text ?? "", brief.Text ?? "");
            // The brief is saved locally only after Checkout returns a URL; the order itself
            // appears in the list on a later refresh.
            var url = await client.Checkout(values, cancel.Token);
            store.SetState("corporate:brief", values);
            OpenMembershipBilling(url);
            status.Text = Localization.T("Secure checkout is open. Your order appears here once payment is confirmed. Return here to follow the design progress.");
        }), true);
        // Starts disabled until UpdateControls sees a signed-in user with a ready offer.
        purchase.IsEnabled = false;
        var refresh = Ui.Button(Localization.T("Refresh orders"), () => ActionAsync(RefreshCorporate));
        var install = Ui.Button(Localization.T("Install stationery purchased elsewhere"), async () =>
        {
            try
            {
                // Runs outside ActionAsync, so it also works offline or while busy; errors from
                // the picker or the install go to the status text.
                var picked = await dialog.StorageProvider.OpenFilePickerAsync(new()
                {
                    Title = Localization.T("Install company stationery"),
                    AllowMultiple = false,
                    FileTypeFilter = new[] { new FilePickerFileType("TORTERIX stationery pack") { Patterns = new[] { "*.torterixstationery" } } },
                });
                // Installs only when the picked item has a local path; a cancelled picker does
                // nothing.
                if (picked.FirstOrDefault()?.TryGetLocalPath() is { } path)
                    await InstallStationeryPack(path, dialog);
            }
            catch (Exception ex) { status.Text = Friendly(ex); }
        });
        var letters = Ui.Button(Localization.T("Letters from TORTERIX"), () => OpenCreativeLibrary("Letters", dialog, null));
        var close = Ui.Button(Localization.T("Close"), () => dialog.Close());

        // Wraps all dialog content so ActionAsync can disable every control at once while an
        // action runs.
        var controls = new StackPanel();
        var tabs = new TabControl
        {
            Items =
            {
                new TabItem { Header = Localization.T("1. Choose design + language"), Content = new StackPanel { Spacing = 14, Children = { Ui.Text(Localization.T("Corporate design options"), 21), paper, enlarge, business, website, Ui.Text(Localization.T("Design brief"), 12), brief, signIn } } },
                new TabItem { Header = Localization.T("2. Order + premium quality"), Content = new StackPanel { Spacing = 14, Children = { Ui.Text(Localization.T("One-time corporate design, exports and stationery pack"), 21), ready, purchase, refresh, install, letters, ordersScroll } } },
            },
        };

        void UpdateControls()
        {
            signIn.IsVisible = !SignedIn();
            if (purchase is not null)
                purchase.IsEnabled = SignedIn() && offer?.Ready == true && !busy && (Program.IsQa || !settings.Offline);
            ready.Text = SignedIn() ? (offer?.Ready == true ? Localization.T("Secure one-time checkout. Your TORTERIX app membership stays separate.") : Localization.T("You are signed in. Corporate ordering will be available when the service is enabled.")) : Localization.T("Sign in with your TORTERIX account. Connecting a mailbox does not create an TORTERIX account.");
        }

        async Task RefreshCorporate()
        {
            var client = Client();
            // Without a client or sign-in nothing is fetched: offer keeps its previous value and
            // only the controls are updated.
            if (client is null || !SignedIn()) { UpdateControls(); return; }
            offer = await client.Offer(cancel.Token);
            var currentOrders = await client.Orders(cancel.Token);
            // Results are dropped when the profile changed or the dialog closed during the awaits;
            // the offer fetched above has already been assigned by then.
            if (generation != profileGeneration || cancel.IsCancellationRequested) return;
            orders.Children.Clear();
            if (currentOrders.Count == 0)
                orders.Children.Add(CorporateText(Localization.T("Your corporate design orders will appear here after checkout is confirmed, or after an owner grant."), 12, Ui.Muted));
            foreach (var order in currentOrders)
            {
                // CreatedAt holds Unix milliseconds, converted to local time for display.
                var panel = Ui.Column(CorporateText(order.Business, 19, null), CorporateText(Localization.T(order.Progress) + " · " + Localization.T(order.Payment), 12, Ui.Blue), CorporateText(DateTimeOffset.FromUnixTimeMilliseconds(order.CreatedAt).ToLocalTime().ToString("dd MMM yyyy HH:mm") + " · " + order.Email, 11, Ui.Muted));
                if (order.Note.Length > 0) panel.Children.Add(CorporateText(order.Note, 12, null));
                if (order.CanDownload)
                {
                    var download = Ui.Button(Localization.T("Download your finished pack"), () =>
                    {
                        // A failure to open the delivery link is shown in the status text instead
                        // of leaving the click handler.
                        try { WindowsDesktop.Open(CorporateClient.Delivery(order).AbsoluteUri); } catch (Exception ex) { status.Text = Friendly(ex); }
                    }, true);
                    panel.Children.Add(download);
                    // Shows the delivery digest next to the download so the pack can be checked
                    // against it.
                    var sha = CorporateText("SHA-256: " + order.DeliverySha256, 9, Ui.Muted);
                    sha.TextWrapping = TextWrapping.Wrap;
                    panel.Children.Add(sha);
                }
                orders.Children.Add(new Border { Background = Brushes.White, BorderBrush = Ui.Line, BorderThickness = new(1), CornerRadius = new(9), Padding = new(16), Child = panel });
            }
            if (chooseOrders && currentOrders.Count > 0) { tabs.SelectedIndex = 1; chooseOrders = false; }
            UpdateControls();
        }

        async Task ActionAsync(Func<Task> action)
        {
            // Guards against re-entry: while one action runs, or after the dialog has closed,
            // further calls return at once.
            if (busy || cancel.IsCancellationRequested) return;
            if (settings.Offline && !Program.IsQa)
            {
                status.Text = Localization.T("Go online to refresh corporate orders or use checkout. Your design brief remains on this PC.");
                UpdateControls();
                return;
            }
            busy = true; controls.IsEnabled = false; status.Text = ""; UpdateControls();
            // Cancellation, which closing the dialog triggers, is ignored without a message; other
            // errors become status text; finally always clears busy and enables the controls
            // again.
            try { await action(); }
            catch (OperationCanceledException) { }
            catch (Exception ex) { status.Text = Friendly(ex); }
            finally { busy = false; controls.IsEnabled = true; UpdateControls(); }
        }

        controls.Children.Add(tabs);
        controls.Children.Add(status);
        controls.Children.Add(close);
        dialog.Content = new ScrollViewer { Content = controls };
        // The returned task is discarded; ActionAsync catches the action's errors itself.
        timer.Tick += (_, _) => { if (SignedIn() && !busy && dialog.IsActive && !settings.Offline) _ = ActionAsync(RefreshCorporate); };
        dialog.Closed += (_, _) =>
        {
            // Stopping the timer and cancelling the token keep pending and future refreshes from
            // changing the closed dialog.
            timer.Stop();
            cancel.Cancel();
            corporateDialog = null;
            example?.Dispose();
        };
        timer.Start();
        UpdateControls();
        try
        {
            // Show does not block, so the initial refresh starts while the dialog is open.
            dialog.Show();
            await ActionAsync(RefreshCorporate);
        }
        catch (Exception ex)
        {
            status.Text = Friendly(ex);
        }
    }

    /// <summary>
    /// Refreshes the grants of three pack clients in turn and downloads characters where a pack is
    /// enabled and allowed.
    /// </summary>
    async Task CheckAfterDark()
    {
        if (checkingAfterDark || quiescing) return;
        // Offline, or without private notifications, every grant is cleared and the notice closed
        // instead of refreshed.
        if (settings.Offline || !WindowsDesktop.CanShowPrivateNotification)
        {
            foreach (var client in new[] { afterDark, superheroes, hollywood })
                client?.ClearGrant();
            afterDarkNotice?.Close();
            return;
        }
        // Wait(0) takes the gate without blocking; if another check holds it, this call returns at
        // once. The finally block releases the gate and the flag.
        if (!notifierPackGate.Wait(0)) return;
        int generation = profileGeneration;
        checkingAfterDark = true;
        try
        {
            // Each tuple pairs a client with its pack id and that pack's enabled setting.
            foreach (var (client, packId, enabled) in new[]
            {
                (afterDark, "after-dark", settings.AfterDarkEnabled),
                (superheroes, "superheroes", settings.SuperheroesEnabled),
                (hollywood, "hollywood", settings.HollywoodEnabled),
            })
            {
                if (client?.SignedIn != true) continue;
                try
                {
                    await client.Refresh(afterDarkCancel.Token);
                    // A profile switch or quiescing during the refresh ends the whole loop; the
                    // finally block still releases the gate.
                    if (generation != profileGeneration || quiescing) return;
                    ObservePackActivation(client, packId);
                    // Characters are downloaded only when the pack is enabled, allowed and has
                    // none cached yet.
                    if (enabled && client.Allowed && client.Characters.Count == 0)
                        await client.Download(afterDarkCancel.Token);
                    if (enabled && !client.Allowed)
                        afterDarkNotice?.Close();
                }
                catch
                {
                    // Any failure in refresh or download revokes the pack: its confirmation entry
                    // is removed and the grant cleared.
                    activationConfirmed.Remove(packId);
                    client.ClearGrant();
                    if (enabled && generation == profileGeneration)
                        afterDarkNotice?.Close();
                }
            }
        }
        finally { checkingAfterDark = false; notifierPackGate.Release(); }
    }

    async Task Diagnostics()
    {
        // A trial with an end date and a reported problem, without a paid membership, opens the
        // membership dialog instead.
        if (installationAccess?.TrialEndsAt is not null && installationAccess.TrialProblem is not null && membership?.Paid != true)
        {
            await MembershipDialog();
            return;
        }
        var dialog = Dialog(Localization.T("Installation & access"), 590, 520, true);
        // The configuration error takes precedence, then the access detail, then the fallback
        // text.
        var state = Ui.Text(installationConfigurationError ?? installationAccess?.Detail ?? Localization.T("Installation reporting is not configured in this build."), 14);
        state.TextWrapping = TextWrapping.Wrap;
        var privacy = Ui.Text(Localization.T("Activated releases require installation and version checks. TORTERIX reports a random installation ID, app version, operating-system family and version, architecture, app language, install/update/uninstall dates, approximate connection country and last check-in. Country is estimated locally by the service from the connection IP; the raw IP is not saved in installation records.\n\nNo email addresses, mailbox contents, attachments, passwords or machine names are included in these installation reports.\n\nA minimum-version rule can require an update for sending and syncing. Your downloaded mail and exports remain available."), 13, Ui.Muted);
        privacy.TextWrapping = TextWrapping.Wrap;
        var link = Ui.Text(Localization.T("When you sign in to TORTERIX, a signed reference connects your membership to this installation so support can see the correct access and expiry. It contains no mailbox address or payment details."), 13, Ui.Muted);
        link.TextWrapping = TextWrapping.Wrap;
        // The access check swallows errors and keeps the previous text; the update check starts
        // without being awaited.
        dialog.Content = Ui.Column(Ui.Text(Localization.T("This installation"), 25), state, privacy, link, Ui.Button(Localization.T("Check access now"), async () => { try { await CheckInstallationAccess(); state.Text = installationAccess?.Detail ?? state.Text; UpdateAccess(); } catch { } }, true), Ui.Button(Localization.T("Check for an app update"), () => _ = CheckForUpdates(), false), Ui.Button(Localization.T("Close"), () => dialog.Close(), false));
        await dialog.ShowDialog(this);
    }
}
