/*
 * Decides which mailboxes may use the network and reacts when that changes. Without subscription
 * features only one non-local "Free" mailbox is online, picked from settings, then the default
 * account, then the first candidate. RefreshMailboxPlan recomputes the plan, saves the Free
 * choice, cancels setup, sync and listeners for mailboxes that lose access, and chains
 * FinishMailboxPlanChange onto earlier plan work so connections close in order under the operation
 * gate. WaitForMailboxOperation hands that gate out only when no change is in flight, and
 * UseFreeMailbox switches the Free mailbox on request. A QA routine drives the Free edition
 * dialogs and store rules in an isolated profile and writes a JSON report; UpsertMessage builds
 * its synthetic messages.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Torterix.Core;
using MailKit;
using System.Text.RegularExpressions;
using MimeKit;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Torterix.Desktop
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Raised after a new plan is stored and its listeners stopped, before connections are
        /// closed.
        /// </summary>
        event Action? mailboxPlanChanged;

        /// <summary>
        /// True for the plan's Free id, or for any id when the plan is Multiple and subscription
        /// features are on; with no Free mailbox a null id also matches.
        /// </summary>
        bool MailboxOnline(string? id){var plan=mailboxPlan;return id==plan.FreeId||(plan.Multiple&&HasSubscriptionFeatures);}
        bool MailboxCanReceive(MailAccount account)=>MailboxOnline(account.Id)&&Torterix.Core.AccountChecks.CanReceive(account);
        /// <summary>
        /// Setup is allowed before any Free mailbox exists, when reconnecting the Free one, or when
        /// several are permitted.
        /// </summary>
        bool CanSetUpMailbox(MailAccount? reconnect){var plan=mailboxPlan;return plan.FreeId is null||
            reconnect?.Id==plan.FreeId||(plan.Multiple&&HasSubscriptionFeatures);}
        /// <summary>
        /// Like MailboxOnline, but also lets the mailbox under verification reach the network while
        /// no Free mailbox exists yet, so the first setup can connect.
        /// </summary>
        bool AllowMailboxNetwork(string id){var plan=mailboxPlan;return id==plan.FreeId||(plan.FreeId is null&&verifyingMailboxId==id)||
            (plan.Multiple&&HasSubscriptionFeatures);}
        void RefreshMailboxPlan()
        {
            // Local-only accounts never become the Free mailbox.
            var candidates=accounts.Where(a=>!a.LocalOnly).ToList();
            var selected=candidates.FirstOrDefault(a=>a.Id==settings.FreeMailboxId)??candidates.FirstOrDefault(a=>a.Default)??candidates.FirstOrDefault();
            // Keep the Free mailbox stable when not verified membership permits
            // several mailboxes.
            var next=new MailboxPlan(HasSubscriptionFeatures,selected?.Id);
            // The stored choice is only rewritten in single-mailbox mode, so a member's earlier
            // Free pick survives until a downgrade; "no mailbox" is saved as an empty string.
            if(!next.Multiple&&settings.FreeMailboxId!=(next.FreeId??"")){settings.FreeMailboxId=next.FreeId??"";store.Settings=settings;}
            // An equal plan means there is nothing to tear down.
            if(mailboxPlan==next)return;
            // An account setup whose mailbox lost network access is cancelled.
            mailboxPlan=next;var removed=verifyingMailboxId;if(removed is not null&&!AllowMailboxNetwork(removed))accountSetupCancellation?.Cancel();
            // Before the window opens there are no listeners or syncs to stop, so only the plan is
            // stored.
            if(!windowOpened)return;
            // The revision lets only the newest FinishMailboxPlanChange clear mailboxPlanChanging.
            var revision=++mailboxPlanRevision;mailboxPlanChanging=true;
            pendingArrivals.RemoveWhere(id=>!next.Allows(id));
            var cancelledSync=activeSyncAccountId;if(cancelledSync is not null&&!next.Allows(cancelledSync))activeAccountSync?.Cancel();
            // Recorded so listening can be restarted once the change completes.
            var hadListeners=watchCancel is not null;
            // The keys are copied before StopAccountListener runs over them; ToArray starts every
            // stop at once and keeps its task.
            var listeners=accountListeners.Keys.Where(id=>!next.Allows(id)).ToList().Select(StopAccountListener).ToArray();
            accountSyncChanged?.Invoke();
            mailboxPlanChanged?.Invoke();
            RefreshAccountPickerTemplate();
            // Chaining onto the previous work keeps overlapping plan changes finishing in order.
            mailboxPlanWork=FinishMailboxPlanChange(mailboxPlanWork,listeners,revision,hadListeners);
        }
        async Task FinishMailboxPlanChange(Task previous,Task[] listeners,int revision,bool hadListeners)
        {
            try
            {
                await previous;
                await Task.WhenAll(listeners);
                // Closing connections needs the same operation gate as other mail work.
                await operation.WaitAsync(lifetime.Token,"FinishMailboxPlanChange");
                try{engine.CloseInactiveConnections();}finally{operation.Release();}
            }
            catch(OperationCanceledException)when(lifetime.IsCancellationRequested){}
            catch(Exception ex){DiagnosticLog.Event("mail.account.plan-change",exception:ex);}
            finally
            {
                // With plans A then B, A's finish sees revision 2 and leaves the flag for B's
                // finish.
                if(revision==mailboxPlanRevision)
                {
                    mailboxPlanChanging=false;accountSyncChanged?.Invoke();
                    // Listening restarts only if it ran before and the window is not quiescing or
                    // closing.
                    if(hadListeners&&!quiescing&&!closing)StartListening();
                }
            }
        }
        /// <summary>
        /// Returns holding the operation gate; the caller must release it.
        /// </summary>
        async Task WaitForMailboxOperation(CancellationToken ct)
        {
            while(true)
            {
                await mailboxPlanWork;
                await operation.WaitAsync(ct,"WaitForMailboxOperation");
                if(!mailboxPlanChanging)return;
                // Do not hold the operation gate while waiting for a shutdown
                // that requires that same gate; recheck under it instead.
                operation.Release();
            }
        }
        async Task UseFreeMailbox(MailAccount account)
        {
            // Does nothing during a change, shutdown or membership, for local or already online
            // accounts, or for removed accounts.
            if(mailboxPlanChanging||quiescing||HasSubscriptionFeatures||account.LocalOnly||MailboxOnline(account.Id)||!accounts.Contains(account))return;
            var previous=settings.FreeMailboxId;
            try
            {
                settings.FreeMailboxId=account.Id;
                // A failed save restores the in-memory choice, then the outer catch shows the
                // error.
                try{store.Settings=settings;}catch{settings.FreeMailboxId=previous;throw;}
                RefreshMailboxPlan();
                // Waits for the old mailbox's listeners and connections to close before using the
                // new one.
                await mailboxPlanWork;
                if(!MailboxOnline(account.Id)||quiescing||closing)return;
                status.Text=Localization.Format("{0} is your Free mailbox. Your other mail is saved on this device.",account.Email);
                // The account is added to resumedAccountSync before CheckMail runs.
                if(!settings.Offline){StartListening();if(MailboxCanReceive(account)){resumedAccountSync.Add(account.Id);await CheckMail(account.Id);}}
            }
            catch(Exception ex){status.Text=Friendly(ex);}
        }
        async Task RunFreeEditionQa()
        {
            // Refuses to run outside the QA flag and a profile folder named native-qa-*.
            if(!Program.Args.Contains("--qa-free-edition")||!Path.GetFileName(profile).StartsWith("native-qa-"))
                throw new InvalidOperationException("Use an isolated Free edition test profile.");
            var checks=new List<string>();
            // Each passed check is recorded; the first failure throws into the catch that writes
            // ok=false.
            void Check(bool ok,string what){if(!ok)throw new InvalidOperationException(what);checks.Add(what);}
            // Polls up to 160 times at 25 ms, about four seconds, then asserts.
            async Task SpinUntil(Func<bool> ready,string what){for(int i=0;i<160&&!ready();i++)await Task.Delay(25);Check(ready(),what);}
            var report=Path.Combine(profile,"free-edition-report.json");
            try
            {
                settings=new(){Offline=true,AutoCheck=false,CheckOnStartup=false,LiveListening=false,AutomaticUpdates=false,SetupComplete=true};
                // The network policy returns a refusal message, so the engine cannot connect.
                store.Settings=settings;engine.NetworkAccessPolicy=()=>"The QA mailbox is offline.";
                SetSubscriptionForQa(false);
                Check(!HasSubscriptionFeatures&&MembershipView.Mode=="free","A fresh profile starts in TORTERIX Free without a countdown");
                Check(upgradeDialog==null&&membershipDialog==null,"Starting Free does not open an upgrade prompt");
                ShowWorkspace();
                // The Guardian call stays pending until the offer is dismissed below.
                var opening=AiSpamDialog();await SpinUntil(()=>upgradeDialog!=null,"Guardian upgrade dialog");
                var first=upgradeDialog!;
                Check(first.GetVisualDescendants().OfType<TextBlock>().Any(t=>t.Text==Localization.T("AI Spam Guardian")),"The upgrade names the feature the user chose");
                await NativeQa.Capture(first,profile,"free-guardian-upgrade");
                // A second offer for another feature must reuse the open dialog.
                await OfferUpgrade("Notifiers");
                Check(ReferenceEquals(first,upgradeDialog),"Repeated clicks reuse the upgrade window");
                first.GetVisualDescendants().OfType<Button>().Single(b=>b.Name=="KeepFree").RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
                await opening;
                Check(upgradeDialog==null&&aiSpamSettingsWindow==null,"Keep using Free dismisses the offer without entering the Guardian");
                var backup=BackupDialog();await SpinUntil(()=>upgradeDialog!=null,"Backup upgrade dialog");
                upgradeDialog!.GetVisualDescendants().OfType<Button>().Single(b=>b.Name=="ViewPlans")
                    .RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
                await SpinUntil(()=>membershipDialog!=null,"Membership plan choice");
                Check(membershipDialog!.GetVisualDescendants().OfType<Button>().Any(b=>b.IsEffectivelyVisible&&(b.Content?.ToString()?.Contains("45")??false)),
                    "View plans opens the real Standard and VIP membership chooser");
                membershipDialog.Close();await backup;
                var account=new MailAccount{Id="free-guardian-qa",Email="reader@example.invalid",Name="Reader"};
                SetSubscriptionForQa(true);
                store.SaveAiSpamOptions(new AiSpamOptions{Enabled=true,ReplyEnabled=true});
                store.SetState("synced:"+account.Id,true);
                string Arrive(uint uid)
                {
                    store.UpsertMessage(new()
                    {
                        AccountId=account.Id,Folder="Inbox",Uid=uid,Envelope=$"qa:{account.Id}:inbox:{uid}",
                        MessageId=$"<{account.Id}-{uid}@torterix.invalid>",Subject=$"{(uid==301?"Likely junk":"Ordinary mail")} {uid}",
                        Sender="Sender <sender@example.invalid>",Received=DateTimeOffset.Now,Seen=false,Flagged=false,Body="QA body",HasHtml=false
                    });
                    return $"{account.Id}\u001f{account.Id}\u001fInbox\u001finbox\u001f<{account.Id}-{uid}@torterix.invalid>";
                }
                var paid=Arrive(301);
                Check(store.IsAiSpamPending(paid),"A member can enable screening for new mail");
                // Downgrading between the two arrivals tests that Free mail skips the spam queue.
                SetSubscriptionForQa(false);
                var free=Arrive(302);
                Check(store.Message(free).Subject=="Ordinary mail 302"&&!store.IsAiSpamPending(free),"Free receives mail without scheduling a spam scan");
                Check(!store.IsAiSpamPending(paid)&&new AiSpamWorkflow(store).Process(account,new[]{account},default).Scanned==0,
                    "Downgrading clears pending screening without moving messages");
                Check(store.AiSpamOptions.Enabled&&!store.GuardianAvailable,"The member's Guardian preference survives the downgrade");
                Check(!store.AiSpamReplyMaySend("ai-spam-reply:fixture",new[]{account})&&store.AiSpamReplyMaySend("ordinary-mail",new[]{account}),
                    "Unpaid automated spam replies cannot be sent and ordinary mail stays eligible");
                await CheckFreeMailboxQa();
                await QaFreeCreative();
                SetSubscriptionForQa(true);
                var memberBackup=BackupDialog();await SpinUntil(()=>OwnedWindows.Any(w=>w.Title==Localization.T("Backup & restore")),"Member backup controls");
                OwnedWindows.Single(w=>w.Title==Localization.T("Backup & restore")).Close();await memberBackup;
                Check(upgradeDialog==null&&store.GuardianAvailable,"A paid member opens backup and can use Guardian again");
                File.WriteAllText(report,Torterix.Core.Json.Write(new{ok=true,checks,platform=Environment.OSVersion.Platform.ToString(),effectiveSubscription=false}));
                // Exits with 0 on success; the catch writes the error and exits with 1.
                Environment.Exit(0);
            }
            catch(Exception ex){File.WriteAllText(report,Torterix.Core.Json.Write(new{ok=false,checks,error=ex.ToString()}));Environment.Exit(1);}
        }
    }
}

/// <summary>
/// A message handed over as its summary and body (the QA's synthetic arrivals): who sent it, the
/// subject, when it arrived, its flags and a plain or HTML body.
/// </summary>
internal sealed record StoredMessage
{
    public string AccountId { get; init; } = "";
    public string Folder { get; init; } = "";
    /// <summary>
    /// With the account and folder, identifies the message that a repeated save replaces.
    /// </summary>
    public uint Uid { get; init; }
    public string Envelope { get; init; } = "";
    /// <summary>
    /// May carry angle brackets; UpsertMessage trims them.
    /// </summary>
    public string MessageId { get; init; } = "";
    public string Subject { get; init; } = "";
    public string Sender { get; init; } = "";
    public DateTimeOffset Received { get; init; }
    public bool Seen { get; init; }
    public bool Flagged { get; init; }
    public string Body { get; init; } = "";
    /// <summary>
    /// Chooses the text/html or text/plain body subtype.
    /// </summary>
    public bool HasHtml { get; init; }
}

/// <summary>
/// Adds UpsertMessage to MailStore through an extension block.
/// </summary>
internal static class StoredMessages
{
    extension(Torterix.Core.MailStore store)
    {
        /// <summary>
        /// Stores the message as a downloaded one (SaveMessage, so the search index and the AI spam
        /// queue see it like synced mail) and gives its id. Saving the same account, folder and uid
        /// again replaces it.
        /// </summary>
        public string UpsertMessage(StoredMessage item)
        {
            // MimeKit stores the Message-ID without angle brackets, so they are stripped here.
            var message = new MimeMessage { Subject = item.Subject, Date = item.Received, MessageId = item.MessageId.Trim('<', '>') };
            // InternetAddress.Parse throws on a sender it cannot parse.
            message.From.Add(InternetAddress.Parse(item.Sender));
            message.Body = new TextPart(item.HasHtml ? "html" : "plain") { Text = item.Body };
            using var raw = new MemoryStream();
            // The serialized bytes are saved alongside the parsed message.
            message.WriteTo(raw);
            return store.SaveMessage(new MailAccount { Id = item.AccountId }, item.Folder, item.Uid, "1", message, raw.ToArray(), item.Seen, item.Flagged);
        }
    }
}
