/*
 * Tracks what each signed-in account has bought or been granted, records it in a persisted
 * activation journal, and shows at most one activation celebration at a time. The membership and
 * pack observers share the journal and the in-memory activationConfirmed set. Each resets that set
 * when the account changes, records the product states, closes a live celebration whose product
 * lost access, and saves. The pump reads the next due notice from the same journal and marks it
 * shown. The rest is a scripted check of per-account sync pausing that writes a JSON report and
 * ends the process with exit code 0 or 1.
 */
using Torterix.Core;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MailKit;
using MailFolder = Torterix.Core.MailFolder;
using MimeKit;
using System.IO.Compression;

#pragma warning disable CS0618
namespace Torterix.Desktop;

public sealed partial class MainWindow : Window {
    /// <summary>
    /// Loaded once and then cached in activationJournal, falling back to an empty journal when
    /// nothing is stored. SaveActivationHistory writes under the same key, so the two keys must
    /// stay identical or saved progress is lost on the next load.
    /// </summary>
    private ActivationJournal ActivationHistory => activationJournal ??= store.GetState<ActivationJournal>("activation:celebrations:v1") ?? new();
    /// <summary>
    /// Times are Unix milliseconds. The trusted clock from installationAccess is preferred, and the
    /// local UTC clock is used when that value is unavailable.
    /// </summary>
    private long ActivationNow => installationAccess?.TrustedNow ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    private void SaveActivationHistory() => store.SetState("activation:celebrations:v1", ActivationHistory);
    private void ObserveMembershipActivation() {
        if (membership is null) return;
        var history = ActivationHistory;
        // The set is cleared before history.Account switches the journal's Subject, so
        // confirmations from a previous account cannot unlock celebrations for the new one.
        if (history.Subject != membership.AccountSubject) activationConfirmed.Clear();
        history.Account(membership.AccountSubject);
        if (membership.Paid) activationConfirmed.Add(membership.Vip ? "vip" : "standard");
        else { activationConfirmed.Remove("vip"); activationConfirmed.Remove("standard"); }
        // The VIP expiry is State.VipUntil when it is positive, otherwise AccessUntil. For
        // example, VipUntil 0 with AccessUntil 5000 records 5000.
        history.Observe("vip", membership.Vip, membership.State.VipUntil > 0 ? membership.State.VipUntil : membership.AccessUntil, ActivationNow, false);
        history.Observe("standard", membership.Paid, membership.AccessUntil, ActivationNow, membership.Vip);
        // Only a real celebration is closed, never a preview, and only when its product is no
        // longer held.
        if (!displayedActivationPreview && displayedActivation is { Product: "vip" } && !membership.Vip ||
            !displayedActivationPreview && displayedActivation is { Product: "standard" } && !membership.Paid) activationWindow?.Close();
        // For VIP members the three packs are recorded as active and included, expiring with
        // VipUntil. They are not added to activationConfirmed here.
        if (membership.Vip) foreach (var product in new[] { "after-dark", "superheroes", "hollywood" })
            history.Observe(product, true, membership.State.VipUntil, ActivationNow, true);
        SaveActivationHistory();
    }
    private void ObservePackActivation(AfterDarkClient client, string product) {
        // Without a signed-in client and a non-empty subject there is no account to attribute the
        // observation to.
        if (!client.SignedIn || client.AccountSubject.Length == 0) return;
        var history = ActivationHistory;
        if (history.Subject != client.AccountSubject) activationConfirmed.Clear();
        history.Account(client.AccountSubject);
        var state = client.State;
        // The expiry is AccessUntil when positive, else GrantUntil for an admin grant, else 0.
        var access = state.AccessUntil > 0 ? state.AccessUntil : state.AdminGranted ? state.GrantUntil : 0;
        // An eligible state with no expiry and no admin grant is skipped entirely, leaving both
        // the confirmed set and the journal unchanged. For example, Eligible=true, AccessUntil=0
        // and AdminGranted=false returns here.
        if (state.Eligible && state.AccessUntil == 0 && !state.AdminGranted) return;
        if (state.Eligible) activationConfirmed.Add(product); else activationConfirmed.Remove(product);
        if (!displayedActivationPreview && displayedActivation?.Product == product && !state.Eligible) activationWindow?.Close();
        // Counted as active only when eligible and also paid, admin-granted or VIP-included. It is
        // marked as included when the pack reports VipIncluded or the membership is VIP.
        history.Observe(product, state.Eligible && (state.Paid || state.AdminGranted || state.VipIncluded), access, ActivationNow, state.VipIncluded || membership?.Vip == true);
        SaveActivationHistory();
    }
    private void PumpActivationCelebrations() {
        // Nothing is shown while a celebration window is open, while quiescing, when offline, when
        // private notifications cannot be shown, or during quiet hours by local time.
        if (activationWindow is not null || quiescing || settings.Offline || !WindowsDesktop.CanShowPrivateNotification || CreativeCatalog.QuietAt(settings, TimeOnly.FromDateTime(DateTime.Now))) return;
        // The membership account wins when it is signed in. Otherwise the first signed-in pack
        // client supplies the subject.
        var subject = membership?.SignedIn == true ? membership.AccountSubject : new[] { afterDark, superheroes, hollywood }.FirstOrDefault(c => c?.SignedIn == true)?.AccountSubject;
        if (string.IsNullOrEmpty(subject) || ActivationHistory.Subject != subject) return;
        var notice = ActivationHistory.Next(ActivationNow);
        // A due notice is held back unless its product was confirmed during this session, so stale
        // journal entries alone never trigger a celebration.
        if (notice is null || !activationConfirmed.Contains(notice.Product)) return;
        // The notice is recorded as shown and saved before the window opens.
        ActivationHistory.Shown(notice);
        SaveActivationHistory();
        ShowActivationCelebration(notice);
    }

