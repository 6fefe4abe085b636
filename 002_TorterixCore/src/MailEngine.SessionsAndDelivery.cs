/*
 * Handles the IMAP, SMTP and provider-specific mail work for accounts: pooled IMAP sessions,
 * credential checks, read flags, moving to Trash, composing, queued delivery, sender-rule moves
 * and Sent-copy filing. Most public methods first route Gmail or Graph accounts to those helpers
 * and otherwise work over IMAP or SMTP, keeping the store in step with the server. IMAP work runs
 * through leases from Borrow, which guard a shared session with its gate and discard the
 * connection unless the operation marks itself complete. Outgoing mail is queued by Send, claimed
 * and submitted by Deliver, and then filed into Sent by RepairSentCopy, with each job's status
 * recorded in the store along the way.
 */
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Net.Mail;
using MailKit;
namespace Torterix.Core;
public sealed partial class MailEngine:IDisposable{
    /// <summary>
    /// Holds one reusable IMAP connection together with its cached folder list and timestamps; Gate
    /// allows a single holder at a time, so two operations never interleave commands on the same
    /// Client.
    /// </summary>
    private sealed class CommandSession{
        internal MailKit.Net.Imap.ImapClient? Client;
        internal DateTime LastUsed;
        internal DateTime Discovered;
        internal List<MailKit.IMailFolder>? Folders;
        internal readonly SemaphoreSlim Gate=new(1,1);
        internal string Configuration="";
    }
    /// <summary>
    /// Wraps a session whose Gate is already held. If Complete was not called before Dispose, the
    /// client is disposed and the cached folders are dropped, so a connection left mid-operation by
    /// an exception is never handed to the next borrower. Callers call Complete only after their
    /// last server step succeeds, as MarkRead does.
    /// </summary>
    private sealed class SessionLease(CommandSession session):IDisposable{
        private CommandSession session=session;bool complete;public MailKit.Net.Imap.ImapClient Client=>session.Client!;public CommandSession Session=>session;public void Complete()=>complete=true;
        /// <summary>
        /// Dispose always releases Gate, so each lease must be disposed exactly once; a second
        /// Release on this 1-slot semaphore would throw SemaphoreFullException.
        /// </summary>
        public void Dispose(){if(!complete){session.Client?.Dispose();session.Client=null;session.Folders=null;}session.LastUsed=DateTime.UtcNow;session.Gate.Release();}
    }
    /// <summary>
    /// Opens a fresh authenticated client with a 45-second timeout, using STARTTLS or
    /// TLS-on-connect as the account specifies. On any failure the client is logged, disposed and
    /// the exception rethrown, so callers never receive a half-open connection; the counter only
    /// counts connections that authenticated.
    /// </summary>
    private async Task<MailKit.Net.Imap.ImapClient> Connect(MailAccount account,CancellationToken ct,string role="command"){
        AssertNetworkAccess(account);
        using var timing=DiagnosticLog.Measure("imap.connect."+DiagnosticLog.Reference(account.Id));
        var client=new MailKit.Net.Imap.ImapClient(new ImapMetrics(role,account.Id)){Timeout=45000};
        // The custom callback is installed only when an extra trust root is configured; otherwise
        // MailKit's default certificate validation applies.
        if(additionalTrustRoot!=null)client.ServerCertificateValidationCallback=ValidateCertificate;
        try{using(DiagnosticLog.Measure("imap.tls."+DiagnosticLog.Reference(account.Id)))
            await client.ConnectAsync(account.ImapHost,account.ImapPort,account.ImapStartTls?MailKit.Security.SecureSocketOptions.StartTls:MailKit.Security.SecureSocketOptions.SslOnConnect,ct);
            using(DiagnosticLog.Measure("imap.authenticate."+DiagnosticLog.Reference(account.Id)))
                await Authenticate(client,account,ct);
            Interlocked.Increment(ref connections);return client;
        }catch(Exception ex){DiagnosticLog.Event("imap.connect.failed",DiagnosticLog.Reference(account.Id),exception:ex);client.Dispose();throw;}
    }
    /// <summary>
    /// Checks incoming then outgoing credentials. Only AuthenticationException is wrapped, tagged
    /// "incoming" or "outgoing"; connection and TLS errors propagate unchanged. The IMAP lease is
    /// completed so a successful check leaves a reusable session behind.
    /// </summary>
    public async Task Verify(MailAccount account,CancellationToken ct){
        AssertNetworkAccess(account);
        if(IsGmail(account)){await Gmail.Verify(account,ct);return;}
        if(IsGraph(account)){await Graph.Verify(account,ct);return;}
        try{using var imap=await Borrow(account,ct);imap.Complete();}catch(MailKit.Security.AuthenticationException ex){throw new MailVerificationException("incoming",ex);}
        AssertNetworkAccess(account);
        using var smtp=new MailKit.Net.Smtp.SmtpClient{Timeout=45000};
        if(additionalTrustRoot!=null)smtp.ServerCertificateValidationCallback=ValidateCertificate;
        await smtp.ConnectAsync(account.SmtpHost,account.SmtpPort,account.SmtpStartTls?MailKit.Security.SecureSocketOptions.StartTls:MailKit.Security.SecureSocketOptions.SslOnConnect,ct);
        try{
            AssertNetworkAccess(account);
            if(account.OAuth)await smtp.AuthenticateAsync(new MailKit.Security.SaslMechanismOAuth2(account.Email,account.AccessToken),ct);
            else{
                // Login name falls back from the SMTP username to the IMAP username to the address
                // itself, e.g. SmtpUsername "" and Username "bob" gives "bob".
                string name=account.SmtpUsername.Length>0?account.SmtpUsername:account.Username.Length>0?account.Username:account.Email;
                await smtp.AuthenticateAsync(name,account.Password,ct);
            }
        }catch(MailKit.Security.AuthenticationException ex){throw new MailVerificationException("outgoing",ex);}
        await smtp.DisconnectAsync(true,ct);
    }
    private sealed partial record FolderCheckpoint(string Validity,uint? Next,int Count,ulong ModSeq,DateTimeOffset Checked);
    /// <summary>
    /// INBOX is matched by name first; after that the first attribute in array order wins, so a
    /// folder flagged both Sent and Archive is "sent".
    /// </summary>
    private static string Kind(MailKit.IMailFolder folder)
    {
        if(folder.FullName.Equals("INBOX",StringComparison.OrdinalIgnoreCase))return "inbox";
        foreach((MailKit.FolderAttributes attribute,string kind) in new[]{
            (MailKit.FolderAttributes.Sent,"sent"),(MailKit.FolderAttributes.Trash,"trash"),
            (MailKit.FolderAttributes.Junk,"junk"),(MailKit.FolderAttributes.Drafts,"drafts"),
            (MailKit.FolderAttributes.Archive,"archive"),(MailKit.FolderAttributes.All,"all")
        })if(folder.Attributes.HasFlag(attribute))return kind;
        return "folder";
    }

