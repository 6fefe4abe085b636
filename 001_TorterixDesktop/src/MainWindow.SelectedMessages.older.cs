/*
 * Shows the selected message in the reading pane and applies read, flag, trash, delete, move and
 * copy requests to the selected rows. Each change is first recorded in the local store, and a host
 * action is queued for rows that belong to a remote account. ShowSelected uses readerVersion to
 * drop loads that a newer selection has overtaken. Bulk changes run through PriorityMailboxAction:
 * it raises the interactive count and holds the shared operation lock, so FlushActions' background
 * runs back off until the user's change has finished. ApplyPriorityActions then reads the stored
 * action statuses to decide what the status text and progress window report.
 */
using System.Threading;
using Torterix.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using MimeKit;

namespace Torterix.Desktop;

public sealed partial class MainWindow:Window
{
 private async Task ShowSelected()
 {
  if(LocalMailboxSelected)return;
  if(table.SelectedItem is not MailRow row)return;
  // Every call increments readerVersion, so an earlier load that finishes after a newer selection
  // sees a mismatch and leaves the pane alone.
  var version=++readerVersion;
  try
  {using var timing=DiagnosticLog.Measure("ui.display-message");
   // The message is parsed off the UI thread, and the version is checked before anything is
   // cleared, so a stale result never wipes the current pane; the old HTML view is disposed before
   // its container is emptied.
   var message=await Task.Run(()=>store.Message(row));if(version!=readerVersion)return;htmlView?.Dispose();htmlView=null;reader.Children.Clear();
   var subject=Ui.Text(message.Subject??Localization.T("(No subject)"),16,Ui.Blue);subject.FontWeight=FontWeight.SemiBold;subject.TextWrapping=TextWrapping.Wrap;reader.Children.Add(subject);
   Grid headerGrid=new(){ColumnDefinitions=new ColumnDefinitions("38,*,Auto")};headerGrid.Margin=new(0,-3,0,0);
   var avatarMailbox=message.From.Mailboxes.FirstOrDefault();
   // The first letters of the first two space-separated words become the initials, so "Ana Maria
   // Lopez" gives "AM"; a blank name gives an empty string.
   var initials=string.Concat((avatarMailbox?.Name??row.SenderName).Split(' ',StringSplitOptions.RemoveEmptyEntries).Take(2).Select(w=>char.ToUpperInvariant(w[0])));
   var avatar=Ui.Text(initials,11,Ui.Muted);avatar.HorizontalAlignment=HorizontalAlignment.Center;avatar.VerticalAlignment=VerticalAlignment.Center;
   headerGrid.Children.Add(BuddyButton(row.From,row.SenderName,30));
   StackPanel who=new(){Spacing=4};var name=Ui.Text(row.SenderName,11,null);name.FontWeight=FontWeight.SemiBold;who.Children.Add(name);who.Children.Add(Ui.Text(avatarMailbox?.Address??row.From,10,Ui.Muted));Grid.SetColumn(who,1);headerGrid.Children.Add(who);
   StackPanel dateColumn=new(){Spacing=5,HorizontalAlignment=Avalonia.Layout.HorizontalAlignment.Right};dateColumn.Children.Add(Ui.Text(message.Date.LocalDateTime.ToString("dd MMM · HH:mm"),9,Ui.Muted));
   // The Cc part is appended only when the message has Cc recipients.
   var detail=Ui.Text(Localization.Format("to {0}{1}",message.To,message.Cc.Count>0?Localization.Format(" · Cc: {0}",message.Cc):""),10,Ui.Muted);
   detail.MaxWidth=280;detail.TextTrimming=TextTrimming.CharacterEllipsis;dateColumn.Children.Add(detail);Grid.SetColumn(dateColumn,2);headerGrid.Children.Add(dateColumn);
   reader.Children.Add(Ui.LineBorder(new Border{Padding=new(0,0,0,14),Child=headerGrid}));
   // The account label is shown only when more than one non-local account exists.
   if(accounts.Count(a=>!a.LocalOnly)>1)reader.Children.Add(Ui.Text(Localization.Format("Account: {0}",MailboxLabel(row.AccountId)),11,Ui.Muted));
   WrapPanel buttons=new();
   buttons.Children.Add(Ui.Flat(Localization.T("↶ Reply"),()=>_=OpenCompose(row.AccountId,MailAction.Reply,row)));
   buttons.Children.Add(Ui.Flat(Localization.T("Reply all"),()=>_=OpenCompose(row.AccountId,MailAction.ReplyAll,row)));
   buttons.Children.Add(Ui.Flat(Localization.T("Forward"),()=>_=OpenCompose(row.AccountId,MailAction.Forward,row)));
   if(row.Folder=="__ai_spam")reader.Children.Add(Ui.Column(SpamTag(Localization.T("AI DETECTED SPAM")),Ui.Button(Localization.T("Not spam · restore & trust"),()=>_=RestoreSpam(row)),Ui.Text(Localization.T("External pictures stay blocked here unless you choose Show images."),11,Ui.Muted)));
   Border bodyHost=new();void LoadBody()
   {htmlView?.Dispose();
    // The view is declared null before construction so that the ()=>view callback can refer to the
    // instance assigned on this line; LoadBody is passed to MessageTools and to the replySmart
    // tool so they can rebuild just the body in place.
    NativeHtmlView? view=null;view=new(message,ImageAttachmentPreview.Pictures(message),()=>view);
    view.Height=0;view.MaxWidth=960;view.MaxHeight=720;view.HorizontalAlignment=HorizontalAlignment.Stretch;view.Margin=new(0,30,2,34);
    htmlView=view;bodyHost.Child=view;}
   reader.Children.Add(MessageTools(this,message,()=>_=HandleTool("replySmart",row,LoadBody),LoadBody));
   reader.Children.Add(bodyHost);LoadBody();
   // The file name comes from Content-Disposition, then from the content type's name, then falls
   // back to "attachment".
   foreach(var att in message.Attachments){string f=att.ContentDisposition?.FileName??att.ContentType.Name??"attachment";reader.Children.Add(AttachmentCard(att,f,this,ImageAttachmentPreview.Pictures(message)));}
   reader.Children.Add(buttons);
   if(message.Headers.Contains("Disposition-Notification-To"))reader.Children.Add(Ui.Text(Localization.T("The sender requested a read receipt. TORTERIX never sends one automatically."),11,Ui.Muted));
   if(!row.Read&&settings.AutoMarkRead&&settings.ReadingPane!="hidden")
    {
     // The delay is clamped to 0–60 seconds, so a setting of 90 waits 60; the version check after
     // the wait stops a message the user has already left from being marked read.
     if(settings.MarkReadDelay>0)await Task.Delay(TimeSpan.FromSeconds(Math.Clamp(settings.MarkReadDelay,0,60)));
     if(version==readerVersion)ReadSelected(true,row);
    }
  }
  catch(Exception error){DiagnosticLog.Event("ui.display-message.failed",null,null,null,error);status.Text=Localization.Format("Could not display message: {0}",error.Message);}
 }
 /// <summary>
 /// The local mailbox yields no rows. Otherwise the active list is read, falling back to its single
 /// SelectedItem when the multi-selection is empty, dropping nulls and removing rows that share an
 /// Id.
 /// </summary>
 private IEnumerable<MailRow> SelectedRows()=>LocalMailboxSelected?[]:(settings.Layout=="modern"?
  cardList.SelectedItems.OfType<MailRow>().DefaultIfEmpty(cardList.SelectedItem as MailRow).Where(r=>r is not null)!.DistinctBy(r=>r.Id).ToList():table.SelectedItems.OfType<MailRow>().DefaultIfEmpty(table.SelectedItem as MailRow).Where(r=>r is not null)!.DistinctBy(r=>r.Id).ToList());
 /// <summary>
 /// The flag is written locally first, keeping each row's flagged state; a "read" host action is
 /// queued only for rows that are neither local nor in a local-only account.
 /// </summary>
 private async Task ReadSelected(bool read,MailRow? selected=null)
 {foreach(var row in selected is null?SelectedRows():[selected])
   {store.Flags(row.Id,read,row.Flagged);
    if(row.Validity!="local"&&!accounts.Any(a=>a.Id==row.AccountId&&a.LocalOnly))store.EnqueueAction(new(Guid.NewGuid().ToString("N"),row.AccountId,row.Id,"read",null,read,DateTimeOffset.UtcNow,"queued",""));}
  ReloadRows();await FlushActions();
 }
 /// <summary>
 /// Each row's flag is inverted separately, so a mixed selection flips each row rather than setting
 /// them all to one state.
 /// </summary>
 private async Task FlagSelected()
 {foreach(var row in SelectedRows()){store.Flags(row.Id,row.Read,!row.Flagged);
   if(row.Validity!="local"&&!accounts.Any(a=>a.Id==row.AccountId&&a.LocalOnly))store.EnqueueAction(new(Guid.NewGuid().ToString("N"),row.AccountId,row.Id,"flag",null,!row.Flagged,DateTimeOffset.UtcNow,"queued",""));}
  ReloadRows();
  await FlushActions();
 }
 private async Task QueueAction(string action,string? destination=null,IReadOnlyList<MailRow>? selection=null)
 {
  // The selection is copied here, so changing the selection while the work runs has no effect on
  // which rows are processed.
  var captured=selection??SelectedRows().ToList();if(captured.Count==0)return;
  string title;if(action=="trash")title="Moving emails to Trash";
  else if(action=="delete")title="Deleting emails permanently";
  else if(action=="move")title="Moving emails";
  else if(action=="copy")title="Copying emails";
  else title="Updating your mailbox";
  await PriorityMailboxAction(Localization.T(title),async work=>
   {
    var snapshot=accounts.ToDictionary(a=>a.Id);
    var localDone=0;
    var submitted=await Task.Run(()=>
     {
      List<PendingAction> actions=[];var scheduled=new HashSet<string>();
      foreach(var row in captured)
       {
        if(work.StopRequested)break;
        // Rows whose account is missing from the snapshot are skipped. For non-local Google rows
        // the duplicate key uses the Gmail remote id when one exists, so two rows for the same
        // remote message schedule a single action.
        if(!snapshot.TryGetValue(row.AccountId,out var account)||!scheduled.Add($"{row.AccountId}:{(account.Provider=="google"&&row.Validity!="local"?store.GmailRemote(row.Id)??row.Id:row.Id)}"))continue;
        // Local rows are changed at once: trash moves them locally and delete removes them. Other
        // actions are skipped for local rows and report no progress.
        if(row.Validity=="local"||account.LocalOnly)
         {
          if(store.Row(row.Id)is null)continue;
          if(action=="trash")store.TrashLocal(row);
          else if(action=="delete")store.RemoveGraph(row.Id);
          else continue;
          work.Report(new("Updating local mail…","",++localDone,captured.Count,0,localDone));
          continue;
         }
        actions.Add(new(Guid.NewGuid().ToString("N"),row.AccountId,row.Id,action,destination,false,DateTimeOffset.UtcNow,"queued",""));
       }
      // All host actions are enqueued as one batch; the returned ids are later used to look up
      // each action's outcome.
      store.EnqueueActions(actions);return actions.Select(a=>a.Id).ToHashSet();
     });
    // Stopping before any host action was submitted ends the work here, even when some local rows
    // were already changed.
    if(work.StopRequested&&submitted.Count==0)
     {
      work.Finish(false,Localization.T("Stopped. Confirmed changes were saved; remaining messages were kept."),true);
      return;
     }
    await ApplyPriorityActions(work,submitted,localDone);
   });
 }
 private async Task PriorityMailboxAction(string title,Func<MailboxWorkWindow,Task> action)
 {
  var work=BeginMailboxWork(title);if(work is null)return;
  // Entering interactive mode before waiting makes background flushes yield. After the lock is
  // taken, the work is dropped if the profile changed, shutdown began, or a stop was requested.
  var generation=profileGeneration;var acquired=false;EnterInteractiveMailbox();
  try
  {
   work.Report(new("Finishing the current mailbox action…","",0,0,0,0));
   await operation.WaitAsync(lifetime.Token,nameof(PriorityMailboxAction));acquired=true;
   if(generation!=profileGeneration||quiescing||work.StopRequested)return;
   await action(work);
  }
  catch(Exception error){status.Text=Friendly(error);work.Finish(false,status.Text,false);}
  finally
  {
   // An early return leaves the window busy, so it is marked stopped here; the lock is released
   // only if it was taken, and Leave always balances the Enter above.
   if(work.Busy)work.Finish(false,Localization.T("Mailbox operation stopped."),true);
   if(acquired)operation.Release();
   LeaveInteractiveMailbox();
  }
 }
 private async Task ApplyPriorityActions(MailboxWorkWindow work,IReadOnlySet<string> submitted,int localDone=0)
 {
  if(submitted.Count==0&&localDone==0)
   {
    work.Finish(!work.StopRequested,Localization.T(work.StopRequested?"Nothing was deleted.":"Nothing to change."),work.StopRequested);
    return;
   }
  // A stop requested before running cancels the queued host actions instead of sending them.
  if(work.StopRequested)await Task.Run(()=>store.CancelQueuedActions(submitted));
  if(submitted.Count>0&&!work.StopRequested)
   {
    // When offline, the actions stay queued and the window closes without success, with progress
    // showing only the local part.
    if(settings.Offline&&!work.StopRequested)
     {
      status.Text=Localization.T("Host changes queued. They will run when you go online.");work.Report(new("Waiting for a connection.","",localDone,localDone+submitted.Count,0,localDone));work.Finish(false,status.Text,false);return;
     }
    // Engine progress is shifted by localDone, so 3 local removals plus an engine report of 1 of 2
    // shows 4 of 5.
    if(Program.IsQa&&immediateMailActionsQa is not null)await immediateMailActionsQa(submitted);
    else await Task.Run(()=>engine.RunActions(accounts,lifetime.Token,submitted,()=>work.StopRequested,new InlineMailboxProgress(p=>work.Report(p with{Completed=p.Completed+localDone,Total=p.Total+localDone,LocalRemoved=localDone}))));
   }
  // Cancellation is repeated after the run so that actions left unstarted by a stop do not run
  // later.
  if(work.StopRequested)await Task.Run(()=>store.CancelQueuedActions(submitted));
  var outcomes=store.Actions.Where(a=>submitted.Contains(a.Id)).ToList();
  var attention=outcomes.Any(a=>a.Status is "held" or "uncertain" or "skipped");
  // A submitted id missing from the store also counts as incomplete.
  var incomplete=outcomes.Count!=submitted.Count||outcomes.Any(a=>a.Status is "queued" or "running" or "cancelled");
  // A stop with incomplete work takes precedence, then held/uncertain/skipped actions, then
  // waiting actions, and only otherwise success.
  status.Text=work.StopRequested&&incomplete?Localization.T("Stopped. Confirmed changes were saved; remaining messages were kept."):attention?Localization.T("A host change needs review in pending actions."):incomplete?Localization.T("Mailbox changes are waiting. Review them in Outbox → Folder changes."):Localization.T("Selected mailbox changes saved.");
  work.Report(new("Verifying server changes…","",outcomes.Count(a=>a.Status=="complete")+localDone,submitted.Count+localDone,outcomes.Count(a=>a.Status=="complete"),localDone));
  work.Finish(!attention&&!incomplete,status.Text??"",work.StopRequested&&incomplete);
  // Rows and folders are reloaded before the explanation is shown, so the lists reflect what was
  // saved.
  ReloadRows();RefreshFolders();if(attention)await ExplainHostChanges([.. submitted]);
 }
 private async Task ExplainHostChanges(IReadOnlyCollection<string> submitted)
 {
  // Only the first blocked action is explained.
  var blocked=store.Actions.Where(a=>submitted.Contains(a.Id)).ToList()
   .FirstOrDefault(a=>a.Status is "held" or "uncertain" or "skipped");
  if(blocked is not null&&mailboxWork is not null)
   {
    // While a work window is open the explanation goes into that window instead of a separate
    // dialog.
    mailboxWork.Finish(false,Localization.T(blocked.Error)+"\n"+Localization.T("Review Outbox → Folder changes before trying again."),false);
    return;
   }
  if(blocked is not null)
   await Info(Localization.T("Mailbox change needs attention"),Localization.T(blocked.Error)+"\n\n"+Localization.T("Open Outbox → Folder changes to review this change. It has not been reported as saved."));
 }
 private async Task FlushActions(IReadOnlySet<string>? immediate=null)
 {
  // An explicit set of action ids takes the priority path with its progress window instead of a
  // background flush.
  if(immediate is not null&&immediate.Count>0)
   {
    await PriorityMailboxAction(Localization.T("Updating your mailbox"),work=>ApplyPriorityActions(work,immediate));
    return;
   }
  // A background flush is skipped while offline, during shutdown, or while a user-initiated
  // mailbox action is active.
  if(settings.Offline||quiescing||Volatile.Read(ref interactiveMailActions)>0)return;
  var generation=profileGeneration;var acquired=false;
  try
  {
   await operation.WaitAsync(lifetime.Token,nameof(FlushActions));acquired=true;
   // The same conditions are checked again after the lock is acquired, since they can change
   // during the wait.
   if(generation!=profileGeneration||settings.Offline||quiescing||Volatile.Read(ref interactiveMailActions)>0)return;
   // The stop predicate lets the engine yield as soon as an interactive action starts.
   await Task.Run(()=>engine.RunActions(accounts,lifetime.Token,null,()=>Volatile.Read(ref interactiveMailActions)>0));
  }
  catch(Exception error){status.Text=Friendly(error);}
  finally{if(acquired)operation.Release();}
 }
 private async Task DeleteSelected()
 {
  // The flag ignores a repeated delete request while one is still being processed.
  if(deletingSelection)return;deletingSelection=true;
  try
  {
   if(LocalMailboxSelected)
    {
     // In the local mailbox only drafts can be deleted, and only through a confirmation in the
     // preview panel.
     if(localMailTable?.SelectedItem is LocalMailEntry{Kind:"draft",Draft:{}draft}){if(localPreviewPanel is not null)ConfirmDraftDelete(draft,localPreviewPanel);}
     else status.Text=Localization.T("Use Return to Drafts to cancel a message that has not started sending.");
     return;
    }
   // Remote selections are moved to Trash rather than deleted permanently.
   await QueueAction("trash");
  }
  finally{deletingSelection=false;}
 }
}
