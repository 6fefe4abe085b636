/*
 * Nested helper classes that carry shared state and callbacks for MainWindow's mail sync, its
 * membership dialog and its scripted UI checks. A sync run keeps its state in one
 * AccountSyncScope. Each receive cycle wraps that in a ReceivingScope, and each account check
 * builds an AccountCheckScope plus SpamAndRuleScope and InboxRuleScope objects that reach back
 * through Parent, Scope, SyncScope and Owner to the window's store and engine. Delegate fields are
 * filled on first use with `??=`, so later checks reuse the same delegate instance. The recorder
 * and probe classes check dialog text and button state, throw on the first failed check and record
 * captured images.
 */
using Torterix.Core;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using AngleSharp;
using Avalonia.Input.Platform;
using static Torterix.Desktop.Ui;
using static Torterix.Core.Localization;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Sends a JSON body to the local fixture's admin endpoint, appending the route by plain string
    /// concatenation with no separator added.
    /// </summary>
    private sealed class AdminPoster {
        public System.Net.Http.HttpClient admin;
        public Torterix.Testing.LocalPackFixture local;

        internal async System.Threading.Tasks.Task PostAdminAsync(global::System.String route, global::System.Object body) {
            using (System.Net.Http.HttpResponseMessage httpResponseMessage = await System.Net.Http.Json.HttpClientJsonExtensions.PostAsJsonAsync<global::System.Object?>(this.admin, this.local.AdminEndpoint + route, body, (System.Text.Json.JsonSerializerOptions?)null, default(System.Threading.CancellationToken)))
            {
                // A non-success status throws here, and the using block disposes the response in
                // both cases.
                httpResponseMessage.EnsureSuccessStatusCode();
            }
        }
    }

    /// <summary>
    /// Folder predicates and a display-name mapper bound to the window's current folder selection
    /// and a name table keyed by folder kind.
    /// </summary>
    private sealed class FolderFilters {
        public MainWindow Owner;
        public System.Collections.Generic.Dictionary<global::System.String?, global::System.String?> names;

        /// <summary>
        /// Compares the folder's Path with the window's selectedFolder field at the moment of each
        /// call, so a selection change affects later filtering.
        /// </summary>
        internal bool IsSelectedFolder(Torterix.Core.MailFolder f) {
            return f.Path == this.Owner.selectedFolder;
        }

        /// <summary>
        /// When the folder's Kind has an entry in names, returns a copy with only Name replaced.
        /// Otherwise it returns the same instance unchanged.
        /// </summary>
        internal global::Torterix.Core.MailFolder ApplyDisplayName(Torterix.Core.MailFolder f) {
            global::System.String? s;
            return this.names.TryGetValue(f.Kind, out s)
                ? f with { Name = s }
                : f;
        }

        internal bool MatchesSelectedFolder(Torterix.Core.MailFolder f) {
            return f.Path == this.Owner.selectedFolder;
        }
    }

    /// <summary>
    /// Holds the state of one sync run, shared by every account check in it, including the token
    /// source that identifies the run and the lazily cached filter delegates.
    /// </summary>
    private sealed class AccountSyncScope {
        public global::System.String? arrivalAccount;
        public MainWindow Owner;
        public System.Threading.CancellationTokenSource cancellation;
        public global::System.Progress<global::Torterix.Core.SyncProgress> progress;
        public System.Boolean force;
        public global::System.Func<bool> HasInteractiveActions;
        public global::System.Func<bool> InteractiveGate;
        public global::System.Func<global::Torterix.Core.MailRow?, global::System.Boolean> InboxFilter;
        public global::System.Func<global::Torterix.Core.MailRow?, global::System.Boolean> ArrivalFilter;
        public global::System.Func<global::Torterix.Core.MailRow?, global::System.Boolean> InboxCountFilter;

        /// <summary>
        /// Needs both an Id match with arrivalAccount and MailboxCanReceive, so an account that
        /// cannot receive is never treated as the arrival account.
        /// </summary>
        internal global::System.Boolean IsArrivalAccount(global::Torterix.Core.MailAccount a) => a.Id == arrivalAccount
            && Owner.MailboxCanReceive(a);

        internal void ReportSyncProgress(global::Torterix.Core.SyncProgress p)
        {
            // The reference comparison lets only the run whose token source is still the window's
            // syncCancel update the status. A replaced, cancelled or interactively paused run
            // stays silent.
            if (ReferenceEquals(Owner.syncCancel, cancellation)
                && !cancellation.IsCancellationRequested
                && Owner.interactiveMailActions == 0)
                Owner.UpdateStatus(p);
        }

        internal global::System.Boolean IsMailboxOnline(global::Torterix.Core.MailAccount a) => Owner.MailboxOnline(a.Id);

        /// <summary>
        /// Volatile.Read makes sure a counter changed on another thread is read fresh instead of
        /// from a cached value.
        /// </summary>
        internal global::System.Boolean IsInteractiveActive() => Volatile.Read(ref Owner.interactiveMailActions) > 0;

        /// <summary>
        /// Drops nulls, which are ids with no stored row, and rows the store marks as AI-spam
        /// hidden.
        /// </summary>
        internal global::System.Boolean IsVisibleRow(Torterix.Core.MailRow? r) => r != null && !Owner.store.IsAiSpamHidden(r.Id);

        /// <summary>
        /// Reads r.Id without a null check, so it is only applied to lists that IsVisibleRow has
        /// already cleared of nulls. It runs after inbox rules, so rows no longer in the store by
        /// then are excluded.
        /// </summary>
        internal global::System.Boolean HasStoredRow(Torterix.Core.MailRow? r) => Owner.store.Row(r.Id) != null;

        /// <summary>
        /// Same store lookup as HasStoredRow, kept as its own delegate for the arrival count in the
        /// check result.
        /// </summary>
        internal global::System.Boolean HasStoredArrivalRow(Torterix.Core.MailRow? r) => Owner.store.Row(r.Id) != null;

        /// <summary>
        /// True when the row's Id is absent from the window's courierArrivalMessages set.
        /// </summary>
        internal global::System.Boolean IsNotCourierArrival(Torterix.Core.MailRow? r) => !Owner.courierArrivalMessages.Contains(r.Id);
    }

    /// <summary>
    /// Per-cycle state shared by all account checks. The lists collect AI-detected spam and
    /// arrivals across accounts, so every check appends to the same instances.
    /// </summary>
    private sealed class ReceivingScope {
        public global::System.Collections.Generic.List<Torterix.Core.MailAccount> receiving;
        public global::System.Collections.Generic.List<Torterix.Core.AiSpamRecord> aiDetected;
        public global::System.Collections.Generic.List<Torterix.Core.MailRow> arrivals;
        public global::Torterix.Desktop.MainWindow.AccountSyncScope SyncScope;

        internal global::System.Threading.Tasks.Task RunActionsAsync()
        {
            // Passes a delegate that the engine can poll to see whether an interactive mail action
            // has started, caching it in the sync scope on first use.
            return SyncScope.Owner.engine.RunActions(receiving, SyncScope.cancellation.Token, null, SyncScope.HasInteractiveActions ?? (SyncScope.HasInteractiveActions = () => Volatile.Read(ref SyncScope.Owner.interactiveMailActions) > 0));
        }

        internal global::System.Threading.Tasks.Task<Torterix.Core.AccountCheckResult> CheckAccountAsync(global::Torterix.Core.MailAccount account, System.Threading.CancellationToken cycleToken)
        {
            // A new scope for each account keeps its own account value while sharing this cycle's
            // lists through Scope.
            AccountCheckScope check = new AccountCheckScope();
            check.Scope = this;
            check.account = account;
            // RunPausableAccountCheck receives RunCheckAsync as the callback and supplies the
            // token that the check actually observes.
            return SyncScope.Owner.RunPausableAccountCheck(check.account, cycleToken, check.RunCheckAsync);
        }
    }

    private sealed class AccountCheckScope {
        public global::Torterix.Core.MailAccount account;
        public global::Torterix.Desktop.MainWindow.ReceivingScope Scope;

        /// <summary>
        /// Yields when an interactive action is running. Otherwise it downloads, runs AI spam and
        /// rules, records arrivals, marks the account synced and saves the accounts. The steps run
        /// in sequence, awaiting each one.
        /// </summary>
        internal async global::System.Threading.Tasks.Task<Torterix.Core.AccountCheckResult> RunCheckAsync(System.Threading.CancellationToken ct)
        {
            // Both helper scopes point back to this check so that their delegates can reach the
            // account, the cycle lists and the window.
            SpamAndRuleScope spamScope = new SpamAndRuleScope();
            spamScope.Parent = this;
            spamScope.Token = ct;
            InboxRuleScope inboxScope = new InboxRuleScope();
            inboxScope.Context = spamScope;
            AccountSyncScope syncScope = this.Scope.SyncScope;
            MainWindow window = syncScope.Owner;
            // a mail action now owns IMAP/SMTP, so account checks yield instead of competing for the same sessions
            if (window.interactiveMailActions > 0)
                return new AccountCheckResult(0, 0, true);

            // Reads the per-account "synced:" state, which this method sets to true at its end, so
            // a later check sees that an earlier check completed.
            inboxScope.previouslySynced = window.store.GetState<System.Boolean>("synced:" + this.account.Id);
            // Remove returns true and clears the entry in one step, so a resumed sync affects only
            // the first check after it.
            bool resumed = window.resumedAccountSync.Remove(this.account.Id);
            bool cancelled = false;
            Torterix.Core.SyncProgress downloaded;
            try
            {
                // The fourth argument is true only when an arrival account is set, the account was
                // synced before and this is not a resume. For example, a second normal check
                // during an arrival-driven sync passes true.
                downloaded = await window.DownloadMail(this.account, syncScope.progress, spamScope.Token, syncScope.arrivalAccount != null && inboxScope.previouslySynced && !resumed, syncScope.force);
            }
            catch (OperationCanceledException) when (window.interactiveMailActions > 0 && !spamScope.Token.IsCancellationRequested)
            {
                // Setting this before returning keeps the finally block from starting spam
                // processing on a yielded check.
                cancelled = true;
                return new AccountCheckResult(0, 0, true);
            }
            finally
            {
                // The finally block also runs when the download throws. Spam processing then still
                // runs before the exception continues, unless there are no subscription features,
                // the token was cancelled, the check yielded or an interactive action is active.
                if (window.HasSubscriptionFeatures && !spamScope.Token.IsCancellationRequested && !cancelled && window.interactiveMailActions == 0)
                {
                    try
                    {
                        // Runs off the calling thread. Any failure is only logged, so spam
                        // detection never fails the account check.
                        Torterix.Core.AiSpamBatch batch = await System.Threading.Tasks.Task.Run(spamScope.SpamBatchFunc ?? (spamScope.SpamBatchFunc = spamScope.ProcessSpam), spamScope.Token);
                        this.Scope.aiDetected.AddRange(batch.Detected);
                    }
                    catch (Exception ex)
                    {
                        DiagnosticLog.Event("ai-spam.pending.failed", null, null, null, ex);
                    }
                }
            }

            // Maps the engine's new inbox ids to stored rows and keeps only visible ones. Cast is
            // safe because the filter has removed every null.
            inboxScope.inbox = window.engine.NewInbox
                .Select<global::System.String, Torterix.Core.MailRow?>(window.store.Row)
                .Where(syncScope.InboxFilter ?? (syncScope.InboxFilter = syncScope.IsVisibleRow))
                .Cast<Torterix.Core.MailRow>()
                .ToList();
            // Inbox rules run only when there is at least one new visible row.
            if (inboxScope.inbox.Count > 0)
                await System.Threading.Tasks.Task.Run(new global::System.Func<System.Threading.Tasks.Task>(inboxScope.ApplyInboxRules), spamScope.Token);
            // Sender-rule arrivals are processed only for accounts that completed a sync before.
            if (inboxScope.previouslySynced)
                await System.Threading.Tasks.Task.Run(spamScope.RulesFunc ?? (spamScope.RulesFunc = spamScope.ProcessSenderRules), spamScope.Token);
            // Rows from an account's first sync are never added as arrivals. Only rows still
            // stored after the rules ran are added.
            if (inboxScope.previouslySynced)
                this.Scope.arrivals.AddRange(inboxScope.inbox.Where(syncScope.ArrivalFilter ?? (syncScope.ArrivalFilter = syncScope.HasStoredRow)));
            // The synced flag is written before the vault save, and both happen only when no
            // exception reached this point.
            window.store.SetState<System.Boolean>("synced:" + this.account.Id, true);
            window.vault.Save(window.accounts);
            // The second count is zero on a first sync. Otherwise it is the number of new inbox
            // rows still stored. The final false is the flag that the yield paths set to true.
            return new AccountCheckResult(downloaded.NewMessages, inboxScope.previouslySynced ? inboxScope.inbox.Count(syncScope.InboxCountFilter ?? (syncScope.InboxCountFilter = syncScope.HasStoredArrivalRow)) : 0, false);
        }
    }

    /// <summary>
    /// Holds the check's token and cached delegates so spam and sender-rule work can be passed to
    /// Task.Run without new closures.
    /// </summary>
    private sealed class SpamAndRuleScope {
        public System.Threading.CancellationToken Token;
        public global::Torterix.Desktop.MainWindow.AccountCheckScope Parent;
        public global::System.Func<global::Torterix.Core.AiSpamBatch> SpamBatchFunc;
        public global::System.Func<global::System.Threading.Tasks.Task> RulesFunc;

        internal global::Torterix.Core.AiSpamBatch ProcessSpam()
        {
            // Processes AI spam for this account against the whole cycle's receiving list, with a
            // gate delegate the workflow can poll for interactive activity.
            return new AiSpamWorkflow(this.Parent.Scope.SyncScope.Owner.store).Process(this.Parent.account, this.Parent.Scope.receiving, this.Token, this.Parent.Scope.SyncScope.InteractiveGate ?? (this.Parent.Scope.SyncScope.InteractiveGate = this.Parent.Scope.SyncScope.IsInteractiveActive));
        }

        internal global::System.Threading.Tasks.Task ProcessSenderRules() => this.Parent.Scope.SyncScope.Owner.engine.ProcessSenderRuleArrivals(this.Parent.account, this.Token);
    }

    /// <summary>
    /// Carries the visible new inbox rows and the first-sync flag into the engine's rule pass.
    /// </summary>
    private sealed class InboxRuleScope {
        public global::System.Collections.Generic.List<Torterix.Core.MailRow> inbox;
        public global::System.Boolean previouslySynced;
        public global::Torterix.Desktop.MainWindow.SpamAndRuleScope Context;

        internal global::System.Threading.Tasks.Task ApplyInboxRules()
        {
            // Forwards the account, rows, token and previouslySynced flag unchanged, together with
            // a fixed true.
            return this.Context.Parent.Scope.SyncScope.Owner.engine.ApplyRules(this.Context.Parent.account, this.inbox, this.Context.Token, this.previouslySynced, true);
        }
    }

    /// <summary>
    /// Binds CheckMail's arguments so it can be passed around as a parameterless callback.
    /// </summary>
    private sealed class CheckMailScope {
        public global::System.String? next;
        public global::Torterix.Desktop.MainWindow.AccountSyncScope Owner;

        internal void RunCheck() => this.Owner.Owner.CheckMail(this.next, false);
    }

    /// <summary>
    /// Records QA checks and screenshots. A failed check throws InvalidOperationException with the
    /// label as its message, which stops the run at the first failure.
    /// </summary>
    private sealed class QaCheckRecorder {
        public global::Torterix.Desktop.MainWindow Host;
        public System.Collections.Generic.List<System.String> checks;
        public System.Collections.Generic.List<System.String> images;

        internal void Check(System.Boolean ok, System.String label)
        {
            if (!ok)
                throw new InvalidOperationException(label);
            this.checks.Add(label);
        }

        internal async global::System.Threading.Tasks.Task CaptureAsync(Avalonia.Controls.Window w, global::System.String name, global::System.Double scale = 1d)
        {
            // A short pause before each capture.
            await global::System.Threading.Tasks.Task.Delay(120);
            await NativeQa.Capture(w, this.Host.profile, name, scale);
            // Callers pass the name without an extension, and ".png" is added only to the recorded
            // list.
            this.images.Add(name + ".png");
        }
    }

    /// <summary>
    /// Recorder for scripted dialog runs. Besides checks and images, it tracks the links opened and
    /// the label of the current continue button.
    /// </summary>
    private sealed class UiCheckRecorder {
        public System.Collections.Generic.List<System.String> checks;
        public System.Collections.Generic.List<System.String> images;
        public System.Collections.Generic.List<global::System.Uri> opened;
        public global::System.String? continueLabel;
        public global::Torterix.Desktop.MainWindow Host;

        internal void Check(System.Boolean ok, System.String label)
        {
            if (!ok)
                throw new InvalidOperationException(label);
            this.checks.Add(label);
        }

        internal async global::System.Threading.Tasks.Task WaitForAsync(global::System.Func<bool> ok, global::System.String label)
        {
            global::System.Diagnostics.Stopwatch watch = Stopwatch.StartNew();
            // Polls every 40 ms for up to 20 seconds. The condition is evaluated once more
            // afterwards, so a timeout throws through Check with the label.
            while (!ok.Invoke() && watch.ElapsedMilliseconds < 20000)
                await Task.Delay(40);
            Check(ok.Invoke(), label);
        }

        internal void ClickEnabledButton(Avalonia.Controls.Window w, global::System.String name)
        {
            global::Avalonia.Controls.Button button = Button(w, name);
            // Checking enablement first makes a disabled button fail visibly instead of the raised
            // click being silently ignored.
            this.Check(button.IsEffectivelyEnabled, name + " is enabled");
            // Raises Button.ClickEvent directly on the control instead of simulating pointer
            // input.
            button.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(global::Avalonia.Controls.Button.ClickEvent));
        }

        internal async global::System.Threading.Tasks.Task CaptureStepAsync(Avalonia.Controls.Window w, global::System.String name)
        {
            await global::System.Threading.Tasks.Task.Delay(100);
            await NativeQa.Capture(w, this.Host.profile, name);
            this.images.Add(name + ".png");
        }

        internal void RecordOpened(global::System.Uri uri)
        {
            this.opened.Add(uri);
        }

        /// <summary>
        /// True only for exactly two opened links, not two or more.
        /// </summary>
        internal global::System.Boolean HasTwoOpened() => this.opened.Count == 2;
    }

    /// <summary>
    /// Predicates over a checkout dialog's visible texts and button states, plus a stats fetch from
    /// the fixture's control endpoint.
    /// </summary>
    private sealed class CheckoutDialogProbe {
        public System.Net.Http.HttpClient helper;
        public global::System.Uri control;
        public global::Avalonia.Controls.Window dialog;
        public Torterix.Testing.LocalPackFixture local;
        public global::Torterix.Desktop.MainWindow.UiCheckRecorder Recorder;

        internal async global::System.Threading.Tasks.Task<global::System.Collections.Generic.Dictionary<global::System.String, System.Int64>> FetchStatsAsync(global::System.String action = "stats")
        {
            using (System.Net.Http.HttpResponseMessage response = await System.Net.Http.Json.HttpClientJsonExtensions.PostAsJsonAsync<StatsRequest>(this.helper, new global::System.Uri(this.control, "/" + action), new StatsRequest(), (System.Text.Json.JsonSerializerOptions?)null, default(System.Threading.CancellationToken)))
            {
                response.EnsureSuccessStatusCode();
                // The response body is parsed as a map from counter name to 64-bit count.
                return global::Torterix.Core.Json.Read<global::System.Collections.Generic.Dictionary<global::System.String, System.Int64>>(await response.Content.ReadAsStringAsync());
            }
        }

        internal bool HasAnnualExpander()
        {
            // Searches all visual descendants for an Expander with that exact header that is
            // currently expanded.
            return global::System.Linq.Enumerable.Any<global::Avalonia.Controls.Expander>(global::System.Linq.Enumerable.OfType<global::Avalonia.Controls.Expander>(global::Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(this.dialog)), (global::Avalonia.Controls.Expander e) => { return global::System.Object.Equals(e.Header, "Start your annual membership") && e.IsExpanded; });
        }

        internal global::System.Boolean IsLicenceNotRequired() => Texts(this.dialog).Contains("You don’t need an existing licence") && !Texts(this.dialog).Contains("Create or sign in to your account first");

        internal global::System.Boolean IsCodeVerifyReady() => Button(this.dialog, "Verify & continue to checkout").IsEffectivelyEnabled && Texts(this.dialog).Contains("Request your email code first");

        /// <summary>
        /// The code file existing shows that the fixture has issued a code, and the button must
        /// also be enabled.
        /// </summary>
        internal global::System.Boolean IsCodeRequestReady() => global::System.IO.File.Exists(this.local.CodeFile) && Button(this.dialog, "Email me a verification code").IsEffectivelyEnabled;

        internal global::System.Boolean IsCodeMismatch() => Button(this.dialog, "Verify & continue to checkout").IsEffectivelyEnabled && Texts(this.dialog).Contains("That code does not match");

        /// <summary>
        /// Uses continueLabel as the button name, so the recorder must have it set before this is
        /// polled.
        /// </summary>
        internal global::System.Boolean IsCheckoutUnavailable() => this.Recorder.Host.membership.SignedIn && Texts(this.dialog).Contains("checkout is not available") && Button(this.dialog, this.Recorder.continueLabel).IsEffectivelyEnabled;

        internal global::System.Boolean IsSignupOfferUsed() => Texts(this.dialog).Contains("already used its signup offer") && Button(this.dialog, "Continue to VIP checkout · US$99/year").IsEffectivelyEnabled;

        /// <summary>
        /// True only when exactly one link has been opened and the continue button is enabled
        /// again.
        /// </summary>
        internal global::System.Boolean IsSingleLinkContinueReady() => this.Recorder.opened.Count == 1 && Button(this.dialog, this.Recorder.continueLabel).IsEffectivelyEnabled;

        internal global::System.Boolean IsSignInCodeReady() => global::System.IO.File.Exists(this.local.CodeFile) && Button(this.dialog, "Email me a sign-in code").IsEffectivelyEnabled;

        internal global::System.Boolean IsPaidRefreshReady() => this.Recorder.Host.membership.Paid && Button(this.dialog, "Refresh licence").IsEffectivelyEnabled;
    }

    private sealed partial class MembershipDialogHandler {
        public global::Avalonia.Controls.TextBox partnerCode;
        public global::Torterix.Core.MembershipClient client;
        public global::Avalonia.Controls.TextBlock partnerStatus;
        public global::Torterix.Desktop.MainWindow Host;
        public System.Boolean busy;
        public global::Avalonia.Controls.StackPanel actions;
        public global::Avalonia.Controls.TextBlock feedback;
        public global::Avalonia.Controls.Border pass;
        public System.Boolean purchasing;
        public global::System.String? purchaseTier;
        public System.Boolean vipIntroductory;
        public global::Avalonia.Controls.Window dialog;
        public global::Avalonia.Controls.Expander accountExpander;
        public global::Avalonia.Controls.Border accountCard;
        public global::Avalonia.Controls.TextBlock accountLabel;
        public global::Avalonia.Controls.StackPanel offer;
        public global::Avalonia.Controls.StackPanel billing;
        public global::Avalonia.Controls.TextBlock accountHelp;
        public global::Avalonia.Controls.Button requestCode;
        public global::Avalonia.Controls.Button verifyAccount;
        public global::Avalonia.Controls.TextBox code;
        public global::Avalonia.Controls.CheckBox transfer;
        public global::Avalonia.Controls.Button existingLicence;
        public global::Avalonia.Controls.Button activate;
        public global::Avalonia.Controls.Button vipActivate;
        public global::Avalonia.Controls.TextBlock vipAmount;
        public global::Avalonia.Controls.Control vipRegular;
        public global::Avalonia.Controls.TextBlock vipYear;
        public global::Avalonia.Controls.TextBlock vipTerms;
        public global::Avalonia.Controls.TextBox email;
        public global::System.String? challenge;
        public global::System.Func<global::System.Threading.Tasks.Task> DeferredActionA;
        public global::System.Func<global::System.Threading.Tasks.Task> DeferredActionB;
        public global::System.Func<global::System.Threading.Tasks.Task> DeferredActionC;
        public global::System.Func<global::System.Threading.Tasks.Task> DeferredActionD;
        public global::System.Func<global::System.Threading.Tasks.Task> DeferredActionE;
        public global::System.Func<global::System.Threading.Tasks.Task> DeferredActionF;

        /// <summary>
        /// Does nothing for empty or whitespace input. Asks for email verification when the client
        /// is missing or not signed in, and otherwise maps the service result to a status message.
        /// </summary>
        internal async global::System.Threading.Tasks.Task ApplyPartnerCodeAsync()
        {
            global::System.String? offered = this.partnerCode.Text?.Trim();
            if (string.IsNullOrEmpty(offered))
                return;
            if (this.client?.SignedIn != true)
            {
                this.partnerStatus.Text = T("Verify your email above to apply this code.");
                return;
            }
            try
            {
                global::System.String? result = await this.client.ApplyPartnerCode(offered, this.Host.lifetime.Token);
                // "bound" and "converted" share one message. Any result not listed, including
                // null, gets the generic could-not-apply text.
                this.partnerStatus.Text = result switch
                {
                    "bound" or "converted" => T("Your partner referral is connected."),
                    "review" => T("Your referral is recorded and awaits eligibility review."),
                    "unavailable" => T("The referral service is unavailable. You can retry or continue to checkout."),
                    _ => T("This referral code could not be applied. You can still use TORTERIX."),
                };
                // The field is cleared only on the accepted results, so a failed or unavailable
                // code stays in place for a retry.
                if (result == "bound" || result == "converted" || result == "review")
                    this.partnerCode.Text = "";
            }
            catch (Exception)
            {
                // Any exception shows the same text as the "unavailable" result.
                this.partnerStatus.Text = T("The referral service is unavailable. You can retry or continue to checkout.");
            }
        }

        /// <summary>
        /// Fire-and-forget entry point. A second call while the busy flag is set returns at once
        /// instead of queueing.
        /// </summary>
        internal async void ApplyPartnerCodeOnce()
        {
            if (this.busy)
                return;
            this.busy = true;
            try
            {
                await this.ApplyPartnerCodeAsync();
            }
            finally
            {
                this.busy = false;
            }
        }

        /// <summary>
        /// Shares the busy flag with ApplyPartnerCodeOnce, so only one of the two runs at a time.
        /// Action buttons stay disabled until the action finishes.
        /// </summary>
        internal async Task RunBusyActionAsync(Func<Task> action)
        {
            if (this.busy)
                return;
            this.busy = true;
            this.actions.IsEnabled = false;
            this.feedback.Text = "";
            // Resets the colour so that coral from an earlier error does not carry over to new
            // feedback.
            this.feedback.Foreground = Blue;
            try
            {
                await action.Invoke();
            }
            catch (Exception ex)
            {
                this.feedback.Foreground = Coral;
                // Exceptions are shown as friendly text instead of propagating to the caller.
                this.feedback.Text = MainWindow.Friendly(ex);
            }
            finally
            {
                this.busy = false;
                this.actions.IsEnabled = true;
                // The account menu is rebuilt after every action, whether it succeeded or failed.
                this.AccountMenu();
            }
        }
    }
}