    /// <summary>
    /// Besides NoSelect and NonExistent folders, servers advertising GMailExt1 also have their
    /// "[Gmail]" or "[Google Mail]" container excluded.
    /// </summary>
    private static bool Selectable(MailKit.Net.Imap.ImapClient client,MailKit.IMailFolder folder)
        =>folder.Exists&&(folder.Attributes&(MailKit.FolderAttributes.NoSelect|MailKit.FolderAttributes.NonExistent))==0&&
           (!client.Capabilities.HasFlag(MailKit.Net.Imap.ImapCapabilities.GMailExt1)||
            (!folder.FullName.Equals("[Gmail]",StringComparison.OrdinalIgnoreCase)&&
             !folder.FullName.Equals("[Google Mail]",StringComparison.OrdinalIgnoreCase)));
    /// <summary>
    /// Rows whose Validity is "local" change only in the store. On IMAP the store is updated only
    /// after the server flag change succeeds, and any exception leaves the lease incomplete so the
    /// connection is discarded.
    /// </summary>
    public async Task MarkRead(MailAccount account,MailRow row,bool read,CancellationToken ct)
    {
        AssertNetworkAccess(account);
        if(row.Validity=="local"){store.Flags(row.Id,read,row.Flagged);return;}
        if(IsGmail(account)){await Gmail.Modify(account,row,"read",null,read,ct,false);return;}
        if(IsGraph(account)){await Graph.Modify(account,row,"read",null,read,ct,false);return;}
        using var imap=await Borrow(account,ct);var client=imap.Client;var folder=await client.GetFolderAsync(row.Folder,ct);
        await folder.OpenAsync(MailKit.FolderAccess.ReadWrite,ct);
        // A different UIDVALIDITY means the stored UID may now name another message, so nothing is
        // changed.
        if(folder.UidValidity.ToString()!=row.Validity)throw new InvalidOperationException(Localization.T("Mailbox changed. Check mail before changing this message."));
        AssertNetworkAccess(account);
        // The checked cast throws OverflowException for a Uid outside the uint range instead of
        // touching a wrong message.
        if(read)await folder.AddFlagsAsync(new MailKit.UniqueId(checked((uint)row.Uid)),MailKit.MessageFlags.Seen,true,ct);
        else await folder.RemoveFlagsAsync(new MailKit.UniqueId(checked((uint)row.Uid)),MailKit.MessageFlags.Seen,true,ct);
        store.Flags(row.Id,read,row.Flagged);
        // Closing with false does not expunge anything.
        await folder.CloseAsync(false,ct);
        imap.Complete();
    }
    /// <summary>
    /// Local rows are removed from the store; Graph rows move to the store's trash folder, and
    /// First throws if the account has none. On IMAP the Trash folder is located and the message
    /// then handed to Move.
    /// </summary>
    public async Task Trash(MailAccount account,MailRow row,CancellationToken ct)
    {
        AssertNetworkAccess(account);
        if(row.Validity=="local"){store.Remove(row.Id);return;}
        if(IsGmail(account)){await Gmail.Modify(account,row,"trash",null,false,ct,false);return;}
        if(IsGraph(account)){
            var dest=store.Folders(account.Id).First(f=>f.Kind=="trash");
            await Graph.Modify(account,row,"move",dest.Path,false,ct,false);return;
        }
        string destination;
        using(var imap=await Borrow(account,ct)){var client=imap.Client;var source=await client.GetFolderAsync(row.Folder,ct);
        await source.OpenAsync(MailKit.FolderAccess.ReadWrite,ct);
        if(source.UidValidity.ToString()!=row.Validity)throw new InvalidOperationException(Localization.T("Mailbox changed. Check mail before deleting."));
        // Special-use or XLIST servers report Trash directly; otherwise the personal namespaces
        // are searched by common names.
        var destinationFolder=(client.Capabilities&(MailKit.Net.Imap.ImapCapabilities.SpecialUse|MailKit.Net.Imap.ImapCapabilities.XList))!=0?client.GetFolder(MailKit.SpecialFolder.Trash):null;
        // The inner null check stops later namespaces from replacing a folder already found, so
        // the first namespace with a match wins.
        if(destinationFolder==null)foreach(var ns in client.PersonalNamespaces)
            if(destinationFolder==null)destinationFolder=(await client.GetFoldersAsync(ns,false,ct)).FirstOrDefault(f=>new[]{"Trash","Deleted Items","Bin","Deleted Messages"}.Contains(f.Name,StringComparer.OrdinalIgnoreCase));
        if(destinationFolder==null)throw new InvalidOperationException(Localization.T("Your host has no identifiable Trash folder. Nothing was deleted."));
        if(source.FullName==destinationFolder.FullName)throw new InvalidOperationException(Localization.T("This message is already in Trash. Use Permanently delete to remove it from the host."));
        destination=destinationFolder.FullName;
        // The lease is completed and disposed before Move runs, so this session's gate is free
        // again by then.
        await source.CloseAsync(false,ct);imap.Complete();}
        await Move(account,row,destination,false,ct,false);
    }
    /// <summary>
    /// Builds a plain-text message with a fresh Message-ID, which RepairSentCopy later needs to
    /// find the Sent copy. At least one mailbox recipient is required.
    /// </summary>
    public static MimeKit.MimeMessage Compose(MailAccount account,string to,string subject,string body,IEnumerable<string>? attachments=null)
    {
        var recipients=MimeKit.InternetAddressList.Parse(to);
        if(recipients.Mailboxes.Count()==0)throw new FormatException(Localization.T("Enter a recipient email address."));
        var message=new MimeKit.MimeMessage{Subject=subject,Date=DateTimeOffset.Now,MessageId=MimeKit.Utils.MimeUtils.GenerateMessageId()};
        message.From.Add(new MimeKit.MailboxAddress(account.Name,account.Email));message.To.AddRange(recipients);
        var builder=new MimeKit.BodyBuilder{TextBody=body};long size=0;
        // Sizes accumulate before each file is read: the limit is 20 × 1024 × 1024 bytes, so 15 MB
        // plus 6 MB throws on the second file.
        foreach(string path in attachments??[]){size+=new FileInfo(path).Length;if(size>20_971_520)throw new InvalidOperationException(Localization.T("Attachments must total 20 MB or less."));builder.Attachments.Add(Path.GetFileName(path),AttachmentFiles.Read(path));}
        message.Body=builder.ToMessageBody();return message;
    }
    /// <summary>
    /// The branded MIME bytes are queued as a "prepared" job with a 32-hex-digit id before delivery
    /// starts, so the job is recorded even if Deliver throws.
    /// </summary>
    public async Task Send(MailAccount account,MimeKit.MimeMessage message,CancellationToken ct)
    {
        AssertNetworkAccess(account);
        OutgoingBranding.Apply(message);
        using MemoryStream raw=new();await message.WriteToAsync(raw,ct);
        var job=new Outgoing(Guid.NewGuid().ToString("N"),account.Id,raw.ToArray(),"prepared","");
        store.Queue(job);await Deliver(account,job,ct);
    }
    /// <summary>
    /// Once a job has reached "submitting", "accepted" or "uncertain" it may already be at the
    /// server, so it is refused here to avoid a duplicate send. On SMTP, failures before submission
    /// mark the job "failed" (or return it to "queued" for an inactive mailbox) and failures after
    /// it mark it "uncertain".
    /// </summary>
    public async Task Deliver(MailAccount account,Outgoing job,CancellationToken ct)
    {
        AssertNetworkAccess(account);
        if(job.AccountId!=account.Id)throw new InvalidOperationException(Localization.T("The outgoing message belongs to a different account."));
        if(job.Status is "accepted" or "uncertain" or "submitting")throw new InvalidOperationException(Localization.T("This message must not be automatically resent."));
        store.EnsureAiSpamReplyEligible(job,AccountsForSpamProtection?.Invoke()??[account]);
        // The claim is made against the job's current status, so two callers cannot deliver the
        // same job.
        if(!store.ClaimDelivery(job.Id,job.Status))throw new OperationCanceledException(Localization.T("This queued message was cancelled or already claimed."));
        try{job=OutgoingBranding.Prepare(job) with{Status="connecting"};store.Queue(job);}
        catch(Exception ex){store.DeliveryStatus(job.Id,"failed",ex.Message);throw;}
        if(IsGmail(account)){await Gmail.Send(account,job,ct);return;}
        if(IsGraph(account)){await Graph.Send(account,job,ct);return;}
        using var message=MimeKit.MimeMessage.Load(new MemoryStream(job.Mime));
        using var smtp=new MailKit.Net.Smtp.SmtpClient{Timeout=45000};
        if(additionalTrustRoot!=null)smtp.ServerCertificateValidationCallback=ValidateCertificate;
        bool submitting=false;
        try{AssertNetworkAccess(account);
            await smtp.ConnectAsync(account.SmtpHost,account.SmtpPort,account.SmtpStartTls?MailKit.Security.SecureSocketOptions.StartTls:MailKit.Security.SecureSocketOptions.SslOnConnect,ct);
            AssertNetworkAccess(account);
            // The OAuth token is refreshed before SMTP authentication so a token that has since
            // expired is not presented.
            if(account.OAuth){await google.Refresh(account,ct);AssertNetworkAccess(account);await smtp.AuthenticateAsync(new MailKit.Security.SaslMechanismOAuth2(account.Email,account.AccessToken),ct);}
            else{string name=account.SmtpUsername.Length>0?account.SmtpUsername:account.Username.Length>0?account.Username:account.Email;
                await smtp.AuthenticateAsync(name,account.Password,ct);}
            AssertNetworkAccess(account);
            // "sent-copy:" stays true until RepairSentCopy files or hands off the copy; submitting
            // is set right before SendAsync so every later failure counts as possibly delivered.
            store.SetState("sent-copy:"+job.Id,true);store.BeginDeliverySubmission(job,AccountsForSpamProtection?.Invoke()??[account]);submitting=true;
            // Read-receipt jobs that parse as reports go out with an empty envelope sender to the
            // To mailboxes only.
            if(job.Id.StartsWith("read-receipt:",StringComparison.Ordinal)&&ReadReceipts.IsReport(message))
                await smtp.SendAsync(message,new MimeKit.MailboxAddress(null,""),message.To.Mailboxes,ct);
            else await smtp.SendAsync(message,ct);
            // Disconnect errors are ignored because the server already accepted the message;
            // CancellationToken.None lets the QUIT run even after cancellation.
            store.Queue(job with{Status="accepted",Detail="Accepted by outgoing server. Do not resend."});try{await smtp.DisconnectAsync(true,CancellationToken.None);}catch{}
        }catch(AiSpamReplyCancelledException){throw;}
         catch(InactiveMailboxException) when(!submitting){store.DeliveryStatus(job.Id,"queued","");throw;}
         catch(Exception ex){store.Queue(job with{Status=submitting?"uncertain":"failed",Detail=submitting?"Delivery may have succeeded. Check Sent before sending again.":ex.Message});throw;}
        // The local job still says "connecting", so it is passed as "accepted" to satisfy
        // RepairSentCopy's check; a filing failure leaves the delivery counted as sent.
        try{await RepairSentCopy(account,job with{Status="accepted"},ct);}
        catch(Exception ex){DiagnosticLog.Event("smtp.sent-copy.pending",DiagnosticLog.Reference(job.Id),exception:ex);
            store.DeliveryStatus(job.Id,"accepted","Message sent. Sent-folder filing needs attention; do not resend.");}
    }
    /// <summary>
    /// Each arrival is claimed, rechecked against the current row and rule, turned into a queued
    /// move, and either held or applied at once. The claim is released in finally whatever happens.
    /// </summary>
    public async Task ProcessSenderRuleArrivals(MailAccount account,CancellationToken ct)
    {
        AssertNetworkAccess(account);
        foreach(var arrival in store.SenderRuleArrivals(account.Id)){
            ct.ThrowIfCancellationRequested();
            var row=store.Row(arrival.MessageId);
            var inbox=store.Folders(account.Id).FirstOrDefault(f=>f.Kind=="inbox");
            if(inbox==null)continue;
            var ai=store.AiSpamOptions;
            // AI spam work applies to this account when enabled with an empty account list
            // (meaning all accounts) or a list containing it; pending checks postpone the arrival.
            bool machineWorkActive=ai.Enabled&&(ai.AccountIds.Count==0||ai.AccountIds.Contains(account.Id));
            if(row!=null&&machineWorkActive&&store.IsAiSpamPending(row.Id))continue;
            if(!store.ClaimSenderRuleArrival(arrival.MessageId,arrival.Rule.Id))continue;
            try{
            // NUL separators keep ids like ("ab","c") and ("a","bc") from hashing alike; the
            // SHA-256 hex id makes an action for the same arrival recognisable as already present.
            string idBasis=arrival.Rule.Id+"\0"+account.Id+"\0"+arrival.MessageId;
            string actionId="sender-rule-"+Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(idBasis)));
            if(store.Actions.Any(a=>a.Id==actionId)){store.CompleteSenderRuleArrival(arrival.MessageId,arrival.Rule.Id);continue;}
            var liveRule=store.Rules.FirstOrDefault(r=>r.Id==arrival.Rule.Id);
            // Row deleted or moved out of the inbox, remote id changed, hidden as spam, rule
            // edited (record inequality) or disabled, or sender no longer matching: the arrival is
            // completed with no action.
            if(row==null||row.AccountId!=account.Id||row.Folder!=inbox.Path||
                (arrival.RemoteId.Length>0&&store.GraphRemote(row.Id)!=arrival.RemoteId)||
                store.IsAiSpamHidden(row.Id)||
                liveRule!=arrival.Rule||liveRule?.Enabled!=true||
                !SenderCleanup.Matches(row.From,arrival.Rule.Contains)){
                store.CompleteSenderRuleArrival(arrival.MessageId,arrival.Rule.Id);continue;
            }
            var rules=store.Rules;
            using var message=store.Message(row.Id);
            bool earlierRuleMatched=MailStore.HasEarlierMatchingRule(rules,arrival.Rule,message,account.Id);
            string sender=SenderCleanup.Address(row.From);
            bool blockedSender=sender!=null&&store.Blocked.Contains(sender,StringComparer.OrdinalIgnoreCase);
            // True when the rule destination is a non-local folder of this account.
            bool trustedSender=store.Folders(account.Id).Any(f=>f.Path==arrival.Rule.Destination&&f.Kind!="local");
            var pending=store.EnqueueSenderRuleMove(arrival.Rule.Id,account.Id,row.Id,arrival.Rule.Destination,trustedSender);
            if(pending==null){store.CompleteSenderRuleArrival(arrival.MessageId,arrival.Rule.Id);continue;}
            // Ambiguous arrivals, earlier matching rules and blocked senders queue the move but
            // hold it.
            if(arrival.Ambiguous||earlierRuleMatched||blockedSender)store.HoldSenderRuleAction(pending.Id,null);
            store.CompleteSenderRuleArrival(arrival.MessageId,arrival.Rule.Id);
            if(pending.Status=="queued"&&!arrival.Ambiguous&&!earlierRuleMatched&&!blockedSender){
                // The rule is read again; if it no longer equals the arrival's copy, the action is
                // held rather than applied.
                if(store.Rules.FirstOrDefault(r=>r.Id==arrival.Rule.Id)!=arrival.Rule){store.HoldSenderRuleAction(pending.Id,null);continue;}
                var completed=new HashSet<string>{pending.Id};
                // HoldSenderRuleAction runs whether or not the apply throws.
                try{await ApplyQueuedActions([account],completed,null,completed,ct,null);}
                finally{store.HoldSenderRuleAction(pending.Id,null);}
            }
            }finally{store.ReleaseSenderRuleArrival(arrival.MessageId,arrival.Rule.Id);}
        }
    }
    /// <summary>
    /// Account mode "server" forces true and "client" forces false; otherwise the SMTP host
    /// decides, e.g. "smtp.zoho.eu." matches after the trailing dot is trimmed, while
    /// "mail.zoho.com" does not.
    /// </summary>
    public static bool ProviderSavesSentCopy(MailAccount account)
    {
        if(IsGmail(account)||IsGraph(account)||account.SentCopyMode=="server")return true;
        return account.SentCopyMode!="client"&&(System.Text.RegularExpressions.Regex.IsMatch(account.SmtpHost.TrimEnd('.'),"\\A(?:smtp|smtppro)\\.(?:zoho|zohomail)\\.(?:com|eu|in|com\\.au|jp|ca|sa|com\\.cn)\\z",System.Text.RegularExpressions.RegexOptions.IgnoreCase|System.Text.RegularExpressions.RegexOptions.CultureInvariant)||
           account.SmtpHost.Equals("smtp.gmail.com",StringComparison.OrdinalIgnoreCase)||
           account.SmtpHost.Equals("smtp.googlemail.com",StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The server's header search is a substring match, so each hit's envelope Message-ID is
    /// compared exactly; more than 128 hits throws rather than fetching them all.
    /// </summary>
    private async Task<bool> SentContains(MailKit.IMailFolder folder,string messageId,CancellationToken ct)
    {
        var matches=await folder.SearchAsync(MailKit.Search.SearchQuery.HeaderContains("Message-ID",messageId),ct);
        if(matches.Count>128)throw new InvalidDataException(Localization.T("The Sent-folder message identity needs review before another copy can be saved."));
        if(matches.Count==0)return false;
        foreach(var item in await folder.FetchAsync(matches,MailKit.MessageSummaryItems.Envelope|MailKit.MessageSummaryItems.UniqueId,ct))
            if(string.Equals(item.Envelope?.MessageId,messageId,StringComparison.Ordinal))return true;
        return false;
    }
    /// <summary>
    /// Both the given job and the stored record must be this account's and "accepted". The copy is
    /// appended at most once per job, tracked by the append claim, and "sent-copy:" is cleared only
    /// after filing succeeds or is left to the provider.
    /// </summary>
    public async Task RepairSentCopy(MailAccount account,Outgoing job,CancellationToken ct)
    {
        AssertNetworkAccess(account);
        var stored=store.GetOutgoing(job.Id);
        if(job.AccountId!=account.Id||job.Status!="accepted"||stored?.Status!="accepted"||stored.AccountId!=account.Id)throw new InvalidOperationException(Localization.T("Only this account's already accepted delivery can repair its Sent copy."));
        if(ProviderSavesSentCopy(account)){
            // The mail provider owns its Sent copy, unlike an ordinary relay. Gmail/Zoho
            // save one automatically; re-appending could only manufacture a duplicate.
            store.SetState("sent-copy:"+job.Id,false);store.DeliveryStatus(job.Id,"accepted","Message sent. The mail provider manages its Sent copy.");
            DiagnosticLog.Event("smtp.sent-copy.provider-managed",DiagnosticLog.Reference(job.Id));return;
        }
        // The stored MIME is loaded, not the caller's job bytes.
        using var message=MimeKit.MimeMessage.Load(new MemoryStream(stored.Mime));
        if(string.IsNullOrWhiteSpace(message.MessageId))throw new InvalidOperationException(Localization.T("A missing Message-ID prevents safe automatic Sent-copy recovery."));
        using var imap=await Borrow(account,ct);var client=imap.Client;var sent=client.GetFolder(MailKit.SpecialFolder.Sent)??throw new InvalidOperationException(Localization.T("The host has no Sent folder."));
        await sent.OpenAsync(MailKit.FolderAccess.ReadWrite,ct);
        bool present=await SentContains(sent,message.MessageId,ct);
        // When no append was ever claimed, the search is retried after one second and a NOOP,
        // giving a server that files its own copy time to show it.
        if(!present&&!store.GetState<bool>("sent-copy-append:"+job.Id)){
            await Task.Delay(1000,ct);
            AssertNetworkAccess(account);
            await client.NoOpAsync(ct);
            present=await SentContains(sent,message.MessageId,ct);
        }
        if(!present)
        {
            ct.ThrowIfCancellationRequested();
            AssertNetworkAccess(account);
            // MailKit cannot expose a server acknowledgement if the connection dies during an
            // append. Never retry an unknown outcome unless its result is proven first.
            if(!store.ClaimSentCopyAppend(job.Id))throw new InvalidOperationException(Localization.T("Message sent. Sent-copy status is uncertain; check your provider before saving another copy."));
            await sent.AppendAsync(message,MailKit.MessageFlags.Seen,ct);
            DiagnosticLog.Event("smtp.sent-copy.appended",DiagnosticLog.Reference(job.Id));
        }else DiagnosticLog.Event("smtp.sent-copy.already-present",DiagnosticLog.Reference(job.Id));
        // Closing with false does not expunge; the state and status are updated only after the
        // copy is confirmed or appended.
        await sent.CloseAsync(false,ct);imap.Complete();store.SetState("sent-copy:"+job.Id,false);store.DeliveryStatus(job.Id,"accepted","Message accepted; host Sent copy saved.");
    }
    /// <summary>
    /// Local items use their only cached id, and Single throws unless there is exactly one; the
    /// "local:" and "remote:" prefixes keep the two key spaces apart.
    /// </summary>
    internal static string EmptyItemKey(FolderEmptyItem item)=>item.Local?"local:"+item.CachedIds.Single():"remote:"+item.Remote;
}
