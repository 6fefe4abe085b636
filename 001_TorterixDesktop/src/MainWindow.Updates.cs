/*
 * Drives the window's update and verification-code paths, plus two scripted QA runs. RunTrialQa
 * configures access, membership, settings and a local mailbox, then steps a fixture server through
 * trial, expiry, sign-in, payment, owner grant and revoke. It asserts window state at each step,
 * writes a JSON report and exits the process. StartUpdates wires a status handler and a 30-minute
 * check timer, MaybeAnnounceUpdate decides when the announcement dialog may appear, and
 * InstallUpdate saves state under the shared operation lock before launching the platform updater
 * and closing. Verification-code batches are posted to the UI thread into a bounded queue drained
 * by a single worker, and profileGeneration and codeEpoch are compared to drop stale batches.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System.Diagnostics;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// One queued batch of downloaded message ids. Generation and Epoch copy profileGeneration and
    /// codeEpoch when the download is reported, so the worker can discard a batch once either value
    /// has moved on.
    /// </summary>
    record CodeArrival(Torterix.Core.MailAccount Account, IReadOnlyList<string> Ids, bool PreviouslySynced, int Generation, int Epoch);

    /// <summary>
    /// Passing assertions collect in checks, and the first failure throws. Either way
    /// trial-ui-report.json is written and the process exits with 0 on success or 1 on failure, so
    /// this method never returns normally.
    /// </summary>
    internal async Task RunTrialQa()
    {
        var checks = new List<string>(); var images = new List<string>();
        // A failed check throws with its own text, which the outer catch writes into the report's
        // error field; passed checks keep their order.
        void Assert(bool condition, string check)
        {
            if (!condition) throw new InvalidOperationException(check);
            checks.Add(check);
        }
        async Task Eventually(Func<bool> condition, string check)
        {
            // Polls up to 100 times at 50 ms, about five seconds, then asserts once more, so a
            // condition that never becomes true fails with the check text.
            for (var attempt = 0; attempt < 100 && !condition(); attempt++) await Task.Delay(50);
            Assert(condition(), check);
        }
        async Task capture(Window window, string name)
        {
            // Yielding at Background priority lets pending layout and render work run before the
            // snapshot is taken.
            await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
            // Each dimension is clamped to at least 1 pixel, so a window reporting 0 by 0 bounds
            // still renders into a 1 by 1 bitmap.
            var size = new PixelSize(Math.Max(1, (int)window.Bounds.Width), Math.Max(1, (int)window.Bounds.Height));
            using var bitmap = new RenderTargetBitmap(size);
            bitmap.Render(window);
            var file = Path.Combine(profile, name + ".png");
            bitmap.Save(file);
            images.Add(file);
        }
        // Returns the window's current InstallationProblem each time it is invoked, so the engine
        // policy set below tracks the live access state rather than a snapshot.
        string? NetworkAccessProblem() => InstallationProblem;
        try
        {
            // The fixture path is the argument that follows --fixture. Without the flag the run
            // fails at once and reports through the catch below.
            int fixture = System.Array.IndexOf(Program.Args, "--fixture");
            if (fixture < 0) throw new ArgumentException("An isolated fixture is required.");
            var f = Torterix.Core.Json.Read<Dictionary<string, string>>(System.IO.File.ReadAllText(Program.Args[fixture + 1]));
            using var helper = new System.Net.Http.HttpClient();
            // Every helper request carries the key read from the fixture's credential file.
            helper.DefaultRequestHeaders.Add("X-Fixture-Key", System.IO.File.ReadAllText(f["credentialFile"]));
            // Posts an empty body to launcherUrl/path and parses the reply as name-to-number
            // pairs. The same helper serves every step below, from stats reads to advance, paid,
            // owner-grant and owner-revoke.
            async Task<Dictionary<string, long>> Stats(string path)
            {
                var response = await helper.PostAsync(f["launcherUrl"] + "/" + path, null);
                return Torterix.Core.Json.Read<Dictionary<string, long>>(await response.Content.ReadAsStringAsync());
            }
            var otaOptions = new Torterix.Core.OperationsClientOptions(f["operationsEndpoint"], f["publicKey"], "beta", true);
            // The current client uses the same operations options with TrialRequired switched off;
            // only the older-version instance keeps otaOptions unchanged.
            var options = otaOptions with { TrialRequired = false };
            var memberOptions = new Torterix.Core.AfterDarkOptions(f["licensingEndpoint"], new Dictionary<string, string> { ["fixture"] = f["publicKey"] }, "after-dark-1");
            // Clock returns installationAccess.TrialEndsAt, so every component given this clock
            // treats the trial end as the current time.
            var root = Path.Combine(profile, "activation"); long Clock() => installationAccess!.TrialEndsAt!.Value;
            // An instance with an older version string and the original options is checked against
            // the same root and device hash first. It must report 30 trial days, and it is
            // disposed before the current instance opens that root.
            using (var previous = new Torterix.Core.InstallationAccess(root, "0.12.84", otaOptions, null, true, f["deviceHash"], Clock))
            {
                await previous.Check(false, CancellationToken.None, true);
                Assert(previous.TrialDaysRemaining == 30, "An older client has a signed, unexpired device trial");
            }
            // The replacement instance shares its root and device hash with the older one, and it
            // is the instance Clock and the later checks read.
            installationAccess = new Torterix.Core.InstallationAccess(root, AppVersion, options, null, true, f["deviceHash"], Clock);
            membership = new Torterix.Core.MembershipClient(profile, root, memberOptions, Clock, null, true);
            engine.NetworkAccessPolicy = NetworkAccessProblem;
            // Automatic checks, startup checks, live listening, automatic updates, auto mark-read
            // and sound are off, so none of them start on their own during the scripted steps.
            settings = new Torterix.Core.UserSettings { Offline = false, AutoCheck = false, CheckOnStartup = false, LiveListening = false, AutomaticUpdates = false, AutoMarkRead = false, Sound = false, SetupComplete = true };
            store.Settings = settings;
            // A local-only account with one Inbox folder and one stored message gives the expiry
            // checks real mail to read back.
            var account = new Torterix.Core.MailAccount { Id = "fictional-trial", Name = "Trial fixture", Email = "reader@example.invalid", LocalOnly = true };
            accounts = [account]; vault.Save(accounts);
            store.SaveFolders(account.Id, [new Torterix.Core.MailFolder(account.Id, "INBOX", "Inbox", "inbox", 0)]);
            using (var saved = Torterix.Core.MailEngine.Compose(account, account.Email, "Your saved letter stays here", "This fictional message remains readable after trial expiry.", [])) {
                using var data = new MemoryStream(); saved.WriteTo(data);
                store.SaveMessage(account, "INBOX", 1, "trial", saved, data.ToArray(), true, false);
            }
            ShowWorkspace();
            await CheckInstallation(true);
            // The first check must land on Free with 30 trial days left, no access problem and no
            // subscription features.
            Assert(installationAccess.TrialEndsAt.HasValue && installationAccess.TrialDaysRemaining == 30 && InstallationProblem == null && !HasSubscriptionFeatures && MembershipView.Mode == "free",
                "An unpaid customer with all 30 trial days left moves straight to Free with normal mail");
            var stats = await Stats("stats");
            Assert(stats["accounts"] == 0, "No TORTERIX account is needed for Free");
            await capture(this, "trial-workspace-active");
            // The dialog task is kept and awaited only after Close, because awaiting it first
            // would block until the modal is dismissed.
            Task opening = MembershipDialog(null);
            await Eventually(() => membershipDialog?.Content is ScrollViewer, "Trial membership page opens");
            await capture(membershipDialog!, "trial-membership-active");
            membershipDialog!.Close(); await opening;
            // After the advance call, the same check must show zero days left while
            // InstallationProblem stays null.
            await Stats("advance");
            await CheckInstallation(true);
            Assert(InstallationProblem == null && installationAccess.TrialDaysRemaining == 0 && !HasSubscriptionFeatures, "An expired historical trial leaves normal mail available");
            Assert(membershipDialog == null, "Trial expiry does not open a purchase prompt");
            // Exactly one stored message must remain, and its body must still contain the saved
            // text.
            Assert(store.Count == 1 && store.Message(store.Rows(account.Id, "INBOX").Single().Id).TextBody.Contains("remains readable"), "Downloaded mail stays readable after expiry");
            Assert(engine.NetworkAccessPolicy?.Invoke() == null, "The production network policy permits Free mail after the old expiry");
            using (var held = Torterix.Core.MailEngine.Compose(account, account.Email, "Saved queued letter", "Keep this outgoing letter intact.", [])) {
                using var data = new MemoryStream(); held.WriteTo(data);
                // The item is queued in prepared status and no send is triggered, so the final
                // outbox check can confirm it is unchanged.
                store.Queue(new Torterix.Core.Outgoing("trial-held", account.Id, data.ToArray(), "prepared", ""));
                Assert(store.Outbox().Single().Status == "prepared", "The existing queued letter is preserved without sending real mail");
            }
            var flow = await membership.RequestCode("trial@example.invalid", CancellationToken.None);
            // The verification code is read from the fixture's code file, not from a mailbox.
            await membership.VerifyCode(flow, System.IO.File.ReadAllText(f["codeFile"]), false, CancellationToken.None);
            Assert(membership.SignedIn && !HasSubscriptionFeatures && InstallationProblem == null, "A verified unpaid account stays on Free");
            stats = await Stats("stats");
            Assert(stats["checkouts"] == 0, "No checkout or charge is created by account sign-in");
            var offer = await membership.Billing(CancellationToken.None);
            // Amount is in minor units: 4500 with currency usd and interval year means 45.00 per
            // year.
            Assert(offer.Ready && offer.Amount == 4500 && offer.Currency == "usd" && offer.Interval == "year", "The native membership page uses the server's exact USD45 annual offer");
            var open = await membership.OpenBilling(false, CancellationToken.None, "standard");
            // Only the returned host is checked, and Paid must still be false until the fixture
            // reports payment.
            Assert(open.Host == "checkout.stripe.com" && !membership.Paid, "Opening checkout alone grants no licence; no real checkout was launched");
            await Stats("paid");
            await RefreshMembership(true);
            await CheckInstallation(true);
            Assert(membership.Paid && HasSubscriptionFeatures && InstallationProblem == null, "Confirmed payment unlocks membership features");
            opening = MembershipDialog(null);
            await Eventually(() => membershipDialog?.Content is ScrollViewer, "Paid membership page opens");
            await capture(membershipDialog!, "trial-membership-paid");
            membershipDialog!.Close(); await opening;
            // Disposing and recreating the client over the same profile and root shows whether the
            // paid state is read back from storage rather than held in memory.
            membership.Dispose();
            membership = new Torterix.Core.MembershipClient(profile, root, memberOptions, Clock, null, true);
            Assert(membership.Paid, "A verified paid lease survives app restart in Windows-protected storage");
            await Stats("owner-grant");
            await RefreshMembership(true);
            // An owner grant is recognised by OwnerGranted being set, PaidUntil being 0 and
            // LicenceUntil lying after the current clock.
            Assert(membership.Paid && membership.State.OwnerGranted && membership.State.PaidUntil == 0 && membership.State.LicenceUntil > Clock(),
                "Owner activation grants a signed licence without recording a payment");
            opening = MembershipDialog(null);
            await Eventually(() => membershipDialog?.Content is ScrollViewer, "Owner-activated licence page opens");
            await capture(membershipDialog!, "trial-owner-activated");
            membershipDialog!.Close(); await opening;
            await Stats("owner-revoke");
            await RefreshMembership(true);
            Assert(!HasSubscriptionFeatures && InstallationProblem == null, "Revoking the grant returns the mailbox to Free");
            // The paid state is set again before the reinstall check and the final dashboard
            // counts.
            await Stats("paid");
            await RefreshMembership(true);
            // A second installation in a separate directory, with the same device hash and
            // TrialRequired off, must register no trial and report no problem.
            using (var reinstalled = new Torterix.Core.InstallationAccess(Path.Combine(profile, "reinstalled-activation"), AppVersion, options, null, true, f["deviceHash"], Clock))
            {
                await reinstalled.Check(false, CancellationToken.None, true);
                Assert(reinstalled.TrialEndsAt == null && reinstalled.Problem == null, "A new Free installation identity registers no trial");
            }
            var dashboard = await Stats("stats");
            // The dashboard must show exactly one trial device, one verified account and one
            // checkout for the whole run.
            Assert(dashboard["trialDevices"] == 1 && dashboard["accounts"] == 1 && dashboard["checkouts"] == 1, "End-to-end fixture uses one device trial, one verified account and one simulated checkout");
            Assert(store.Count == 1 && store.Outbox().Single().Status == "prepared", "Trial and activation QA preserves local mail and held Outbox without sending real email");
            File.WriteAllText(Path.Combine(profile, "trial-ui-report.json"), Torterix.Core.Json.Write(new
            {
                ok = true, checks, images, freeAfterExpiry = true, purchasePrompt = false, reinstalledTrial = false, realCheckout = false, realEmail = false
            }));
            // Exiting here means the report just written is the last thing the run produces.
            Environment.Exit(0);
        }
        catch (Exception error)
        {
            File.WriteAllText(Path.Combine(profile, "trial-ui-report.json"), Torterix.Core.Json.Write(new { ok = false, checks, images, error = error.ToString() }));
            Environment.Exit(1);
        }
    }

    /// <summary>
    /// Sets up an offline window whose compose window holds unsaved subject and body text, then
    /// writes uninstall-ready.json. Unlike the trial run, it does not exit.
    /// </summary>
    async Task RunUninstallShutdownQa()
    {
        var account = new Torterix.Core.MailAccount { Id = "uninstall-fixture", Email = "writer@example.invalid", Name = "Uninstall fixture" };
        accounts = [account]; vault.Save(accounts);
        settings = new Torterix.Core.UserSettings { Offline = true, AutoCheck = false, CheckOnStartup = false, LiveListening = false, AutomaticUpdates = false, Sound = false, SetupComplete = true };
        store.Settings = settings; ShowWorkspace(); InitializeDesktop(); Compose();
        // The short delay gives the compose window time to open before its visual tree is
        // searched.
        await Task.Delay(150);
        // The compose window is taken to be the last owned window. Single throws if either
        // placeholder is missing or appears twice.
        var controls = OwnedWindows.Last().GetVisualDescendants().OfType<TextBox>().ToList();
        controls.Single(t => t.PlaceholderText == "Subject").Text = "Uninstall keeps the unsaved draft";
        controls.Single(t => t.PlaceholderText == "Write your message…").Text = "Keep these unsaved words when preparing to uninstall.";
        File.WriteAllText(Path.Combine(profile, "uninstall-ready.json"), Torterix.Core.Json.Write(new { ok = true, opened = false, draftFocused = false }));
    }

    /// <summary>
    /// Opens the announcement only when it is not already shown and the app is not quiescing. The
    /// main window must be visible, not minimised and free of visible owned windows, the version
    /// must not be in announcedUpdates, and UpdateAnnouncements.Due must agree.
    /// </summary>
    void MaybeAnnounceUpdate()
    {
        var marketingRelease = updates?.Available;
        if (quiescing || marketingRelease == null || updateAnnouncement != null || !IsVisible || WindowState == WindowState.Minimized ||
            OwnedWindows.Any(w => w.IsVisible) || announcedUpdates.Contains(marketingRelease.Version) ||
            !Torterix.Core.UpdateAnnouncements.Due(marketingRelease, Version.Parse(AppVersion), settings, DateTimeOffset.UtcNow)) return;
        // The version is recorded before the dialog opens, so a later Activated or status event
        // cannot announce the same version again.
        announcedUpdates.Add(marketingRelease.Version);
        // The returned task is discarded because it completes only when the modal closes.
        _ = ShowUpdateAnnouncement(marketingRelease);
    }

    internal async Task ShowUpdateAnnouncement(Torterix.Core.NativeRelease release)
    {
        // A second call brings the open announcement forward instead of building another.
        if (updateAnnouncement != null) { updateAnnouncement.Activate(); return; }
        var dialog = updateAnnouncement = Dialog(Torterix.Core.Localization.T("A fresh TORTERIX is ready"), 610, 610, false);
        dialog.MinWidth = 480; FitCreativeWindow(dialog, 610, 610);
        // The announcement's state and handlers live in UpdatePromptDialog.
        var session = new UpdatePromptDialog { Host = this, release = release, dialog = dialog };
        var panel = new StackPanel { Margin = new Thickness(30, 24), Spacing = 16 };
        panel.Children.Add(new Border { Width = 58, Height = 58, CornerRadius = new CornerRadius(16), Background = Ui.Pale, HorizontalAlignment = HorizontalAlignment.Left, Child = Ui.Icon("download", 28, Ui.Blue) });
        panel.Children.Add(Ui.Text(Torterix.Core.Localization.T("A little newer. A little better."), 27));
        panel.Children.Add(Ui.Text(Torterix.Core.Localization.Format("TORTERIX {0} → {1}", AppVersion, release.Version), 13, Ui.Muted));
        panel.Children.Add(Ui.Text(Torterix.Core.Localization.T("WHAT’S NEW"), 10, Ui.Blue));
        var notes = Ui.Text(Torterix.Core.UpdateAnnouncements.Notes(release), 14); notes.TextWrapping = TextWrapping.Wrap;
        panel.Children.Add(new Border { Padding = new Thickness(18), Background = Ui.Pale, CornerRadius = new CornerRadius(10), Child = new ScrollViewer { MaxHeight = 240, Content = notes } });
        var detail = session.detail = Ui.Text(Torterix.Core.Localization.T("Keep working while the update downloads. Update now saves your drafts and restarts TORTERIX when it is ready."), 12, Ui.Muted);
        detail.TextWrapping = TextWrapping.Wrap; panel.Children.Add(detail);
        session.progress = new ProgressBar { Height = 6, Minimum = 0, Maximum = 100, IsVisible = false }; panel.Children.Add(session.progress);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Right };
        session.later = Ui.Button(Torterix.Core.Localization.T("Later"), session.DeferAndClose, false);
        session.now = Ui.Button(Torterix.Core.Localization.T("Update now"), session.StartInstall, true);
        actions.Children.Add(session.later); actions.Children.Add(session.now); panel.Children.Add(actions); dialog.Content = panel;
        // Handlers are attached before ShowDialog, so progress and close handling are wired for
        // the whole time the modal is open. If updates is null, no status handler is attached.
        if (updates != null) updates.Changed += session.OnUpdateStatusChanged;
        dialog.Closing += session.OnDialogClosing;
        dialog.Closed += session.OnDialogClosed;
        await dialog.ShowDialog(this);
    }

    void StartUpdates()
    {
        // A second call returns at once, so the handlers and timer are attached only once.
        if (updates != null) return;
        // The update verification key is read from a PEM file beside the executable, and
        // File.ReadAllText throws if that file is missing.
        var self = Path.Combine(AppContext.BaseDirectory, "update-public-key.pem");
        updates = new Torterix.Core.NativeUpdates(profile, Version.Parse(AppVersion), File.ReadAllText(self));
        // The handler posts its work to the dispatcher before it touches status or opens dialogs.
        updates.Changed += state => Dispatcher.UIThread.Post(() => {
            if (state.Stage is "downloading" or "verifying" or "ready")
                status.Text = state.Stage == "ready" ? Torterix.Core.Localization.T("TORTERIX update ready — Help → Check for updates to restart.") : $"{state.Detail} {state.Percent}%";
            if (state.Stage is "available" or "ready") MaybeAnnounceUpdate();
        });
        Activated += (_, _) => MaybeAnnounceUpdate();
        updateTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(30) };
        // Each tick is skipped while offline. AutomaticUpdates is read on every tick, so a changed
        // setting applies at the next check.
        updateTimer.Tick += (_, _) => { if (!settings.Offline) updates.Check(settings.AutomaticUpdates, lifetime.Token); };
        updateTimer.Start();
        // The first check runs immediately instead of waiting 30 minutes.
        if (!settings.Offline) updates.Check(settings.AutomaticUpdates, lifetime.Token);
    }

    async Task UpdateDialog()
    {
        // Starting updates here lets the null-forgiving subscription below rely on updates being
        // set.
        if (updates == null) StartUpdates();
        var dialog = Dialog(Torterix.Core.Localization.T("TORTERIX updates"), 600, 570, true);
        // The dialog's state and handlers live in UpdateStatusDialog.
        var session = new UpdateStatusDialog { Host = this, dialog = dialog };
        session.notes = Ui.Text("", 13, Ui.Muted); session.notes.TextWrapping = TextWrapping.Wrap;
        session.text = Ui.Text("", 14); session.text.TextWrapping = TextWrapping.Wrap;
        session.progress = new ProgressBar { Minimum = 0, Maximum = 100, Height = 8 };
        session.restart = Ui.Button(Torterix.Core.Localization.T("Restart & update"), session.StartRestartInstall, true);
        session.check = Ui.Button(Torterix.Core.Localization.T("Check for updates"), session.CheckForUpdates, false);
        updates!.Changed += session.OnStatusChanged;
        // The present status is applied before showing, so the dialog does not stay blank until
        // the next change.
        session.ApplyStatus(updates.Status);
        dialog.Closed += session.OnDialogClosed;
        dialog.Content = Ui.Column(Ui.Text(Torterix.Core.Localization.Format("TORTERIX {0}", AppVersion), 25), Ui.Text(Torterix.Core.Localization.T("Updates download quietly. Your mail stays on this PC."), 13, Ui.Muted), session.text, new ScrollViewer { Content = session.notes, MaxHeight = 180 }, session.progress, session.check, session.restart, Ui.Button(Torterix.Core.Localization.T("Close"), session.CloseDialog, false));
        await dialog.ShowDialog(this);
    }

    async Task InstallUpdate()
    {
        if (updates == null) throw new InvalidOperationException(Torterix.Core.Localization.T("Check for an update first."));
        // The package is verified before anything is paused, so a bad package fails without
        // stopping mail. It is verified again once the lock is held.
        await updates.VerifyReady(lifetime.Token);
        var install = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        // Outside macOS, the native-install.json marker must sit in the install directory;
        // otherwise the method throws before anything is quiesced.
        if (!OperatingSystem.IsMacOS() && !File.Exists(Path.Combine(install, "native-install.json"))) throw new InvalidOperationException(Torterix.Core.Localization.T("Run the native Windows installer once to enable background replacement. The installer keeps your mail profile."));
        // Persist accounts, settings and drafts before the updater is started.
        quiescing = true; var acquired = false; status.Text = Torterix.Core.Localization.T("Hold on, we're updating your app. Saving drafts and finishing outgoing mail…");
        try {
            // Flushers are copied to a list first, so a flusher that changes draftFlushers does
            // not break the enumeration.
            foreach (var flush in draftFlushers.Values.ToList()) flush();
            syncCancel?.Cancel(); await StopListening();
            // Explicitly acquire the same per-profile exclusion used by normal mail,
            // code and startup work; a cancelled sync may have made the token fire
            // before its cooperative helper reaches the SMTP/IMAP release.
            await operation.WaitAsync(CancellationToken.None); acquired = true;
            // Accounts and settings are saved only after the operation lock is held, so no other
            // mail operation runs alongside the final save.
            vault.Save(accounts);
            store.Settings = settings;
            // A second verification under the lock confirms the package is still ready just before
            // launch.
            await updates.VerifyReady(lifetime.Token);
            // Engine connections and store pools are closed after the last save, so none remain
            // open when the updater starts.
            engine.CloseConnections();
            Torterix.Core.MailStore.ClearPools();
            var updater = updates.ReadyFile;
            // Both paths are embedded in quoted command-line text, so a double quote in either
            // would end the quoting early.
            if (install.Contains('"') || profile.Contains('"')) throw new InvalidOperationException(Torterix.Core.Localization.T("Invalid update directory."));
            // The Windows-style launch passes a silent flag, this process id, the quoted profile
            // and the install directory. On macOS the placeholder open command is replaced by
            // MacUpdateCoordinator.Prepare on the next line.
            var startInfo = OperatingSystem.IsMacOS() ? new ProcessStartInfo("/usr/bin/open") { UseShellExecute = false }
                : new ProcessStartInfo(updater) { UseShellExecute = false, Arguments = $"/S /UPDATED=1 /PID={Environment.ProcessId} /PROFILE=\"{profile}\" /D={install}" };
            if (OperatingSystem.IsMacOS()) startInfo = MacUpdateCoordinator.Prepare(profile, updater, updates.Available!);
            // In QA a hook decides instead of starting a real process, and a false result is
            // treated as a launch failure.
            if (Program.IsQa && updateLaunchForQa != null) { if (!updateLaunchForQa(startInfo)) throw new IOException("The QA updater launch was rejected."); }
            else if (Process.Start(startInfo) == null) throw new IOException(Torterix.Core.Localization.T("Windows could not start the updater."));
        }
        catch { quiescing = false; watchPaused = false; StartListening(); throw; }
        finally { if (acquired) operation.Release(); }
        // Keep this outside the try so a close failure cannot re-enable old sync:
        // the updater has already started and we must still try to close TORTERIX.
        await CloseSafely();
    }

    /// <summary>
    /// Captures warm state, generation and epoch when the download is reported and copies at most
    /// the first 100 ids. Queue and worker changes are then posted to the UI thread.
    /// </summary>
    void VerificationInboxDownloaded(Torterix.Core.MailAccount account, IReadOnlyList<string> ids)
    {
        bool warm = store.GetState<bool>($"synced:{account.Id}");
        int generation = profileGeneration, epoch = codeEpoch;
        // The worker must be restarted by this event when it is not running.
        string[] copy = ids.Take(100).ToArray();
        Dispatcher.UIThread.Post(() => {
            // The batch is dropped if the profile or code epoch changed, the app is quiescing or
            // shutting down, or the courier setting is off by the time the post runs.
            if (generation != profileGeneration || epoch != codeEpoch || quiescing || lifetime.IsCancellationRequested || !settings.VerificationCodeCourier) return;
            // The queue is capped at 50: with 50 waiting, the oldest batch is dropped to make room
            // for the new one.
            if (codeArrivals.Count >= 50) codeArrivals.Dequeue();
            codeArrivals.Enqueue(new(account, copy, warm, generation, epoch));
            if (!codeWorkerRunning)
            {
                // An existing cancellation source linked to the app lifetime is reused, so
                // cancelling the lifetime also stops the worker.
                codeCancellation ??= CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                codeWorker = ProcessVerificationArrivals(codeCancellation.Token);
            }
        });
    }

    async Task ProcessVerificationArrivals(CancellationToken token)
    {
        // The flag is set before the first await, so an arrival posted meanwhile sees a running
        // worker and does not start a second one.
        codeWorkerRunning = true;
        try
        {
            try {
                // The loop ends when the queue empties or cancellation is requested. Batches left
                // behind wait for the next arrival to restart the worker.
                while (codeArrivals.TryDequeue(out var batch) && !token.IsCancellationRequested)
                {
                    // Stale batches are skipped before any scan work is done.
                    if (batch.Generation != profileGeneration || batch.Epoch != codeEpoch || quiescing || !settings.VerificationCodeCourier) continue;
                    // The scan runs on the thread pool, and the continuation resumes on the
                    // context that started the worker before notices are queued.
                    var arrivals = await Task.Run(() => new Torterix.Core.VerificationCodeService(store)
                        .Arrivals(batch.Account, batch.Ids, batch.PreviouslySynced, DateTimeOffset.UtcNow, token), token);
                    // The same staleness checks are repeated because the profile, epoch or
                    // shutdown state can change while the scan runs.
                    if (batch.Generation != profileGeneration || batch.Epoch != codeEpoch || quiescing || token.IsCancellationRequested) { continue; }
                    foreach (var notice in arrivals) QueueVerificationCode(notice);
                }
            } catch (OperationCanceledException) {} catch (Exception error) { Torterix.Core.DiagnosticLog.Event("verification-courier.failed", null, null, null, error); }
        }
        finally { codeWorkerRunning = false; }
    }
}
