/*
 * Runs a scripted end-to-end check of trial, expiry, sign-in, paid and owner-granted licence
 * states against an HTTP command endpoint, then writes a JSON report and exits. It also prepares
 * an uninstall check with an unsaved draft. It announces, checks for and installs updates through
 * one shared NativeUpdates instance, whose Changed events feed the status bar, the announcement
 * dialog and the updates dialog. Installing quiesces the window: it flushes drafts, stops sync and
 * listening, takes the operation lock and saves state before it launches the updater and closes.
 * Newly downloaded inbox ids go to a queue drained by one background worker that extracts
 * verification codes, and stale batches are dropped by comparing profileGeneration and codeEpoch.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MimeKit;
using System.Text.Json.Nodes;
using Torterix.Core;
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.InteropServices;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Every step runs inside one try. An exception that escapes any step lands in the catch, which
    /// writes an ok=false report with the checks gathered so far and exits with code 1. Reaching
    /// the end writes ok=true and exits with 0.
    /// </summary>
    internal async Task RunTrialQa()
    {
        var checks = new List<string>();
        var images = new List<string>();
        try
        {
            // The arguments must contain "--fixture" followed by a path to a JSON object of string
            // values. If the flag is the last argument, the index lookup throws, and that error
            // ends up in the report.
            var index = Array.IndexOf(Program.Args, "--fixture");
            if (index < 0) throw new ArgumentException("An isolated fixture is required.");
            var f = Json.Read<Dictionary<string, string>>(File.ReadAllText(Program.Args[index + 1]));
            using var helper = new HttpClient();
            // The contents of credentialFile are sent as a header on every request made through
            // helper.
            helper.DefaultRequestHeaders.Add("X-Fixture-Key", File.ReadAllText(f["credentialFile"]));
            var authority = new OperationsClientOptions(f["operationsEndpoint"], f["publicKey"], "beta", true);
            var memberOptions = new AfterDarkOptions(f["licensingEndpoint"],
                new Dictionary<string, string> { ["fixture"] = f["publicKey"] }, "after-dark-1");
            var activation = Path.Combine(profile, "activation");
            // Both licensing clients read their clock from the endpoint's "now" value, blocking
            // until it returns. A later "advance" post can therefore push the trial past its end
            // without any real waiting.
            installationAccess = new InstallationAccess(activation, AppVersion, authority, installation: true,
                deviceHash: f["deviceHash"], now: () => Helper.Get<long>(helper, f["commandsEndpoint"], "now").GetAwaiter().GetResult());
            membership = new MembershipClient(profile, activation, memberOptions,
                () => Helper.Get<long>(helper, f["commandsEndpoint"], "now").GetAwaiter().GetResult(), dev: true);
            // Returns null to allow network use, or a message to block it. Because && binds
            // tighter than ||, access is allowed when there is no trial problem, or when no
            // licence check is required and the user is not both signed in and marked as ever
            // trial-blocked. For example, an expired trial with no licence check required and no
            // sign-in returns null.
            engine.NetworkAccessPolicy = () =>
            {
                var trial = membership.EffectiveTrialProblem ?? installationAccess.TrialProblem;
                return trial == null || !membership.LicenceCheckRequired() && (!membership.SignedIn || !membership.State.EverTrialBlocked)
                    ? null : trial + " Account sign-in alone never starts a fresh trial.";
            };
            // Automatic checking, listening, updates and sound are switched off, so network
            // attempts happen only in the steps below.
            settings = new UserSettings { Offline = false, AutoCheck = false, CheckOnStartup = false, LiveListening = false,
                AutomaticUpdates = false, AutoMarkRead = false, Sound = false, SetupComplete = true };
            store.Settings = settings;
            var account = new MailAccount { Id = "fictional-trial", Name = "Trial fixture", Email = "reader@example.invalid", LocalOnly = true };
            accounts = [account];
            vault.Save(accounts);
            store.SaveFolders(account.Id, [new MailFolder(account.Id, "INBOX", "Inbox", "inbox", 0)]);
            // Saves one readable local message before expiry. Its body is checked again after the
            // trial ends.
            using (var local = MailEngine.Compose(account, account.Email, "Your saved letter stays here",
                "This fictional message remains readable after trial expiry."))
            {
                using var raw = new MemoryStream();
                local.WriteTo(raw);
                store.SaveMessage(account, "INBOX", 1, "trial", local, raw.ToArray(), true, false);
            }
            ShowWorkspace();
            // Right after the first installation check, the trial must have an end date, exactly
            // 30 days left and no installation problem.
            await CheckInstallation(true);
            var end = installationAccess.TrialEndsAt;
            Assert(end.HasValue && installationAccess.TrialDaysRemaining == 30 && InstallationProblem == null,
                "Initial installation activates 30 days without an TORTERIX account");
            // The stats endpoint returns server-side counters. Zero accounts here shows the trial
            // began with no sign-in.
            var first = await Helper.Get<Dictionary<string, long>>(helper, f["commandsEndpoint"], "stats");
            Assert(first["accounts"] == 0, "No customer account or email is needed to start the trial");
            await Screenshot(this, "trial-workspace-active");
            var membershipOpened = MembershipDialog();
            // Waits until the dialog is visible and a primary or secondary button is effectively
            // visible whose content matches the English label or its localized form, ignoring
            // case.
            await Eventually(() => membershipDialog?.IsVisible == true && accounts.Count == 1
                && this.Descendants<Button>().Any(button => (button.Classes?.Contains("primary") == true || button.Classes?.Contains("secondary") == true) && button.IsEffectivelyVisible
                    && (string.Equals(button.Content?.ToString(), "Activate with licence key", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(button.Content?.ToString(), Torterix.Core.Localization.T("Activate with licence key"), StringComparison.OrdinalIgnoreCase))), "Trial membership page opens");
            await Screenshot(membershipDialog, "trial-membership-active");
            // Closes the dialog, then awaits the task MembershipDialog returned before the clock
            // is advanced.
            membershipDialog.Close();
            await membershipOpened;

            // Moves the server clock past the trial. The next installation check must report a
            // problem and zero remaining days.
            await Helper.Post(helper, f["commandsEndpoint"], "advance");
            await CheckInstallation(true);
            Assert(InstallationProblem != null && installationAccess.TrialDaysRemaining == 0,
                "Day 31 pauses online mail");
            // No dialog is opened here, so the expiry check alone has to bring up the account and
            // licence page.
            await Eventually(() => membershipDialog?.IsVisible == true && this.Descendants<Button>().Any(button => (button.Classes?.Contains("primary") == true || button.Classes?.Contains("secondary") == true) && button.IsEffectivelyVisible
                && (string.Equals(button.Content?.ToString(), "Account and licence", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(button.Content?.ToString(), Torterix.Core.Localization.T("Account and licence"), StringComparison.OrdinalIgnoreCase))),
                "Expiry automatically opens account and licence activation");
            await Screenshot(membershipDialog, "trial-expired-account-required");
            membershipDialog.Close();
            await Eventually(() => membershipDialog?.IsVisible != true, "The expiry page closes without hiding local mail");
            // Exactly one message is stored, and the single INBOX row still returns the body saved
            // before expiry.
            Assert(store.Count == 1 && store.Message(store.Rows(account.Id, "INBOX").Single().Id).TextBody.Contains("remains readable"),
                "Downloaded mail stays readable after expiry");
            try
            {
                // Verify must throw MailAccessException. If it returns, the next line throws
                // instead, and the outer catch records a failed run.
                await engine.Verify(account);
                throw new Exception("Expired trial attempted a network connection.");
            }
            catch (MailAccessException) { checks.Add("Expired trial blocks incoming account connections before transport"); }

            using (var pending = MailEngine.Compose(account, account.Email, "Saved queued trial letter", "Keep this outgoing letter intact."))
            {
                using var raw = new MemoryStream();
                pending.WriteTo(raw);
                // The message is queued with status "prepared". After Deliver is refused, the only
                // outbox entry must still carry that status.
                var outgoing = new Outgoing("trial-held", account.Id, raw.ToArray(), "prepared");
                store.Queue(outgoing);
                try
                {
                    await engine.Deliver(account, outgoing);
                    throw new Exception("Expired trial attempted SMTP.");
                }
                catch (MailAccessException)
                {
                    Assert(store.Outbox().Single().Status == "prepared",
                        "Expired trial pauses queued sending without changing or losing the saved message");
                }
            }

            // Signs in with the code read from codeFile. The installation problem must stay,
            // because sign-in does not affect the trial.
            var challenge = await membership.RequestCode("trial@example.invalid");
            await membership.VerifyCode(challenge, File.ReadAllText(f["codeFile"]), false);
            Assert(membership.SignedIn && !membership.Paid && InstallationProblem != null,
                "Verified account creation alone cannot restart or unlock an expired trial");
            var afterSignIn = await Helper.Get<Dictionary<string, long>>(helper, f["commandsEndpoint"], "stats");
            Assert(afterSignIn["checkouts"] == 0, "No checkout or charge is created by account sign-in");
            var offer = await membership.Billing();
            // Amount is in minor units, so 4500 with "usd" and "year" is 45.00 dollars per year.
            Assert(offer.Ready && offer.Amount == 4500 && offer.Currency == "usd" && offer.Interval == "year",
                "The native membership page uses the server's exact USD45 annual offer");
            var checkout = await membership.OpenBilling();
            // Only the checkout host is compared, and Paid must stay false until the server
            // confirms payment.
            Assert(checkout.Host == "checkout.stripe.com" && !membership.Paid,
                "Opening checkout alone grants no licence; no real checkout was launched");
            // Marks the account paid on the server. Both RefreshMembership and CheckInstallation
            // run before the assertion, so membership and installation state are both current.
            await Helper.Post(helper, f["commandsEndpoint"], "paid");
            await RefreshMembership(true);
            await CheckInstallation(true);
            Assert(membership.Paid && InstallationProblem == null, "Confirmed paid membership restores online-mail access");
            membershipOpened = MembershipDialog();
            await Eventually(() => membershipDialog?.IsVisible == true && this.Descendants<Button>().Any(button => (button.Classes?.Contains("primary") == true || button.Classes?.Contains("secondary") == true) && button.IsEffectivelyVisible
                && (string.Equals(button.Content?.ToString(), "Manage membership", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(button.Content?.ToString(), Torterix.Core.Localization.T("Manage membership"), StringComparison.OrdinalIgnoreCase))), "Paid membership page opens");
            await Screenshot(membershipDialog, "trial-membership-paid");
            membershipDialog.Close();
            await membershipOpened;
            // Disposing and rebuilding the client from the same profile and activation paths
            // imitates an app restart. Paid must then come from stored state, not from a fresh
            // refresh.
            membership.Dispose();
            membership = new MembershipClient(profile, activation, memberOptions,
                () => Helper.Get<long>(helper, f["commandsEndpoint"], "now").GetAwaiter().GetResult(), dev: true);
            Assert(membership.Paid, "A verified paid lease survives app restart in Windows-protected storage");
            await Helper.Post(helper, f["commandsEndpoint"], "owner-grant");
            await RefreshMembership(true);
            // An owner grant must leave PaidUntil at 0 while LicenceUntil lies beyond the server's
            // current time.
            Assert(membership.Paid && membership.State.OwnerGranted && membership.State.PaidUntil == 0
                && membership.State.LicenceUntil > Helper.Get<long>(helper, f["commandsEndpoint"], "now").GetAwaiter().GetResult(),
                "Owner activation grants a signed licence without recording a payment");
            membershipOpened = MembershipDialog();
            await Eventually(() => membershipDialog?.IsVisible == true && this.Descendants<Button>().Any(button => (button.Classes?.Contains("primary") == true || button.Classes?.Contains("secondary") == true) && button.IsEffectivelyVisible
                && (string.Equals(button.Content?.ToString(), "Manage membership", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(button.Content?.ToString(), Torterix.Core.Localization.T("Manage membership"), StringComparison.OrdinalIgnoreCase))), "Owner-activated licence page opens");
            await Screenshot(membershipDialog, "trial-owner-activated");
            membershipDialog.Close();
            await membershipOpened;
            await Helper.Post(helper, f["commandsEndpoint"], "owner-revoke");
            await RefreshMembership(true);
            Assert(!membership.Paid && InstallationProblem != null, "Revoking owner activation returns an expired trial to licence-required access");
            // Paid status is restored on the server before the reinstall check, so it does not
            // depend on the owner grant revoked just above.
            await Helper.Post(helper, f["commandsEndpoint"], "paid");
            await RefreshMembership(true);
            // A fresh activation directory with the same device hash imitates a reinstall.
            // Checking with network off and the emergency cache on must still return the original
            // trial end and a trial problem.
            using (var reinstalled = new InstallationAccess(Path.Combine(profile, "reinstalled-activation"), AppVersion,
                authority, installation: true, deviceHash: f["deviceHash"],
                now: () => Helper.Get<long>(helper, f["commandsEndpoint"], "now").GetAwaiter().GetResult()))
            {
                await reinstalled.Check(network: false, emergencyCached: true);
                Assert(reinstalled.TrialEndsAt == end && reinstalled.TrialProblem != null,
                    "Uninstall/reinstall with a fresh local identity retains the already-expired trial");
            }
            var stats = await Helper.Get<Dictionary<string, long>>(helper, f["commandsEndpoint"], "stats");
            // Counters over the whole run: one trial device, one account and one checkout.
            Assert(stats["trialDevices"] == 1 && stats["accounts"] == 1 && stats["checkouts"] == 1,
                "End-to-end fixture uses one device trial, one verified account and one simulated checkout");
            Assert(store.Count == 1 && store.Outbox().Single().Status == "prepared",
                "Trial and activation QA preserves local mail and held Outbox without sending real email");
            // The report's flags are fixed literals written alongside the collected checks and
            // images.
            File.WriteAllText(Path.Combine(profile, "trial-ui-report.json"),
                Json.Write(new { ok = true, checks, images, isolatedFixture = true, realMailSent = false, realPaymentClicked = false,
                    realClickAvailable = false, afterDarkInteractionClaimed = false }));
            Environment.Exit(0);
        }
        catch (Exception error)
        {
            File.WriteAllText(Path.Combine(profile, "trial-ui-report.json"),
                Json.Write(new { ok = false, checks, images, error = error.ToString() }));
            Environment.Exit(1);
        }
    }

    /// <summary>
    /// Sets up an offline account, opens compose and types a subject and body into the newest owned
    /// window. It then writes uninstall-ready.json to signal that an unsaved draft is in place.
    /// Nothing is sent.
    /// </summary>
    private async Task RunUninstallShutdownQa()
    {
        var account = new MailAccount { Id = "uninstall-fixture", Email = "writer@example.invalid", Name = "Uninstall fixture" };
        accounts = [account];
        vault.Save(accounts);
        settings = new UserSettings { Offline = true, AutoCheck = false, CheckOnStartup = false, LiveListening = false, AutomaticUpdates = false, Sound = false, SetupComplete = true };
        store.Settings = settings;
        ShowWorkspace();
        InitializeDesktop();
        Compose();
        // Gives the compose window time to build its visual tree before its text boxes are
        // searched.
        await Task.Delay(150);
        var fields = OwnedWindows.Last().GetVisualDescendants().OfType<TextBox>().ToList();
        // Fields are found by placeholder text. Single throws if none or more than one box
        // matches.
        fields.Single(t => t.PlaceholderText == "Subject").Text = "Uninstall keeps the unsaved draft";
        fields.Single(t => t.PlaceholderText == "Write your message…").Text = "Keep these unsaved words when preparing to uninstall.";
        File.WriteAllText(Path.Combine(profile, "uninstall-ready.json"), Json.Write(new { ready = true, sent = false, writeToken = false }));
    }

    private void MaybeAnnounceUpdate()
    {
        // Returns early while quiescing, when no release is available, or when an announcement is
        // already open. It also returns when the window is hidden or minimized, when any owned
        // window is visible, when this version was already announced, or when UpdateAnnouncements
        // says the announcement is not yet due.
        if (quiescing || updates?.Available is not { } release || updateAnnouncement != null || !IsVisible || WindowState == WindowState.Minimized
            || OwnedWindows.Any(w => w.IsVisible) || announcedUpdates.Contains(release.Version)
            || !UpdateAnnouncements.Due(release, Version.Parse(AppVersion), settings, DateTimeOffset.UtcNow)) return;
        // The version is recorded before the dialog opens. Later Activated or Changed events in
        // this session then skip the same release.
        announcedUpdates.Add(release.Version);
        _ = ShowUpdateAnnouncement(release);
    }

    /// <summary>
    /// Only one announcement dialog exists at a time. A second call brings the open dialog to the
    /// front and returns.
    /// </summary>
    internal async Task ShowUpdateAnnouncement(NativeRelease release)
    {
        if (updateAnnouncement != null)
        {
            updateAnnouncement.Activate();
            return;
        }
        var dialog = updateAnnouncement = Dialog(Torterix.Core.Localization.T("A fresh TORTERIX is ready"), 610, 610);
        dialog.MinWidth = 480;
        FitCreativeWindow(dialog, 610, 610);
        // installing refuses repeat clicks and blocks closing while an install is underway.
        // deferred stops progress updates once the user chooses Later.
        var installing = false;
        var deferred = false;
        var content = new StackPanel { Margin = new(30, 24), Spacing = 16 };
        content.Children.Add(new Border
        {
            HorizontalAlignment = HorizontalAlignment.Left, Width = 58, Height = 58,
            CornerRadius = new(16), Background = Ui.Pale, Child = Ui.Icon("download", 28, Ui.Blue)
        });
        content.Children.Add(Ui.Text(Torterix.Core.Localization.T("A little newer. A little better."), 27));
        content.Children.Add(Ui.Text(Torterix.Core.Localization.Format("TORTERIX {0} → {1}", AppVersion, release.Version), 13, Ui.Muted));
        content.Children.Add(Ui.Text(Torterix.Core.Localization.T("WHAT’S NEW"), 10, Ui.Blue));
        var notes = Ui.Text(UpdateAnnouncements.Notes(release), 14);
        notes.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
        content.Children.Add(new Border
        {
            Padding = new(18), CornerRadius = new(10), Background = Ui.Pale,
            Child = new ScrollViewer { Content = notes, MaxHeight = 240 }
        });
        var detail = Ui.Text(Torterix.Core.Localization.T("Keep working while the update downloads. Update now saves your drafts and restarts TORTERIX when it is ready."),
            12, Ui.Muted);
        detail.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
        content.Children.Add(detail);
        var progress = new ProgressBar { Minimum = 0, Maximum = 100, Height = 6, IsVisible = false };
        content.Children.Add(progress);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Right };
        // Declared first because Probe and Refresh refer to it. Both run only after it is assigned
        // below.
        Button now = null!;
        var later = Ui.Button(Torterix.Core.Localization.T("Later"), () => { deferred = true; dialog.Close(); });
        // Re-checks for the update, passing false where the timer passes the automatic-updates
        // setting. On error it shows the problem, relabels the button Retry and brings back Later.
        // On success it animates the update button back in.
        async Task Probe()
        {
            if (updates == null) return;
            deferred = false;
            await dialog.AnimateAsync(() => later.IsVisible = false, CreativeAnimations.CloakExit);
            now.IsVisible = false;
            detail.Text = Torterix.Core.Localization.T("Checking now…");
            dialog.Height = 610;
            await updates.Check(false, lifetime.Token);
            if (updates.Status.Error is { } problem)
            {
                detail.Text = problem;
                now.Content = Torterix.Core.Localization.T("Retry");
                later.IsVisible = true;
            }
            else
            {
                await dialog.AnimateAsync(() => now.IsVisible = true, CreativeAnimations.CloakEnter);
            }
        }

        // A click when the update is not yet ready only runs Probe. When it is ready, installing
        // is set before the buttons hide, so further clicks and closing are refused. If
        // InstallUpdate throws, the flag is cleared, both buttons return and the error is shown as
        // text and as a tooltip.
        now = Ui.Button(Torterix.Core.Localization.T("Update now"), async () =>
        {
            if (installing) return;
            if (updates == null || !updates.Status.Ready)
            {
                await Probe();
                return;
            }
            installing = true;
            await dialog.AnimateAsync(() => { now.IsVisible = false; later.IsVisible = false; }, CreativeAnimations.CloakExit);
            try { await InstallUpdate(); }
            catch (Exception error)
            {
                installing = false;
                detail.Text = error.Message;
                now.IsVisible = true;
                later.IsVisible = true;
                Ui.Tip(now, error.Message);
            }
        }, true);
        actions.Children.Add(later);
        actions.Children.Add(now);
        content.Children.Add(actions);
        dialog.Content = content;
        // Maps the update stage to the progress bar: "available" gives 0, "ready" gives 100, and
        // any other stage uses Percent. For example, "downloading" at 42 sets 42 and labels the
        // button Working…. The bar is frozen while deferred or installing.
        void Refresh(UpdateStatus fresh)
        {
            if (!deferred && !installing)
                progress.Value = fresh.Stage == "available" ? 0 : fresh.Stage == "ready" ? 100 : fresh.Percent;
            if (fresh.Stage == "available" || fresh.Stage == "ready")
                now.Content = Torterix.Core.Localization.T("Update now");
            else if (fresh.Stage == "checking" || fresh.Stage == "downloading" || fresh.Stage == "verifying")
                now.Content = Torterix.Core.Localization.T("Working…");
        }

        if (updates != null)
        {
            updates.Changed += Refresh;
            // Fills the dialog from the current status right away instead of waiting for the next
            // event.
            Refresh(updates.Status);
        }
        // Cancels any close attempt while an install is running.
        dialog.Closing += (_, e) => { if (installing) e.Cancel = true; };
        // Unsubscribes Refresh and clears the field, so a later release can open a new
        // announcement.
        dialog.Closed += delegate
        {
            updateAnnouncement = null;
            if (updates != null) updates.Changed -= Refresh;
        };
        await dialog.ShowDialog(this);
    }

    /// <summary>
    /// Starts only once. The updater's public key is read from a PEM file next to the executable.
    /// </summary>
    private void StartUpdates()
    {
        if (updates != null) return;
        var key = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "update-public-key.pem"));
        updates = new NativeUpdates(profile, Version.Parse(AppVersion), key);
        // Changed handlers are posted to the UI thread, so the status text and announcement are
        // changed only there. Only download, verify and ready stages write status text.
        updates.Changed += fresh => Dispatcher.UIThread.Post(() =>
        {
            if (fresh.Stage is "downloading" or "verifying" or "ready")
                status.Text = fresh.Stage == "ready" ? Torterix.Core.Localization.T("TORTERIX update ready — Help → Check for updates to restart.") : $"{fresh.Detail} {fresh.Percent}%";
            if (fresh.Stage is "available" or "ready") MaybeAnnounceUpdate();
        });
        Activated += delegate { MaybeAnnounceUpdate(); };
        updateTimer = new() { Interval = TimeSpan.FromMinutes(30) };
        // Checks every 30 minutes and once at start, skipping while offline, and passes the
        // automatic-updates setting to each check.
        updateTimer.Tick += delegate { if (!settings.Offline) _ = updates.Check(settings.AutomaticUpdates, lifetime.Token); };
        updateTimer.Start();
        if (!settings.Offline) _ = updates.Check(settings.AutomaticUpdates, lifetime.Token);
    }

    /// <summary>
    /// Opens a manual updates dialog and starts the updater first if it is not running yet.
    /// </summary>
    private async Task UpdateDialog()
    {
        if (updates == null) StartUpdates();
        var dialog = Dialog(Torterix.Core.Localization.T("TORTERIX updates"), 600, 570, true);
        var notes = Ui.Text("", 13, Ui.Muted);
        notes.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
        var text = Ui.Text("", 14);
        text.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
        var progress = new ProgressBar { Minimum = 0, Maximum = 100, Height = 8 };
        Button restart = null!, check = null!;
        // When the update is not ready, the button runs a check instead. When ready, it installs
        // and closes the dialog. Errors go to the main status bar.
        restart = Ui.Button(Torterix.Core.Localization.T("Restart & update"), async () =>
        {
            if (!updates!.Status.Ready) await Check();
            else try { await InstallUpdate(); dialog.Close(); }
            catch (Exception error) { status.Text = error.Message; }
        }, true);
        check = Ui.Button(Torterix.Core.Localization.T("Check for updates"), () => _ = Check());
        // Fresh is a local function, so it can be subscribed before it is declared. It is called
        // once to show the current status, and it is unsubscribed when the dialog closes.
        updates.Changed += Fresh;
        Fresh(updates.Status);
        void Fresh(UpdateStatus fresh)
        {
            text.Text = fresh.Error ?? fresh.Detail;
            progress.Value = fresh.Percent;
            notes.Text = fresh.ReleaseNotes == null ? "" : $"{Torterix.Core.Localization.T("What’s new")}\n{fresh.ReleaseNotes}";
            restart.Content = fresh.Ready ? Torterix.Core.Localization.T("Restart & update") : Torterix.Core.Localization.T("Check for updates");
        }

        async Task Check()
        {
            // Passes true, unlike the announcement's Probe, which passes false.
            try { await updates!.Check(true, lifetime.Token); }
            catch (Exception error) { status.Text = error.Message; }
        }

        dialog.Closed += delegate { updates!.Changed -= Fresh; };
        dialog.Content = Ui.Column(
            Ui.Text(Torterix.Core.Localization.Format("TORTERIX {0}", AppVersion), 25),
            Ui.Text(Torterix.Core.Localization.T("Updates download quietly. Your mail stays on this PC."), 13, Ui.Muted),
            text,
            new ScrollViewer { Content = notes, MaxHeight = 180 },
            progress, check, restart, Ui.Button(Torterix.Core.Localization.T("Close"), dialog.Close));
        await dialog.ShowDialog(this);
    }

    /// <summary>
    /// Readiness is verified twice: once before anything is stopped, and again after the operation
    /// lock is held and state is saved.
    /// </summary>
    private async Task InstallUpdate()
    {
        if (updates == null) throw new InvalidOperationException(Torterix.Core.Localization.T("Check for an update first."));
        await updates.VerifyReady(lifetime.Token);
        var install = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        // A native-install.json marker must sit in the install directory, or the update is refused
        // before anything is quiesced.
        if (!File.Exists(Path.Combine(install, "native-install.json")))
            throw new InvalidOperationException(Torterix.Core.Localization.T("Run the native Windows installer once to enable background replacement. The installer keeps your mail profile."));
        // quiescing blocks new announcements and verification code work while the app shuts down
        // for the update.
        quiescing = true;
        var acquired = false;
        status.Text = Torterix.Core.Localization.T("Hold on, we're updating your app. Saving drafts and finishing outgoing mail…");
        try
        {
            // Iterates over a copy of the draft flushers, so the loop does not read the live
            // collection while flushers run.
            foreach (var save in draftFlushers.Values.ToList()) save();
            syncCancel?.Cancel();
            await StopListening();
            // Waits for the shared operation lock. acquired records whether the finally block owes
            // a Release.
            await operation.WaitAsync();
            acquired = true;
            vault.Save(accounts);
            store.Settings = settings;
            await updates.VerifyReady(lifetime.Token);
            engine.CloseConnections();
            MailStore.ClearPools();
            var verified = updates.ReadyFile;
            // Double quotes are refused because the profile path is wrapped in quotes in the
            // updater arguments, and the install path is passed bare after /D=.
            if (install.Contains('"') || profile.Contains('"'))
                throw new InvalidOperationException(Torterix.Core.Localization.T("Invalid update directory."));
            // Passes the current process id and the profile path to the verified installer file.
            if (Process.Start(new ProcessStartInfo(verified) { UseShellExecute = false,
                    Arguments = $"/S /UPDATED=1 /PID={Environment.ProcessId} /PROFILE=\"{profile}\" /D={install}" }) == null)
                throw new IOException(Torterix.Core.Localization.T("Windows could not start the updater."));
        }
        catch
        {
            // Any failure before the updater starts undoes quiescing and the paused watch,
            // restarts listening and rethrows, so the caller can show the error.
            quiescing = false;
            watchPaused = false;
            StartListening();
            throw;
        }
        finally
        {
            if (acquired) operation.Release();
        }
        // The window closes only after the updater process has started.
        await CloseSafely();
    }

    private void VerificationInboxDownloaded(MailAccount account, IReadOnlyList<string> ids)
    {
        // Captures the account's synced flag, the profile generation and the code epoch now. The
        // posted work can then detect a profile switch or epoch change that happened in between.
        var warm = store.GetState<bool>("synced:" + account.Id);
        var generation = profileGeneration;
        var epoch = codeEpoch;
        // At most 100 ids per arrival are kept, copied into an array that later changes to the
        // caller's list cannot affect.
        var copy = ids.Take(100).ToArray();
        Dispatcher.UIThread.Post(() =>
        {
            if (generation != profileGeneration || epoch != codeEpoch || quiescing || lifetime.IsCancellationRequested || !settings.VerificationCodeCourier) return;
            // The queue holds at most 50 batches. When full, the oldest batch is dropped to make
            // room.
            if (codeArrivals.Count >= 50) codeArrivals.Dequeue();
            codeArrivals.Enqueue(new(account, copy, warm, generation, epoch));
            if (!codeWorkerRunning)
            {
                // The token source is created once, linked to the window's lifetime, and reused
                // for later workers.
                codeCancellation ??= CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                codeWorker = ProcessVerificationArrivals(codeCancellation.Token);
            }
        });
    }

    /// <summary>
    /// Setting codeWorkerRunning happens before the first await, so it is already true when this
    /// call returns to the poster. Later posts then only enqueue. The loop ends when the queue is
    /// empty or the token is cancelled.
    /// </summary>
    private async Task ProcessVerificationArrivals(CancellationToken token)
    {
        codeWorkerRunning = true;
        try
        {
            while (codeArrivals.TryDequeue(out var batch) && !token.IsCancellationRequested)
            {
                // Stale or disabled batches are skipped before the background extraction and again
                // after it, because the profile, epoch or settings may change while Task.Run is
                // working.
                if (batch.Generation != profileGeneration || batch.Epoch != codeEpoch || quiescing || !settings.VerificationCodeCourier) continue;
                var notices = await Task.Run(() => new VerificationCodeService(store).Arrivals(
                    batch.Account, batch.Ids, batch.PreviouslySynced, DateTimeOffset.UtcNow, token), token);
                if (batch.Generation != profileGeneration || batch.Epoch != codeEpoch || quiescing || token.IsCancellationRequested) continue;
                foreach (var notice in notices) QueueVerificationCode(notice);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception error) { DiagnosticLog.Event("verification-courier.failed", error: error); }
        finally { codeWorkerRunning = false; }
    }

    /// <summary>
    /// Code notices are allowed only when the courier is on, the app is neither quiescing nor
    /// shutting down, the current local time is outside quiet hours, and the privateCodeDesktop
    /// delegate returns true.
    /// </summary>
    private bool CodeNoticesAllowed => settings.VerificationCodeCourier && !quiescing && !lifetime.IsCancellationRequested
        && !CreativeCatalog.QuietAt(settings, TimeOnly.FromDateTime(DateTime.Now)) && privateCodeDesktop.Invoke();
}
