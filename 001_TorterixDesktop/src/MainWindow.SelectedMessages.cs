/*
 * Handles mailbox work driven by the selection: it applies purchased stationery orders, renders
 * the selected message in the reading pane, and runs read, flag, trash, delete, move and copy
 * commands on the chosen rows. Previews share the readerVersion counter, so a load whose version
 * is no longer current stops after its next await. Bulk read changes and queued actions first
 * collect rows through SelectedRows. They then run inside PriorityMailboxAction, which owns the
 * mailbox operation slot. The rows are processed off the UI thread, and the resulting action ids
 * go to ApplyPriorityActions.
 */
using System.IO.Compression;
using System.Net.Http.Json;
using System.Text.Encodings.Web;
using System.Text.Json;
using Torterix.Core;
using Avalonia.Collections;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Search;
using MimeKit;
using Microsoft.Win32;
using SkiaSharp;

namespace Torterix.Desktop;

public sealed partial class MainWindow: Window
{
    /// <summary>
    /// Updates the receipts from the order list, then loads stationery packages whose hashes are
    /// still unknown. It first looks for files already on disk, then downloads any that remain. The
    /// shelves are refreshed once for order changes and once more at the end for verified
    /// deliveries.
    /// </summary>
    private async Task ApplyPurchasedPaperOrders(IReadOnlyList<CorporateOrder> orders, CancellationToken ct)
    {
        // The receipts are held in a local variable so that, after each await, PaperOwner can be
        // compared with the Subject of the receipts that were loaded here.
        var receipts=PaperReceipts;
        if(receipts is null) return;
        var changed=receipts.UpdateOrders(orders);
        // The shelves are refreshed here because the early return below would otherwise skip
        // showing the updated orders.
        if(changed) RefreshStationeryShelves();
        if(!settings.CustomStationery.Any(definition=>definition.PackId.Length>0)
            ||!receipts.UnknownPackages.Any())
            return;
        var directory=Path.Combine(profile,"corporate-deliveries");
        // Each unknown hash maps to a candidate file in the profile folder. For example, hash
        // "ab12" becomes corporate-deliveries/ab12.torterixstationery.
        var candidates=receipts.UnknownPackages.Select(hash=>Path.Combine(directory,hash+".torterixstationery")).ToList();
        // On Windows outside QA mode, packs cached in local application data under
        // "PackId-PackVersion" names are also tried.
        if(OperatingSystem.IsWindows()&&!Program.IsQa)
        {
            var cached=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TORTERIX Stationery Packs");
            foreach(var definition in settings.CustomStationery.Where(p=>p.PackId.Length>0))
            {
                var name=definition.PackId+"-"+definition.PackVersion+".torterixstationery";
                // Only names of at most 100 ASCII letters, digits, '-' and '.' become paths. A
                // PackId containing a separator cannot point outside the cache folder. For
                // example, "acme-2.torterixstationery" passes and "a/b-2..." is skipped.
                if(name.Length<=100&&name.All(ch=>char.IsAsciiLetterOrDigit(ch)||ch=='-'||ch=='.'))
                    candidates.Add(Path.Combine(cached,name));
            }
        }
        // Distinct stops a path from being read twice, and File.Exists skips candidates that are
        // absent. Only IO and invalid-data failures are logged and passed over; any other
        // exception propagates to the caller.
        foreach(var path in candidates.Distinct().Where(File.Exists))
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                var delivery=await Task.Run(()=>StationeryPacks.ReadDelivery(path),ct);
                // If the paper owner changed during the read, these receipts belong to another
                // subject. The method then returns without recording or refreshing.
                if(PaperOwner!=receipts.Subject) return;
                changed|=receipts.RecordVerifiedDelivery(delivery);
            }
            catch(Exception ex)when(ex is IOException or InvalidDataException)
            {
                DiagnosticLog.Event("stationery.delivery-unavailable",exception:ex);
            }
        }
        // A purchase can arrive on account polling before the package is on
        // disk. Download only orders that carry an exact unknown content hash.
        foreach(var order in orders.Where(CorporateDelivery.NativeReady))
        {
            // Hashes are compared case-insensitively, so an order whose hash differs only in
            // letter case still matches the unknown package.
            if(!receipts.UnknownPackages.Contains(order.NativePackSha256,StringComparer.OrdinalIgnoreCase)) continue;
            // Unlike the disk loop above, download and read failures here are not caught and reach
            // the caller.
            var file=await CorporateDelivery.Download(order,profile,ct,corporateDeliveryForQa);
            var delivery=await Task.Run(()=>StationeryPacks.ReadDelivery(file),ct);
            if(PaperOwner!=receipts.Subject) return;
            changed|=receipts.RecordVerifiedDelivery(delivery);
        }
        if(changed) RefreshStationeryShelves();
    }
    /// <summary>
    /// Clears the reading pane. Incrementing readerVersion makes any ShowSelected still awaiting
    /// fail its version check and stop before it touches the pane.
    /// </summary>
    private void ClearMessagePreview()
    {
        // Invalidate any in-flight preview and its remote image/attachment
        // panels.
        readerVersion++;
        SetPreviewMessageTools(null);
        htmlView?.Dispose();
        htmlView=null;
        reader.Children.Clear();
    }
    /// <summary>
    /// Builds the reading pane for the table's selected row. After each await it checks that its
    /// captured version still matches, so a newer selection always wins.
    /// </summary>
    private async Task ShowSelected()
    {
        if(LocalMailboxSelected) return;
        if(table.SelectedItem is not MailRow row){
            ClearMessagePreview();
            return;
        }
        // Capturing the pre-incremented value marks this call as the newest preview. Any later
        // ShowSelected or ClearMessagePreview invalidates it.
        var version=++readerVersion;
        SetPreviewMessageTools(null);
        try{
            MimeMessage message;
            using(DiagnosticLog.Measure("ui.display-message")){
                // An openable mailbox can contain a very large MIME message.
                // Materialize it off the Avalonia thread.
                message=await Task.Run(()=>store.Message(row.Id));
                if(version!=readerVersion) return;
                // The old HTML view is disposed only after the new message has loaded and the
                // version is confirmed, so a stale load cannot tear down a newer view.
                htmlView?.Dispose();
                htmlView=null;
                reader.Children.Clear();
                var subject=Ui.Text(message.Subject??Localization.T("(No subject)"),16,Ui.Blue);
                subject.FontWeight=FontWeight.SemiBold;
                subject.TextWrapping=TextWrapping.Wrap;
                reader.Children.Add(subject);
                var header=new Grid{ColumnDefinitions=new("38,*,Auto"),Margin=new(0,-3,0,0)};
                var sender=message.From.Mailboxes.FirstOrDefault();
                // Builds initials from the first two words of the sender name. For example, "Ada
                // Byron King" gives "AB".
                var mini=Ui.Text(string.Concat((sender?.Name??row.SenderName).Split(' ',StringSplitOptions.RemoveEmptyEntries)
                    .Take(2).Select(w=>char.ToUpperInvariant(w[0]))),11,Ui.Muted);
                mini.HorizontalAlignment=HorizontalAlignment.Center;
                mini.VerticalAlignment=VerticalAlignment.Center;
                header.Children.Add(BuddyButton(row.From,row.SenderName,30));
                var left=new StackPanel{Spacing=4};
                var name=Ui.Text(row.SenderName,11);
                name.FontWeight=FontWeight.SemiBold;
                left.Children.Add(name);left.Children.Add(Ui.Text(sender?.Address??row.From,10,Ui.Muted));
                Grid.SetColumn(left,1);header.Children.Add(left);
                var right=new StackPanel{Spacing=5,HorizontalAlignment=HorizontalAlignment.Right};
                right.Children.Add(Ui.Text(message.Date.LocalDateTime.ToString("dd MMM · HH:mm"),9,Ui.Muted));
                var to=Ui.Text(Localization.Format("to {0}{1}",message.To,message.Cc.Count>0?Localization.Format(" · Cc: {0}",message.Cc):""),10,Ui.Muted);
                to.MaxWidth=280;to.TextTrimming=TextTrimming.CharacterEllipsis;right.Children.Add(to);
                Grid.SetColumn(right,2);header.Children.Add(right);
                reader.Children.Add(Ui.LineBorder(new Border{Padding=new(0,0,0,14),Child=header}));
                // The account label appears only when more than one non-local account exists.
                if(accounts.Count(a=>!a.LocalOnly)>1) reader.Children.Add(Ui.Text(Localization.Format("Account: {0}",MailboxLabel(row.AccountId)),11,Ui.Muted));
                // A message that asks for a read receipt but has no receipt kind recorded on its
                // row is indexed once. The rows are then reloaded so that ReceiptKind is filled
                // in.
                if(ReadReceipts.Kind(message)>0&&row.ReceiptKind==0)
                {
                    // The MIME part is not known until the body is decoded.
                    await Task.Run(()=>store.IndexReadReceipt(row.Id,message));
                    if(version!=readerVersion) return;
                    ReloadRows();
                }
                var decision=ReceiptPanel(row,message,this);
                if(decision!=null) reader.Children.Add(decision);
                var actions=new WrapPanel();
                actions.Children.Add(Ui.Flat(Localization.T("↶ Reply"),()=>Compose(true)));
                actions.Children.Add(Ui.Flat(Localization.T("Reply all"),()=>Compose(true,false,null,true)));
                actions.Children.Add(Ui.Flat(Localization.T("Forward"),()=>Compose(false,true)));
                // "__ai_spam" is the quarantine folder name used here and in the automatic-images
                // check below.
                if(row.Folder=="__ai_spam")
                {
                    // Quarantined messages keep the ordinary remote-image
                    // protection active.
                    reader.Children.Add(Ui.Column(SpamTag(Localization.T("AI DETECTED SPAM")),
                        Ui.Button(Localization.T("Not spam · restore & trust"),()=>RestoreAiSpamSelected(row)),
                        Ui.Text(Localization.T("External pictures stay blocked here unless you choose Show images."),11,Ui.Muted)));
                }
                // Remote images may load only while not offline. They load automatically only when
                // that setting is on and the row is outside the spam folder.
                var preview=new ReceivedMessageBody(message,new MailImageCache(profile),()=>!settings.Offline,
                    settings.AutomaticImages&&row.Folder!="__ai_spam");
                htmlView=preview.Formatted;
                reader.Children.Add(preview);
                SetPreviewMessageTools(MessageTools(this,message,preview));
                foreach(var part in message.Attachments)
                {
                    // The attachment name comes from the disposition filename, then the
                    // content-type name, and finally the literal "attachment".
                    var fileName=part.ContentDisposition?.FileName??part.ContentType.Name??"attachment";
                    reader.Children.Add(AttachmentCard(part,fileName,this,ImageAttachmentPreview.Pictures(message)));
                }
                reader.Children.Add(actions);
                // The delay is clamped to 0–60 seconds, so a setting of 90 waits 60. The version
                // check afterwards drops the mark if another message was shown during the wait.
                if(!row.Read&&settings.AutoMarkRead&&settings.ReadingPane!="hidden"){
                    if(settings.MarkReadDelay>0)
                        await Task.Delay(TimeSpan.FromSeconds(Math.Clamp(settings.MarkReadDelay,0,60)));
                    if(version==readerVersion) ReadSelected(true,row);
                }
                return;
            }
        }catch(Exception ex){DiagnosticLog.Event("ui.display-message.failed",exception:ex);status.Text=Localization.Format("Could not display message: {0}",ex.Message);}
    }
    /// <summary>
    /// Resolves which rows a command acts on. Local mailboxes and a select-all still in progress
    /// yield nothing, checked rows take precedence, and otherwise the current layout's list
    /// selection is used.
    /// </summary>
    private IEnumerable<MailRow> SelectedRows()
    {
        if(LocalMailboxSelected) return Array.Empty<MailRow>();
        ResetSelectionIfScopeChanged();
        if(selectingAll){status.Text=Localization.T("Selecting downloaded messages…");return Array.Empty<MailRow>();}
        if(checkedMessages.Count>0) return checkedRows.Values.ToList();
        // When SelectedItems is empty, DefaultIfEmpty substitutes SelectedItem. If that is also
        // null, the Where removes it and the result is an empty list. DistinctBy keeps one row per
        // Id.
        if(settings.Layout=="modern") return cardList.SelectedItems.OfType<MailRow>().DefaultIfEmpty(cardList.SelectedItem as MailRow).Where(r=>r is not null)!.DistinctBy(r=>r.Id).ToList();
        return table.SelectedItems.OfType<MailRow>().DefaultIfEmpty(table.SelectedItem as MailRow).Where(r=>r is not null)!.DistinctBy(r=>r.Id).ToList();
    }

    /// <summary>
    /// When a row is passed in, it is marked directly and flushed. Otherwise the selection is
    /// processed in bulk under the priority mailbox barrier.
    /// </summary>
    private async Task ReadSelected(bool read,MailRow? selected=null)
    {
        if(selected is not null){
            store.Flags(selected.Id,read,selected.Flagged);
            // Remote read commands are queued only for rows that are not "local" and whose account
            // is not local-only. Other rows change only in the store.
            if(selected.Validity!="local"&&!accounts.Any(a=>a.Id==selected.AccountId&&a.LocalOnly))
                store.EnqueueAction(new(Guid.NewGuid().ToString("N"),selected.AccountId,selected.Id,"read",null,read,DateTimeOffset.UtcNow));
            ReloadRows();
            await FlushActions();
            return;
        }
        var captured=SelectedRows().ToList();if(captured.Count==0) return;
        await PriorityMailboxAction(Localization.T(read?"Marking emails as read":"Marking emails as unread"),
            async work=>{
                ForgetCheckedSelection(captured);
                // The loop runs on a worker thread, so it reads a snapshot of the accounts rather
                // than the live list.
                var accountSnapshot=accounts.ToDictionary(a=>a.Id);
                var localDone=0;
                var sent=await Task.Run(()=>{
                    var actions=new List<PendingAction>();
                    var ids=new List<string>();
                    var queued=new HashSet<string>();
                    foreach(var row in captured){
                        if(work.StopRequested) break;
                        // Rows whose account has been removed, or that no longer exist in the
                        // store, are skipped without being counted.
                        if(!accountSnapshot.TryGetValue(row.AccountId,out var account)||
                            store.Row(row.Id)is null) continue;
                        ids.Add(row.Id);
                        if(row.Validity=="local"||account.LocalOnly)
                            localDone++;
                        else if(queued.Add(row.AccountId+":"+
                            (account.Provider=="google"?store.GmailRemote(row.Id)??row.Id:row.Id)))
                            actions.Add(new(Guid.NewGuid().ToString("N"),row.AccountId,row.Id,"read",null,read,DateTimeOffset.UtcNow));
                    }
                    // Queues the commands and applies the read flag to every collected id in one
                    // store call.
                    store.QueueReadActionsAndMark(actions,ids,read);
                    return actions.Select(a=>a.Id).ToHashSet();
                });
                ReloadRows();
                // Before this checkpoint, Stop means Stop them all. After the
                // flags and commands are committed, Stop only finishes saving.
                await ApplyPriorityActions(work,sent,localDone);
            });
    }

    /// <summary>
    /// Toggles each row's own flag state, so a mixed selection flips every row rather than setting
    /// them all to one state. Unlike the bulk commands, it does not pass through
    /// PriorityMailboxAction.
    /// </summary>
    private async Task FlagSelected()
    {
        foreach(var row in SelectedRows())
        {
            store.Flags(row.Id,row.Read,!row.Flagged);
            if(row.Validity!="local"&&!accounts.Any(a=>a.Id==row.AccountId&&a.LocalOnly))
                store.EnqueueAction(new(Guid.NewGuid().ToString("N"),row.AccountId,row.Id,"flag",null,!row.Flagged,DateTimeOffset.UtcNow));
        }
        ReloadRows();await FlushActions();
    }

    private async Task QueueAction(string action,string? destination=null,IReadOnlyList<MailRow>? selection=null)
    {
        // An explicit selection bypasses SelectedRows, along with its layout and checked-row
        // logic.
        var captured=selection??SelectedRows().ToList();if(captured.Count==0) return;
        // Any action other than the four named ones gets the generic "Updating your mailbox"
        // title.
        var title=Localization.T(action=="trash"?"Moving emails to Trash":
            action=="delete"?"Deleting emails permanently":
            action=="move"?"Moving emails":action=="copy"?"Copying emails":"Updating your mailbox");
        await PriorityMailboxAction(title,
            async work=>{
                // Capture under the exclusive mailbox barrier, then update and
                // commit every local change and remote command off-thread.
                ForgetCheckedSelection(captured);
                var accountSnapshot=accounts.ToDictionary(a=>a.Id);
                var localDone=0;
                var sent=await Task.Run(()=>{
                    var actions=new List<PendingAction>();
                    var seen=new HashSet<string>();
                    foreach(var row in captured){
                        // Honor a late Stop instead of applying the other
                        // selected rows.
                        if(work.StopRequested) break;
                        if(!accountSnapshot.TryGetValue(row.AccountId,out var account)) continue;
                        // GmailRemote is consulted only for non-local rows of Google accounts.
                        var identity=row.AccountId+":"+(account.Provider=="google"&&row.Validity!="local"?store.GmailRemote(row.Id)??row.Id:row.Id);
                        // Rows sharing an identity are processed once; later duplicates are
                        // skipped entirely.
                        if(!seen.Add(identity)) continue;
                        if(row.Validity=="local"||account.LocalOnly){
                            if(store.Row(row.Id)is null) continue;
                            // Local rows support only trash and delete. For move, copy or any
                            // other action, a local row is skipped without being counted.
                            if(action=="trash") store.TrashLocal(row);else if(action=="delete") store.RemoveGraph(row.Id);else continue;
                            localDone++;work.Report(new("Updating local mail…","",
                                localDone,captured.Count,0,localDone,0));
                        }else actions.Add(new(Guid.NewGuid().ToString("N"),row.AccountId,row.Id,action,destination,false,DateTimeOffset.UtcNow));
                    }
                    store.EnqueueActions(actions);
                    return actions.Select(a=>a.Id).ToHashSet();
                });
                // Any local trash or delete already applied stays done; the message reports this.
                // Nothing remote is passed on when no remote action was queued.
                if(work.StopRequested&&sent.Count==0){
                    work.Finish(false,Localization.T("Stopped. Confirmed changes were saved; remaining messages were kept."),true);return;
                }
                await ApplyPriorityActions(work,sent,localDone);
            });
    }

    /// <summary>
    /// Runs a user command with exclusive use of the mailbox operation slot. If BeginMailboxWork
    /// returns null, nothing runs. The interactive-mailbox enter call is paired with the leave call
    /// in finally.
    /// </summary>
    private async Task PriorityMailboxAction(string title,Func<MailboxWorkWindow,Task> action)
    {
        var work=BeginMailboxWork(title);
        if(work is null) return;
        var generation=profileGeneration;
        var acquired=false;
        EnterInteractiveMailbox();
        try{
            work.Report(new("Finishing the current mailbox action…","",0,0,0,0,0));
            // Capture selections only after the slot is owned. This prevents a
            // background read or automation Refresh from changing what the user
            // chose while waiting.
            await WaitForMailboxOperation(lifetime.Token);
            // The flag is set only once the wait returns. If the wait is cancelled or throws,
            // finally therefore does not release a slot it never took.
            acquired=true;
            // The command is abandoned if the profile was switched, the window is quiescing, or
            // Stop was pressed while waiting.
            if(generation!=profileGeneration||quiescing||work.StopRequested) return;
            await action(work);
        }catch(Exception ex){status.Text=Friendly(ex);work.Finish(false,status.Text);}
        finally
        {
            // A pending Stop still owns its worker. Resetting here would allow
            // that worker to finish while the UI simultaneously enables new
            // account, profile, send, and archive switching.
            if(work.Busy) work.Finish(false,Localization.T("Mailbox operation stopped."),true);
            // The slot is released only after the work has been finished, so new mailbox
            // operations cannot start while this one still reports busy.
            if(acquired) operation.Release();
            LeaveInteractiveMailbox();
        }
    }
}