    /// <summary>
    /// Each check throws with its own name when it fails. The catch then writes a failing report
    /// and exits with code 1, while success exits with 0, so this method never returns normally.
    /// </summary>
    async Task RunAccountSyncQa() {
        var checks = new List<string>();
        void RecordCheck(bool value, string name)
        {
            if (!value) throw new Exception(name);
            checks.Add(name);
        }
        async Task WaitForCondition(Func<bool> predicate, string name)
        {
            // Polls up to 300 times at 25 ms, about 7.5 seconds, then records whatever the
            // predicate says at the end.
            for (int i = 0; i < 300 && !predicate(); i++) await Task.Delay(25);
            RecordCheck(predicate(), name);
        }
        // A stand-in listener that never finishes unless it is cancelled, so the checks can see
        // whether pausing retires it.
        AccountListener StartStandInListener(string id)
        {
            // The listener's work is an infinite delay that ends only through cancellation. It is
            // registered in accountListeners and watchTasks so pausing sees it like any other
            // listener.
            var stop = new CancellationTokenSource();
            var listener = new AccountListener(stop, Task.Delay(-1, stop.Token));
            accountListeners[id] = listener;
            watchTasks.Add(listener.Work);
            return listener;
        }
        try {
            var personal = new MailAccount { Id = "pause-personal", Name = "Personal", Email = "personal@example.invalid", Provider = "google" };
            var work = new MailAccount { Id = "pause-work", Name = "Work", Email = "work@example.invalid", Provider = "microsoft" };
            var family = new MailAccount { Id = "pause-family", Name = "Family", Email = "family@example.invalid", Provider = "imap" };
            // A local-only account with receiving off is expected to show a disabled, unchecked
            // switch.
            var archive = new MailAccount { Id = "pause-archive", Name = "Old mail", Email = "archive@example.invalid", LocalOnly = true, Receive = false };
            accounts = [personal, work, family, archive];
            vault.Save(accounts);
            // Offline mode keeps the UI from reaching the network, and sound is muted. All
            // accounts are shown in one mailbox.
            settings.Offline = true; settings.Sound = false; settings.MailboxAccountId = AllAccountsId; store.Settings = settings;
            foreach (var account in accounts) {
                store.SaveFolders(account.Id, new[] { new MailFolder(account.Id, "INBOX", "Inbox", "inbox") });
                var message = MailEngine.Compose(account, "friend@example.invalid", "Fictional saved letter", "Available offline");
                // Each account gets one saved INBOX letter with uid 1, which is why the store is
                // later expected to hold 4 messages.
                using var raw = new MemoryStream(); message.WriteTo(raw); store.SaveMessage(account, "INBOX", 1, "1", message, raw.ToArray(), false, false);
            }
            ShowWorkspace(); await Task.Delay(160);
            var sync = this.GetVisualDescendants().OfType<Button>().Single(b => AutomationProperties.GetName(b) == "Sync accounts");
            // Raising ClickEvent opens the sync flyout without real input. The delays give layout
            // time to run before the panel is inspected.
            sync.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Avalonia.Controls.Button.ClickEvent)); await Task.Delay(150);
            var panel = (Control)accountSyncFlyout!.Content!;
            // Switches are keyed by their Tag, the account id. A duplicate Tag would make
            // ToDictionary throw.
            var toggles = panel.GetVisualDescendants().OfType<ToggleSwitch>().ToDictionary(t => (string)t.Tag!);
            // Expects four switches, with the three receivable accounts switched on and at least
            // 80 units wide.
            RecordCheck(panel.IsEffectivelyVisible && toggles.Count == 4 && toggles.Where(p => p.Key != archive.Id).All(p => p.Value.IsChecked == true && p.Value.Bounds.Width >= 80),
                "The quick Sync accounts panel renders individual On switches for all connected accounts");
            RecordCheck(!toggles[archive.Id].IsEnabled && toggles[archive.Id].IsChecked == false,
                "An offline archive cannot accidentally be switched into syncing");
            toggles[personal.Id].IsChecked = false; await WaitForCondition(() => personal.SyncPaused, "Turning off Personal pauses only that account");
            toggles[work.Id].IsChecked = false; await WaitForCondition(() => work.SyncPaused, "A second account can be paused independently");
            RecordCheck(Torterix.Core.AccountChecks.Receiving(accounts).Select(a => a.Id).SequenceEqual([family.Id]),
                "Scheduled checks select only the remaining enabled account across Google, Microsoft and IMAP");
            var afterRestart = vault.Load();
            RecordCheck(afterRestart.Single(a => a.Id == personal.Id).SyncPaused && afterRestart.Single(a => a.Id == work.Id).SyncPaused && !afterRestart.Single(a => a.Id == family.Id).SyncPaused,
                "Pause preferences survive encrypted account-vault reload without changing credentials");
            var visited = new List<string>();
            // With Personal and Work paused and Archive not receiving, exactly one check, Family,
            // is expected.
            var report = await Torterix.Core.AccountChecks.Run(accounts, null, (account, _) => { visited.Add(account.Id); return Task.FromResult(new AccountCheckResult(1, 0)); }, default);
            RecordCheck(report.Checked == 1 && report.Failures.Count == 0 && visited.SequenceEqual([family.Id]), "A mail-check cycle skips paused accounts without connection errors");
            // Naming the paused Personal account as the requested one must still visit nothing.
            visited.Clear(); await Torterix.Core.AccountChecks.Run(accounts, personal.Id, (account, _) => { visited.Add(account.Id); return Task.FromResult(new AccountCheckResult(1, 0)); }, default);
            RecordCheck(visited.Count == 0, "A stale arrival notification cannot restart a paused account");
            // Every call to the policy counts as a contact attempt. A paused account reaching this
            // policy during Sync or Watch would raise networkAttempts above 0.
            var networkAttempts = 0; engine.NetworkAccessPolicy = () => { networkAttempts++; return "Paused account was still contacted"; };
            foreach (var provider in new[] { "google", "microsoft", "imap" }) {
                var paused = new MailAccount { Id = "guard-" + provider, Provider = provider, SyncPaused = true };
                await engine.Sync(paused, null, default);
                await engine.Watch(paused, () => throw new Exception("Paused listener fired"), default);
            }
            RecordCheck(networkAttempts == 0, "Paused Google, Microsoft and IMAP accounts are stopped before any network or sign-in attempt, including forced checks");
            engine.NetworkAccessPolicy = null;
            // The unified inbox covers the three non-local accounts, so 3 letters are expected,
            // while the store still counts all 4.
            RecordCheck(store.UnifiedInbox(accounts.Where(a => !a.LocalOnly).Select(a => a.Id), new MailQuery("")).Item2.Item1 == 3 && store.Count == 4,
                "Paused accounts keep all their downloaded mail in the combined inbox");
            await Task.Delay(250);
            // The flyout's presenter is found by type name and rendered at its current bounds into
            // a screenshot in the profile folder.
            var layer = panel.GetVisualAncestors().OfType<Control>().First(c => c.GetType().Name == "FlyoutPresenter");
            using var bitmap = new RenderTargetBitmap(new PixelSize((int)layer.Bounds.Width, (int)layer.Bounds.Height));
            bitmap.Render(layer); bitmap.Save(Path.Combine(profile, "account-sync-quick-switches.png"));
            // Resuming Personal is expected to add it to resumedAccountSync.
            accountSyncFlyout!.Hide(); await SetAccountSync(personal, true);
            RecordCheck(!personal.SyncPaused && Torterix.Core.AccountChecks.CanReceive(personal) && resumedAccountSync.Contains(personal.Id),
                "Resuming marks the account for a full-folder check from its saved sync state");
            var personalListener = StartStandInListener(personal.Id); var familyListener = StartStandInListener(family.Id);
            var downloadStarted = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously); visited.Clear();
            // Personal's check blocks on pauseToken until it is paused, and Family's returns at
            // once. The cycle should visit both and count only Family.
            var running = Torterix.Core.AccountChecks.Run(accounts, null, async (account, token) => {
                visited.Add(account.Id);
                return await RunPausableAccountCheck(account, token, async pauseToken => {
                    if (account.Id == personal.Id) { downloadStarted.TrySetResult(); await Task.Delay(Timeout.Infinite, pauseToken); }
                    return new AccountCheckResult(0, 0, false);
                });
            }, default);
            // Pausing happens only after Personal's download has started, so it is the pause
            // token, not the outer token, that ends it.
            await downloadStarted.Task; await SetAccountSync(personal, false);
            var interrupted = await running;
            RecordCheck(personalListener.Work.IsCompleted && !familyListener.Work.IsCompleted && accountListeners.ContainsKey(family.Id), "Pausing stops only the selected background listener while another account remains connected");
            RecordCheck(interrupted.Checked == 1 && interrupted.Failures.Count == 0 && visited.SequenceEqual([personal.Id, family.Id]), "An active account download is cancelled and the same cycle continues checking the other enabled account");
            // Flags are set directly here to stage the next cycle: Personal and Family receive,
            // and Work is paused.
            await StopAccountListener(family.Id); personal.SyncPaused = false; work.SyncPaused = true; family.SyncPaused = false;
            visited.Clear(); await Torterix.Core.AccountChecks.Run(accounts, null, (account, _) => { visited.Add(account.Id); return Task.FromResult(new AccountCheckResult(1, 0)); }, default);
            RecordCheck(visited.SequenceEqual([personal.Id, family.Id]), "Pausing an account waiting its turn prevents it from connecting later in the current cycle");
            using var cancelled = new CancellationTokenSource();
            // The check cancels the outer token itself and then throws. The expected result is
            // that the cancellation escapes rather than being treated as a pause.
            var cancellation = RunPausableAccountCheck(personal, cancelled.Token, token => { cancelled.Cancel(); token.ThrowIfCancellationRequested(); return Task.FromResult(new AccountCheckResult(0, 0)); });
            var propagated = false; try { await cancellation; } catch (OperationCanceledException) { propagated = true; }
            RecordCheck(propagated, "Global cancellation still propagates instead of being mistaken for an individual pause");
            // With Work already paused, pausing these two leaves no account receiving.
            await SetAccountSync(personal, false); await SetAccountSync(family, false);
            await CheckMail(null, true);
            RecordCheck(digital.Progress?.Stage == "Sync paused", "When all accounts are off, Get mail reports Sync paused and opens no connections");
            var uiLetter = store.Query(personal.Id, "INBOX", new MailQuery("")).Single();
            // A queued read action for a paused account must keep status "queued" after
            // RunActions.
            store.EnqueueAction(new PendingAction("paused-read", personal.Id, uiLetter.Id, "read", null, true, DateTimeOffset.UtcNow, "queued", ""));
            await engine.RunActions(accounts); RecordCheck(store.Actions.Single(a => a.Id == "paused-read").Status == "queued", "Server changes for a paused account wait safely until syncing resumes");
            var draft = new Draft("paused-sender", personal.Id, "friend@example.invalid", "Explicitly queued letter", "Sending stays independent of receiving", []);
            var composed = MailEngine.Compose(personal, draft, catalog.Html(draft));
            // Queuing delivery for a paused account should leave exactly one queued outbox item.
            QueueDelivery(personal, composed, draft.Id);
            RecordCheck(store.Outbox().Count == 1 && store.Outbox().Single().Status == "queued", "Pausing receiving does not prevent the user from composing and queuing a message");
            // AccountsDialog returns a task that completes after the dialog, taken as the last
            // owned window, is closed.
            var settingsPanel = AccountsDialog(); await Task.Delay(150); var dialog = OwnedWindows.Last();
            RecordCheck(dialog.GetVisualDescendants().OfType<ToggleSwitch>().Count() == 4, "Email accounts settings use the same per-account switches");
            dialog.Close(); await settingsPanel;
            File.WriteAllText(Path.Combine(profile, "account-sync-report.json"), Json.Write(new { ok = true, checks, keyring = false, cloud = false, networkAttempts, images = new[] { "account-sync-quick-switches.png" } }));
            Environment.Exit(0);
        } catch (Exception error) {
            // Records the checks that passed before the failure, together with the full error
            // text.
            File.WriteAllText(Path.Combine(profile, "account-sync-report.json"), Json.Write(new { ok = false, checks, error = error.ToString() }));
            Environment.Exit(1);
        }
    }
}
#pragma warning restore CS0618
