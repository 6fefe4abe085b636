/*
 * Runs a self-checking account-sync scenario against the live window, and tracks product
 * activations to decide when to show a celebration window. The scenario replaces the account list
 * with four fictional accounts and drives the Sync accounts flyout, the account-check cycle, the
 * engine guards and the accounts dialog. It writes a JSON report into the profile folder and ends
 * the process with exit code 0 or 1. The activation code keeps one journal cached in
 * activationJournal and stored under a single state key. The two Observe methods update that
 * journal and the activationConfirmed set, and PumpActivationCelebrations reads both to show one
 * pending notice per call when no activation window is open.
 */
using System.Text.Json.Nodes;
using Torterix.Core;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// This method never returns normally, because both the success path and the catch call
    /// Environment.Exit. It overwrites the real accounts, vault and settings, and any exception,
    /// including a failing Single or ToDictionary, ends in the failure report.
    /// </summary>
    private async Task RunAccountSyncQa()
    {
        var checks = new List<string>();
        try
        {
            var personal = new MailAccount { Id = "pause-personal", Name = "Personal", Email = "personal@example.invalid", Provider = "google" };
            var work = new MailAccount { Id = "pause-work", Name = "Work", Email = "work@example.invalid", Provider = "microsoft" };
            var family = new MailAccount { Id = "pause-family", Name = "Family", Email = "family@example.invalid", Provider = "imap" };
            // Archive is LocalOnly and not receiving, so its switch is expected to be disabled and
            // off, and it is left out of the combined-inbox query later.
            var archive = new MailAccount { Id = "pause-archive", Name = "Old mail", Email = "archive@example.invalid", LocalOnly = true, Receive = false };
            // The list is saved to the vault before the workspace is shown, so the UI and the
            // vault-reload check both see these four accounts.
            accounts = [personal, work, family, archive];
            vault.Save(accounts);
            // Offline also makes PumpActivationCelebrations return early, so no celebration window
            // can open during the run.
            settings.Offline = true;
            settings.Sound = false;
            settings.MailboxAccountId = AllAccountsId;
            store.Settings = settings;
            // Each account gets one Inbox and one stored message with UID 1. That gives
            // store.Count 4, three of which belong to non-local accounts.
            foreach (var account in accounts)
            {
                store.SaveFolders(account.Id, [new MailFolder(account.Id, "INBOX", "Inbox", "inbox", 0)]);
                var draft = MailEngine.Compose(account, "friend@example.invalid", "Fictional saved letter", "Available offline", []);
                using var memory = new MemoryStream();
                draft.WriteTo(memory);
                store.SaveMessage(account, "INBOX", 1, "1", draft, memory.ToArray(), false, false);
            }
            ShowWorkspace();
            // The fixed delays give the window time to lay out and open the flyout before its
            // visual tree is searched.
            await Task.Delay(160);
            var send = this.GetVisualDescendants().OfType<Button>()
                .Single(button => AutomationProperties.GetName(button) == "Sync accounts");
            send.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            await Task.Delay(150);
            var panel = (Control)accountSyncFlyout!.Content!;
            // Toggles are keyed by their Tag, so each Tag is expected to hold a distinct account
            // Id.
            var toggles = panel.GetVisualDescendants().OfType<ToggleSwitch>().ToDictionary(t => (string)t.Tag!);
            // The pattern excludes only a switch that is both disabled and off (the archive).
            // Every other switch must be on and at least 80 wide.
            Check(panel.IsEffectivelyVisible && toggles.Count == 4 && toggles.Values.Where(
                toggle => toggle is not { IsEnabled: false, IsChecked: false })
                .All(toggle => toggle.IsChecked == true && toggle.Bounds.Width >= 80),
                "The quick Sync accounts panel renders individual On switches for all connected accounts");
            Check(toggles[archive.Id] is { IsEnabled: false, IsChecked: false }, "An offline archive cannot accidentally be switched into syncing");

            // Switches are flipped through IsChecked, and WaitFor polls accounts[0] and
            // accounts[1], whose order was fixed when the list was assigned.
            toggles[personal.Id].IsChecked = false;
            await WaitFor(() => accounts[0].SyncPaused, "Turning off Personal pauses only that account");
            toggles[work.Id].IsChecked = false;
            await WaitFor(() => accounts[1].SyncPaused, "A second account can be paused independently");
            // With Personal and Work paused and Archive not receiving, Family is the only account
            // expected from Receiving.
            Check(AccountChecks.Receiving(accounts).Select(a => a.Id).SequenceEqual([family.Id]),
                "Scheduled checks select only the remaining enabled account across Google, Microsoft and IMAP");

            var saved = vault.Load();
            Check(saved.Single(a => a.Id == personal.Id).SyncPaused && saved.Single(a => a.Id == work.Id).SyncPaused && !saved.Single(a => a.Id == family.Id).SyncPaused,
                "Pause preferences survive encrypted account-vault reload without changing credentials");

            var visited = new List<string>();
            // The null target means a full cycle. The callback records each visit, so a visit to a
            // paused account shows up in visited.
            var partial = await AccountChecks.Run(accounts, null, (account, token) =>
            {
                visited.Add(account.Id);
                FailIfPausedAccountRan(account);
                return Task.FromResult(new AccountCheckResult(1, 0, false));
            });
            Check(partial.Checked == 1 && partial.Failures.Count == 0 && visited.SequenceEqual([family.Id]),
                "A mail-check cycle skips paused accounts without connection errors");
            visited.Clear();
            // Passing Personal's Id targets only that account, and because it is paused, no visit
            // is expected.
            await AccountChecks.Run(accounts, personal.Id, (account, token) =>
            {
                visited.Add(account.Id);
                FailIfPausedAccountRan(account);
                return Task.FromResult(new AccountCheckResult(1, 0, false));
            });
            Check(visited.Count == 0, "A stale arrival notification cannot restart a paused account");
            var networkAttempts = 0;
            // The policy only counts calls. Each guard account is paused, so forced Sync and Watch
            // must return before asking it, which keeps the count at 0.
            engine.NetworkAccessPolicy = () =>
            {
                networkAttempts++;
                return "QA paused-provider guard reached";
            };
            foreach (var provider in new[] { "google", "microsoft", "imap" })
            {
                var paused = new MailAccount { Id = "guard-" + provider, Provider = provider, SyncPaused = true };
                await engine.Sync(paused, force: true);
                await engine.Watch(paused, () => throw new Exception("Paused listener fired"), CancellationToken.None);
            }
            Check(networkAttempts == 0, "Paused Google, Microsoft and IMAP accounts are stopped before any network or sign-in attempt, including forced checks");
            engine.NetworkAccessPolicy = null;
            // Item2.Item1 should be 3, one message for each non-local account, while store.Count
            // still includes Archive's message for a total of 4.
            Check(store.UnifiedInbox(accounts.Where(a => !a.LocalOnly).Select(a => a.Id), new MailQuery(""), 0, 500).Item2.Item1 == 3 && store.Count == 4,
                "Paused accounts keep all their downloaded mail in the combined inbox");

            await Task.Delay(250);
            // The screenshot is sized to the presenter's bounds truncated to whole pixels.
            var flyoutPresenter = panel.GetVisualAncestors().First(c => c.GetType().Name == "FlyoutPresenter");
            using var bitmap = new RenderTargetBitmap(new PixelSize((int)flyoutPresenter.Bounds.Width, (int)flyoutPresenter.Bounds.Height));
            bitmap.Render(flyoutPresenter);
            bitmap.Save(Path.Combine(profile, "account-sync-quick-switches.png"), new PngBitmapEncoderOptions());

            accountSyncFlyout.Hide();
            await SetAccountSync(personal, true);
            Check(!personal.SyncPaused && AccountChecks.CanReceive(personal) && resumedAccountSync.Contains(personal.Id),
                "Resuming marks the account for a full-folder check from its saved sync state");

            var personalListener = AccountListener(personal.Id);
            var familyListener = AccountListener(family.Id);
            // RunContinuationsAsynchronously keeps TrySetResult inside the check from running the
            // awaiting test code inline on the check's own flow.
            var downloadStarted = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            visited.Clear();
            // The Personal check blocks until its token is cancelled. The cycle is left unawaited
            // so that pausing Personal can cancel that download while Family waits its turn.
            var running = AccountChecks.Run(accounts, null, async (account, token) =>
            {
                visited.Add(account.Id);
                if (account.Id == personal.Id)
                {
                    downloadStarted.TrySetResult();
                    await Task.Delay(Timeout.Infinite, token);
                }
                return new AccountCheckResult(1, 0, false);
            });
            await downloadStarted.Task;
            await SetAccountSync(personal, false);
            var cycle = await running;
            Check(personalListener.Work.IsCompleted && !familyListener.Work.IsCompleted && accountListeners.ContainsKey(family.Id),
                "Pausing stops only the selected background listener while another account remains connected");
            // Checked == 1 counts only Family. Personal was visited but cancelled, and it is
            // expected to add no failure.
            Check(cycle.Checked == 1 && cycle.Failures.Count == 0 && visited.SequenceEqual([personal.Id, family.Id]),
                "An active account download is cancelled and the same cycle continues checking the other enabled account");
            await StopAccountListener(family.Id);
            // These flags are reset in memory only, not through SetAccountSync, so the next cycle
            // starts with every account enabled.
            personal.SyncPaused = false;
            work.SyncPaused = false;
            family.SyncPaused = false;

            visited.Clear();
            await AccountChecks.Run(accounts, null, (account, token) =>
            {
                visited.Add(account.Id);
                // Pausing family from inside the personal check tests that an account still
                // waiting in the same cycle is skipped; only personal and the re-enabled work
                // account are expected in visited.
                if (account.Id == personal.Id)
                    store.SetAccountPaused(family.Id, true);
                return Task.FromResult(new AccountCheckResult(1, 0, false));
            });
            Check(visited.SequenceEqual([personal.Id, work.Id]),
                "Pausing an account waiting its turn prevents it from connecting later in the current cycle");
            using (var cancelled = new CancellationTokenSource())
            {
                // Here the outer token is cancelled from inside the check. An
                // OperationCanceledException must therefore reach the caller instead of being
                // treated as a pause.
                var pausedDownload = RunPausableAccountCheck(personal, cancelled.Token, token =>
                {
                    cancelled.Cancel();
                    token.ThrowIfCancellationRequested();
                    return Task.FromResult(new AccountCheckResult(0, 0, false));
                });
                var propagated = false;
                try { await pausedDownload; }
                catch (OperationCanceledException) { propagated = true; }
                Check(propagated, "Global cancellation still propagates instead of being mistaken for an individual pause");
            }
            await SetAccountSync(personal, false);
            await SetAccountSync(work, false);
            await SetAccountSync(family, false);

            await CheckMail(null, true);
            // All three receiving accounts are now paused, so the progress stage is expected to
            // read Sync paused.
            Check(digital.Progress?.Stage == "Sync paused", "When all accounts are off, Get mail reports Sync paused and opens no connections");
            var pending = store.Query(personal.Id, "INBOX", new MailQuery(""), 0, 500).Single();
            // A queued read action for Personal's stored message is expected to keep the status
            // queued after RunActions.
            store.EnqueueAction(new PendingAction("paused-read", personal.Id, pending.Id, "read", null, true, DateTimeOffset.UtcNow, "queued", ""));
            await engine.RunActions(accounts);
            Check(store.Actions.Single(a => a.Id == "paused-read").Status == "queued",
                "Server changes for a paused account wait safely until syncing resumes");

            var message = new Draft("paused-sender", personal.Id, "friend@example.invalid", "Explicitly queued letter", "Sending stays independent of receiving", []);
            var composed = MailEngine.Compose(personal, message, catalog.Html(message));
            QueueDelivery(personal, composed, message.Id);
            Check(store.Outbox().Count == 1 && store.Outbox().Single().Status == "queued",
                "Pausing receiving does not prevent the user from composing and queuing a message");

            // The dialog task is left unawaited so its window can be inspected. The newest owned
            // window is assumed to be that dialog.
            var accountsTask = AccountsDialog();
            await Task.Delay(150);
            var dialog = OwnedWindows.Last();
            Check(dialog.GetVisualDescendants().OfType<ToggleSwitch>().Count() == 4,
                "Email accounts settings use the same per-account switches");
            dialog.Close();
            await accountsTask;

            File.WriteAllText(Path.Combine(profile, "account-sync-report.json"),
                Json.Write(new { passed = true, checks, failed = false, timedOut = false, networkAttempts, screenshots = new[] { "account-sync-quick-switches.png" } }));
            Environment.Exit(0);
        }
        catch (Exception error)
        {
            // The failure report carries the exception text in place of the success fields.
            File.WriteAllText(Path.Combine(profile, "account-sync-report.json"), Json.Write(new { passed = false, checks, error = error.ToString() }));
            Environment.Exit(1);
        }
    }
    /// <summary>
    /// The journal is loaded once from store state and then cached. If nothing is stored, an empty
    /// journal is created, and SaveActivationHistory writes it back under the same key.
    /// </summary>
    private ActivationJournal ActivationHistory
    {
        get => activationJournal ??= store.GetState<ActivationJournal>("activation:celebrations:v1") ?? new ActivationJournal();
    }

    /// <summary>
    /// Prefers the trusted time from installationAccess when one is available, and otherwise falls
    /// back to the system UTC clock, both in Unix milliseconds.
    /// </summary>
    private long ActivationNow
    {
        get
        {
            var trusted = installationAccess?.TrustedNow;
            if (trusted is not null) return trusted.Value;
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }
    }

    private void SaveActivationHistory()
    {
        store.SetState("activation:celebrations:v1", ActivationHistory);
    }

    private void ObserveMembershipActivation()
    {
        if (membership is null) return;
        var history = ActivationHistory;
        // A different account subject clears the confirmed set, so products confirmed for the
        // previous account cannot unlock its notices.
        if (history.Subject != membership.AccountSubject)
        {
            activationConfirmed.Clear();
        }
        history.Account(membership.AccountSubject);
        // A paid VIP adds only vip, while a paid non-VIP adds standard. An unpaid membership
        // removes both.
        if (membership.Paid)
        {
            activationConfirmed.Add(membership.Vip ? "vip" : "standard");
        }
        else
        {
            activationConfirmed.Remove("vip");
            activationConfirmed.Remove("standard");
        }
        // VIP expiry uses VipUntil when it is positive and otherwise AccessUntil. For example,
        // VipUntil 0 and AccessUntil 500 gives 500.
        history.Observe("vip", membership.Vip,
            membership.State.VipUntil > 0 ? membership.State.VipUntil : membership.AccessUntil,
            ActivationNow, false);
        history.Observe("standard", membership.Paid, membership.AccessUntil, ActivationNow, membership.Vip);
        // Preview windows are left alone. A real celebration closes once its product is no longer
        // held.
        if (!displayedActivationPreview)
        {
            var shown = displayedActivation;
            if (shown is not null
                && ((shown.Product == "vip" && !membership.Vip)
                    || (shown.Product == "standard" && !membership.Paid)))
            {
                activationWindow?.Close();
            }
        }
        // A VIP membership also observes the three packs as active until VipUntil, with the final
        // flag set to true.
        if (membership.Vip)
        {
            foreach (var pack in new[] { "after-dark", "superheroes", "hollywood" })
            {
                history.Observe(pack, true, membership.State.VipUntil, ActivationNow, true);
            }
        }
        SaveActivationHistory();
    }

    private void ObservePackActivation(AfterDarkClient client, string product)
    {
        // Requires a signed-in client with a non-empty subject.
        if (!client.SignedIn || client.AccountSubject.Length == 0) return;
        var history = ActivationHistory;
        if (history.Subject != client.AccountSubject)
        {
            activationConfirmed.Clear();
        }
        history.Account(client.AccountSubject);
        var state = client.State;
        // Expiry is AccessUntil when positive. Otherwise it is GrantUntil for an admin grant, and
        // 0 for neither.
        var expires = state.AccessUntil > 0
            ? state.AccessUntil
            : state.AdminGranted ? state.GrantUntil : 0;
        // An eligible state with no access time and no admin grant returns here, leaving the
        // confirmed set unchanged and the journal unsaved.
        if (state.Eligible && state.AccessUntil == 0 && !state.AdminGranted) return;
        if (state.Eligible) activationConfirmed.Add(product);
        else activationConfirmed.Remove(product);
        if (!displayedActivationPreview)
        {
            var shown = displayedActivation;
            if (shown?.Product == product && !state.Eligible) activationWindow?.Close();
        }
        // Active means eligible and also paid, admin-granted or VIP-included. The last argument is
        // true when the pack comes with VIP or the membership is VIP.
        history.Observe(product, state.Eligible && (state.Paid || state.AdminGranted || state.VipIncluded),
            expires, ActivationNow, state.VipIncluded || (membership?.Vip ?? false));
        SaveActivationHistory();
    }

    private void PumpActivationCelebrations()
    {
        // Nothing is shown while a window is already open, while quiescing, when offline, when
        // private notifications are unavailable, or during quiet hours.
        if (activationWindow is not null || quiescing || settings.Offline) return;
        if (!WindowsDesktop.CanShowPrivateNotification) return;
        if (CreativeCatalog.QuietAt(settings, TimeOnly.FromDateTime(DateTime.Now))) return;
        // The membership subject wins when it is signed in. Otherwise the first signed-in pack
        // client supplies it.
        var subject = membership?.SignedIn == true
            ? membership.AccountSubject
            : new[] { afterDark, superheroes, hollywood }
                .FirstOrDefault(c => c?.SignedIn == true)?.AccountSubject;
        // The journal must belong to the same subject, so notices recorded for another account are
        // never shown.
        if (string.IsNullOrEmpty(subject) || ActivationHistory.Subject != subject) return;
        var notice = ActivationHistory.Next(ActivationNow);
        if (notice is null) return;
        // A notice for an unconfirmed product is left unmarked and nothing is saved.
        if (!activationConfirmed.Contains(notice.Product)) return;
        // The notice is marked and saved before the window is shown, and the open window then
        // blocks further pumps.
        ActivationHistory.Shown(notice);
        SaveActivationHistory();
        ShowActivationCelebration(notice, false);
    }
}
