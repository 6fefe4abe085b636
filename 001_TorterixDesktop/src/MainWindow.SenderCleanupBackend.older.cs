/*
 * Builds the modal sender-cleanup dialog: it previews a sender's downloaded messages through a
 * guarded backend call, then, after the user types DELETE, moves them to Trash or deletes them
 * permanently and records the outcome in the local store. Local variables captured by the event
 * handlers hold the shared state: the last validated preview, a busy flag, a revision counter and
 * whether the history tab is showing. Any edit to the sender, mailbox or scope discards the
 * preview, so a successful preview must come before the move button turns on. Each asynchronous
 * step checks the revision counter and the captured profile generation, so late results cannot
 * overwrite newer ones.
 */
using Torterix.Core;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace Torterix.Desktop;

// Another SenderCleanupDialog: it previews and removes through a backend service (backend.PeekAsync,
// MailGuard leases, BackendClient endpoints, WaitForBootstrapRecoveryAsync, WithFlowOwner), none of
// which this program has. MainWindow.SenderCleanupDialog.cs builds the dialog from its compiled state class
// (SenderCleanupDialogState in MainWindow.SenderCleanup.cs and MainWindow.NotifierAndCleanupStates.cs), which works
// on the local store.
public sealed partial class MainWindow
{
    /// <summary>
    /// Opens at most one dialog at a time. The optional row seeds the sender address, and the
    /// dialog is owned by this window when no owner is passed.
    /// </summary>
    async Task SenderCleanupDialog(MailRow? source = null,Window? owner = null)
    {
        // senderCleanupWindow is cleared only by the Closed handler at the end, so while a dialog
        // is open every further call just brings that dialog to the front.
        if(senderCleanupWindow is not null){senderCleanupWindow.Activate();return;}
        // Without an explicit row, the table selection is used, then the card-list selection. If
        // both are null, the sender box starts empty through the ?? "" below.
        source??=table.SelectedItem as MailRow
            ??(cardList.SelectedItem as MailRow);
        var dialog=Dialog(Localization.T("A little less clutter — sender cleanup"),860,780,true);
        dialog.MinWidth=660;dialog.MinHeight=600;
        senderCleanupWindow=dialog;
        // Snapshot of the profile generation. Continuations compare it with profileGeneration so
        // that work finishing after a profile switch leaves this dialog's controls alone.
        var generation=profileGeneration;
        var sender=Ui.Input("sender@example.com",SenderCleanup.Address(source?.From)??"",false);
        AutomationProperties.SetName(sender,Localization.T("Cleanup sender address"));
        // The default mailbox is the account whose Email matches the first backend endpoint's
        // AccountEmail, otherwise the first account. ItemsSource is a ToList copy, so accounts
        // added later are not offered.
        var account=new ComboBox{ItemsSource=accounts.ToList(),
            SelectedItem=accounts.FirstOrDefault(a=>a.Email==BackendClient.Endpoints.FirstOrDefault()?.AccountEmail)
                ??accounts.FirstOrDefault(),HorizontalAlignment=HorizontalAlignment.Left};
        AutomationProperties.SetName(account,Localization.T("Cleanup mailbox"));
        var all=new CheckBox{Content=Localization.T("All accounts"),IsChecked=false};AutomationProperties.SetName(all,Localization.T("Cleanup all accounts"));
        var inbox=new CheckBox{Content=Localization.T("Inbox only"),IsChecked=false};AutomationProperties.SetName(inbox,Localization.T("Cleanup Inbox only"));
        var starred=new CheckBox{Content=Localization.T("Keep starred emails"),IsChecked=true};AutomationProperties.SetName(starred,Localization.T("Cleanup keep starred"));
        var scope=new WrapPanel{Orientation=Orientation.Horizontal};
        // The right margin of 18 spaces the three scope checkboxes apart when the WrapPanel lays
        // them out in a row.
        foreach(var c in new Control[]{all,inbox,starred}) {c.Margin=new Thickness(0,0,18,0);scope.Children.Add(c);}
        var cleanupAction=new ComboBox{ItemsSource=new[]{Localization.T("Move to Trash"),Localization.T("Delete permanently")},
            SelectedIndex=0,HorizontalAlignment=HorizontalAlignment.Left};
        AutomationProperties.SetName(cleanupAction,"Cleanup action");
        var emptyAfter=new CheckBox{Content=Localization.T("Review emptying Trash after cleanup"),IsChecked=false};
        AutomationProperties.SetName(emptyAfter,"Review empty Trash after cleanup");
        var trashNote=Ui.Text(Localization.T("Trash keeps messages on your PC and can be restored. Permanent deletion removes them from this PC and the server after confirmation."),12,Ui.Muted);
        trashNote.TextWrapping=Avalonia.Media.TextWrapping.Wrap;
        var result=new StackPanel{Spacing=10};var history=new StackPanel{Spacing=12};
        var hint=Ui.Text(Localization.T("Preview first. Nothing changes until you confirm the cleanup."),12,Ui.Muted);hint.TextWrapping=TextWrapping.Wrap;
        // preview holds the last validated preview and gates the move button. busy is true while a
        // preview or cleanup runs and drives UpdateCleanupBusy. revision is incremented when a run
        // starts, so older runs can tell they are stale.
        SenderCleanup? preview=null;bool busy=false,historyVisible=false;int revision=0;string historySignature="";
        // Both buttons are created with empty actions. Their real work is attached through the
        // Click handlers further down, after the closure state they use exists.
        var move=Ui.Button(Localization.T("Move emails to Trash"),()=>{},true);
        move.IsEnabled=false;AutomationProperties.SetName(move,Localization.T("Move sender emails to Trash"));
        var previewButton=Ui.Button(Localization.T("Preview cleanup"),()=>{},true);
        AutomationProperties.SetName(previewButton,Localization.T("Preview sender cleanup"));
        // The backend preview is requested with a permanent flag, so a different action needs a
        // new preview. For that reason the move button is disabled here as well as relabelled.
        cleanupAction.SelectionChanged+=(_,_)=>{move.Content=cleanupAction.SelectedIndex==0?Localization.T("Move emails to Trash"):Localization.T("Delete permanently");move.IsEnabled=false;};
        emptyAfter.IsCheckedChanged+=(_,_)=>move.Content=cleanupAction.SelectedIndex==0?Localization.T("Move emails to Trash"):Localization.T("Delete permanently");
        // Editing the sender, mailbox or scope discards the preview. The move button therefore
        // cannot act on a preview built from other filters.
        sender.TextChanged+=(_,_)=>{preview=null;move.IsEnabled=false;};
        account.SelectionChanged+=(_,_)=>{preview=null;move.IsEnabled=false;};
        EventHandler<Avalonia.Interactivity.RoutedEventArgs> scopeChanged=(_,_)=>{preview=null;move.IsEnabled=false;};
        foreach(var c in new[]{all,inbox,starred})c.IsCheckedChanged+=scopeChanged;
        var tabs=new TabControl();
        var content=Ui.Column(new Control[]{
            Ui.Text(Localization.T("Make room for the good stuff."),25),
            Ui.Text(Localization.T("Remove a sender’s downloaded emails in one go."),13,Ui.Muted),
            Ui.Text(Localization.T("EXACT SENDER ADDRESS"),10,Ui.Muted),sender,
            Ui.Text(Localization.T("MAILBOX"),10,Ui.Muted),account,scope});
        var scopeNote=Ui.Text(Localization.T("Includes received mail in Inbox, Archive, Junk and custom folders. Sent mail, drafts, Outbox, Trash and AI SPAM stay protected. Gmail label copies count as one email."),12,Ui.Muted);
        scopeNote.TextWrapping=TextWrapping.Wrap;content.Children.Add(scopeNote);
        content.Children.Add(Ui.Text(Localization.T("HOW SHOULD THESE EMAILS BE REMOVED?"),10,Ui.Muted));
        content.Children.Add(cleanupAction);content.Children.Add(trashNote);
        content.Children.Add(emptyAfter);content.Children.Add(previewButton);content.Children.Add(result);
        tabs.ItemsSource=new[]{new TabItem{Header=Localization.T("Clean up a sender"),Content=new ScrollViewer{Content=content,HorizontalScrollBarVisibility=Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled}},new TabItem{Header=Localization.T("Cleanup history"),Content=new ScrollViewer{Content=history,HorizontalScrollBarVisibility=Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled}}};
        // Index 1 is the Cleanup history tab. IsVisible here is the main window's. The
        // continuation runs on the default task scheduler, so AnnounceHistory is posted back to
        // the UI thread.
        tabs.SelectionChanged+=(_,_)=>{
            if(!IsVisible)return;
            historyVisible=tabs.SelectedIndex==1;
            if(!historyVisible)return;
            _=RefreshHistory().ContinueWith(_=>Dispatcher.UIThread.Post(()=>{
                if(IsVisible&&generation==profileGeneration)AnnounceHistory();
            }),TaskScheduler.Default);
        };
        // Preview flow: validate the address, peek matching message ids, ask the backend how each
        // would be handled, then show the result and enable the move button.
        previewButton.Click+=async(_,_)=>await RunGuarded(async()=>{
            var value=Token(sender.Text??"");
            preview=null;
            hint.Text=Localization.T("Nothing has been deleted.");
            result.Children.Clear();
            // An invalid address returns before any backend call, leaving preview null and the
            // result panel empty.
            if(!SenderCleanup.Valid(value)){hint.Text=Localization.T("Enter the sender’s exact email address.");return;}
            hint.Text=Localization.T("Preview first. Nothing changes until you confirm the cleanup.");
            // Captures this run's revision. If another preview or a cleanup starts meanwhile,
            // revision differs and this run drops its results in both the success and the catch
            // paths.
            var revisionAtStart=++revision;
            try{
                busy=true;
                UpdateCleanupBusy();
                var permanent=cleanupAction.SelectedIndex==1;
                move.IsEnabled=false;
                AutomationProperties.SetName(move,"Checking sender cleanup");
                previewButton.IsEnabled=false;AutomationProperties.SetName(previewButton,Localization.T("Checking when this sender emailed us"));
                // The callback runs under the SenderCleanupPreview guard. It first peeks the
                // matching ids, then calls preview_mail_actions inside the lease with a 45-second
                // limit. The final string is the guard's stop message.
                var protection=await MailGuard.WithProtectionAsync(
                    MailGuard.Operation.SenderCleanupPreview,null,async lease=>{
                        // account_id is null when All accounts is ticked. current_folder is INBOX
                        // only when Inbox only is ticked. limit caps the peek at 100 ids.
                        var peek=await backend.PeekAsync("sender_cleanup",new{account_id=all.IsChecked==true?null:(account.SelectedItem as MailAccount)?.Id,
                            sender=SenderCleanup.Address(value),current_folder=inbox.IsChecked==true?"INBOX":null,exclude_starred=starred.IsChecked==true,
                            permanent,include_technical=false,limit=100},CancellationToken.None);
                        // Null and empty ids are dropped, and duplicates collapse: items
                        // ["a","a",""] become ["a"].
                        var ids=peek.GetProperty("items").EnumerateArray().Select(v=>v.GetString()).Where(v=>!string.IsNullOrEmpty(v)).Distinct().ToArray()!;
                        // With no ids, an empty SenderCleanup is returned and preview_mail_actions
                        // is not called.
                        if(ids.Length==0)return new SenderCleanup([],0,0,1,8);
                        var previews=await lease.UseAsync(_=>backend.CallAsync("preview_mail_actions",new{items=ids
                            .Select(id=>new{id,action=permanent?"permanently_delete":"trash"}).ToArray()},CancellationToken.None,seconds:45));
                        // Ids that have no row in the local store are dropped by OfType, so only
                        // rows the store can resolve reach the preview together with the backend's
                        // verdicts.
                        return SenderCleanup.Strict([..ids],permanent,starred.IsChecked==true,value,false,
                            [..ids.Select(id=>store.GetMailRow(id)).OfType<MailRow>()],previews);
                    },"Stop this sender cleanup after the current guarded command and recent-conversation check finish. Completed commands cannot be undone.");
                // A Busy guard is turned into an exception so that the catch block reports it;
                // nothing has been changed at this point.
                if(protection.Status==MailGuardStatus.Busy)
                    throw new InvalidOperationException(Localization.T("Another mailbox command is already running. Wait for it to finish, then preview or clean up sender again."));
                // Items are keyed by MessageId with ordinal comparison. ToDictionary throws on a
                // repeated MessageId, and the catch block below handles that.
                var items=(protection.Value??new SenderCleanup([],0,0,1,8)).Items.ToDictionary(v=>v.MessageId,v=>v,StringComparer.Ordinal);
                // The preview is rebuilt from the dictionary values. When the guard returned no
                // value, the same defaults as the empty preview are used.
                preview=new([..items.Values],protection.Value?.FallbackUsed??0,protection.Value?.UnavailableChecks??0,protection.Value?.FilterPages??1,protection.Value?.FilterCommandsMax??8);
                // The preview is built first, but the UI is only touched if this run is still
                // current, the window is visible and the profile is unchanged.
                if(revision!=revisionAtStart||!IsVisible||generation!=profileGeneration)return;
                PopulateCleanup(result,preview);
                var hasItems=preview.Items.Count>0;
                move.IsEnabled=hasItems;
                AutomationProperties.SetName(move,Localization.T(!hasItems?"No sender emails to review":cleanupAction.SelectedIndex==0?"Move emails to Trash":"Delete permanently"));
                hint.Text=Localization.T(!hasItems?"There are no emails matching these checks. Nothing will change.":cleanupAction.SelectedIndex==0?"Review the matching emails, then move them to Trash.":"Permanent deletion is shown separately and cannot be undone here.");
                previewButton.Content=Localization.T("Refresh preview");
                AutomationProperties.SetName(previewButton,Localization.T("Refresh sender cleanup preview"));
            }catch(Exception ex){
                // Failures follow the same staleness rule. JSON and NotSupported errors get a
                // generic message; other exceptions show their own message text.
                if(revision!=revisionAtStart||!IsVisible||generation!=profileGeneration)return;
                preview=null;
                ClearGuardedResults(result,"Preview could not be validated.");
                previewButton.Content=Localization.T("Preview cleanup");
                AutomationProperties.SetName(previewButton,Localization.T("Preview sender cleanup"));
                AutomationProperties.SetName(move,Localization.T("Move sender emails to Trash"));
                hint.Text=ex is System.Text.Json.JsonException or NotSupportedException
                    ?Localization.T("Preview could not be validated. Nothing has been deleted.")
                    :Localization.F($"Preview could not be checked: {ex.Message}. Nothing has been deleted.");
                Notify(Localization.T("Sender cleanup preview could not be checked"));
            }finally{
                busy=false;
                if(IsVisible&&generation==profileGeneration){
                    previewButton.IsEnabled=true;
                    AutomationProperties.SetName(previewButton,Localization.T("Preview sender cleanup"));
                    UpdateCleanupBusy();
                }
            }
        });
        // Cleanup flow: confirm with typed DELETE, run the guarded execution, record what finished
        // or stayed uncertain, then refresh the UI, notifications and, if chosen, the Empty Trash
        // preview.
        move.Click+=async(_,_)=>await RunGuarded(async()=>{
            // Requires a preview whose Readiness is 1 and a sender box that still holds a valid
            // address at click time.
            if(preview is null||preview.Readiness!=1||!SenderCleanup.Valid(SenderCleanup.Address(sender.Text)))return;
            var permanent=cleanupAction.SelectedIndex==1;
            var items=preview.Items;
            if(items.Count==0)return;
            var label=permanent?Localization.T("Delete permanently"):Localization.T("Move to Trash");
            // Captured before the confirmation. The confirm action replaces it with a fresh
            // revision, and the cancel action compares against it so that a cancel after newer
            // work changes nothing.
            var revisionAtStart=revision;
            // Arguments in order: title, message, button label, the action run on confirmation,
            // the typing prompt, the validator, the cancel action and a final flag.
            await Confirm(label,
                Localization.F($"{items.Count:N0} email from {preview.Sender} will be affected. Inbox-only and starred filters were checked. Gmail All Mail copies count as one email. Rows approved here cannot be added, changed or moved by this server. Order may change while the responses arrive.")
                +"\n\n"+(permanent
                    ?Localization.T("Permanent deletion cannot be undone here. Copies are removed after each server confirms it.")
                    :Localization.T("Moving to Trash keeps these messages restorable until Trash is emptied."))
                +"\n"+(emptyAfter.IsChecked==true&&!permanent
                    ?Localization.T("After the move succeeds, Empty Trash will be previewed separately.")
                    :Localization.T("Trash will not be emptied automatically."))
                +"\n"+Localization.T("Type DELETE to continue."),label,async()=>{
                move.IsEnabled=false;
                previewButton.IsEnabled=false;
                AutomationProperties.SetName(previewButton,Localization.T("Wait until the server has finished"));
                busy=true;
                UpdateCleanupBusy();
                revisionAtStart=++revision;
                move.Content=Localization.T("Removing...");
                hint.Text=Localization.F($"Removing 0 of {items.Count:N0}. Stop cleanup to end the batch after the current action.");
                result.Children.Clear();
                // Ids in preview order. They are used both for the backend call and to work out
                // which messages completed.
                var ids=items.Select(v=>v.MessageId).ToArray();
                var actionName=permanent?"permanent_delete":"move_to_trash";
                MailGuardOutcome<SenderCleanupResult> outcome;
                // The second argument enrolls the row ids and scope with the backend. The callback
                // then performs the cleanup inside the lease.
                outcome=await MailGuard.WithProtectionAsync(
                    MailGuard.Operation.SenderCleanupExecution,
                    () => backend.EnrollSenderCleanupAsync(
                        items.Select(v=>v.Row.Id),
                        new BackendClient.SenderCleanupScope(permanent,starred.IsChecked==true,
                            SenderCleanup.Address(sender.Text)),
                        CancellationToken.None),
                    async lease=>{
                        var progress=items.Count==0
                            ?new SenderCleanupResult([],[])
                            :await lease.UseAsync(_=>backend.SenderCleanupAsync(ids,permanent,
                                starred.IsChecked==true,SenderCleanup.Address(sender.Text),CancellationToken.None));
                        // Posted to the UI thread because the guard callback may run off it. The
                        // count shown is failures plus uncertain ids from the finished call.
                        Dispatcher.UIThread.Post(()=>hint.Text=Localization.F($"Removing {progress.Failures.Count+progress.UncertainIds.Count:N0} of {items.Count:N0}. Stop cleanup to end the batch after the current action."));
                        return progress;
                    },"Stop this sender cleanup before any more messages are moved. Messages already moved cannot be undone here.");
                // Completed rows are the ids minus failures and uncertain ids. For example, ids
                // [a,b,c] with b failed and c uncertain give only a's row. The result is null when
                // the guard returned no value.
                var completed=outcome.Value is null
                    ?null
                    : ids.Except([..outcome.Value.Failures.Select(v=>v.MessageId),..outcome.Value.UncertainIds])
                        .Select(id=>items.First(v=>v.MessageId==id).Row).ToArray();
                // Applied removals are written to the store only when the guard reports Completed.
                if(outcome.Value is not null&&outcome.Status==MailGuardStatus.Completed)
                    store.RecordSenderCleanupApplied(actionName,
                        completed!.Select(v=>new KeyValuePair<string,MailRow>(v.Id,v)).ToArray(),
                        SenderCleanup.Address(sender.Text));
                // The dialog is reset only if no newer run started and the profile is unchanged.
                // The outcome is then shown in the result panel.
                if(revision==revisionAtStart&&IsVisible&&generation==profileGeneration){
                    previewButton.IsEnabled=true;
                    AutomationProperties.SetName(previewButton,Localization.T("Preview sender cleanup"));
                    preview=null;move.IsEnabled=false;AutomationProperties.SetName(move,Localization.T("Move sender emails to Trash"));
                    move.Content=cleanupAction.SelectedIndex==0?Localization.T("Move emails to Trash"):Localization.T("Delete permanently");
                    result.Children.Clear();
                    if(outcome.Status==MailGuardStatus.Completed){
                        hint.Text=Localization.T("Nothing has been deleted.");
                        result.Children.Add(Ui.Text(permanent
                            ?Localization.F($"{outcome.Value!.Completed:N0} removed. {outcome.Value.Failures.Count:N0} failed.")
                            :Localization.F($"{outcome.Value!.Completed:N0} moved to Trash. {outcome.Value.Failures.Count:N0} failed."),24));
                        // Unconfirmed ids are recorded as moved away, so they are held rather than
                        // retried, and the user is told to check the server.
                        if(outcome.Value?.UncertainIds.Count>0){
                            var uncertain=new HashSet<string>(outcome.Value.UncertainIds,
                                StringComparer.Ordinal);
                            store.RecordSenderCleanupMovedAway(
                                actionName,
                                items.Where(
                                    v=>uncertain.Contains(v.MessageId)
                                ).Select(v=>v.Row)
                            );
                            hint.Text=permanent
                                ?Localization.T("The server did not confirm the result before the connection dropped. Check the sender history and server before retrying.")
                                :Localization.T("The server did not confirm the result before the connection dropped. Check the original folder and Trash before moving these emails again.");
                            result.Children.Add(Ui.Text(permanent
                                ?Localization.F($"{outcome.Value.UncertainIds.Count:N0} didn’t confirm after the connection dropped. They are held until you check them; TORTERIX won’t retry an uncertain deletion.")
                                :Localization.F($"{outcome.Value.UncertainIds.Count:N0} didn’t confirm after the connection dropped. They are held because the server may have moved them. TORTERIX won’t retry an uncertain move."),12,Ui.Muted));
                        }
                        // Only the first non-blank recipient and the first non-blank zip entry
                        // among the failures are shown.
                        var recipient=outcome.Value?.Failures.Select(v=>v.Recipient).FirstOrDefault(v=>!string.IsNullOrWhiteSpace(v));
                        var zip=outcome.Value?.Failures.Select(v=>v.ZipEntry).FirstOrDefault(v=>!string.IsNullOrWhiteSpace(v));
                        if(recipient is not null||zip is not null)
                            result.Children.Add(Ui.Text(Localization.F($"Stopped by this archive or recipient’s sender policy. Recipient: {recipient??Localization.T("Unknown")}. File: {zip??Localization.T("Unknown")}."),12,Ui.Muted));
                    }
                    else{
                        // Any status other than Completed lands here. The workflow is rechecked
                        // before the warning that issued actions may already have taken effect.
                        await CheckProtectedWorkflow();
                        hint.Text=Localization.T("Some messages couldn’t be removed. Recheck the mailbox before deciding what to do next.");
                        result.Children.Add(Ui.Text(Localization.F($"TORTERIX applied guarded commands. {(outcome.Status==MailGuardStatus.Interrupted?Localization.T("The operation stopped. "):"")}If your connection drops before TORTERIX receives the tool result, already-issued moves or deletions may have happened even if the failed list stays empty. Recheck the mailbox before acting again."),12,Ui.Muted));
                    }
                    if(outcome.Value?.Failures.Count>0)result.Children.Add(Ui.Enhance(new TextBox
                    {Text=string.Join("\n",outcome.Value.Failures.Select(v=>v.Error)),IsReadOnly=true,AcceptsReturn=true,
                        TextWrapping=TextWrapping.Wrap,MaxHeight=104},"Sender cleanup failures",Localization.T("Failure copied")));
                    if(outcome.Value?.UncertainIds.Count>0)result.Children.Add(Ui.Enhance(new TextBox
                    {Text=string.Join("\n",outcome.Value.UncertainIds),IsReadOnly=true,AcceptsReturn=true,
                        TextWrapping=TextWrapping.Wrap,MaxHeight=104},"Sender cleanup held references",Localization.T("Held reference copied")));
                }
                // Undo is captured only when the guard completed and at least one message was
                // handled.
                if(outcome.Value is not null&&outcome.Status==(MailGuardStatus.Completed)&&outcome.Value.Completed>0)
                    await CaptureUndo();
                if(outcome.Status!=MailGuardStatus.Completed)store.FlushBestEffort();
                // True when the status is not Completed or any failure or uncertain id exists.
                // This drives the notification, the status text and whether Empty Trash is
                // offered.
                var cleanupHadFailures=outcome.Status!=MailGuardStatus.Completed
                    ||outcome.Value?.Failures.Count>0||outcome.Value?.UncertainIds.Count>0;
                Notify(cleanupHadFailures
                    ?Localization.F($"Sender cleanup {(outcome.Value?.Completed??0):N0}/{items.Count:N0}, {(outcome.Value?.Failures.Count??0):N0} failed")
                    :Localization.T(permanent?"Sender emails deleted":"Sender emails moved to Trash"));
                busy=false;
                if(IsVisible&&generation==profileGeneration){
                    state=cleanupHadFailures?"Cleanup needs review":permanent?"Cleanup deleted sender emails":"Cleanup moved sender emails to Trash";
                    PopulateCards();
                    AnnounceHistory();
                    UpdateCleanupBusy();
                }
                // CompareExchange with null and null reads sessionRecovery atomically without
                // changing it. The refresh runs only when no recovery object is set.
                if(Interlocked.CompareExchange(ref sessionRecovery,null,null) is null)await RefreshAsync();
                // Empty Trash is previewed only after a fully clean move to Trash with the
                // checkbox ticked, never after a permanent delete.
                if(!cleanupHadFailures&&emptyAfter.IsChecked==true&&!permanent)await PreviewEmptyTrash();
            },"Type DELETE to continue.",typed=>typed=="DELETE",async()=>{
                // Cancel restores the buttons and notes that nothing changed, but only if no newer
                // run has started since the click.
                if(revision==revisionAtStart&&IsVisible&&generation==profileGeneration){
                    move.IsEnabled=true;
                    AutomationProperties.SetName(move,permanent?Localization.T("Delete permanently"):Localization.T("Move emails to Trash"));
                    move.Content=cleanupAction.SelectedIndex==0?Localization.T("Move emails to Trash"):Localization.T("Delete permanently");
                    previewButton.IsEnabled=true;
                    AutomationProperties.SetName(previewButton,Localization.T("Preview sender cleanup"));
                    result.Children.Add(Ui.Text(Localization.T("Cleanup was cancelled before any change."),12,Ui.Muted));
                }
            },true);
        });
        // The Interlocked flag makes repeated Close clicks return while a stop prompt is already
        // being handled; the finally block clears it.
        Action close=async()=>{
            if(Interlocked.Exchange(ref senderCleanupBusy,1)==1)return;
            try{
                // When nothing is running, the dialog closes at once without the stop prompt.
                if(!busy){dialog.Close();return;}
                var confirm=new CheckBox{IsChecked=false};
                AutomationProperties.SetName(confirm,Localization.T("Let the current action finish before cleanup stops"));
                var content=Ui.Column(new Control[]{
                    Ui.Text(Localization.T("Stop after the current action?"),24),
                    Ui.Text(Localization.T("The current mailbox action will finish. Actions that already completed cannot be undone here, and the next one will not start."),12,Ui.Muted),
                    confirm
                });
                var stop=new Button{Content=Localization.T("Stop after current action"),IsEnabled=false,MinHeight=42};
                AutomationProperties.SetName(stop,Localization.T("Wait until the current action finishes"));
                // Stop stays disabled until the acknowledgement checkbox is ticked.
                confirm.IsCheckedChanged+=(_,_)=>stop.IsEnabled=confirm.IsChecked==true;
                // Stop closes the cleanup dialog first, then waits for bootstrap recovery.
                stop.Click+=async(_,_)=>{
                    dialog.Close();
                    await WaitForBootstrapRecoveryAsync();
                };
                var confirmation=Dialog(Localization.T("Stop after current action"),window:dialog);
                content.Children.Add(Ui.Row(stop,Ui.Button(Localization.T("Keep cleaning"),()=>confirmation.Close())));
                confirmation.Content=content;
                await WithFlowOwner(dialog,()=>logoutDialog=confirmation);
            }finally{Interlocked.Exchange(ref senderCleanupBusy,0);}
        };
        var footer=Ui.Column(new Control[]{hint,new WrapPanel{Children={move,Ui.Button(Localization.T("Close"),close,false)}}});
        // The tabs take the remaining height ("*"), and the footer with the hint and buttons takes
        // its natural height ("Auto").
        var layout=new Grid{RowDefinitions=new RowDefinitions("*,Auto"),RowSpacing=12};
        layout.Children.Add(tabs);
        Grid.SetRow(footer,1);
        layout.Children.Add(footer);
        dialog.Content=layout;
        // Central switch for the busy state. It is called at start-up and whenever a preview run
        // starts or finishes, and after a cleanup run.
        void UpdateCleanupBusy(){
            // With a null preview, the lifted comparison null > 0 is false, so the move button
            // stays off until a preview with at least one item exists.
            move.IsEnabled=!busy&&preview?.Items.Count>0;
            // The chained assignment locks every input while busy, so the filters cannot change
            // under a running preview or cleanup.
            emptyAfter.IsEnabled=cleanupAction.IsEnabled=all.IsEnabled=inbox.IsEnabled=starred.IsEnabled=account.IsEnabled=sender.IsEnabled=!busy;
            if(busy){
                move.Content=Localization.T("Cleanup in progress — wait before closing");
                AutomationProperties.SetName(move,Localization.T("Cleanup in progress — wait before closing"));
                previewButton.IsEnabled=false;previewButton.Content=Localization.T("Wait for cleanup to finish");
                AutomationProperties.SetName(previewButton,Localization.T("Wait for sender cleanup to finish"));
            }else{
                move.Content=cleanupAction.SelectedIndex==0?Localization.T("Move emails to Trash"):Localization.T("Delete permanently");
                AutomationProperties.SetName(move,Localization.T("Move sender emails to Trash"));
                previewButton.IsEnabled=true;previewButton.Content=Localization.T("Preview cleanup");
                AutomationProperties.SetName(previewButton,Localization.T("Preview sender cleanup"));
            }
        }
        UpdateCleanupBusy();
        // Every 600 ms, history is refreshed only while the history tab is shown, the window is
        // visible, the profile is unchanged and no run is busy.
        var refresh=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(600)};
        refresh.Tick+=(_,_)=>{if(IsVisible&&generation==profileGeneration&&historyVisible&&!busy)_=RefreshHistory().ContinueWith(_=>{
            if(historyVisible)Dispatcher.UIThread.Post(()=>{if(IsVisible&&generation==profileGeneration)AnnounceHistory();});
        },TaskScheduler.Default);};
        refresh.Start();
        // Closing stops the timer and clears the single-instance field so that the next call
        // builds a fresh dialog.
        dialog.Closed+=(_,_)=>{refresh.Stop();senderCleanupWindow=null!;};
        await dialog.ShowDialog(owner??this);
    }
}
