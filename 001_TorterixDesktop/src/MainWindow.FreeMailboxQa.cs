/*
 * A self-test for the Free edition's one-connected-mailbox limit. It drives the real window, its
 * dialogs and its mail engine through a fixed series of scenarios: first-mailbox setup, blocked
 * second setup, reconnection, lease expiry, downgrade and upgrade, and the gating of sync,
 * listening, sending, folder actions, sender cleanup and sent-copy repair. Each scenario builds on
 * the accounts, queued jobs and settings left by the one before, so the order of steps matters.
 * Every passed assertion is recorded by name. The first failure aborts the run. A JSON report is
 * written either way, and the finally block puts the window's settings, accounts, engine hooks and
 * subscription state back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.VisualTree;
using Torterix.Core;

namespace Torterix.Desktop;

public sealed partial class MainWindow
{
    private async Task CheckFreeMailboxQa()
    {
        // Refuses to run unless the Free QA flag was passed and the profile folder name starts
        // with "native-qa-". Nothing is changed before this guard, so a refused run leaves the
        // real profile untouched.
        if (!Program.Args.Contains("--qa-free-edition") ||
            !Path.GetFileName(profile).StartsWith("native-qa-", StringComparison.Ordinal))
            throw new InvalidOperationException("Mailbox QA requires an isolated Free edition profile.");
        var checks = new List<string>();
        // Records one named assertion. A false value throws with the name as the message, so the
        // catch block reports which scenario failed, and the checks list then holds only those
        // that passed.
        void Check(bool value, string name)
        {
            if (!value) throw new Exception(name);
            checks.Add(name);
        }
        // The work must finish within ten seconds; a hang fails the check under its name.
        async Task WithTimeout(Func<Task> work, string name)
        {
            // The work is started once and raced against a ten-second delay. Awaiting the same
            // task again afterwards rethrows any exception the work itself raised.
            var running = work();
            Check(await Task.WhenAny(running, Task.Delay(10000)) == running, name);
            await running;
        }
        // The window's own account operations, driven one at a time so each can be checked for
        // stopping before any network or OAuth.
        Task RunAccountCheck(MailAccount account) => RunPausableAccountCheck(account, CancellationToken.None, async token =>
        {
            // Runs the window's real download path with a throwaway progress sink and both
            // trailing flags off. Only the new-message count is carried into the result.
            var downloaded = await DownloadMail(account, new Progress<SyncProgress>(), token, false, false);
            return new AccountCheckResult(downloaded.NewMessages, 0);
        });
        // Uses the injected verification hook if one is set, otherwise the engine's own Verify.
        // The with expression gives the candidate the password without changing the caller's
        // account instance.
        Task VerifyCandidateOrThrow(MailAccount account, string password) => (qaAccountVerification ?? engine.Verify)(account with { Password = password }, CancellationToken.None);
        // The arrival callback does nothing, so only whether Watch returns in time is observed.
        Task RunListener(MailAccount account, CancellationToken token) => engine.Watch(account, () => { }, token);
        // Waits up to ten seconds for the state, then records it as a check under its name.
        async Task Until(Func<bool> ready, string name)
        {
            // Polls every 25 ms for at most 400 rounds, which is the ten seconds. The condition is
            // tested once more inside Check, so a state reached during the last delay still
            // passes.
            for (var i = 0; i < 400 && !ready(); i++) await Task.Delay(25);
            Check(ready(), name);
        }
        // Everything the setup window currently says, one text per line.
        string PickerText(Window window) => string.Join("\n", window.GetVisualDescendants().OfType<TextBlock>().Select(text => text.Text ?? ""));
        // Single throws if no combo box, or more than one, is bound to a list of accounts. That
        // makes a duplicated sender picker fail the run.
        ComboBox SenderPicker(Window window) => window.GetVisualDescendants().OfType<ComboBox>().Single(combo => combo.ItemsSource is IEnumerable<MailAccount>);
        bool IsAccountsDialog(Window window) => window.Title == Localization.T("Email accounts");
        // True once an accounts dialog shows at least one button whose automation name ends in "
        // on Free", the per-mailbox switch clicked later.
        bool HasFreeMailboxChoices() => OwnedWindows.Any(window => IsAccountsDialog(window)
            && window.GetVisualDescendants().OfType<Button>().Any(button => Avalonia.Automation.AutomationProperties.GetName(button)?.EndsWith(" on Free", StringComparison.Ordinal) == true));
        // Fields are found by placeholder text. Single fails if the prompt is missing or appears
        // twice.
        TextBox Field(Window window, string prompt) => window.GetVisualDescendants().OfType<TextBox>().Single(box => box.PlaceholderText == prompt);
        // Snapshots of everything the run replaces; the finally block restores each of them.
        var originalSettings = settings;
        var originalAccounts = accounts;
        var originalPaid = HasSubscriptionFeatures;
        var originalNetwork = engine.NetworkAccessPolicy;
        var originalGuard = engine.MailboxAllowed;
        var originalDiscovery = qaAccountDiscovery;
        var originalVerification = qaAccountVerification;
        // Windows already open before the run are remembered so cleanup closes only the ones the
        // test opened.
        var originalWindows = OwnedWindows.ToHashSet();
        // A synthetic OAuth mailbox with a fake token cache. It becomes the dormant secondary
        // mailbox in the later phases.
        var work = new MailAccount { Id = "free-qa-work", Email = "work@example.invalid", Provider = "microsoft",
            MicrosoftCache = "synthetic-qa-token" };
        // A local-only archive that does not receive. It must not take up the Free connection
        // slot.
        var archive = new MailAccount { Id = "free-qa-archive", Email = "archive@example.invalid",
            Receive = false, LocalOnly = true };
        var jobs = new List<string>();
        var messages = new List<string>();
        // Stays empty until a sender-cleanup job is queued; cleanup only cancels a job when this
        // is non-empty.
        var cleanupJob = "";
        var report = Path.Combine(profile, "free-mailbox-report.json");
        try
        {
            // Offline, with every automatic check, listener, update, sound and animation off, so
            // nothing runs in the background while the steps are driven by hand.
            settings = new UserSettings { Offline = true, AutoCheck = false, CheckOnStartup = false, LiveListening = false,
                AutoMarkRead = false, AutomaticUpdates = false, Animations = false, Sound = false };
            store.Settings = settings;
            accounts = [archive];
            vault.Save(accounts);
            // Drops to the Free plan. The await lets the plan recalculation finish before the
            // setup flow is tested.
            SetSubscriptionForQa(false);
            ShowWorkspace();
            await mailboxPlanWork;
            // From here on the engine's network policy returns a refusal reason, keeping real mail
            // servers out of the run.
            engine.NetworkAccessPolicy = () => "External mail disabled in mailbox QA.";
            var verified = 0;
            // Counts verifications instead of contacting a server; the first-mailbox check expects
            // exactly one.
            qaAccountVerification = (_, _) => { verified++; return Task.CompletedTask; };
            // Any provider discovery during manual setup throws, so taking that path fails the
            // setup check.
            qaAccountDiscovery = (_, _) => throw new InvalidOperationException("Manual setup attempted provider discovery");
            // The setup task is left running while the test fills in its window; it is awaited
            // only after the completion screen is closed.
            var setup = AddAccount();
            await Until(() => OwnedWindows.Any(w => w.Title == "Connect your email"),
                "A local archive leaves the first Free setup slot available");
            var start = OwnedWindows.Single(w => w.Title == "Connect your email");
            Field(start, "Your display name").Text = "Personal";
            Field(start, "you@example.com").Text = "personal@example.invalid";
            CreativeQa.Click(start, "Enter server settings manually…");
            await Until(() => start.OwnedWindows.Any(w => w.Title == "Secure server settings"),
                "The first Free mailbox can enter manual IMAP and SMTP settings");
            var transport = start.OwnedWindows.Single(w => w.Title == "Secure server settings");
            Field(transport, "imap.example.com").Text = "imap.example.invalid";
            Field(transport, "smtp.example.com").Text = "smtp.example.invalid";
            CreativeQa.Click(transport, "Use these settings");
            CreativeQa.Click(start, "Use server settings");
            await Until(() => PickerText(start).Contains("No provider discovery"),
                "Manual settings reach the connection step");
            Field(start, "Password or app password").Text = "synthetic-password";
            CreativeQa.Click(start, "Connect securely");
            // The completion screen sets notifierPicker. Closing it is what lets the pending setup
            // task finish.
            await Until(() => notifierPicker is not null,
                "Verified first mailbox reaches the native setup completion screen");
            notifierPicker!.Close();
            await setup;
            await Until(() => settings.SetupComplete, "The first Free mailbox finishes setup");
            var personal = accounts.Single(a => a.Email == "personal@example.invalid");
            // The Free slot must belong to the newly verified account and only one verification
            // may have happened.
            Check(verified == 1 && personal.Id == store.Settings.FreeMailboxId,
                "The verified first mailbox owns the Free connection slot");

            // With one mailbox already connected on Free, the add flow must stop at the upgrade
            // dialog. The verification count staying at 1 shows that no sign-in was attempted.
            var second = AddAccount();
            await Until(() => upgradeDialog is not null, "Adding a second mailbox opens the upgrade dialog before discovery or authorization");
            Check(OwnedWindows.All(w => w.Title != "Connect your email") && verified == 1,
                "Second-account setup cannot start manual or browser sign-in");
            upgradeDialog!.Close();
            await second;
            // Passing the existing account starts a reconnection, which the plan limit must still
            // allow.
            var reconnect = AddAccount(personal);
            await Until(() => OwnedWindows.Any(w => w.Title == "Connect your email"),
                "The active Free mailbox can sign in again");
            var start2 = OwnedWindows.Single(w => w.Title == "Connect your email");
            Check(Field(start2, "you@example.com").IsReadOnly && Field(start2, "you@example.com").Text == personal.Email,
                "Reconnection is bound to the existing mailbox address");
            start2.Close();
            await reconnect;

            // Paid phase: three accounts are saved, the Free choice is cleared and the visible
            // mailbox is set to work. A later downgrade therefore has to choose the default
            // personal mailbox rather than the one on screen.
            SetSubscriptionForQa(true);
            await mailboxPlanWork;
            personal.Default = true;
            personal.SentCopyMode = "server";
            accounts = [archive, work, personal];
            vault.Save(accounts);
            settings.FreeMailboxId = "";
            settings.MailboxAccountId = work.Id;
            store.Settings = settings;
            ShowWorkspace();
            // Serialised vault contents, compared later to prove that downgrades and reloads keep
            // credentials unchanged.
            var vaultJson = Json.Write(vault.Load());

            var draft = new Draft("free-qa-saved", work.Id, "friend@example.invalid", "Saved draft", "Keep these words.", []);
            store.SaveDraft(draft);
            // One cached INBOX message per account: messages[0] belongs to work and messages[1] to
            // personal. Each From is rewritten to the same address so a single sender cleanup
            // later spans both accounts.
            foreach (var account in new[] { work, personal })
            {
                store.SaveFolders(account.Id, [new MailFolder(account.Id, "INBOX", "Inbox", "inbox")]);
                using var compositionSource = MailEngine.Compose(account, "friend@example.invalid",
                    "Saved " + account.Email, "Available in the cache.", []);
                compositionSource.From.Clear();
                compositionSource.From.Add(new MimeKit.MailboxAddress("Fixture", "cleanup@example.invalid"));
                using var content = new MemoryStream();
                compositionSource.WriteTo(content);
                messages.Add(store.SaveMessage(account, "INBOX", 1u, "17", compositionSource, content.ToArray(), true, false));
            }
            RefreshFolders();

            using var outgoing = MailEngine.Compose(personal, "friend@example.invalid", "Offline queue test", "Test", []);
            using var workOutgoing = MailEngine.Compose(work, "friend@example.invalid", "Offline queue test", "Test", []);
            // The work job carries the saved draft's id; the personal job has none. Both ids go
            // into jobs so the finally block cancels them.
            var dormant = QueueDelivery(work, workOutgoing, draft.Id);
            var permitted = QueueDelivery(personal, outgoing, "");
            foreach (var delivery in new[] { dormant, permitted })
            {
                jobs.Add(delivery.Id);
                store.SetState($"delivery:{delivery.Id}", new DeliveryInfo(DateTimeOffset.MinValue, null!));
            }
            // Simulates the subscription lease expiring while the cached plan still allows
            // multiple mailboxes. The finally block restores it even if an assertion throws.
            fixtureSubscription = false;
            try
            {
                Check(mailboxPlan.Multiple && MailboxOnline(personal.Id) && !MailboxOnline(work.Id) && !CanSetUpMailbox(null),
                    "Lease expiry immediately restricts the cached paid plan to its Free mailbox");
                // With the network policy in place, these calls must still return within the
                // timeout after rechecking entitlement. The work job must stay queued rather than
                // being claimed.
                await WithTimeout(() => ProcessDeliveries(), "A queued send rechecks entitlement between plan refreshes");
                await WithTimeout(() => RunAccountCheck(work), "A saved OAuth mailbox rechecks entitlement between plan refreshes");
                Check(!MailboxCanReceive(work) && store.GetOutgoing(dormant.Id)?.Status == "queued",
                    "Expired access leaves secondary sync disabled and the original message unclaimed");
            }
            finally
            {
                fixtureSubscription = true;
            }

            var listenerCancellation = new CancellationTokenSource();
            var listening = Task.Delay(-1, listenerCancellation.Token);
            accountListeners[work.Id] = new AccountListener(listenerCancellation, listening);
            watchTasks.Add(listening);
            // Signals that the fake download has started. Asynchronous continuations keep the
            // test's await from resuming inline inside SetResult on the download's thread.
            var begun = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var downloading = RunPausableAccountCheck(work, CancellationToken.None, async cancellation =>
            {
                begun.SetResult();
                while (!cancellation.IsCancellationRequested) await Task.Delay(10);
                // Reached only once the download's token is cancelled, which the downgrade below
                // must cause.
                return new AccountCheckResult(0, 0, false);
            });
            await begun.Task;
            // The downgrade happens while the download is looping. The check then expects a
            // skipped result, a cancelled listener task and the listener removed from the
            // registry.
            SetSubscriptionForQa(false);
            await mailboxPlanWork;
            var downloadResult = await downloading;
            Check(downloadResult.Skipped && listening.IsCanceled && !accountListeners.ContainsKey(work.Id),
                "A downgrade cancels the old download and retires the other mailbox listener");
            Check(settings.FreeMailboxId == personal.Id && MailboxCanReceive(personal) && !MailboxCanReceive(work),
                "An existing profile chooses its default connected mailbox independently of the visible cached mailbox");
            Check(vaultJson == Json.Write(vault.Load())
                  && store.Message(messages[0]).TextBody.Contains("Available in the cache.")
                  && store.Drafts().Single(item => item.Id == draft.Id).AccountId == work.Id,
                "A downgrade preserves credentials, cached message contents, and the original draft identity");

            var seen = new List<string>();
            // Denies every mailbox but records the address of each one the engine asks about, so
            // seen shows which accounts a mail check selected without any connection being made.
            engine.MailboxAllowed = id =>
            {
                var account = accounts.FirstOrDefault(item => item.Id == id);
                if (account is not null) seen.Add(account.Email);
                return false;
            };
            // The network policy is cleared and offline mode turned off so that CheckMail reaches
            // the MailboxAllowed guard at all.
            engine.NetworkAccessPolicy = null;
            settings.Offline = false;
            // A targeted check for the dormant mailbox must not even consult the guard, so seen
            // stays empty.
            await CheckMail(work.Id, false);
            Check(seen.Count == 0, "A stale arrival from the second mailbox cannot schedule a connection");
            await CheckMail(null, true);
            Check(seen.Count > 0 && seen.All(email => email == personal.Email), "Manual Get mail selects only the Free mailbox");
            seen.Clear();
            await CheckMail(null, false);
            Check(seen.Count > 0 && seen.All(email => email == personal.Email), "Scheduled checks select only the Free mailbox");

            engine.MailboxAllowed = AllowMailboxNetwork;
            // Each provider variant of the dormant account must fail fast in verify, sync, listen
            // and deliver, each within the timeout, before any network or OAuth step.
            foreach (var provider in new[] { "google", "microsoft", "imap" })
            {
                var extra = work with { Provider = provider };
                await WithTimeout(() => VerifyCandidateOrThrow(extra, "QA-Password"),
                    provider + " verification stops before network or OAuth");
                await WithTimeout(() => RunAccountCheck(extra), provider + " sync stops before network or OAuth");
                await WithTimeout(() => RunListener(extra, CancellationToken.None),
                    provider + " listening stops before network or OAuth");
                await WithTimeout(new DormantDelivery { window = this, extra = extra, dormant = dormant }.Deliver, provider + " delivery leaves the queued job unclaimed");
            }
            engine.NetworkAccessPolicy = () => "External mail disabled in mailbox QA.";
            // The dormant job was queued first. It has to stay queued while the later personal job
            // moves on and ends as failed at the network policy block.
            await ProcessDeliveries();
            Check(store.GetOutgoing(dormant.Id)?.Status == "queued"
                  && store.GetOutgoing(permitted.Id)?.Status == "failed",
                "A dormant Outbox item stays queued and allows a later active item to reach the simulated transport block");

            // A separate engine whose guard denies everything. The pending action is run once in
            // the background and once as an explicit immediate request; it must still be queued
            // after both.
            using (var inactiveActionEngine = new MailEngine(store, new GoogleSignIn("unused", () => { })))
            {
                inactiveActionEngine.MailboxAllowed = _ => false;
                var action = new PendingAction("free-qa-folder-action", work.Id, messages[0],
                    "read", null, true, DateTimeOffset.UtcNow, "queued", "");
                store.EnqueueAction(action);
                await inactiveActionEngine.RunActions(accounts);
                await inactiveActionEngine.RunActions(accounts, CancellationToken.None, new HashSet<string> { action.Id });
                Check(store.Actions.Single(item => item.Id == action.Id).Status == "queued",
                    "Background and immediate folder changes both retain the dormant account's work");
            }

            // The preview covers both accounts because both cached messages carry the rewritten
            // sender address.
            var cleanupPreview = store.PreviewSenderCleanup(
                new SenderCleanupScope("cleanup@example.invalid", [work.Id, personal.Id], true, false), accounts);
            cleanupJob = store.QueueSenderCleanup(cleanupPreview, accounts);
            var changed = new List<string>();
            // The runner's mail operation only records which account it was called for. The batch
            // is limited to the personal account, so work's items must remain queued.
            await new SenderCleanupRunner(store, (account, _, _) =>
            {
                changed.Add(account.Id);
                return Task.CompletedTask;
            }).RunBatch(accounts, true, CancellationToken.None, 1, null, personal.Id);
            Check(changed.SequenceEqual([personal.Id])
                  && store.SenderCleanupItems(cleanupJob, "queued").Any(item => item.Row.AccountId == work.Id),
                "A limited cleanup batch processes the active account and retains the dormant account for later");

            // Accepted copies of both jobs, each flagged as needing a sent copy. With only
            // personal allowed, repair must leave the dormant copy's flag set and clear the active
            // one's.
            var copies = new[] { dormant with { Id = "free-qa-dormant-copy", Status = "accepted" },
                permitted with { Id = "free-qa-active-copy", Status = "accepted" } };
            foreach (var copy in copies)
            {
                store.Queue(copy);
                store.SetState($"sent-copy:{copy.Id}", true);
                jobs.Add(copy.Id);
            }
            engine.MailboxAllowed = id => id == personal.Id;
            engine.NetworkAccessPolicy = null;
            // Resets the repair schedule so RepairCopies does not skip this pass.
            nextCopyRepair = DateTime.MinValue;
            await RepairCopies();
            Check(store.GetState<bool>($"sent-copy:{copies[0].Id}") && !store.GetState<bool>($"sent-copy:{copies[1].Id}"),
                "Sent-copy repair skips a dormant item and finishes the active mailbox's copy");
            engine.MailboxAllowed = AllowMailboxNetwork;
            engine.NetworkAccessPolicy = () => "External mail disabled in mailbox QA.";

            // Offline again so the send attempt below cannot reach a server.
            settings.Offline = true;
            Compose(false, false, draft);
            await Until(() => draftEditors.ContainsKey(draft.Id), "A draft from a dormant mailbox can reopen for editing");
            var editor = draftEditors[draft.Id];
            // The reopened draft must still show the dormant work account as its sender, not the
            // Free mailbox.
            var editorPicker = SenderPicker(editor);
            Check((editorPicker.SelectedItem as MailAccount)?.Id == work.Id, "Reopening a dormant draft keeps its original From address");
            CreativeQa.Click(editor, "Send");
            // Sending from the dormant mailbox must open the upgrade dialog. The draft text and
            // the queued job must both survive.
            await Until(() => upgradeDialog is not null, "Sending a dormant draft explains the mailbox limit");
            upgradeDialog!.Close();
            Check(store.Drafts().Single(item => item.Id == draft.Id).Body.Contains("Keep these words.")
                  && store.GetOutgoing(dormant.Id)?.Status == "queued",
                "Blocked sending leaves the draft editable and preserves the queued message");
            editor.Close();

            Compose(false, false, null);
            await Until(() => OwnedWindows.Any(w => w.Title == "Write a little joy"), "Writing from the cached view opens a new letter");
            var composer = OwnedWindows.Single(w => w.Title == "Write a little joy");
            var sendingPicker = SenderPicker(composer);
            // A new letter may list only the mailbox holding the Free slot; the archive and work
            // accounts must be absent.
            var offeredAccounts = (IEnumerable<MailAccount>)sendingPicker.ItemsSource!;
            Check(offeredAccounts.Select(account => account.Id).SequenceEqual([personal.Id]),
                "A fresh letter offers only the active Free sender");
            composer.Close();

            var manage = AccountsDialog();
            await Until(HasFreeMailboxChoices, "Account settings display the explicit Free mailbox switch");
            var manager = OwnedWindows.Single(IsAccountsDialog);
            // Clicks the per-mailbox switch for work. The plan refresh must then move the single
            // online slot from personal to work.
            CreativeQa.Click(manager, $"Use {work.Email} on Free");
            await mailboxPlanWork;
            Check(settings.FreeMailboxId == work.Id && !MailboxOnline(personal.Id) && MailboxOnline(work.Id),
                "Using another saved mailbox switches the single Free slot");
            manager.Close();
            await manage;
            // Reloads settings and the vault from storage to prove that the switch was saved, not
            // just held in memory.
            settings = store.Settings;
            accounts = vault.Load();
            RefreshMailboxPlan();
            await mailboxPlanWork;
            Check(settings.FreeMailboxId == work.Id && MailboxOnline(work.Id) && vaultJson == Json.Write(accounts),
                "Reloading settings and the encrypted vault retains the choice and original account credentials");

            SetSubscriptionForQa(true);
            await mailboxPlanWork;
            // The archive does not receive, so two receiving mailboxes means both connected
            // accounts were restored. The held work job must stay queued under its original
            // sender.
            Check(accounts.Count(MailboxCanReceive) == 2 && CanSetUpMailbox(null)
                  && store.GetOutgoing(dormant.Id)?.Status == "queued",
                "Subscription restores both connected mailboxes and keeps held work on its original sender");
            // A second downgrade must keep the explicit work choice instead of returning to the
            // default personal mailbox. Personal's cached message must also still exist.
            SetSubscriptionForQa(false);
            await mailboxPlanWork;
            Check(MailboxOnline(work.Id) && !MailboxOnline(personal.Id) && store.Row(messages[1]) is not null,
                "A second downgrade remembers the explicit Free choice and retains the other mailbox");
            File.WriteAllText(report, Json.Write(new { ok = true, checks, actionReplayed = false, sendAttempted = false }));
        }
        catch (Exception error)
        {
            // The failure report keeps the checks passed so far along with the full exception,
            // then the exception is rethrown to the caller.
            File.WriteAllText(report, Json.Write(new { ok = false, checks, error = error.ToString() }));
            throw;
        }
        finally
        {
            // Keeps the window offline while the fixtures are removed.
            settings.Offline = true;
            // Closes only windows opened during the run. ToArray copies the list first because
            // closing a window changes OwnedWindows.
            foreach (var window in OwnedWindows.Where(w => !originalWindows.Contains(w)).ToArray())
                window.Close();
            // Cancels every queued job and accepted copy, removes the cached messages, cancels the
            // cleanup job if one was queued and drops the test folder action.
            foreach (var job in jobs)
                store.CancelDelivery(job);
            foreach (var messageUid in messages)
                store.Remove(messageUid);
            if (cleanupJob.Length > 0)
                store.SenderCleanupJobStatus(cleanupJob, "cancelled");
            store.Actions = store.Actions.Where(action => action.Id != "free-qa-folder-action").ToList();
            // Hooks and state are restored before the plan refresh, so the refresh is computed
            // from the original accounts and subscription.
            qaAccountDiscovery = originalDiscovery;
            qaAccountVerification = originalVerification;
            engine.NetworkAccessPolicy = originalNetwork;
            engine.MailboxAllowed = originalGuard;
            accounts = originalAccounts;
            vault.Save(accounts);
            settings = originalSettings;
            store.Settings = settings;
            SetSubscriptionForQa(originalPaid);
            RefreshMailboxPlan();
            await mailboxPlanWork;
            // Returns to the workspace if the original profile had accounts, or to the welcome
            // screen if it had none.
            if (accounts.Count > 0) ShowWorkspace(); else ShowWelcome();
        }
    }
}
